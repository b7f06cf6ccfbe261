/*
 * Reads a binary glTF file from disk, splits it into its JSON and binary chunks, and rebuilds it
 * as an inactive template GameObject whose clones are handed to callers. Load drives the work.
 * BuildMaterials and BuildMeshes turn the parsed description into Unity materials and double-sided
 * meshes, pulling raw data through ReadFloats, ReadIndices and LoadTexture. Load then creates one
 * GameObject per node, attaches meshes and rebuilds the parent links. Templates sit in a static
 * dictionary keyed by file path, so a path is parsed again only when it has no live template. The
 * Json.NET-filled Gltf classes are read-only input to every builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn;
using Newtonsoft.Json;
using UnityEngine;

namespace DockFortress
{
    // Loads a .glb (binary glTF) file at runtime into a Unity GameObject, keeping the node
    // hierarchy, node transforms and material references of the file. glTF is right-handed and Unity
    // left-handed: positions, normals and node transforms are mirrored on X on the way in.
    public static class DockFortressGlb
    {
        /// <summary>
        /// Maps the path string exactly as passed in to its inactive template. The key is not
        /// normalized, so two spellings of one file get two templates. An entry whose template was
        /// destroyed compares equal to null, so it is rebuilt and overwritten.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_cachedPrefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// Returns a fresh active clone named modelName, or null when the file is missing,
        /// malformed or throws while loading. A null shader falls back to FindValidShader. The
        /// template itself is never returned, so callers may destroy what they receive.
        /// </summary>
        public static GameObject Load(string glbPath, Shader shader, string modelName = "DockFortressModel")
        {
            if (string.IsNullOrEmpty(glbPath) || !File.Exists(glbPath))
            {
                Logger.LogWarning("Dock Fortress: model file not found: " + glbPath);
                return null;
            }

            // Check cache first
            if (s_cachedPrefabs.TryGetValue(glbPath, out var cached) && cached != null)
            {
                // On a cache hit the shader argument is ignored, and the clone reuses the
                // materials built on the first load of this path. Clones of the inactive template
                // start inactive, hence SetActive.
                var instance = UnityEngine.Object.Instantiate(cached);
                instance.name = modelName;
                instance.SetActive(true);
                return instance;
            }

            try
            {
                var data = File.ReadAllBytes(glbPath);
                // A GLB needs a 12-byte file header plus at least one 8-byte chunk header, so
                // anything under 20 bytes is rejected before the magic number at byte 0 is
                // compared.
                if (data.Length < 20 || BitConverter.ToUInt32(data, 0) != 0x46546C67)
                {
                    Logger.LogError("Dock Fortress: invalid GLB header: " + glbPath);
                    return null;
                }

                string json = null;
                byte[] bin = null;
                // Chunks start after the 12-byte file header, and each is an 8-byte length and
                // type pair followed by its payload. The loop stops once fewer than 8 bytes
                // remain. Unknown chunk types are skipped, and a later chunk of the same type
                // overwrites an earlier one.
                int offset = 12;
                while (offset + 8 <= data.Length)
                {
                    uint length = BitConverter.ToUInt32(data, offset);
                    uint type = BitConverter.ToUInt32(data, offset + 4);
                    offset += 8;
                    if (type == 0x4E4F534A)
                    {
                        json = System.Text.Encoding.UTF8.GetString(data, offset, (int)length);
                    }
                    else if (type == 0x004E4942)
                    {
                        bin = new byte[length];
                        Array.Copy(data, offset, bin, 0, (int)length);
                    }
                    offset += (int)length;
                    // Rounds the offset up to the next multiple of 4 to keep chunks 4-byte
                    // aligned. For example, 1237 becomes 1240, while 1240 stays 1240.
                    offset = (offset + 3) & ~3;
                }

                if (json == null || bin == null)
                {
                    Logger.LogError("Dock Fortress: missing JSON or BIN chunk in " + glbPath);
                    return null;
                }

                if (shader == null)
                {
                    shader = FindValidShader();
                }

                // Keys absent from the JSON keep their field initializers, so missing mesh,
                // material, index and attribute references read as -1 and fail the range checks
                // below.
                var gltf = JsonConvert.DeserializeObject<Gltf>(json);
                var root = new GameObject(modelName);
                var materials = BuildMaterials(gltf, bin, shader);
                var meshes = BuildMeshes(gltf, bin);
                // Material arrays are built once per mesh, so every node using a mesh shares one
                // array. Each array holds one entry per primitive, which matches the one submesh
                // per primitive that BuildMeshes creates.
                var materialsByMesh = new Material[meshes.Length][];
                for (int i = 0; i < (gltf.meshes?.Length ?? 0); i++)
                {
                    materialsByMesh[i] = MaterialsForMesh(gltf.meshes[i], materials, shader);
                }

                // Nodes are all created in this pass and parented in the next, so a child may come
                // before or after its parent in the node list.
                var nodes = new GameObject[gltf.nodes?.Length ?? 0];
                for (int ni = 0; ni < nodes.Length; ni++)
                {
                    var ndef = gltf.nodes[ni];
                    nodes[ni] = new GameObject(ndef.name ?? "node" + ni);
                    if (ndef.translation != null && ndef.translation.Length == 3)
                        nodes[ni].transform.localPosition = new Vector3(-ndef.translation[0], ndef.translation[1], ndef.translation[2]);
                    // Negating the quaternion's y and z parts is the rotation counterpart of
                    // negating the x position, so node transforms mirror the same way as the
                    // vertex data. Scale needs no change.
                    if (ndef.rotation != null && ndef.rotation.Length == 4)
                        nodes[ni].transform.localRotation = new Quaternion(ndef.rotation[0], -ndef.rotation[1], -ndef.rotation[2], ndef.rotation[3]);
                    if (ndef.scale != null && ndef.scale.Length == 3)
                        nodes[ni].transform.localScale = new Vector3(ndef.scale[0], ndef.scale[1], ndef.scale[2]);
                    // A node with no mesh or an out-of-range mesh index stays an empty transform
                    // but can still carry children.
                    if (ndef.mesh >= 0 && ndef.mesh < meshes.Length)
                    {
                        var filter = nodes[ni].AddComponent<MeshFilter>();
                        filter.sharedMesh = meshes[ndef.mesh];
                        var renderer = nodes[ni].AddComponent<MeshRenderer>();
                        renderer.sharedMaterials = materialsByMesh[ndef.mesh];
                    }
                }

                // hasParent records which nodes were claimed as children. It is consulted only
                // when the file lists no scene, to pick the root-level nodes.
                var hasParent = new bool[nodes.Length];
                for (int ni = 0; ni < nodes.Length; ni++)
                {
                    if (gltf.nodes[ni].children == null) continue;
                    foreach (int child in gltf.nodes[ni].children)
                    {
                        if (child >= 0 && child < nodes.Length)
                        {
                            // Passing false keeps the local transform set above instead of
                            // recomputing it against the parent's world transform.
                            nodes[child].transform.SetParent(nodes[ni].transform, false);
                            hasParent[child] = true;
                        }
                    }
                }

                // Only the first scene is used, and its listed nodes are placed under root. Nodes
                // not reachable from them are left outside root.
                if (gltf.scenes != null && gltf.scenes.Length > 0 && gltf.scenes[0].nodes != null)
                {
                    foreach (int sceneNode in gltf.scenes[0].nodes)
                        if (sceneNode >= 0 && sceneNode < nodes.Length)
                            nodes[sceneNode].transform.SetParent(root.transform, false);
                }
                else
                {
                    for (int ni = 0; ni < nodes.Length; ni++)
                        if (!hasParent[ni]) nodes[ni].transform.SetParent(root.transform, false);
                }

                // Bounds are world-space renderer bounds merged outward from the first renderer
                // and are used only for the log line. With no renderers, the size prints as zeros.
                var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
                var bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds();
                for (int ri = 1; ri < renderers.Length; ri++) bounds.Encapsulate(renderers[ri].bounds);
                Logger.LogInfo("Dock Fortress: loaded " + Path.GetFileName(glbPath) + " with " + renderers.Length + " renderer(s), size " + bounds.size.x.ToString("0.00") + " x " + bounds.size.y.ToString("0.00") + " x " + bounds.size.z.ToString("0.00") + " m.");

                // Cache the prefab and return an instance
                root.SetActive(false);
                // The template is deactivated before being kept across scene loads, so it stays
                // hidden and serves only as the source for later clones.
                UnityEngine.Object.DontDestroyOnLoad(root);
                s_cachedPrefabs[glbPath] = root;
                var result = UnityEngine.Object.Instantiate(root);
                result.name = modelName;
                result.SetActive(true);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, such as an array index running past the end from a malformed
                // accessor, is logged with the path and turns into a null result. The partly built
                // root is not added to the cache.
                Logger.LogError("Dock Fortress: exception loading GLB " + glbPath + ": " + ex);
                return null;
            }
        }

        /// <summary>
        /// Tries the named shaders in order and returns the first that Shader.Find resolves. If
        /// none resolves, it scans every loaded Shader object for the three Custom names, which
        /// catches shaders present in memory that Shader.Find did not return. It may still return
        /// null if both final fallbacks are absent.
        /// </summary>
        public static Shader FindValidShader()
        {
            // Prefer Valheim shaders on the actual model so it receives game lighting.
            var names = new[] { "Custom/Creature", "Custom/Piece", "Custom/StaticObject", "Standard", "Diffuse" };
            foreach (var name in names)
            {
                var shader = Shader.Find(name);
                if (shader != null) return shader;
            }

            try
            {
                foreach (var shader in Resources.FindObjectsOfTypeAll<Shader>())
                {
                    if (shader.name == "Custom/Creature" || shader.name == "Custom/Piece" || shader.name == "Custom/StaticObject") return shader;
                }
            }
            catch { }

            return Shader.Find("Diffuse") ?? Shader.Find("Unlit/Texture");
        }

        /// <summary>
        /// Creates one material per glTF material with the given shader. Each starts from neutral
        /// values written under every property name the shader might use, then receives base color
        /// and textures. The textures array caches decoded images by image index, so an image
        /// shared by several materials is decoded once.
        /// </summary>
        private static Material[] BuildMaterials(Gltf gltf, byte[] bin, Shader shader)
        {
            var textures = new Texture2D[gltf.images == null ? 0 : gltf.images.Length];
            var materials = new Material[gltf.materials == null ? 0 : gltf.materials.Length];
            for (int mi = 0; mi < materials.Length; mi++)
            {
                var def = gltf.materials[mi];
                var material = new Material(shader);
                material.name = def.name ?? "glb_material_" + mi;
                material.color = Color.white;
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.15f);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.15f);
                // A cutoff of 0 with alpha testing disabled keeps every texel drawn whatever the
                // texture's alpha.
                if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0f);
                material.DisableKeyword("_ALPHATEST_ON");
                if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f); // cull off so inner faces always render

                var pbr = def.pbrMetallicRoughness;
                if (pbr != null)
                {
                    if (pbr.baseColorFactor != null && pbr.baseColorFactor.Length == 4)
                    {
                        // The factor is applied as RGBA without conversion, and only _Color
                        // follows it; a _BaseColor property keeps the white set above.
                        material.color = new Color(pbr.baseColorFactor[0], pbr.baseColorFactor[1], pbr.baseColorFactor[2], pbr.baseColorFactor[3]);
                        if (material.HasProperty("_Color")) material.SetColor("_Color", material.color);
                    }
                    if (pbr.baseColorTexture != null && gltf.textures != null && pbr.baseColorTexture.index >= 0 && pbr.baseColorTexture.index < gltf.textures.Length)
                    {
                        // The texture index is resolved to an image index through gltf.textures
                        // before the cache lookup. A failed decode stays null and is retried by
                        // the next material that uses the image.
                        int image = gltf.textures[pbr.baseColorTexture.index].source;
                        if (image >= 0 && image < textures.Length)
                        {
                            if (textures[image] == null) textures[image] = LoadTexture(gltf, bin, image);
                            if (textures[image] != null)
                            {
                                material.mainTexture = textures[image];
                                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", textures[image]);
                                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", textures[image]);
                                if (material.HasProperty("_Albedo")) material.SetTexture("_Albedo", textures[image]);
                            }
                        }
                    }
                }
                // A normal texture is bound only if the shader exposes _BumpMap. It shares the
                // image cache with base color textures.
                if (def.normalTexture != null && gltf.textures != null && def.normalTexture.index >= 0 && def.normalTexture.index < gltf.textures.Length)
                {
                    int image = gltf.textures[def.normalTexture.index].source;
                    if (image >= 0 && image < textures.Length)
                    {
                        if (textures[image] == null) textures[image] = LoadTexture(gltf, bin, image);
                        if (textures[image] != null && material.HasProperty("_BumpMap"))
                        {
                            material.SetTexture("_BumpMap", textures[image]);
                            // Only enable normal map keyword on shaders that actually support it (Valheim Custom/Creature)
                            if (shader != null && shader.name.Contains("Creature")) material.EnableKeyword("_NORMALMAP");
                        }
                    }
                }
                // Clears the normal-map keyword whenever no normal texture ended up bound, so the
                // keyword is never left on without a map.
                if (!material.HasProperty("_BumpMap") || material.GetTexture("_BumpMap") == null)
                {
                    material.DisableKeyword("_NORMALMAP");
                    if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
                }

                // Queue 2000 is Unity's geometry queue, so these materials draw with opaque
                // objects regardless of shader defaults.
                material.renderQueue = 2000;
                materials[mi] = material;
            }
            return materials;
        }

        /// <summary>
        /// Copies the image's bufferView bytes out of the BIN chunk and decodes them with
        /// ImageConversion.LoadImage, which resizes the 2x2 placeholder to the real image size. It
        /// returns null when the image has no in-range bufferView or decoding fails; in that case
        /// the placeholder is destroyed.
        /// </summary>
        private static Texture2D LoadTexture(Gltf gltf, byte[] bin, int image)
        {
            var imageDef = gltf.images[image];
            if (imageDef.bufferView < 0 || imageDef.bufferView >= gltf.bufferViews.Length) return null;
            var view = gltf.bufferViews[imageDef.bufferView];
            var data = new byte[view.byteLength];
            Array.Copy(bin, view.byteOffset, data, 0, view.byteLength);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(texture, data) )
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 16;
            texture.mipMapBias = -0.5f; // Sharper detail
            return texture;
        }

        /// <summary>
        /// Picks each primitive's material by index. A primitive with no material or an
        /// out-of-range index gets a new white material of the given shader, created per call and
        /// not shared.
        /// </summary>
        private static Material[] MaterialsForMesh(GltfMesh mesh, Material[] materials, Shader shader)
        {
            var result = new Material[mesh.primitives.Length];
            for (int i = 0; i < mesh.primitives.Length; i++)
            {
                int material = mesh.primitives[i].material;
                result[i] = (material >= 0 && material < materials.Length) ? materials[material] : new Material(shader) { color = Color.white };
            }
            return result;
        }

        /// <summary>
        /// Merges all primitives of a glTF mesh into one Unity mesh. Vertices are appended in
        /// primitive order, and each primitive's indices are shifted by the vertex count before it
        /// and kept as its own submesh. For example, primitives of 100 and 50 vertices give 150
        /// vertices, and the second primitive's index 0 becomes 100.
        /// </summary>
        private static Mesh[] BuildMeshes(Gltf gltf, byte[] bin)
        {
            var unityMeshes = new Mesh[gltf.meshes == null ? 0 : gltf.meshes.Length];
            for (int mi = 0; mi < unityMeshes.Length; mi++)
            {
                var gmesh = gltf.meshes[mi];
                var mesh = new Mesh();
                mesh.name = gmesh.name ?? "glb_mesh_" + mi;
                var verts = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                var triSets = new List<int[]>();
                foreach (var prim in gmesh.primitives)
                {
                    int baseIndex = verts.Count;
                    float[] pos = ReadFloats(gltf, bin, prim.attributes.POSITION, 3);
                    float[] nrm = prim.attributes.NORMAL >= 0 ? ReadFloats(gltf, bin, prim.attributes.NORMAL, 3) : null;
                    float[] uv = prim.attributes.TEXCOORD_0 >= 0 ? ReadFloats(gltf, bin, prim.attributes.TEXCOORD_0, 2) : null;
                    // The vertex count comes from the position data. One UV is pushed per vertex,
                    // and it is (0,0) when UVs are missing or their count mismatches, so uvs
                    // always matches verts in length.
                    int vertexCount = pos.Length / 3;
                    for (int v = 0; v < vertexCount; v++)
                    {
                        verts.Add(new Vector3(-pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]));
                        // Normals are added only when their count matches the positions. If any
                        // primitive skips them, the list falls short of the vertex count and the
                        // whole mesh gets recalculated normals instead.
                        if (nrm != null && nrm.Length == pos.Length)
                            normals.Add(new Vector3(-nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]));
                        // glTF UVs have their origin at the top-left of the texture; Unity samples
                        // from the bottom-left. Flipping V here keeps the authored texture orientation.
                        uvs.Add(uv != null && uv.Length == vertexCount * 2 ? new Vector2(uv[v * 2], 1f - uv[v * 2 + 1]) : Vector2.zero);
                    }

                    int[] indices;
                    // Without an index accessor, vertices are taken in order, so triangles are
                    // 0,1,2 then 3,4,5 and so on.
                    if (prim.indices >= 0)
                    {
                        indices = ReadIndices(gltf, bin, prim.indices);
                    }
                    else
                    {
                        indices = new int[vertexCount];
                        for (int v = 0; v < vertexCount; v++) indices[v] = v;
                    }

                    var adjusted = new int[indices.Length];
                    for (int i = 0; i < indices.Length; i++) adjusted[i] = indices[i] + baseIndex;
                    triSets.Add(BothSides(adjusted));
                }

                // 16-bit indices cannot exceed 65535, so a larger mesh switches to 32-bit indices
                // before any triangles are set.
                if (verts.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                // The same UVs also fill channel 1, and vertex colors are forced to white, so a
                // shader that samples either gets defined, neutral data.
                mesh.SetUVs(1, uvs);
                var vertexColors = new Color[verts.Count];
                for (int ci = 0; ci < vertexColors.Length; ci++) vertexColors[ci] = Color.white;
                mesh.SetColors(vertexColors);
                mesh.subMeshCount = triSets.Count;
                for (int si = 0; si < triSets.Count; si++) mesh.SetTriangles(triSets[si], si);
                if (normals.Count == verts.Count) mesh.SetNormals(normals); else mesh.RecalculateNormals();
                // Tangents are derived from the normals and UV channel 0. Since uvs always matches
                // verts in count, this step always runs.
                if (uvs.Count == verts.Count) mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                unityMeshes[mi] = mesh;
            }
            return unityMeshes;
        }

        // Add each triangle again with the winding reversed so every triangle is visible from BOTH
        // sides, on top of a Cull-Off material. Doubles the index count.
        private static int[] BothSides(int[] indices)
        {
            // Example: [0,1,2] becomes [0,1,2,0,2,1]. Swapping the last two indices of each triple
            // reverses its winding. The input length must be a multiple of 3.
            var doubled = new int[indices.Length * 2];
            for (int i = 0; i < indices.Length; i++) doubled[i] = indices[i];
            for (int t = 0; t < indices.Length; t += 3)
            {
                int o = indices.Length + t;
                doubled[o] = indices[t];
                doubled[o + 1] = indices[t + 2];
                doubled[o + 2] = indices[t + 1];
            }
            return doubled;
        }

        /// <summary>
        /// Reads accessor.count elements of the given number of 4-byte floats each; the component
        /// type is not checked, so the accessor must hold floats. Stride defaults to the packed
        /// element size. For example, a three-component accessor in a view with byteStride 32 reads
        /// floats at offset, +4 and +8, then jumps to offset+32.
        /// </summary>
        private static float[] ReadFloats(Gltf gltf, byte[] bin, int accessorIndex, int components)
        {
            var accessor = gltf.accessors[accessorIndex];
            var view = gltf.bufferViews[accessor.bufferView];
            int stride = view.byteStride > 0 ? view.byteStride : components * 4;
            int offset = view.byteOffset + accessor.byteOffset;
            var data = new float[accessor.count * components];
            for (int i = 0; i < accessor.count; i++)
            {
                for (int c = 0; c < components; c++)
                    data[i * components + c] = BitConverter.ToSingle(bin, offset + i * stride + c * 4);
            }
            return data;
        }

        private static int[] ReadIndices(Gltf gltf, byte[] bin, int accessorIndex)
        {
            var accessor = gltf.accessors[accessorIndex];
            var view = gltf.bufferViews[accessor.bufferView];
            // Component type 5121 maps to 1-byte indices and 5123 to 2-byte indices. Any other
            // value is read as a 4-byte signed int.
            int elementSize = accessor.componentType == 5121 ? 1 : accessor.componentType == 5123 ? 2 : 4;
            int stride = view.byteStride > 0 ? view.byteStride : elementSize;
            int offset = view.byteOffset + accessor.byteOffset;
            var data = new int[accessor.count];
            for (int i = 0; i < accessor.count; i++)
            {
                int pos = offset + i * stride;
                data[i] = elementSize == 2 ? BitConverter.ToUInt16(bin, pos) : elementSize == 1 ? bin[pos] : BitConverter.ToInt32(bin, pos);
            }
            return data;
        }

        /// <summary>
        /// Mirrors only the subset of the glTF JSON this loader reads. Json.NET binds fields by
        /// name and ignores all other keys.
        /// </summary>
        [Serializable]
        private class Gltf
        {
            public GltfMesh[] meshes;
            public GltfNode[] nodes;
            public GltfMaterial[] materials;
            public GltfAccessor[] accessors;
            public GltfBufferView[] bufferViews;
            public GltfImage[] images;
            public GltfTexture[] textures;
            public GltfScene[] scenes;
        }
        [Serializable] private class GltfMesh { public string name; public GltfPrimitive[] primitives; }
        /// <summary>
        /// The -1 initializers mark an absent reference, because glTF omits these keys instead of
        /// writing null.
        /// </summary>
        [Serializable] private class GltfPrimitive { public GltfAttributes attributes; public int indices = -1; public int material = -1; }
        [Serializable] private class GltfAttributes { public int POSITION = -1; public int NORMAL = -1; public int TEXCOORD_0 = -1; }
        [Serializable] private class GltfNode { public string name; public float[] translation; public float[] rotation; public float[] scale; public int[] children; public int mesh = -1; }
        [Serializable] private class GltfMaterial { public string name; public GltfPbr pbrMetallicRoughness; public GltfTextureInfo normalTexture; }
        [Serializable] private class GltfPbr { public float[] baseColorFactor; public GltfTextureInfo baseColorTexture; }
        [Serializable] private class GltfTextureInfo { public int index = -1; }
        [Serializable] private class GltfImage { public string name; public int bufferView = -1; }
        [Serializable] private class GltfTexture { public int source = -1; }
        [Serializable] private class GltfAccessor { public int bufferView; public int byteOffset; public int componentType; public int count; }
        /// <summary>
        /// A byteStride of 0, which is also the value when the key is omitted, tells both readers
        /// that elements are tightly packed.
        /// </summary>
        [Serializable] private class GltfBufferView { public int byteOffset; public int byteLength; public int byteStride; }
        [Serializable] private class GltfScene { public int[] nodes; }
    }
}
