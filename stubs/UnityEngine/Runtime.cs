// Stand-in for Unity's player loop, time, input and random numbers (UnityEngine).
// EngineLoop.Step is the host's frame: the example and the tests drive time through it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public enum KeyCode { None = 0, RightShift = 303, LeftShift = 304, RightAlt = 307, LeftAlt = 308 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { lock (s_held) return s_held.Contains(key); }

        /// <summary>The host says which keys the player holds.</summary>
        public static void SetKeyHeld(KeyCode key, bool held)
        {
            lock (s_held) { if (held) s_held.Add(key); else s_held.Remove(key); }
        }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);
    }

    /// <summary>The engine's frame loop: advances time, calls Start once and then Update on every enabled
    /// behaviour of an active object, and moves non-kinematic rigidbodies by their velocity.</summary>
    public static class EngineLoop
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Behaviour[] behaviours = Object.s_live.OfType<MonoBehaviour>().Where(b => b.HasMessage("Update") || b.HasMessage("Start")).ToArray();
            foreach (Behaviour b in behaviours)
            {
                if (b.m_destroyed || !b.isActiveAndEnabled || b.m_started) continue;
                b.m_started = true;
                b.Call("Start");
            }
            foreach (Behaviour b in behaviours)
            {
                if (!b.m_destroyed && b.isActiveAndEnabled && b.m_started) b.Call("Update");
            }
            foreach (Rigidbody body in Object.s_live.OfType<Rigidbody>().ToArray())
            {
                if (!body.isKinematic && body.gameObject.activeInHierarchy) body.transform.position += body.velocity * deltaTime;
            }
        }
    }
}
