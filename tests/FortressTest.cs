using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using DockFortress;
using UnityEngine;

/// <summary>
/// The world the example sets up, loaded once (the host loads a plug-in once), with the Live Tuner on a
/// test port set through the config file. Each test places its own fortress and ships; they are removed after it.
/// </summary>
public abstract class FortressTest : IDisposable
{
    /// <summary>
    /// Written into the config file before the first load, so the Live Tuner listens on this port
    /// and Http reaches it.
    /// </summary>
    public const int TunerPort = 18793;
    /// <summary>
    /// Game seconds per frame: RunUntil's default 120 s is 2400 frames.
    /// </summary>
    public const float FrameStep = 0.05f;

    protected static string LoadLog;
    /// <summary>
    /// Static on the base class, so the world and the plug-in are loaded once for every test class
    /// that derives from it.
    /// </summary>
    private static bool s_loaded;
    /// <summary>
    /// Set per test: when true, Dispose loads the plug-in again with a default config file.
    /// </summary>
    private bool m_reloaded;

    protected static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + TunerPort) };

    protected static string ConfigPath => Path.Combine(BepInEx.Paths.ConfigPath, DockFortressPlugin.PluginGUID + ".cfg");

    protected FortressTest()
    {
        if (!s_loaded)
        {
            s_loaded = true;
            // The port must be in the file before the plug-in reads it during the load.
            WriteConfig();
            LoadLog = Capture(() =>
            {
                ExampleHost.SetUpWorld();
                ExampleHost.LoadPlugin();
                ExampleHost.FireJotunnEvents();
            });
        }
        // Each test starts without gates or ships, whatever ran before it.
        Clear();
    }

    public void Dispose()
    {
        Clear();
        // With no settings this writes the default file and clears m_reloaded.
        if (m_reloaded) ReloadPlugin();
    }

    private static void Clear()
    {
        // Copied first, since destroying can take the object out of the list being walked.
        foreach (DockGatePiece gate in DockGatePiece.Instances.ToList()) UnityEngine.Object.Destroy(gate.gameObject);
        foreach (Ship ship in Ship.Instances.ToList()) UnityEngine.Object.Destroy(ship.gameObject);
    }

    /// <summary>Writes the config file with the test port and the given "section", "key", "value" triples.</summary>
    private static void WriteConfig(params string[] settings)
    {
        var text = new StringBuilder("[7 - Web Tuner]\nWebGuiPort = " + TunerPort + "\n");
        // Settings must come in whole triples, or settings[i + 2] runs past the end. ("2 - Harbor
        // Master", "TugSpeed", "18") adds "[2 - Harbor Master]\nTugSpeed = 18\n".
        for (int i = 0; i < settings.Length; i += 3) text.Append($"[{settings[i]}]\n{settings[i + 1]} = {settings[i + 2]}\n");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, text.ToString());
    }

    /// <summary>Unloads the plug-in and loads it again, as the game does on a restart, reading a config file
    /// with the given settings (the defaults when none are given).</summary>
    protected void ReloadPlugin(params string[] settings)
    {
        // A reload with no settings leaves the defaults in place, so nothing needs putting back
        // after the test.
        m_reloaded = settings.Length > 0;
        WriteConfig(settings);
        Reload();
    }

    /// <summary>Loads the plug-in again without touching the config file it saved.</summary>
    protected void ReloadKeepingConfig()
    {
        m_reloaded = true;
        Reload();
    }

    private static void Reload()
    {
        UnityEngine.Object.Destroy(ExampleHost.Plugin.gameObject);
        ExampleHost.LoadPlugin();
    }

    protected static string Capture(Action action)
    {
        TextWriter old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // Console output is restored even when the action throws, so a failed assert inside does
        // not swallow later output.
        try { action(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }

    protected static DockGatePiece Place(int placeRotation = 0)
    {
        DockGatePiece gate = ExampleHost.PlaceFortress(ExampleHost.AimPoint, placeRotation);
        // One frame so the placed fortress has woken before the test looks at it.
        EngineLoop.Step(FrameStep);
        return gate;
    }

    protected static Ship SeawardShip(DockGatePiece gate, float distance, bool playerOnBoard = true)
    {
        // Seaward is against the gate's forward; a negative distance puts the ship landward.
        Ship ship = ExampleHost.SpawnShip("Longship", gate.GetGateWorldPosition() - gate.transform.forward * distance);
        if (playerOnBoard) ship.m_players.Add(ExampleHost.LocalPlayer);
        return ship;
    }

    /// <summary>Runs frames until done says so, for at most maxSeconds of game time.</summary>
    protected static bool RunUntil(Func<bool> done, float maxSeconds = 120f)
    {
        // Checks before every frame and once more after the last; a timeout gives false rather
        // than throwing.
        for (float t = 0f; t < maxSeconds; t += FrameStep)
        {
            if (done()) return true;
            EngineLoop.Step(FrameStep);
        }
        return done();
    }

    protected static void Run(float seconds) => RunUntil(() => false, seconds);

    /// <summary>A ship the tug has escorted in and moored at the inner berth.</summary>
    protected static Ship MooredShip(DockGatePiece gate)
    {
        // No player on board, so auto escort leaves it alone and only the escort started here
        // brings it in.
        Ship ship = SeawardShip(gate, 70f, playerOnBoard: false);
        gate.Tugboat.StartInboundEscort(ship);
        // Thrown so a failed setup is told apart from a failed assert in the test itself.
        if (!RunUntil(() => gate.Tugboat.State == DockTugboat.TugState.Idle && IsMoored(ship))) throw new Exception("The tug did not moor the ship.");
        return ship;
    }

    protected static bool IsMoored(Ship ship)
    {
        var mooring = ship.GetComponent<ShipFortressMooring>();
        return mooring != null && mooring.IsMoored;
    }

    /// <summary>A ship resting in the dock's cradle, as the helicopter leaves a moored ship there.</summary>
    protected static Ship DryDockedShip(DockGatePiece gate, int dockIndex)
    {
        DryDockArea dock = gate.DryDocks[dockIndex];
        Ship ship = ExampleHost.SpawnShip("Drakkar" + dockIndex, Vector3.zero);
        var mooring = ship.gameObject.AddComponent<ShipFortressMooring>();
        mooring.MooringLock(ship, gate, dock.GetCradleWorldPosition(), dock.GetCradleRotation());
        mooring.SetDryDocked(true);
        dock.SetDryDockedShip(ship);
        return ship;
    }

    /// <summary>The settings the test changes are put back after it.</summary>
    protected void RestoreSettingsAfterTest() => m_reloaded = true;

    protected static bool HeliBack(DockGatePiece gate) => !gate.Helicopter.IsBusy;

    protected static HttpResponseMessage Post(string path, string body = "", string origin = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (origin != null) request.Headers.Add("Origin", origin);
        HttpResponseMessage response = Http.Send(request);
        // One frame after the answer, so work the request leaves for the engine's frame has run
        // before the test checks.
        EngineLoop.Step(FrameStep);
        return response;
    }

    protected static string Get(string path) => Http.GetStringAsync(path).Result;

    /// <summary>
    /// Strictly closer than the tolerance.
    /// </summary>
    protected static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.05f) =>
        Xunit.Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
}
