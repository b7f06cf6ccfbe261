// Stand-in for Valheim's world and network types (global namespace): ZNetScene, ZoneSystem, Floating,
// Localization, Chat, ZNetView, ZDO, ZDOMan, ZSyncTransform, Container. The sea is flat at the water level;
// nothing is networked; chat bubbles are printed to the console.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LiquidType { Water, Tar, All = 10 }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;
}

public static class Floating
{
    /// <summary>The liquid surface height at a point, or -10000 where there is no liquid.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>Puts the key bindings in: the use key is E.</summary>
    public string Localize(string text) => text.Replace("$KEY_Use", "E");
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) =>
        Console.WriteLine("[" + topic + "] " + text);
}

public class ZDO { }

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// Empty here, while the game's DestroyZDO removes the object from the network.
    /// </summary>
    public void DestroyZDO(ZDO zdo) { }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Nothing is networked: no view has a ZDO.</summary>
    public ZDO GetZDO() => null;
}

public class ZSyncTransform : MonoBehaviour { }

public class Container : MonoBehaviour { }
