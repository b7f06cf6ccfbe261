/*
 * Runs each feature of the plug-in end to end on the example world that the FortressTest base
 * loads once. Most tests place a fortress, spawn or moor ships through the base helpers, and step
 * the engine loop with Run or RunUntil. They then check transforms, states, captured console
 * output or the Live Tuner's HTTP answers. The base destroys every fortress and ship before and
 * after each test, so every test starts from an empty sea.
 */
using System.IO;
using System.Linq;
using DockFortress;
using HarmonyLib;
using Jotunn.Managers;
using MelvoVia.Web;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>One short test for each job in DESIGN.md, through the plug-in as the host runs it.</summary>
public class JobTests : FortressTest
{
    /// <summary>
    /// The port comes from the config file the base wrote before loading. GateCenterX is absent
    /// from that file, so it keeps its default of -3.6. The /state request also shows the tuner
    /// listening on that test port, because the shared HttpClient targets it.
    /// </summary>
    [Fact]
    public void Load_BindsSettingsPatchesPlayerStartsTunerAndLogs()
    {
        Assert.Contains("Dock Fortress v1.0.0 loaded.", LoadLog);
        Assert.Equal(TunerPort, DockFortressPlugin.WebGuiPort.Value);
        Assert.Equal(-3.6f, DockFortressPlugin.GateCenterX.Value);
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost)));
        Assert.Contains(DockFortressPlugin.PluginGUID, patches.Owners);
        Assert.Contains("\"docks\"", Get("/state"));
    }

    /// <summary>
    /// The registered prefab is inactive, so the MeshCollider check passes true to include inactive
    /// children. Its root has no colliders or mesh filters and a disabled renderer, while the gate
    /// model child carries the scale 88 named in the load log.
    /// </summary>
    [Fact]
    public void RegisterPiece_ClonesBasePieceWithModelsStrippedAndSetUp()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(DockFortressPlugin.GatePrefabName);
        Assert.Contains("registered 'piece_dockfortress' prefab with scale 88", LoadLog);
        Assert.False(prefab.activeInHierarchy);
        Assert.Empty(prefab.GetComponents<Collider>());
        Assert.Empty(prefab.GetComponents<MeshFilter>());
        Assert.False(prefab.GetComponent<MeshRenderer>().enabled);
        Assert.NotNull(prefab.GetComponent<DockGatePiece>());
        Assert.Equal(88f, prefab.transform.Find("DockGateModel").localScale.x);
        Assert.NotNull(prefab.transform.Find("DockGateModel").GetComponentInChildren<MeshCollider>(true));
        Assert.NotNull(prefab.transform.Find("LandingPad"));
        Assert.NotNull(prefab.transform.Find("DockHelicopter"));
        Assert.All(new[] { 1, 2, 3, 4 }, i => Assert.NotNull(prefab.transform.Find("DryDock_" + i)));
    }

    /// <summary>
    /// AddPieceCategory is called again for ELVOTIA and must give back the category the piece got
    /// at load. The recipe check by display name works because the stub Player records known pieces
    /// by m_name.
    /// </summary>
    [Fact]
    public void Hammer_HoldsThePieceInElvotiaWithCostAndIcon_UnlockedForThePlayer()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(DockFortressPlugin.GatePrefabName);
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Contains(prefab, PieceManager.Instance.GetPieceTable("Hammer").m_pieces);
        Assert.Equal(PieceManager.Instance.AddPieceCategory("ELVOTIA"), piece.m_category);
        Assert.Equal(new[] { "Stone 35", "Iron 20", "Wood 25", "SurtlingCore 1" },
            piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
        Assert.Equal(16, piece.m_icon.texture.width);
        Assert.True(ExampleHost.LocalPlayer.IsRecipeKnown(DockFortressPlugin.PieceDisplayName));
    }

    /// <summary>
    /// The pad's x and z must equal those of the aim point, which is at the origin, and the
    /// fortress root sits at the stub water level of 30. The helicopter rests 0.14 × 18 = 2.52
    /// above the pad, compared to two decimals.
    /// </summary>
    [Fact]
    public void Placement_PutsTheLandingPadOnTheAimedPointAtWaterLevel_WithTheHelicopterOnItsDeck()
    {
        DockGatePiece gate = Place();
        Vector3 pad = gate.transform.Find("LandingPad").position;
        Assert.Equal(new Vector2(0f, 0f), new Vector2(pad.x, pad.z));
        Assert.Equal(30f, gate.transform.position.y);
        Assert.Equal(0.14f * 18f, gate.Helicopter.transform.position.y - pad.y, 2);
    }

    /// <summary>
    /// Split yields one more piece than there are separators, so five pieces mean EMPTY appears
    /// exactly four times, once per empty dry dock.
    /// </summary>
    [Fact]
    public void PlacedFortress_WakesWithAllItsPartsAndShowsThemInHoverText()
    {
        DockGatePiece gate = Place();
        Assert.NotNull(gate.transform.Find("WaterGatePortcullis"));
        Assert.NotNull(gate.transform.Find("LanternLeft").GetComponent<Light>());
        Color beacon = gate.GetComponentInChildren<FortressBeacon>().GetComponent<Light>().color;
        Assert.True(beacon.r > 0.8f && beacon.g < 0.2f && beacon.b < 0.2f);
        Assert.Equal(new[] { "Port Front", "Port Rear", "Starboard Front", "Starboard Rear" }, gate.DryDocks.Select(d => d.DockName));
        Assert.Equal(DockHelicopter.HeliState.IdleOnPad, gate.Helicopter.State);
        Assert.Equal(DockTugboat.TugState.Idle, gate.Tugboat.State);
        string hover = gate.GetHoverText();
        Assert.Contains("CLOSED", hover);
        Assert.Contains("READY ON CENTRAL PAD", hover);
        Assert.Equal(4, hover.Split("EMPTY").Length - 1);
    }

    /// <summary>
    /// Run(4f) steps 80 frames of 0.05 s so the portcullis can travel. Open, it rises to 22 × 88 /
    /// 70 ≈ 27.66 local units with its box collider off. A second use brings it back to the
    /// recorded closed height with the collider on.
    /// </summary>
    [Fact]
    public void UseKey_OpensTheGatesAndThePortcullisAndItsColliderFollow()
    {
        DockGatePiece gate = Place();
        Transform portcullis = gate.transform.Find("WaterGatePortcullis");
        float closedY = portcullis.localPosition.y;

        string hover = ExampleHost.Use(gate);
        Run(4f);

        Assert.Contains("OPEN", hover);
        Assert.Equal(22f * 88f / 70f, portcullis.localPosition.y, 2);
        Assert.False(portcullis.GetComponent<BoxCollider>().enabled);
        ExampleHost.Use(gate);
        Run(4f);
        Assert.Equal(closedY, portcullis.localPosition.y, 2);
        Assert.True(portcullis.GetComponent<BoxCollider>().enabled);
    }

    /// <summary>
    /// The ship starts 70 m seaward with the local player aboard. After mooring it sits within 0.05
    /// of the inner berth with a kinematic body, and once the tug is idle the gates are closed
    /// again.
    /// </summary>
    [Fact]
    public void AutoEscort_TowsTheArrivingShipInAndMoorsItAtTheInnerBerth()
    {
        DockGatePiece gate = Place();
        Ship ship = SeawardShip(gate, 70f);

        string log = Capture(() => Assert.True(RunUntil(() => IsMoored(ship))));

        AssertNear(gate.GetInnerBerthPosition(), ship.transform.position);
        Assert.True(ship.GetComponent<Rigidbody>().isKinematic);
        Assert.Contains("Vessel moored in harbor basin!", log);
        Assert.True(RunUntil(() => gate.Tugboat.State == DockTugboat.TugState.Idle));
        Assert.False(gate.GatesOpen);
    }

    /// <summary>
    /// No frame is stepped between the shift-use and the state check, so the outbound escort starts
    /// within the interaction itself. When released, the ship is unmoored within 1 m of the
    /// departure point and moves at 4 m/s along -forward, seaward.
    /// </summary>
    [Fact]
    public void ShiftUse_TowsTheMooredShipOutToSea()
    {
        DockGatePiece gate = Place();
        Ship ship = MooredShip(gate);

        ExampleHost.Use(gate, KeyCode.LeftShift);

        Assert.Equal(DockTugboat.TugState.DepartingEscortStraight, gate.Tugboat.State);
        Assert.True(RunUntil(() => gate.Tugboat.State != DockTugboat.TugState.DepartingEscortStraight));
        Assert.False(IsMoored(ship));
        Assert.True(Vector3.Distance(ship.transform.position, gate.GetOpenSeaDeparturePosition()) < 1f);
        Rigidbody body = ship.GetComponent<Rigidbody>();
        Assert.False(body.isKinematic);
        Assert.Equal(4f, Vector3.Dot(body.velocity, -gate.transform.forward), 3);
    }

    /// <summary>
    /// Capture wraps the frames as well as the use, because the restoration message is printed
    /// while the helicopter works. With every dock empty, the ship goes to dock 0.
    /// </summary>
    [Fact]
    public void AltUse_HoistsTheMooredShipIntoAnOpenDryDock()
    {
        DockGatePiece gate = Place();
        Ship ship = MooredShip(gate);

        string log = Capture(() =>
        {
            ExampleHost.Use(gate, KeyCode.LeftAlt);
            Assert.True(RunUntil(() => HeliBack(gate)));
        });

        Assert.Same(ship, gate.DryDocks[0].DryDockedShip);
        AssertNear(gate.DryDocks[0].GetCradleWorldPosition(), ship.transform.position);
        Assert.True(ship.GetComponent<ShipFortressMooring>().IsDryDocked);
        Assert.Contains("Automated hull restoration active", log);
    }

    /// <summary>
    /// Using the helicopter with a ship in dock 1 empties that dock and leaves the ship moored
    /// again at the inner berth, no longer dry-docked.
    /// </summary>
    [Fact]
    public void UseOnHelicopter_LaunchesTheDryDockedShipBackIntoTheCanal()
    {
        DockGatePiece gate = Place();
        Ship ship = DryDockedShip(gate, 1);

        ExampleHost.Use(gate.Helicopter);
        Assert.True(RunUntil(() => HeliBack(gate)));

        Assert.Null(gate.DryDocks[1].DryDockedShip);
        AssertNear(gate.GetInnerBerthPosition(), ship.transform.position);
        Assert.True(IsMoored(ship));
        Assert.False(ship.GetComponent<ShipFortressMooring>().IsDryDocked);
    }

    /// <summary>
    /// Post steps one frame after the request, so the toggle has been applied before /state is
    /// read.
    /// </summary>
    [Fact]
    public void Tuner_ServesThePageAndTheStateAndAppliesToggles()
    {
        DockGatePiece gate = Place();
        Assert.Contains("Dock Fortress Real-Time Tuner", Get("/"));

        Assert.Equal(200, (int)Post("/toggle").StatusCode);

        JObject state = JObject.Parse(Get("/state"));
        Assert.True((bool)state["open"]);
        Assert.True(gate.GatesOpen);
        Assert.Equal(4, state["docks"].Count());
        Assert.Equal("Idle", (string)state["tug"]);
    }

    /// <summary>
    /// tug.glb is looked up beside the plug-in assembly; its placeholder is a cube of 8 vertices, 1
    /// unit wide.
    /// </summary>
    [Fact]
    public void Glb_LoadsThePlaceholderModel()
    {
        string path = Path.Combine(Path.GetDirectoryName(typeof(DockFortressPlugin).Assembly.Location), "tug.glb");
        GameObject model = DockFortressGlb.Load(path, null, "TugUnderTest");
        Assert.Equal("TugUnderTest", model.name);
        Mesh mesh = model.transform.Find("PlaceholderCube").GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(8, mesh.vertices.Length);
        Assert.Equal(1f, model.GetComponentInChildren<MeshRenderer>().bounds.size.x, 3);
    }

    [Fact]
    public void WebNav_MarksTheCurrentPageAndFindsLinks()
    {
        // The link keeps port 8793 even though this run moved the tuner to 18793. An unknown page
        // name gives null.
        Assert.Contains("<a class='here' href='http://127.0.0.1:8793/'>Dock Fortress</a>", WebNav.Html("dockfortress"));
        Assert.Equal(8792, WebNav.Find("skytram").Port);
        Assert.Null(WebNav.Find("nowhere"));
    }

    /// <summary>
    /// The crane becomes a child of the fortress without keeping its world position and is tied to
    /// dock index 2. One frame after the first Interact it is slewing toward the moored ship; once
    /// it is idle, that ship is in the dock. A second Interact puts the ship back on a mooring.
    /// </summary>
    [Theory]
    [InlineData(16f)]
    [InlineData(15f * 88f / 70f)] // on the inner berth's line: the arm still lowers over the frames
    public void DockCrane_HoistsIntoItsDryDockAndLaunchesBack(float craneZ)
    {
        DockGatePiece gate = Place();
        Ship ship = MooredShip(gate);
        var craneObj = new GameObject("DockCrane_Test");
        craneObj.transform.SetParent(gate.transform, false);
        DockCrane crane = DockCrane.Setup(craneObj, gate, 3, 0f);
        crane.SetDryDock(gate.DryDocks[2]);
        crane.UpdateTransform(19f, 0f, craneZ, 55f, 0f);

        Assert.True(crane.Interact(ExampleHost.LocalPlayer, false, false));
        EngineLoop.Step(FrameStep);
        Assert.Equal(DockCrane.CraneState.SlewingToShip, crane.State);
        Assert.True(RunUntil(() => !crane.IsBusy));
        Assert.Same(ship, gate.DryDocks[2].DryDockedShip);

        Assert.True(crane.Interact(ExampleHost.LocalPlayer, false, false));
        Assert.True(RunUntil(() => !crane.IsBusy));
        Assert.Null(gate.DryDocks[2].DryDockedShip);
        Assert.True(IsMoored(ship));
    }
}
