// Stand-in for Unity's physics types (UnityEngine). There is no collision: colliders hold what is set on them;
// the frame step moves a non-kinematic rigidbody by its velocity.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class CapsuleCollider : Collider { }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public static class LayerMask
    {
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "piece", 10 }
        };

        public static int NameToLayer(string layerName) => s_layers.TryGetValue(layerName, out int layer) ? layer : -1;
    }
}
