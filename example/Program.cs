// The host's part for Dock Fortress, and no more: what Valheim, BepInEx and Jotunn do to load the plug-in,
// place its piece and run the game's frames. Typed lines stand in for the player's use key.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using DockFortress;
using Jotunn.Managers;
using UnityEngine;

public static class ExampleHost
{
    public static Player LocalPlayer;
    public static Ship ArrivingShip;
    public static DockFortressPlugin Plugin;

    /// <summary>Where the player aims the Hammer: the spot on the water for the fortress's landing pad.</summary>
    public static readonly Vector3 AimPoint = new Vector3(0f, 30f, 0f);

    /// <summary>The vanilla world the mod expects: the sea, a base piece, the four resource items, the HUD
    /// services, a local player, and a ship out at sea with the player on board.</summary>
    public static void SetUpWorld()
    {
        var world = new GameObject("World");
        world.AddComponent<ZoneSystem>().m_waterLevel = 30f;
        world.AddComponent<ZNetScene>();
        world.AddComponent<ObjectDB>();
        world.AddComponent<Chat>();

        // Prefabs are assets in the game: kept under an inactive holder, they never wake.
        var prefabs = new GameObject("VanillaPrefabs");
        prefabs.SetActive(false);

        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "piece_stonefloor4x4";
        floor.transform.SetParent(prefabs.transform, false);
        floor.AddComponent<Piece>().m_name = "$piece_stonefloor";
        floor.AddComponent<WearNTear>();
        floor.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(floor);

        foreach (string itemName in new[] { "Stone", "Iron", "Wood", "SurtlingCore" })
        {
            var item = new GameObject(itemName);
            item.transform.SetParent(prefabs.transform, false);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + itemName.ToLowerInvariant();
            ObjectDB.instance.m_items.Add(item);
        }

        LocalPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = LocalPlayer;

        // The gate will stand 62 m + 14 m seaward of the aimed landing pad; the ship waits 70 m beyond it.
        ArrivingShip = SpawnShip("Karve", AimPoint + new Vector3(-4.5f, 0f, -146f));
        ArrivingShip.GetComponent<WearNTear>().ApplyDamage(350f); // battered by the crossing
        ArrivingShip.m_players.Add(LocalPlayer);
        LocalPlayer.transform.position = ArrivingShip.transform.position;
    }

    public static Ship SpawnShip(string name, Vector3 position)
    {
        var shipObj = new GameObject(name);
        shipObj.transform.position = position;
        shipObj.AddComponent<Rigidbody>();
        shipObj.AddComponent<WearNTear>().m_health = 1000f;
        return shipObj.AddComponent<Ship>();
    }

    /// <summary>BepInEx's part: the plug-in component on a game object of its own.</summary>
    public static DockFortressPlugin LoadPlugin()
    {
        Plugin = new GameObject("BepInEx_Manager").AddComponent<DockFortressPlugin>();
        return Plugin;
    }

    /// <summary>Jotunn's part: the game's prefabs are loaded, then the piece tables are ready.</summary>
    public static void FireJotunnEvents()
    {
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        PieceManager.InvokeOnPiecesRegistered();
    }

    /// <summary>Places the fortress the way the game does: the ghost follows the aim, then the piece is placed
    /// where the ghost stands, and the ghost is dropped.</summary>
    public static DockGatePiece PlaceFortress(Vector3 aimPoint, int placeRotation = 0)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(DockFortressPlugin.GatePrefabName);
        LocalPlayer.m_placementGhost = UnityEngine.Object.Instantiate(prefab);
        LocalPlayer.m_aimPoint = aimPoint;
        LocalPlayer.m_placeRotation = placeRotation;
        LocalPlayer.UpdatePlacementGhost(false);
        LocalPlayer.PlacePiece(prefab.GetComponent<Piece>());
        UnityEngine.Object.Destroy(LocalPlayer.m_placementGhost);
        LocalPlayer.m_placementGhost = null;
        return DockGatePiece.Instances[DockGatePiece.Instances.Count - 1];
    }

    /// <summary>The player's use key on the gate or the helicopter, with Shift or Alt held; answers the hover text.</summary>
    public static string Use(Interactable target, KeyCode held = KeyCode.None)
    {
        Input.SetKeyHeld(held, true);
        try { target.Interact(LocalPlayer, false, false); }
        finally { Input.SetKeyHeld(held, false); }
        return ((Hoverable)target).GetHoverText();
    }
}

public static class Program
{
    private const string Usage = "Type one of: use gate | use gate shift | use gate alt | use heli";

    public static void Main()
    {
        ExampleHost.SetUpWorld();
        ExampleHost.LoadPlugin();
        ExampleHost.FireJotunnEvents();
        DockGatePiece gate = ExampleHost.PlaceFortress(ExampleHost.AimPoint);
        Console.WriteLine("Example: Dock Fortress placed at " + gate.transform.position + ". " + Usage);

        var lines = new ConcurrentQueue<string>();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Enqueue(line.Trim()); }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            while (lines.TryDequeue(out string line)) Console.WriteLine(Command(gate, line));
            double now = clock.Elapsed.TotalSeconds;
            EngineLoop.Step((float)(now - last));
            last = now;
            Thread.Sleep(33);
        }
    }

    private static string Command(DockGatePiece gate, string line)
    {
        switch (line)
        {
            case "use gate": return ExampleHost.Use(gate);
            case "use gate shift": return ExampleHost.Use(gate, KeyCode.LeftShift);
            case "use gate alt": return ExampleHost.Use(gate, KeyCode.LeftAlt);
            case "use heli": return ExampleHost.Use(gate.Helicopter);
            default: return Usage;
        }
    }
}
