// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering). Nothing is drawn: meshes keep
// their vertices, triangles and bounds, a renderer's bounds is its mesh's box in world space, and lights,
// line renderers, particles, materials, shaders and textures only hold what is set on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private readonly List<int[]> m_triangles = new List<int[]> { new int[0] };

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles => m_triangles.SelectMany(t => t).ToArray();

        public int subMeshCount
        {
            get => m_triangles.Count;
            set { while (m_triangles.Count < value) m_triangles.Add(new int[0]); while (m_triangles.Count > value) m_triangles.RemoveAt(m_triangles.Count - 1); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// Normals, UV channels and colours are dropped here, while Unity stores them on the mesh.
        /// </summary>
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetColors(Color[] inColors) { }
        public void SetTriangles(int[] triangles, int submesh)
        {
            // A submesh index past subMeshCount makes the mesh grow here, while Unity reports an
            // error and leaves the triangles unset.
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_triangles[submesh] = (int[])triangles.Clone();
        }
        /// <summary>
        /// Nothing is computed for normals or tangents, unlike Unity.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            // Every type except Cylinder gives the same unit cube of 8 corners, while Unity builds
            // its own sphere, capsule, plane or quad shape.
            if (type == PrimitiveType.Cylinder)
            {
                // 12-sided cylinder of radius 0.5 and height 2, as the engine's.
                var verts = new List<Vector3>();
                var tris = new List<int>();
                // Only the side wall is built, with no end caps, while Unity's cylinder is closed
                // at both ends.
                for (int i = 0; i < 12; i++)
                {
                    float a = i * Mathf.PI / 6f;
                    verts.Add(new Vector3(0.5f * (float)Math.Cos(a), -1f, 0.5f * (float)Math.Sin(a)));
                    verts.Add(new Vector3(0.5f * (float)Math.Cos(a), 1f, 0.5f * (float)Math.Sin(a)));
                    int n = (i + 1) % 12;
                    tris.AddRange(new[] { 2 * i, 2 * i + 1, 2 * n, 2 * n, 2 * i + 1, 2 * n + 1 });
                }
                mesh.SetVertices(verts);
                mesh.SetTriangles(tris.ToArray(), 0);
            }
            else
            {
                var verts = new List<Vector3>();
                for (int i = 0; i < 8; i++) verts.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                mesh.SetVertices(verts);
                mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            }
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The world-space box around the mesh on this object (a point where there is none).</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.sharedMesh.bounds;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        /// <summary>Answers a shader of that name.</summary>
        public static Shader Find(string name)
        {
            lock (s_shaders)
            {
                // An unknown name creates and caches a new shader here, while Unity returns null
                // for a shader it cannot find.
                if (!s_shaders.TryGetValue(name, out Shader shader)) s_shaders[name] = shader = new Shader { name = name };
                return shader;
            }
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The texture format and the mipChain flag are ignored, and only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Reads a PNG's size from its header; refuses what is no PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only the width and height in the PNG header are read and no pixels are decoded,
            // while Unity also accepts JPG data and fills the texture with the image.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int BigEndian(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            tex.Resize(BigEndian(16), BigEndian(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are dropped, while Unity's sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_properties = new Dictionary<string, object>(source.m_properties);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>The stand-in's shader has every property.</summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => m_properties[name] = value;
        public Color GetColor(string name) => m_properties.TryGetValue(name, out object v) ? (Color)v : Color.white;
        public void SetFloat(string name, float value) => m_properties[name] = value;
        public void SetTexture(string name, Texture value) => m_properties[name] = value;
        public Texture GetTexture(string name) => m_properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; }
        public float endWidth { get; set; }

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, ConeVolume = 8 }

    public class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal MinMaxCurve m_startLifetime, m_startSpeed, m_startSize, m_rateOverTime;
        internal MinMaxGradient m_startColor;
        internal int m_maxParticles = 1000;
        internal ParticleSystemSimulationSpace m_simulationSpace;
        internal ParticleSystemShapeType m_shapeType;
        internal float m_radius = 1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public struct MinMaxCurve
        {
            public float constant;
            public static implicit operator MinMaxCurve(float value) => new MinMaxCurve { constant = value };
        }

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color value) => new MinMaxGradient { color = value };
        }

        // The modules write through to their particle system, as the engine's do.
        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public MinMaxCurve startLifetime { get => m_system.m_startLifetime; set => m_system.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => m_system.m_startSpeed; set => m_system.m_startSpeed = value; }
            public MinMaxCurve startSize { get => m_system.m_startSize; set => m_system.m_startSize = value; }
            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
            public int maxParticles { get => m_system.m_maxParticles; set => m_system.m_maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_system.m_simulationSpace; set => m_system.m_simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            public MinMaxCurve rateOverTime { get => m_system.m_rateOverTime; set => m_system.m_rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_system;
            internal ShapeModule(ParticleSystem system) { m_system = system; }
            public ParticleSystemShapeType shapeType { get => m_system.m_shapeType; set => m_system.m_shapeType = value; }
            public float radius { get => m_system.m_radius; set => m_system.m_radius = value; }
        }
    }
}
