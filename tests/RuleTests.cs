/*
 * Checks the branches the jobs depend on, each against the example host. These include where the
 * placement patch moves the ghost and which status it clears, when the tug escorts, and how
 * settings change the fortress. They also cover which dry dock the hoist and launch routes choose,
 * how the tuner applies, saves and refuses requests, and how the GLB loader reads a hand-built
 * file or refuses a broken one. Tests that change settings go through ReloadPlugin or
 * RestoreSettingsAfterTest, which make the base reload the plug-in with default settings when the
 * test is disposed.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using DockFortress;
using Jint;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests : FortressTest
{
    // ---- Placement ----

    [Fact]
    public void Placement_TheGhostShiftFollowsItsRotation()
    {
        // Rotation step 4 turns the ghost 4 × 22.5° = 90° about Y, so forward becomes +x. The pad
        // still lands on the aim point, so the shift that brings it there turns with the ghost.
        DockGatePiece gate = Place(placeRotation: 4);
        Vector3 pad = gate.transform.Find("LandingPad").position;
        AssertNear(ExampleHost.AimPoint, new Vector3(pad.x, 30f, pad.z));
        AssertNear(Vector3.right, gate.transform.forward);
    }

    /// <summary>
    /// Only status 5 is cleared, and only on the fortress ghost: 3 stays 3 on the fortress, and 5
    /// stays 5 on a stone floor.
    /// </summary>
    [Theory]
    [InlineData(DockFortressPlugin.GatePrefabName, 5, 0)]
    [InlineData(DockFortressPlugin.GatePrefabName, 3, 3)]
    [InlineData("piece_stonefloor4x4", 5, 5)]
    public void Placement_ClearsOnlyTheNamedStatusesOnlyForTheFortressGhost(string prefabName, int statusBefore, int statusAfter)
    {
        Player player = ExampleHost.LocalPlayer;
        player.m_placementGhost = Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName));
        player.m_aimPoint = ExampleHost.AimPoint;
        player.m_placeRotation = 0;
        player.m_placementStatus = statusBefore;

        // With rotation 0, the fortress ghost stands 62 m along -z from the aim point (0, 30, 0),
        // which puts its pad on the aimed spot. Any other ghost stays where the stub's own method
        // put it.
        player.UpdatePlacementGhost(false);

        Assert.Equal(statusAfter, player.m_placementStatus);
        bool isFortress = prefabName == DockFortressPlugin.GatePrefabName;
        AssertNear(isFortress ? new Vector3(0f, 30f, -62f) : ExampleHost.AimPoint, player.m_placementGhost.transform.position);
        // The ghost is destroyed and the field cleared so the shared local player holds no ghost
        // in later tests.
        Object.Destroy(player.m_placementGhost);
        player.m_placementGhost = null;
    }

    // ---- Escort ----

    [Theory]
    [InlineData("player ashore")]
    [InlineData("landward")]
    [InlineData("out of range")]
    public void Escort_OnlyForASeawardShipInRangeWithThePlayerOnBoard(string where)
    {
        // SeawardShip places a ship distance metres along -forward, so -40 puts it landward of the
        // gate. A distance of 100 lies beyond the default range, which includes 70.
        DockGatePiece gate = Place();
        if (where == "player ashore") SeawardShip(gate, 70f, playerOnBoard: false);
        if (where == "landward") SeawardShip(gate, -40f);
        if (where == "out of range") SeawardShip(gate, 100f);

        Run(3f);

        Assert.Equal(DockTugboat.TugState.Idle, gate.Tugboat.State);
    }

    [Theory]
    [InlineData("DetectionRange", "40")]
    [InlineData("AutoEscort", "false")]
    public void Settings_ShortRangeOrNoAutoEscortLeavesTheShipOut(string key, string value)
    {
        // A non-empty settings list makes the base reload the defaults when the test ends. A 40 m
        // range leaves the 70 m ship out, just as turning auto escort off does.
        ReloadPlugin("2 - Harbor Master", key, value);
        DockGatePiece gate = Place();
        SeawardShip(gate, 70f);

        Run(3f);

        Assert.Equal(DockTugboat.TugState.Idle, gate.Tugboat.State);
    }

    [Fact]
    public void Settings_TugSpeedSendsTheTugOutFaster()
    {
        ReloadPlugin("2 - Harbor Master", "TugSpeed", "18");
        DockGatePiece gate = Place();
        // The later check relies on the enum placing every later tug state after
        // DeployingOutStraight.
        SeawardShip(gate, 70f);

        // 86 m from the berth to the approach channel: under 6 s at 18 m/s, over 9 s at 9 m/s.
        Assert.True(RunUntil(() => gate.Tugboat.State > DockTugboat.TugState.DeployingOutStraight, 7f));
    }

    [Fact]
    public void Settings_BeaconHeightSetsTheBeam()
    {
        ReloadPlugin("3 - Crimson Beacon", "BeaconHeight", "100");
        DockGatePiece gate = Place();
        // The beam's top is the line renderer's second point, whose y follows the 100 m setting.
        Assert.Equal(100f, gate.GetComponentInChildren<FortressBeacon>().GetComponent<LineRenderer>().GetPosition(1).y);
    }

    // ---- Helicopter and dry docks ----

    [Fact]
    public void Hoist_TakesTheNextOpenDock()
    {
        DockGatePiece gate = Place();
        DryDockedShip(gate, 0);
        Ship ship = MooredShip(gate);

        ExampleHost.Use(gate, KeyCode.LeftAlt);
        Assert.True(RunUntil(() => HeliBack(gate)));

        Assert.Same(ship, gate.DryDocks[1].DryDockedShip);
    }

    [Fact]
    public void Hoist_IsRefusedWhenAllFourDocksAreOccupied()
    {
        DockGatePiece gate = Place();
        for (int i = 0; i < 4; i++) DryDockedShip(gate, i);
        Ship ship = MooredShip(gate);

        // Interact with alt set is the alt-use. It returns false, prints the message, leaves the
        // helicopter idle and keeps the ship at the inner berth.
        string log = Capture(() => Assert.False(gate.Interact(ExampleHost.LocalPlayer, false, true)));

        Assert.Contains("All 4 Dry Docks are currently occupied!", log);
        Assert.False(gate.Helicopter.IsBusy);
        AssertNear(gate.GetInnerBerthPosition(), ship.transform.position);
    }

    /// <summary>
    /// The tuner's dock number counts from 1, so 3 means index 2. Non-numeric text and 9, beyond
    /// the four docks, both fall back to the first open dock, index 0.
    /// </summary>
    [Theory]
    [InlineData("3", 2)]
    [InlineData("abc", 0)]
    [InlineData("9", 0)]
    public void TunerHoist_GoesToTheNamedDockOrElseTheNextOpenOne(string dockParameter, int expectedDock)
    {
        DockGatePiece gate = Place();
        Ship ship = MooredShip(gate);

        Post("/hoist?dock=" + dockParameter);
        Assert.True(RunUntil(() => HeliBack(gate)));

        Assert.Same(ship, gate.DryDocks[expectedDock].DryDockedShip);
    }

    [Theory]
    [InlineData("/launch?dock=3", 2)]
    [InlineData("/launch", 0)]
    public void TunerLaunch_TakesTheNamedDockOrElseTheFirstOccupied(string path, int launchedDock)
    {
        DockGatePiece gate = Place();
        Ship first = DryDockedShip(gate, 0), third = DryDockedShip(gate, 2);
        // A second fortress 500 m away holds its own docked ship, which must stay put while the
        // tuner launches from the first fortress.
        DockGatePiece other = ExampleHost.PlaceFortress(ExampleHost.AimPoint + Vector3.right * 500f);
        Ship otherShip = DryDockedShip(other, 0);

        Post(path);
        Assert.True(RunUntil(() => HeliBack(gate)));
        Assert.Same(otherShip, other.DryDocks[0].DryDockedShip);

        Ship launched = launchedDock == 0 ? first : third;
        Assert.Null(gate.DryDocks[launchedDock].DryDockedShip);
        // The expression 2 - launchedDock picks the other occupied dock (2 when dock 0 was
        // launched, 0 when dock 2 was), and that dock must keep its ship.
        Assert.Same(launchedDock == 0 ? third : first, gate.DryDocks[2 - launchedDock].DryDockedShip);
        AssertNear(gate.GetInnerBerthPosition(), launched.transform.position);
    }

    [Theory]
    [InlineData("moored away from the berth", true)]
    [InlineData("near the berth without mooring", true)]
    [InlineData("dry-docked", false)]
    public void MooredShip_IsFoundByMooringOrDistanceButNotInADryDock(string how, bool found)
    {
        // A ship 10 m from the berth is found by distance alone, and one locked to a mooring 60 m
        // away is found by its mooring. A ship in dock 3 is not returned even though it carries a
        // mooring.
        DockGatePiece gate = Place();
        Ship ship = how == "dry-docked" ? DryDockedShip(gate, 3) : ExampleHost.SpawnShip("Faering", gate.GetInnerBerthPosition() + Vector3.right * 10f);
        if (how == "moored away from the berth")
            ship.gameObject.AddComponent<ShipFortressMooring>().MooringLock(ship, gate, gate.GetInnerBerthPosition() + Vector3.right * 60f, Quaternion.identity);

        Assert.Equal(found ? ship : null, gate.FindMooredShip());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DryDock_RestoresTheHullOnlyWithAutoRepairOn(bool autoRepair)
    {
        if (!autoRepair) ReloadPlugin("6 - Dry Dock", "DryDockAutoRepair", "false");
        DockGatePiece gate = Place();
        Ship ship = DryDockedShip(gate, 0);
        ship.GetComponent<WearNTear>().ApplyDamage(500f);

        Run(1f);

        // With the stub formula (m_health − damage) / m_health, 50 % after 500 damage means
        // m_health is 1000. With auto repair on, one second in the dock brings the hull back to
        // 100 %, also reported as hp in /state.
        int hp = autoRepair ? 100 : 50;
        Assert.Equal(hp / 100f, ship.GetComponent<WearNTear>().GetHealthPercentage());
        Assert.Equal(hp, (int)JObject.Parse(Get("/state"))["docks"][0]["hp"]);
    }

    // ---- Live Tuner ----

    [Fact]
    public void TunerApply_RetunesTheSettingsAndTheFortress()
    {
        RestoreSettingsAfterTest();
        DockGatePiece gate = Place();

        // The short keys retune the live fortress at once: gate model scale 100, dry dock scale
        // 20, pad x of 5, and an open height of 30. The portcullis reaches that height as 30 × 100
        // / 70 ≈ 42.86.
        Post("/apply", "{\"gscale\":100,\"gyo\":30,\"ds\":20,\"lpx\":5}");

        Assert.Equal(30f, DockFortressPlugin.GateOpenY.Value);
        Assert.Equal(100f, gate.transform.Find("DockGateModel").localScale.x, 3);
        Assert.Equal(20f, gate.DryDocks[3].transform.localScale.x);
        Assert.Equal(5f, gate.transform.Find("LandingPad").localPosition.x);
        ExampleHost.Use(gate);
        Run(4f);
        Assert.Equal(30f * 100f / 70f, gate.transform.Find("WaterGatePortcullis").localPosition.y, 2);
    }

    [Fact]
    public void TunerPage_KeepsASliderChangeWhenAReloadAnswersBeforeItIsApplied()
    {
        RestoreSettingsAfterTest();
        string page = Get("/");
        // The script is cut out after the first script tag (8 characters) and before the next
        // closing tag.
        string script = page.Substring(page.IndexOf("<script>") + 8).Split("</script>")[0];
        var browser = new Engine();
        // send is the host side of the fake fetch: a null body means a GET, and any other body a
        // POST whose answer text is returned.
        browser.SetValue("send", new System.Func<string, string, string>((path, body) =>
            body == null ? Get(path) : Post(path, body).Content.ReadAsStringAsync().Result));
        // The page's browser: elements, timers that fire when told, and fetch that sends at once but answers when told.
        browser.Execute(@"
            const elements = {}, timers = {}; let nextTimer = 1, answers = [];
            const document = { getElementById: id => elements[id] || (elements[id] = { value: '0', min: '-1000', max: '1000', style: {} }) };
            function setTimeout(f) { timers[nextTimer] = f; return nextTimer++; }
            function clearTimeout(t) { delete timers[t]; }
            function setInterval() {}
            function fetch(path, options) {
              const text = send(path, options ? options.body : null);
              return new Promise(resolve => answers.push(() => resolve({ json: async () => JSON.parse(text) })));
            }
            function answer() { answers.splice(0).forEach(f => f()); }
            function fireTimers() { Object.values(timers).forEach(f => f()); }");
        // Running the page and answering at once settles its first requests, so only the steps
        // below are pending.
        browser.Execute(script).Execute("answer()");

        browser.Execute("load()"); // the periodic reload is asked for
        browser.Execute("elements.gx.value = '5'; elements.gx.oninput()"); // the user moves a slider
        browser.Execute("answer()"); // the reload answers before the change is applied
        browser.Execute("fireTimers()");

        // The stale reload answer arrives while the slider change waits on its timer. Firing the
        // timers must still post gx as 5.
        Assert.Equal(5f, DockFortressPlugin.GateCenterX.Value);
    }

    [Fact]
    public void TunerSave_WritesTheConfigFileThatTheNextLoadReads()
    {
        RestoreSettingsAfterTest();
        // Only /apply changes the live value, and /save writes it to the file. ReloadKeepingConfig
        // loads from that file, so -5.5 after the reload comes from disk.
        Post("/apply", "{\"gx\":-5.5}");

        Post("/save");
        Assert.Contains("GateCenterX = -5.5", File.ReadAllText(ConfigPath));
        ReloadKeepingConfig();

        Assert.Equal(-5.5f, DockFortressPlugin.GateCenterX.Value);
    }

    [Fact]
    public void TunerTugIn_SendsTheTugForTheNearestShip()
    {
        DockGatePiece gate = Place();
        // Neither ship has the player aboard, so auto escort ignores both. The tuner picks the
        // nearer one, 60 m against 150 m, and the tug is already heading out after Post's single
        // frame.
        SeawardShip(gate, 150f, playerOnBoard: false);
        Ship near = SeawardShip(gate, 60f, playerOnBoard: false);

        Post("/tugin");

        Assert.Equal(DockTugboat.TugState.DeployingOutStraight, gate.Tugboat.State);
        Assert.Same(near, gate.Tugboat.TargetShip);
    }

    [Fact]
    public void TunerEscortOut_TowsTheMooredShipOut()
    {
        DockGatePiece gate = Place();
        Ship ship = MooredShip(gate);

        Post("/tugout");

        Assert.Equal(DockTugboat.TugState.DepartingEscortStraight, gate.Tugboat.State);
        Assert.Same(ship, gate.Tugboat.TargetShip);
    }

    [Theory]
    [InlineData("GET", "/toggle", null, HttpStatusCode.Forbidden)]
    [InlineData("POST", "/toggle", "http://example.com", HttpStatusCode.Forbidden)]
    [InlineData("POST", "/nowhere", null, HttpStatusCode.NotFound)]
    public void Tuner_RefusesActionsByGetOrFromAForeignOriginAndUnknownPaths(string method, string path, string origin, HttpStatusCode status)
    {
        DockGatePiece gate = Place();

        // A GET on an action route and a POST with a foreign Origin get 403, and an unknown path
        // gets 404. A frame is stepped after the GET too, so the closed gates show that no request
        // toggled them.
        HttpStatusCode answer = method == "GET" ? Http.Send(new HttpRequestMessage(HttpMethod.Get, path)).StatusCode : Post(path, "", origin).StatusCode;
        EngineLoop.Step(FrameStep);

        Assert.Equal(status, answer);
        Assert.False(gate.GatesOpen);
    }

    // ---- Models ----

    private static string WriteGlb(string name, string json, byte[] bin, uint magic = 0x46546C67)
    {
        // JSON is padded with spaces to a multiple of four bytes; for example, 10 characters
        // become (10 + 3) / 4 × 4 = 12. The header with version 2 comes first, then the JSON chunk
        // and, unless bin is null, the binary chunk, each led by its length and type.
        byte[] jsonBytes = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        var data = new MemoryStream();
        var w = new BinaryWriter(data);
        w.Write(magic); w.Write(2u); w.Write(0u);
        w.Write((uint)jsonBytes.Length); w.Write(0x4E4F534Au); w.Write(jsonBytes);
        if (bin != null) { w.Write((uint)bin.Length); w.Write(0x004E4942u); w.Write(bin); }
        // A fresh GUID in the temp file name keeps cases and runs from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), "dockfortress-" + name + "-" + System.Guid.NewGuid() + ".glb");
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>
    /// The single root node, Hull, sits at (1, 2, 3), turned 90° about Y and scaled by 2, with a
    /// child Mast at (0, 1, 0) that carries the mesh. The 36-byte view holds three positions of
    /// three 4-byte floats, and the 6-byte view holds three 2-byte indices.
    /// </summary>
    private const string TriangleGltf =
        "{\"scenes\":[{\"nodes\":[0]}],\"nodes\":[" +
        "{\"name\":\"Hull\",\"translation\":[1,2,3],\"rotation\":[0,0.7071068,0,0.7071068],\"scale\":[2,2,2],\"children\":[1]}," +
        "{\"name\":\"Mast\",\"translation\":[0,1,0],\"mesh\":0}]," +
        "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}]," +
        "\"bufferViews\":[{\"byteOffset\":0,\"byteLength\":36},{\"byteOffset\":36,\"byteLength\":6}]," +
        "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3},{\"bufferView\":1,\"componentType\":5123,\"count\":3}]}";

    /// <summary>
    /// Writes the vertices (0,0,0), (1,0,0) and (0,0,1), then the indices 0, 1, 2. The trailing 0
    /// lies beyond the 6-byte index view and brings the chunk to 44 bytes, a multiple of four.
    /// </summary>
    private static byte[] TriangleBin()
    {
        var data = new MemoryStream();
        var w = new BinaryWriter(data);
        foreach (float f in new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f }) w.Write(f);
        foreach (ushort i in new ushort[] { 0, 1, 2, 0 }) w.Write(i);
        return data.ToArray();
    }

    [Fact]
    public void Glb_KeepsTheHierarchyTransformsAndMeshes()
    {
        GameObject model = DockFortressGlb.Load(WriteGlb("triangle", TriangleGltf, TriangleBin()), null, "Boat");

        Transform hull = model.transform.Find("Hull");
        Transform mast = model.transform.Find("Hull/Mast");
        // glTF is right-handed, Unity left-handed: the file's X is mirrored.
        AssertNear(new Vector3(-1f, 2f, 3f), hull.localPosition);
        AssertNear(new Vector3(2f, 2f, 2f), hull.localScale);
        // The mast's world position is (-1, 2, 3) + hull rotation × 2 × (0, 1, 0) = (-1, 4, 3).
        AssertNear(new Vector3(-1f, 4f, 3f), mast.position);
        // Mirroring turns the file's 90° about Y into -90°, which sends +x to +z. The mast point
        // (1, 0, 0) is (1, 1, 0) in the hull, scaled to (2, 2, 0), turned to (0, 2, 2), and
        // shifted by (-1, 2, 3) to give (-1, 4, 5).
        AssertNear(new Vector3(-1f, 4f, 5f), mast.TransformPoint(new Vector3(1f, 0f, 0f)));
        Mesh mesh = mast.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(3, mesh.vertices.Length);
        AssertNear(new Vector3(-1f, 0f, 0f), mesh.vertices[1]);
        // The mesh must hold the triangle twice: once as read and once with its winding reversed.
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 1 }, mesh.triangles);
    }

    [Theory]
    [InlineData("bad header")]
    [InlineData("no BIN chunk")]
    [InlineData("missing file")]
    public void Glb_RefusesABadFile(string fault)
    {
        // A wrong magic number, a file without a binary chunk and a path no test writes must each
        // make Load return null.
        string path =
            fault == "bad header" ? WriteGlb("header", TriangleGltf, TriangleBin(), magic: 0x12345678) :
            fault == "no BIN chunk" ? WriteGlb("nobin", TriangleGltf, null) :
            Path.Combine(Path.GetTempPath(), "dockfortress-none.glb");

        Assert.Null(DockFortressGlb.Load(path, null, "Broken"));
    }
}
