/*
 * Builds and runs a large waterside gate piece that holds a lowering portcullis, a beacon, four
 * dry-dock basins, a landing pad with a helicopter and an escort tugboat. Setup runs on the piece
 * prefab: it parents and scales the gate model, places the pad, helicopter and dock clones, and
 * gives their meshes solid colliders. Awake on each placed copy snaps it to the water surface,
 * removes older named children, then builds the portcullis, beacon, dock areas and helicopter.
 * m_pieceScale divided by 70 scales every config offset used for the portcullis, beacon, tug berth
 * and gate position. Each frame, Update eases the portcullis toward the state in m_gatesOpen, and
 * once a second it looks for inbound ships. Interact sends the use key to the helicopter (Alt), to
 * a tug departure (Shift) or to a gate toggle.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DockFortress
{
    /// <summary>
    /// A stationary custom defensive-gate piece.
    /// Acts as:
    /// - a Beacon/tower holder,
    /// - a player-activated water gate (use key lowers/raises a blocking portcullis).
    /// </summary>
    public class DockGatePiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Static list of enabled gate pieces: OnEnable adds each piece once and OnDisable removes
        /// it.
        /// </summary>
        public static readonly List<DockGatePiece> Instances = new List<DockGatePiece>();

        /// <summary>
        /// Local positions of the 4 dry dock basins relative to the gate piece.
        /// Port (Left: -X) quay: X = -46m: Dry Bay 1 (Z = 16m), Dry Bay 2 (Z = 48m)
        /// Starboard (Right: +X) quay: X = +38m: Dry Bay 3 (Z = 16m), Dry Bay 4 (Z = 48m)
        /// </summary>
        public static readonly Vector3[] DefaultDockPositions = new Vector3[]
        {
            new Vector3(-46f, 0f, 16f), // Basin 1: Port Front
            new Vector3(-46f, 0f, 48f), // Basin 2: Port Rear
            new Vector3( 38f, 0f, 16f), // Basin 3: Starboard Front
            new Vector3( 38f, 0f, 48f)  // Basin 4: Starboard Rear
        };

        /// <summary>
        /// Static positions for the 4 gantry cranes, located above their respective slips.
        /// </summary>
        public static readonly Vector3[] DefaultCranePositions = new Vector3[]
        {
            new Vector3(-23f, 0f, 16f),  // Crane 1: Port Front slip
            new Vector3(-23f, 0f, 48f),  // Crane 2: Port Rear slip
            new Vector3( 19f, 0f, 16f),  // Crane 3: Starboard Front slip
            new Vector3( 19f, 0f, 48f)   // Crane 4: Starboard Rear slip
        };

        /// <summary>
        /// Base rotations for the 4 cranes: port cranes 180°, starboard cranes 0°.
        /// </summary>
        public static readonly float[] DefaultCraneBaseAngles = new float[]
        {
            180f,  // Crane 1: Port Front
            180f,  // Crane 2: Port Rear
              0f,  // Crane 3: Starboard Front
              0f   // Crane 4: Starboard Rear
        };

        /// <summary>
        /// Indexed in step with DefaultDockPositions, so label i names the basin placed at position
        /// i; Awake passes it to DryDockArea.Setup.
        /// </summary>
        public static readonly string[] DockLabels = new string[]
        {
            "Port Front",
            "Port Rear",
            "Starboard Front",
            "Starboard Rear"
        };

        /// <summary>
        /// Filled by Awake in dock order 1 to 4; a dock with no child and no model to clone is
        /// skipped, so the list can hold fewer than four entries.
        /// </summary>
        private readonly List<DryDockArea> m_dryDocks = new List<DryDockArea>();

        /// <summary>
        /// Static originating prefab setup that bypasses Jotunn's deferred dynamic prefab instantiation.
        /// Directly embeds meshes and colliders into the piece prefab before Jotunn makes it available to the Hammer build menu.
        /// </summary>
        public static void Setup(GameObject piecePrefab, GameObject gateModel, GameObject tugModel, GameObject heliModel, GameObject padModel, GameObject drydockModel, float scale = 88f)
        {
            // Without a prefab or gate model nothing is attached and no DockGatePiece is added;
            // the pad, helicopter and dry-dock models are each optional.
            if (piecePrefab == null || gateModel == null)
            {
                return;
            }

            // 1. Attach visual model directly as child of prefab
            gateModel.transform.SetParent(piecePrefab.transform, false);
            gateModel.transform.localPosition = Vector3.zero;
            gateModel.transform.localRotation = Quaternion.identity;

            // Physically scales the geometry by calculating its raw span to reach the target width span
            Renderer[] framingRenderers = gateModel.GetComponentsInChildren<Renderer>(true);
            // Merges all renderer bounds, inactive ones included, into one box; with no renderers
            // the empty Bounds has zero size, so rawSpan is 0.
            Bounds framingBounds = framingRenderers.Length > 0 ? framingRenderers[0].bounds : new Bounds();
            for (int i = 1; i < framingRenderers.Length; i++)
            {
                framingBounds.Encapsulate(framingRenderers[i].bounds);
            }
            // Only the wider horizontal extent counts; height is ignored, so a tall, narrow model
            // is scaled by its footprint alone.
            float rawSpan = Mathf.Max(framingBounds.size.x, framingBounds.size.z);
            // A span over 10 m is scaled to reach the target width, for example a 40 m span with
            // scale 88 gives 2.2; a span of 10 m or less uses the target itself as the multiplier.
            float effectiveScale = rawSpan > 10f ? (scale / rawSpan) : scale;
            gateModel.transform.localScale = Vector3.one * effectiveScale;

            Jotunn.Logger.LogInfo($"Dock Fortress: gate model raw span = {rawSpan:F2}m, effective scale = {effectiveScale:F3} (target = {scale}m).");

            // 2. Add static meshes and colliders directly to visual mesh renderers in the prefab hierarchy
            int pieceLayer = LayerMask.NameToLayer("piece");
            // NameToLayer returns -1 for an unknown layer name, so the default layer 0 is used
            // instead.
            if (pieceLayer < 0) pieceLayer = 0;

            // Each child mesh gets a solid, non-convex collider built from its own mesh; an
            // existing MeshCollider is reused, so running this again does not stack colliders.
            foreach (MeshFilter mf in gateModel.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh != null)
                {
                    mf.gameObject.layer = pieceLayer;
                    MeshCollider mc = mf.gameObject.GetComponent<MeshCollider>();
                    if (mc == null)
                    {
                        mc = mf.gameObject.AddComponent<MeshCollider>();
                    }
                    mc.sharedMesh = mf.sharedMesh;
                    mc.convex = false;
                    mc.isTrigger = false;
                    mc.enabled = true;
                }
            }

            // Setup landing pad
            if (padModel != null)
            {
                padModel.name = "LandingPad";
                padModel.transform.SetParent(piecePrefab.transform, false);
                // The pad's position, scale and yaw come from the plugin config values as they
                // stand when Setup runs.
                padModel.transform.localPosition = new Vector3(DockFortressPlugin.LandingPadPosX.Value, DockFortressPlugin.LandingPadPosY.Value, DockFortressPlugin.LandingPadPosZ.Value);
                padModel.transform.localScale = Vector3.one * DockFortressPlugin.LandingPadScale.Value;
                padModel.transform.localRotation = Quaternion.Euler(0f, DockFortressPlugin.LandingPadAngle.Value, 0f);
                padModel.layer = pieceLayer;

                foreach (MeshFilter mf in padModel.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh != null)
                    {
                        mf.gameObject.layer = pieceLayer;
                        MeshCollider mc = mf.gameObject.GetComponent<MeshCollider>();
                        if (mc == null)
                        {
                            mc = mf.gameObject.AddComponent<MeshCollider>();
                        }
                        mc.sharedMesh = mf.sharedMesh;
                        mc.convex = false;
                        mc.isTrigger = false;
                        mc.enabled = true;
                    }
                }
            }

            // Setup helicopter model
            if (heliModel != null)
            {
                heliModel.name = "DockHelicopter";
                heliModel.transform.SetParent(piecePrefab.transform, false);
                
                // The helicopter sits on the pad deck: pad centre plus the deck height from
                // GetPadDeckOffset, for example 0.28 m up on a procedural pad at scale 2.
                Vector3 padCenterStatic = padModel != null ? padModel.transform.localPosition : new Vector3(DockFortressPlugin.LandingPadPosX.Value, DockFortressPlugin.LandingPadPosY.Value, DockFortressPlugin.LandingPadPosZ.Value);
                float deckOffsetStatic = GetPadDeckOffset(padModel, DockFortressPlugin.LandingPadScale.Value);

                heliModel.transform.localPosition = padCenterStatic + Vector3.up * deckOffsetStatic;
                heliModel.transform.localScale = Vector3.one * DockFortressPlugin.HelicopterScale.Value;
                heliModel.transform.localRotation = Quaternion.identity;
            }

            // Setup 4 cloned Dry Dock Basins
            if (drydockModel != null)
            {
                // Four basins are placed at the fixed DefaultDockPositions and share one config
                // scale and yaw.
                for (int i = 0; i < 4; i++)
                {
                    // The first pass uses the passed model itself and the next three use copies of
                    // it, so the caller's object becomes DryDock_1.
                    GameObject clone = (i == 0) ? drydockModel : Object.Instantiate<GameObject>(drydockModel);
                    clone.name = $"DryDock_{i + 1}";
                    clone.transform.SetParent(piecePrefab.transform, false);
                    clone.transform.localPosition = DefaultDockPositions[i];
                    clone.transform.localScale = Vector3.one * DockFortressPlugin.DryDockScale.Value;
                    clone.transform.localRotation = Quaternion.Euler(0f, DockFortressPlugin.DryDockAngle.Value, 0f);

                    clone.layer = pieceLayer;

                    // Only the first mesh found in each clone gets a collider here; Awake later
                    // covers the other meshes under children whose names start with DryDock.
                    MeshFilter mf = clone.GetComponentInChildren<MeshFilter>(true);
                    if (mf != null && mf.sharedMesh != null)
                    {
                        MeshCollider mc = mf.gameObject.GetComponent<MeshCollider>();
                        if (mc == null)
                        {
                            mc = mf.gameObject.AddComponent<MeshCollider>();
                        }
                        mc.sharedMesh = mf.sharedMesh;
                        mc.convex = false;
                        mc.isTrigger = false;
                        mc.enabled = true;
                    }
                }
            }

            // Statically append the main logic component to the prefab
            var comp = piecePrefab.AddComponent<DockGatePiece>();
            // m_rawSpan lets UpdateGateScale rescale the model later without measuring it again.
            comp.m_pieceScale = scale;
            comp.m_rawSpan = rawSpan;
            comp.m_tugModelPrefab = tugModel;
            comp.m_heliModelPrefab = heliModel;
            comp.m_padModelPrefab = padModel;
            comp.m_drydockModelPrefab = drydockModel;
        }

        /// <summary>
        /// Awake overwrites this with the GateScale config value; every placement uses it as
        /// m_pieceScale / 70, so 70 leaves config offsets unchanged and 88 multiplies them by about
        /// 1.257.
        /// </summary>
        private float m_pieceScale = 88f;
        private GameObject m_portcullisObj;
        private BoxCollider m_portcullisCollider;
        /// <summary>
        /// Local positions computed by RebuildPortcullis; Update moves the portcullis between them.
        /// </summary>
        private Vector3 m_portcullisClosedPos;
        private Vector3 m_portcullisOpenPos;
        private bool m_gatesOpen;
        /// <summary>
        /// Moved by Update at 0.35 per second, so a full open or close takes about 2.9 seconds.
        /// </summary>
        private float m_gateAnimProgress; // 0 = closed, 1 = open
        private FortressBeacon m_beacon;
        private DockTugboat m_tugboat;
        private GameObject m_tugModelPrefab;

        public DockTugboat Tugboat { get { return m_tugboat; } }

        private DockHelicopter m_helicopter;
        private GameObject m_heliModelPrefab;
        private GameObject m_padModelPrefab;
        private GameObject m_drydockModelPrefab;

        public DockHelicopter Helicopter { get { return m_helicopter; } }

        public DockCrane Crane { get { return null; } }

        public List<DryDockArea> DryDocks { get { return m_dryDocks; } }

        public DryDockArea DryDock
        {
            // The first basin in the list, or null when no basin was set up.
            get { return m_dryDocks.Count > 0 ? m_dryDocks[0] : null; }
        }

        /// <summary>
        /// Adds up frame time; once it reaches ScanInterval it is reset to zero, and the fraction
        /// past one second is dropped.
        /// </summary>
        private float m_scanTimer;
        private const float ScanInterval = 1.0f;
        /// <summary>
        /// Read from config on each access, so a changed detection range applies at the next scan.
        /// </summary>
        private static float DetectionRange => DockFortressPlugin.DetectionRange.Value;

        public bool GatesOpen
        {
            get { return m_gatesOpen; }
        }

        /// <summary>
        /// Lifecycle Awake that cleans up legacy parts and sets up the portcullis, beacon, 4 dry dock basins, landing pad and helicopter.
        /// </summary>
        private void Awake()
        {
            // The scale is taken from config before any step below derives positions from it.
            m_pieceScale = DockFortressPlugin.GateScale.Value;

            // Anchor Dock Gate to runtime sea surface
            Vector3 cpos = transform.position;
            // Starts from the global sea level (30 when ZoneSystem is not ready), then prefers the
            // liquid height sampled at the piece centre when that sample is above -1000.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float liquidAtCenter = Floating.GetLiquidLevel(cpos, 1f, LiquidType.All);
            if (liquidAtCenter > -1000f) waterLevel = liquidAtCenter;
            // The piece is moved only when it sits more than 5 cm off the water, which avoids
            // rewriting its position for tiny differences.
            if (Mathf.Abs(cpos.y - waterLevel) > 0.05f)
            {
                transform.position = new Vector3(cpos.x, waterLevel, cpos.z);
            }

            // Clean up prefab's embedded static gameobjects and legacy colliders
            foreach (Collider col in GetComponents<Collider>())
            {
                DestroyImmediate(col);
            }
            foreach (MeshFilter mf in GetComponents<MeshFilter>())
            {
                DestroyImmediate(mf);
            }

            // Destroy legacy static quay wall colliders from early prefab versions
            string[] deprecatedQuayColliders = new string[] { "FrontQuayCollider", "LeftPierCollider", "RightPierCollider", "LeftBastionCollider", "RightBastionCollider" };
            // Destroy is deferred, so these named children go at the end of the frame and not in
            // the middle of Awake.
            foreach (string colName in deprecatedQuayColliders)
            {
                Transform c = transform.Find(colName);
                if (c != null)
                {
                    Destroy(c.gameObject);
                }
            }

            Transform oldDockCrane = transform.Find("DockCrane");
            if (oldDockCrane != null)
            {
                DestroyImmediate(oldDockCrane.gameObject);
            }
            // Clears numbered crane children DockCrane_1 through DockCrane_8.
            for (int ci = 1; ci <= 8; ci++)
            {
                Transform oldDockCranei = transform.Find("DockCrane_" + ci);
                if (oldDockCranei != null)
                {
                    DestroyImmediate(oldDockCranei.gameObject);
                }
            }

            // Destroy any serialized legacy helicopter colliders
            Transform oldHeliCol = transform.Find("DockHelicopter");
            if (oldHeliCol != null)
            {
                foreach (Collider c in oldHeliCol.GetComponentsInChildren<Collider>(true))
                {
                    DestroyImmediate(c);
                }
            }

            // Ensure the visual gate and dry dock models have their mesh colliders
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = 0;
            // Walks direct children only, and adds colliders under those whose names start with
            // DockGate or DryDock.
            foreach (Transform child in transform)
            {
                if (child.name == "DockGateModel" || child.name.StartsWith("DockGate") || child.name.StartsWith("DryDock"))
                {
                    foreach (MeshFilter mf in child.GetComponentsInChildren<MeshFilter>(true))
                    {
                        // Lamp meshes and the control podium get no collider, so they don't block
                        // movement.
                        if (mf.sharedMesh != null && !mf.gameObject.name.StartsWith("DryDockLamp") && mf.gameObject.name != "DryDockControlPodium")
                        {
                            mf.gameObject.layer = pieceLayer;
                            MeshCollider mc = mf.gameObject.GetComponent<MeshCollider>();
                            if (mc == null)
                            {
                                mc = mf.gameObject.AddComponent<MeshCollider>();
                            }
                            mc.sharedMesh = mf.sharedMesh;
                            mc.convex = false;
                            mc.isTrigger = false;
                            mc.enabled = true;
                        }
                    }
                }
            }

            // 1. Initialize the runtime-constructed iron portcullis bars
            try
            {
                // The portcullis is built before the beacon is attached, so m_beacon is still null
                // here and the beacon placement inside RebuildPortcullis is skipped on this first
                // call; a failure is logged and setup goes on.
                RebuildPortcullis(
                    DockFortressPlugin.GateCenterX.Value,
                    DockFortressPlugin.GateCenterZ.Value,
                    DockFortressPlugin.GateClosedY.Value,
                    DockFortressPlugin.GateOpenY.Value,
                    DockFortressPlugin.GateWidth.Value,
                    DockFortressPlugin.GateHeight.Value,
                    DockFortressPlugin.GateBarCount.Value,
                    DockFortressPlugin.BeaconPosX.Value,
                    DockFortressPlugin.BeaconPosY.Value,
                    DockFortressPlugin.BeaconPosZ.Value,
                    DockFortressPlugin.GateAngle.Value
                );
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("Dock Fortress: portcullis init warning: " + ex.Message);
            }

            // 2. Natively attach Beacon
            try
            {
                // Same scaling as RebuildPortcullis uses for the beacon: with scale 88 and a
                // config offset of (10, 5, 0) it lands at about (12.57, 6.29, 0), so a later
                // rebuild leaves it in place.
                float beaconScaleFactor = m_pieceScale / 70f;
                Vector3 beaconOffset = new Vector3(DockFortressPlugin.BeaconPosX.Value * beaconScaleFactor, DockFortressPlugin.BeaconPosY.Value * beaconScaleFactor, DockFortressPlugin.BeaconPosZ.Value * beaconScaleFactor);
                m_beacon = FortressBeacon.Attach(gameObject, beaconOffset, DockFortressPlugin.BeaconHeight.Value);
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError("Dock Fortress: beacon attach exception: " + ex);
            }

            // 3. Initialize the 4 DryDockAreas
            try
            {
                m_dryDocks.Clear();
                // Each dock n reuses an existing DryDock_n child, such as one placed by Setup;
                // otherwise a new one is cloned from the model and placed like Setup does it.
                for (int i = 0; i < 4; i++)
                {
                    int index = i + 1;
                    string dockName = "DryDock_" + index;
                    Transform dockTransform = transform.Find(dockName);
                    DryDockArea area;

                    // The model stored on this component comes first, then the plugin-wide
                    // dry-dock source; when both are null and no child exists, the dock is
                    // skipped.
                    GameObject basePrefab = m_drydockModelPrefab != null ? m_drydockModelPrefab : DockFortressPlugin.DrydockModelSource;

                    if (dockTransform != null)
                    {
                        area = DryDockArea.Setup(dockTransform.gameObject, this, index, DockLabels[i]);
                    }
                    else if (basePrefab != null)
                    {
                        GameObject dockObj = GameObject.Instantiate<GameObject>(basePrefab, transform);
                        dockObj.name = dockName;
                        dockObj.transform.localPosition = DefaultDockPositions[i];
                        dockObj.transform.localScale = Vector3.one * DockFortressPlugin.DryDockScale.Value;
                        dockObj.transform.localRotation = Quaternion.Euler(0f, DockFortressPlugin.DryDockAngle.Value, 0f);

                        area = DryDockArea.Setup(dockObj, this, index, DockLabels[i]);
                    }
                    else
                    {
                        continue;
                    }
                    m_dryDocks.Add(area);
                }
                Jotunn.Logger.LogInfo($"Dock Fortress: initialized {m_dryDocks.Count} dry dock basins.");
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("Dock Fortress: dry docks init warning: " + ex.Message);
            }

            // 4. Delete legacy static central crane if it exists
            Transform dockCraneTransform = transform.Find("DockCrane");
            if (dockCraneTransform != null)
            {
                DestroyImmediate(dockCraneTransform.gameObject);
            }
            for (int ci = 1; ci <= 8; ci++)
            {
                Transform oldDockCranei = transform.Find("DockCrane_" + ci);
                if (oldDockCranei != null)
                {
                    DestroyImmediate(oldDockCranei.gameObject);
                }
            }

            // 5. Setup Landing Pad and Helicopter
            try
            {
                // An existing LandingPad child is reused; otherwise one is cloned from this
                // component's pad model or the plugin source and placed from config.
                Transform padTransform = transform.Find("LandingPad");
                GameObject padObj = padTransform != null ? padTransform.gameObject : null;
                if (padObj == null)
                {
                    GameObject basePrefab = m_padModelPrefab != null ? m_padModelPrefab : DockFortressPlugin.LandingPadModelSource;
                    if (basePrefab != null)
                    {
                        padObj = GameObject.Instantiate<GameObject>(basePrefab, transform);
                        padObj.name = "LandingPad";
                        padObj.transform.localPosition = new Vector3(DockFortressPlugin.LandingPadPosX.Value, DockFortressPlugin.LandingPadPosY.Value, DockFortressPlugin.LandingPadPosZ.Value);
                        padObj.transform.localScale = Vector3.one * DockFortressPlugin.LandingPadScale.Value;
                        padObj.transform.localRotation = Quaternion.Euler(0f, DockFortressPlugin.LandingPadAngle.Value, 0f);
                    }
                }

                Transform heliTransform = transform.Find("DockHelicopter");
                GameObject heliObj = heliTransform != null ? heliTransform.gameObject : null;
                if (heliObj == null)
                {
                    GameObject basePrefab = m_heliModelPrefab != null ? m_heliModelPrefab : DockFortressPlugin.HelicopterModelSource;
                    if (basePrefab != null)
                    {
                        heliObj = GameObject.Instantiate<GameObject>(basePrefab, transform);
                        heliObj.name = "DockHelicopter";
                        
                        // Position on the pad deck by dynamic deck offset
                        Vector3 dynamicPadCenter = padObj != null ? padObj.transform.localPosition : new Vector3(DockFortressPlugin.LandingPadPosX.Value, DockFortressPlugin.LandingPadPosY.Value, DockFortressPlugin.LandingPadPosZ.Value);
                        float deckOffset = GetPadDeckOffset(padObj, DockFortressPlugin.LandingPadScale.Value);
                        heliObj.transform.localPosition = dynamicPadCenter + Vector3.up * deckOffset;
                        heliObj.transform.localScale = Vector3.one * DockFortressPlugin.HelicopterScale.Value;
                        heliObj.transform.localRotation = Quaternion.identity;
                    }
                }

                if (heliObj != null)
                {
                    // Destroy any embedded colliders to avoid hull collisions on deck
                    foreach (Collider c in heliObj.GetComponentsInChildren<Collider>(true))
                    {
                        DestroyImmediate(c);
                    }

                    // The anchor is the deck top in world space: pad position plus the pad's up
                    // axis times the deck offset; with no pad the helicopter's current pose is
                    // used.
                    float deckOffsetSetup = GetPadDeckOffset(padObj, DockFortressPlugin.LandingPadScale.Value);
                    Vector3 padCenterPos = padObj != null ? (padObj.transform.position + padObj.transform.up * deckOffsetSetup) : heliObj.transform.position;
                    Quaternion padCenterRot = padObj != null ? padObj.transform.rotation : heliObj.transform.rotation;

                    m_helicopter = DockHelicopter.Setup(heliObj, this, padCenterPos, padCenterRot);
                    Jotunn.Logger.LogInfo("Dock Fortress: Sky-Crane Helicopter initialized on central landing pad.");
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("Dock Fortress: helicopter init warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Calculates the walkable deck top Y-offset above the pad center.
        /// </summary>
        public static float GetPadDeckOffset(GameObject padObj, float padScale)
        {
            // With no pad the offset is a fixed 0.4 m; otherwise it grows with pad scale, for
            // example at scale 3 it is 0.42 m for a procedural pad and 1.23 m for any other pad.
            if (padObj == null) return 0.4f;
            // A pad counts as procedural when its name contains that word or it has a DeckDisk
            // child.
            if (padObj.name.Contains("Procedural") || padObj.transform.Find("DeckDisk") != null)
            {
                return 0.14f * padScale; // Flat procedural pad (renamed LandingPad, known by its deck disk)
            }
            return 0.41f * padScale; // Taller 3D landing stage platform
        }

        /// <summary>
        /// Live-updates the coordinates and scale of the landing pad and helicopter model without wiping save game state.
        /// </summary>
        public void UpdateHelicopter(float padX, float padY, float padZ, float padScale, float heliScale)
        {
            // Only the pad's position and scale change; its rotation stays as placed.
            Transform padTransform = transform.Find("LandingPad");
            if (padTransform != null)
            {
                padTransform.localPosition = new Vector3(padX, padY, padZ);
                padTransform.localScale = Vector3.one * padScale;
            }

            if (m_helicopter != null)
            {
                // The helicopter is rescaled and given the new deck-top anchor; where it actually
                // moves to is left to DockHelicopter.SetPadTransform.
                m_helicopter.transform.localScale = Vector3.one * heliScale;
                float deckOffset = GetPadDeckOffset(padTransform != null ? padTransform.gameObject : null, padScale);
                // With no pad, the anchor falls back to the piece origin and rotation.
                Vector3 padCenterPos = padTransform != null ? (padTransform.position + padTransform.up * deckOffset) : transform.position;
                Quaternion padCenterRot = padTransform != null ? padTransform.rotation : transform.rotation;
                m_helicopter.SetPadTransform(padCenterPos, padCenterRot);
            }
        }

        /// <summary>
        /// Live-updates the transforms and scaling of the 4 dry dock basins in-place without wiping save state.
        /// </summary>
        public void UpdateDryDocks(float scale, float angle)
        {
            // Bounded by both the basin list and the default positions; each basin keeps its fixed
            // base position and takes the new shared scale and yaw.
            for (int i = 0; i < m_dryDocks.Count && i < DefaultDockPositions.Length; i++)
            {
                if (m_dryDocks[i] != null)
                {
                    Vector3 basePos = DefaultDockPositions[i];
                    m_dryDocks[i].UpdateTransform(basePos.x, basePos.y, basePos.z, scale, angle);
                }
            }
        }

        /// <summary>
        /// Dynamically applies a new uniform geometric scale to the Dock Gate configuration.
        /// </summary>
        public void UpdateGateScale(float newScale)
        {
            m_pieceScale = newScale;

            // Update model scale proportionally to its raw span
            Transform modelTransform = transform.Find("DockGateModel");
            if (modelTransform != null)
            {
                // With no stored span, it is measured again: the current bounds divided by the
                // current local scale. For example, 110 m at scale 2.5 gives 44 m, so a new scale
                // of 88 sets 2.0.
                if (m_rawSpan <= 0.01f)
                {
                    Renderer[] renderers = modelTransform.GetComponentsInChildren<Renderer>(true);
                    Bounds bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds();
                    for (int i = 1; i < renderers.Length; i++)
                    {
                        bounds.Encapsulate(renderers[i].bounds);
                    }

                    float currentScale = modelTransform.localScale.x > 0.001f ? modelTransform.localScale.x : 1.0f;
                    m_rawSpan = Mathf.Max(bounds.size.x, bounds.size.z) / currentScale;
                }
                // Uses the same rule as Setup, so a span of 10 m or less makes the new scale the
                // multiplier itself.
                float baseScale = m_rawSpan > 10f ? (newScale / m_rawSpan) : newScale;
                modelTransform.localScale = Vector3.one * baseScale;
            }

            // Rebuild steel portcullis structures
            RebuildPortcullis(
                DockFortressPlugin.GateCenterX.Value,
                DockFortressPlugin.GateCenterZ.Value,
                DockFortressPlugin.GateClosedY.Value,
                DockFortressPlugin.GateOpenY.Value,
                DockFortressPlugin.GateWidth.Value,
                DockFortressPlugin.GateHeight.Value,
                DockFortressPlugin.GateBarCount.Value,
                DockFortressPlugin.BeaconPosX.Value,
                DockFortressPlugin.BeaconPosY.Value,
                DockFortressPlugin.BeaconPosZ.Value,
                DockFortressPlugin.GateAngle.Value
            );
        }

        /// <summary>
        /// Toggles the gate state to open or closed.
        /// </summary>
        public void ToggleGateState()
        {
            // Flips the flag only, with no sound or log; Update moves the portcullis toward the
            // new state from the next frame.
            m_gatesOpen = !m_gatesOpen;
        }

        /// <summary>
        /// Rebuilds or refreshes all steel portcullis parts and colliders natively along the dynamic gate coordinates.
        /// </summary>
        public void RebuildPortcullis(float cx, float cz, float closedY, float openY, float width, float height, int barCount, float beaconX, float beaconY, float beaconZ, float gateAngle = 0f)
        {
            // Config coordinates are scaled together; at piece scale 70 the factor is 1 and the
            // closed and open positions equal the config values.
            float scaleFactor = m_pieceScale / 70f;
            m_portcullisClosedPos = new Vector3(cx * scaleFactor, closedY * scaleFactor, cz * scaleFactor);
            m_portcullisOpenPos = new Vector3(cx * scaleFactor, openY * scaleFactor, cz * scaleFactor);

            // Destroy is deferred, so the old portcullis stays visible until the end of the frame
            // while the new one is built now.
            if (m_portcullisObj != null)
            {
                Destroy(m_portcullisObj);
                m_portcullisObj = null;
            }

            m_portcullisObj = new GameObject("WaterGatePortcullis");
            m_portcullisObj.transform.SetParent(transform, false);
            // The new object starts at the endpoint for the current state; Update then places it
            // again from m_gateAnimProgress.
            m_portcullisObj.transform.localPosition = m_gatesOpen ? m_portcullisOpenPos : m_portcullisClosedPos;
            m_portcullisObj.transform.localRotation = Quaternion.Euler(0f, gateAngle, 0f);

            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer < 0) pieceLayer = 0;
            m_portcullisObj.layer = pieceLayer;

            // One box, as wide and tall as the gate and 1.8 units thick before scaling, blocks
            // passage; the bars and beams added below have no colliders.
            m_portcullisCollider = m_portcullisObj.AddComponent<BoxCollider>();
            m_portcullisCollider.size = new Vector3(width * scaleFactor, height * scaleFactor, 1.8f * scaleFactor);

            Material ironMat = GetIronMaterial();

            // Top crossbeam
            CreateBeam(m_portcullisObj.transform, ironMat, new Vector3(0f, height * 0.45f * scaleFactor, 0f), new Vector3(width * scaleFactor, 0.9f * scaleFactor, 0.9f * scaleFactor));
            // Middle crossbeam
            CreateBeam(m_portcullisObj.transform, ironMat, new Vector3(0f, 0f, 0f), new Vector3(width * scaleFactor, 0.7f * scaleFactor, 0.7f * scaleFactor));
            // Bottom (sill) crossbeam
            CreateBeam(m_portcullisObj.transform, ironMat, new Vector3(0f, -height * 0.45f * scaleFactor, 0f), new Vector3(width * scaleFactor, 0.9f * scaleFactor, 0.9f * scaleFactor));

            // The bar count is clamped to 3 through 17, and bars are spread evenly with equal end
            // gaps. For example, width 20 at factor 1 with 4 bars gives a spacing of 4 and bars at
            // -6, -2, 2 and 6.
            barCount = Mathf.Clamp(barCount, 3, 17);
            float barSpacing = (width * scaleFactor) / (barCount + 1);
            float startOffset = -((barCount - 1) * 0.5f) * barSpacing;

            for (int i = 0; i < barCount; i++)
            {
                float xOffset = startOffset + i * barSpacing;
                CreateBeam(m_portcullisObj.transform, ironMat, new Vector3(xOffset, 0f, 0f), new Vector3(0.55f * scaleFactor, height * scaleFactor, 0.55f * scaleFactor));
            }

            // Create lanterns if they don't exist
            if (m_lanternLeft == null)
            {
                m_lanternLeft = CreateEntranceLantern("LanternLeft");
            }
            if (m_lanternRight == null)
            {
                m_lanternRight = CreateEntranceLantern("LanternRight");
            }

            // Attach to gate cheeks
            Vector3 cheekOffset = (Quaternion.Euler(0f, gateAngle, 0f) * Vector3.right) * (width * 0.55f * scaleFactor);
            Vector3 lanternCenter = new Vector3(cx * scaleFactor, (closedY + 2.0f) * scaleFactor, cz * scaleFactor);
            m_lanternLeft.transform.localPosition = lanternCenter - cheekOffset;
            m_lanternRight.transform.localPosition = lanternCenter + cheekOffset;

            // Update beacon placement
            if (m_beacon != null)
            {
                m_beacon.transform.localPosition = new Vector3(beaconX * scaleFactor, beaconY * scaleFactor, beaconZ * scaleFactor);
            }
        }

        /// <summary>
        /// Cached after the first call that succeeds. It copies the first child renderer's material
        /// tinted dark grey, falls back to a shader from DockFortressGlb, and returns null if
        /// neither exists, in which case CreateBeam leaves the primitive's own material.
        /// </summary>
        private Material GetIronMaterial()
        {
            if (m_ironMat != null) return m_ironMat;

            Renderer ownRenderer = GetComponentInChildren<Renderer>();
            if (ownRenderer != null && ownRenderer.sharedMaterial != null)
            {
                m_ironMat = new Material(ownRenderer.sharedMaterial);
                m_ironMat.name = "PortcullisIronMat";

                // Ensure high contrast iron colors: dark grey iron
                if (m_ironMat.HasProperty("_Color"))
                {
                    m_ironMat.SetColor("_Color", new Color(0.28f, 0.30f, 0.33f));
                }
            }
            else
            {
                Shader ironShader = DockFortressGlb.FindValidShader();
                if (ironShader != null)
                {
                    m_ironMat = new Material(ironShader);
                    m_ironMat.name = "PortcullisIronMat";

                    if (m_ironMat.HasProperty("_Color"))
                    {
                        m_ironMat.SetColor("_Color", new Color(0.28f, 0.30f, 0.33f));
                    }
                }
            }

            return m_ironMat;
        }

        /// <summary>
        /// A warm point light with a 16 m range; shadows are off.
        /// </summary>
        private GameObject CreateEntranceLantern(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 16f;
            light.intensity = 1.1f;
            light.color = new Color(1f, 0.85f, 0.55f);
            light.shadows = LightShadows.None;
            return go;
        }

        private void CreateBeam(Transform parent, Material mat, Vector3 localPos, Vector3 localScale)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = "PortcullisBar";
            cube.transform.SetParent(parent, false);
            cube.transform.localPosition = localPos;
            cube.transform.localScale = localScale;

            // Remove auto-collider of primitive so our BoxCollider controls it
            Collider c = cube.GetComponent<Collider>();
            // DestroyImmediate removes the cube's own collider at once, so the single portcullis
            // BoxCollider is what blocks passage.
            if (c != null) DestroyImmediate(c);

            // Apply cloned ironwork material
            Renderer r = cube.GetComponent<Renderer>();
            if (r != null && mat != null)
            {
                r.sharedMaterial = mat;
            }
        }

        /// <summary>
        /// Attempts to spawn the tugboat when Start is called.
        /// </summary>
        private void Start()
        {
            // EnsureTugboat also runs from OnEnable and from Update; its early return keeps these
            // calls from spawning a second tug.
            EnsureTugboat();
        }

        public void EnsureTugboat()
        {
            if (m_tugboat != null) return;

            // When no tug model is available yet, the method returns, and Update retries it every
            // frame until one spawns.
            GameObject tugPrefab = DockFortressPlugin.GetTugModel();
            if (tugPrefab == null) return;

            // Berth inside the canal at (GateCenterX, 0, 14) local space, level with the sea surface
            float scaleFactor = m_pieceScale / 70f;
            // The berth is GateCenterX across and 14 forward in local units, both scaled; its
            // height is the liquid level sampled there, or the global sea level.
            Vector3 localTugPos = new Vector3(DockFortressPlugin.GateCenterX.Value * scaleFactor, 0f, 14f * scaleFactor);
            Vector3 worldTugPos = transform.TransformPoint(localTugPos);
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float liquidAtTug = Floating.GetLiquidLevel(worldTugPos, 1f, LiquidType.All);
            if (liquidAtTug > -1000f) waterLevel = liquidAtTug;
            worldTugPos.y = waterLevel;

            // The tug faces against the piece's forward axis, matching GetBerthRotation.
            Quaternion worldTugRot = Quaternion.LookRotation(-transform.forward);
            m_tugboat = DockTugboat.Spawn(this, tugPrefab, worldTugPos, worldTugRot);
            if (m_tugboat != null)
            {
                Jotunn.Logger.LogInfo("Dock Fortress: stationed escort tugboat spawned in canal under crane at " + worldTugPos);
            }
        }

        private void OnEnable()
        {
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }
            EnsureTugboat();
        }

        private void OnDisable()
        {
            // After the tug object is destroyed, Unity reports the reference as null, so a later
            // EnsureTugboat spawns a new tug.
            Instances.Remove(this);
            if (m_tugboat != null)
            {
                Destroy(m_tugboat.gameObject);
            }
        }

        /// <summary>
        /// Starts opening the gates.
        /// </summary>
        public void OpenGates()
        {
            // Repeated calls do nothing, so the sound and log happen only on a real change of
            // state.
            if (m_gatesOpen) return;
            m_gatesOpen = true;
            PlayGateSound();
            Jotunn.Logger.LogInfo("Dock Fortress: water gates raising open.");
        }

        /// <summary>
        /// Starts closing the gates.
        /// </summary>
        public void CloseGates()
        {
            if (!m_gatesOpen) return;
            m_gatesOpen = false;
            PlayGateSound();
            Jotunn.Logger.LogInfo("Dock Fortress: water gates lowering closed.");
        }

        public void ToggleGates()
        {
            if (m_gatesOpen)
            {
                CloseGates();
            }
            else
            {
                OpenGates();
            }
        }

        private void PlayGateSound()
        {
            if (ZNetScene.instance != null)
            {
                // Plays the first of these sound prefabs that the scene knows, at the piece
                // position, and stops; if none is found, nothing plays.
                string[] soundPrefabs = new string[] { "sfx_gate_open", "sfx_door_open", "sfx_stone_destroyed" };
                foreach (string prefabName in soundPrefabs)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab != null)
                    {
                        Instantiate(prefab, transform.position, Quaternion.identity);
                        return;
                    }
                }
            }
        }

        private void Update()
        {
            if (m_tugboat == null)
            {
                EnsureTugboat();
            }

            // Slowly translate the steel portcullis
            float targetProgress = m_gatesOpen ? 1.0f : 0.0f;
            // Progress moves toward 1 or 0 at a constant 0.35 per second; SmoothStep eases the
            // motion at both ends.
            m_gateAnimProgress = Mathf.MoveTowards(m_gateAnimProgress, targetProgress, Time.deltaTime * 0.35f);

            if (m_portcullisObj != null)
            {
                float smoothedProgress = Mathf.SmoothStep(0f, 1f, m_gateAnimProgress);
                m_portcullisObj.transform.localPosition = Vector3.Lerp(m_portcullisClosedPos, m_portcullisOpenPos, smoothedProgress);

                if (m_portcullisCollider != null)
                {
                    // The collider turns off once progress reaches 0.85, about 2.4 s into opening,
                    // so ships can pass before the gate is fully up; when closing, it turns on
                    // again as soon as progress drops below 0.85.
                    m_portcullisCollider.enabled = m_gateAnimProgress < 0.85f;
                }
            }

            // Periodic ship scan to trigger automated inward escort
            m_scanTimer += Time.deltaTime;
            if (m_scanTimer >= ScanInterval)
            {
                m_scanTimer = 0f;
                CheckInboundShips();
            }
        }

        /// <summary>
        /// Scans vessels nearby. If an inbound vessel carrying the local player is approaching from outside, triggers tugboat escort.
        /// </summary>
        private void CheckInboundShips()
        {
            // Runs once a second from Update. It needs auto escort enabled and an idle tug, and it
            // starts at most one escort per scan.
            if (!DockFortressPlugin.AutoEscort.Value) return;

            if (m_tugboat == null)
            {
                EnsureTugboat();
            }

            if (m_tugboat == null || m_tugboat.State != DockTugboat.TugState.Idle)
            {
                return;
            }

            Vector3 gatePos = GetGateWorldPosition();

            // Ships are checked in list order; moored ships and ships beyond DetectionRange from
            // the gate midpoint are skipped.
            if (Ship.Instances == null) return;
            for (int i = 0; i < Ship.Instances.Count; i++)
            {
                Ship ship = Ship.Instances[i] as Ship;
                if (ship == null) continue;

                var mooring = ship.GetComponent<ShipFortressMooring>();
                if (mooring != null && mooring.IsMoored) continue;

                float dist = Vector3.Distance(ship.transform.position, gatePos);
                if (dist > DetectionRange) continue;

                // A dot product above 0.2 with the backward axis means the ship lies within about
                // 78 degrees of straight out to sea from the gate; a ship at the midpoint itself
                // gives a zero vector and fails the test.
                Vector3 toGate = (ship.transform.position - gatePos).normalized;
                float dot = Vector3.Dot(toGate, -transform.forward);
                if (dot > 0.2f)
                {
                    // Only the first such ship that has the local player aboard or standing on its
                    // deck is escorted in.
                    bool playerOnBoard = ship.IsPlayerInBoat(Player.m_localPlayer) || (Player.m_localPlayer != null && Player.m_localPlayer.GetStandingOnShip() == ship);
                    if (playerOnBoard)
                    {
                        m_tugboat.StartInboundEscort(ship);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The gate midpoint in world space; its height is forced to the global sea level, or to
        /// the piece height when ZoneSystem is missing.
        /// </summary>
        public Vector3 GetGateWorldPosition()
        {
            float scaleFactor = m_pieceScale / 70f;
            Vector3 localMidpoint = new Vector3(DockFortressPlugin.GateCenterX.Value * scaleFactor, 0f, DockFortressPlugin.GateCenterZ.Value * scaleFactor);
            Vector3 worldMidpoint = transform.TransformPoint(localMidpoint);
            worldMidpoint.y = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y;
            return worldMidpoint;
        }

        public Vector3 GetApproachChannelPosition()
        {
            // 55 m out along the backward axis in world units, not scaled by piece scale.
            return GetGateWorldPosition() - transform.forward * 55f;
        }

        public Vector3 GetInnerBerthPosition()
        {
            float scaleFactor = m_pieceScale / 70f;
            // 15 scaled units forward, close to the tug's spawn berth at 14.
            Vector3 localPos = new Vector3(DockFortressPlugin.GateCenterX.Value * scaleFactor, 0f, 15f * scaleFactor);
            Vector3 worldPos = transform.TransformPoint(localPos);
            worldPos.y = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y;
            return worldPos;
        }

        public Vector3 GetOpenSeaDeparturePosition()
        {
            // 75 m out, 20 m beyond the approach channel point.
            return GetGateWorldPosition() - transform.forward * 75f;
        }

        public Quaternion GetBerthRotation()
        {
            return Quaternion.LookRotation(-transform.forward);
        }

        /// <summary>
        /// Returns the first ship in list order that is moored but not dry-docked, anywhere, or any
        /// ship within 25 m of the inner berth whatever its mooring state.
        /// </summary>
        public Ship FindMooredShip()
        {
            if (Ship.Instances == null) return null;
            Vector3 innerBerth = GetInnerBerthPosition();
            for (int i = 0; i < Ship.Instances.Count; i++)
            {
                Ship ship = Ship.Instances[i] as Ship;
                if (ship == null) continue;

                var mooring = ship.GetComponent<ShipFortressMooring>();
                if (mooring != null && mooring.IsMoored && !mooring.IsDryDocked)
                {
                    return ship;
                }

                if (Vector3.Distance(ship.transform.position, innerBerth) < 25f)
                {
                    return ship;
                }
            }
            return null;
        }

        public string GetHoverText()
        {
            // Rebuilt on every call, and each call scans all ships through FindMooredShip.
            string gateStatus = m_gatesOpen ? "<color=#00FF00>OPEN</color>" : "<color=#FF5555>CLOSED</color>";
            string tugStatus = (m_tugboat != null && m_tugboat.State != DockTugboat.TugState.Idle) ? "<color=yellow>ON ESCORT DUTY</color>" : "<color=#00E5FF>READY AT CANAL BERTH</color>";
            string heliStatus = (m_helicopter != null && m_helicopter.IsBusy) ? $"<color=yellow>{m_helicopter.State}</color>" : "<color=#00E5FF>READY ON CENTRAL PAD</color>";

            string drydockStatus = "";
            for (int i = 0; i < m_dryDocks.Count; i++)
            {
                bool occupied = m_dryDocks[i] != null && m_dryDocks[i].DryDockedShip != null;
                // Basin numbers come from the list index plus 1.
                drydockStatus += $"[#{i + 1}: {(occupied ? "<color=#A3E635>OCCUPIED</color>" : "<color=#94A3B8>EMPTY</color>")}] ";
            }

            Ship mooredShip = FindMooredShip();
            string tugActionPrompt = (mooredShip != null && m_tugboat != null && m_tugboat.State == DockTugboat.TugState.Idle) ? "\n[<color=yellow><b>Shift+$KEY_Use</b></color>] Escort Moored Ship Out to Sea" : "";
            // With no moored ship the launch prompt appears even when no basin holds a ship.
            string heliActionPrompt = (m_helicopter != null && !m_helicopter.IsBusy) ? (mooredShip != null ? "\n[<color=yellow><b>Alt+$KEY_Use</b></color>] Sky-Crane: Hoist Moored Ship into Open Dry Dock" : "\n[<color=yellow><b>Alt+$KEY_Use</b></color>] Sky-Crane: Launch Dry-Docked Ship into Canal") : "";

            // Localize turns the $KEY_Use tokens into the bound key names.
            return Localization.instance.Localize(
                $"<color=#00E5FF><b>Dock Fortress Gatehouse</b></color>\n" +
                $"Water Gates: {gateStatus}  |  Tugboat: {tugStatus}\n" +
                $"Helicopter: {heliStatus}\n" +
                $"Dry Docks: {drydockStatus}\n" +
                $"[<color=yellow><b>$KEY_Use</b></color>] Toggle Fortress Water Gates{tugActionPrompt}{heliActionPrompt}"
            );
        }

        public string GetHoverName() { return "Dock Fortress Gatehouse"; }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses return false, so holding the key does not toggle the gates over and
            // over.
            if (hold)
            {
                return false;
            }

            // The Alt path is taken from the alt flag or a physical Alt key. If the helicopter is
            // busy or there is nothing to hoist or launch, control falls through to the Shift
            // check and then to the gate toggle.
            if (alt || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            {
                if (m_helicopter != null && !m_helicopter.IsBusy)
                {
                    Ship mooredShip = FindMooredShip();
                    if (mooredShip != null)
                    {
                        // Returns whatever the helicopter reports, so a refused hoist does not
                        // fall through to the gate toggle.
                        return m_helicopter.StartHoistToDryDock(mooredShip, null);
                    }
                    else
                    {
                        // Launches from the first occupied basin in list order.
                        for (int i = 0; i < m_dryDocks.Count; i++)
                        {
                            if (m_dryDocks[i] != null && m_dryDocks[i].DryDockedShip != null)
                            {
                                return m_helicopter.StartLaunchFromDryDock(m_dryDocks[i]);
                            }
                        }
                    }
                }
            }

            // Shift starts a departure escort only with a moored ship and an idle tug; otherwise
            // the press toggles the gates.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                Ship mooredShip = FindMooredShip();
                if (mooredShip != null && m_tugboat != null && m_tugboat.State == DockTugboat.TugState.Idle)
                {
                    m_tugboat.BeginDepartureEscort(mooredShip);
                    return true;
                }
            }

            ToggleGates();
            return true;
        }

        /// <summary>
        /// No item can be used on the gatehouse.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Set by Setup and zero by default; UpdateGateScale measures the span again while it is
        /// 0.01 or less.
        /// </summary>
        private float m_rawSpan;
        /// <summary>
        /// Created on the first portcullis rebuild and kept across rebuilds.
        /// </summary>
        private GameObject m_lanternLeft;
        private GameObject m_lanternRight;
        /// <summary>
        /// Shared by all portcullis bars; built once by GetIronMaterial.
        /// </summary>
        private Material m_ironMat;
    }
}
