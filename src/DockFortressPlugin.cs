/*
 * Registers a placeable harbor-fortress building piece and runs a local web tuner that adjusts its
 * layout while the game runs. Awake binds the config entries, applies Harmony patches, hooks
 * Jotunn's prefab and piece events and can start the web tuner. Registration clones a stock stone
 * piece, strips its visuals, colliders, containers and nested network components, loads GLB models
 * for the gate, tug, helicopter, landing pad and dry dock, and hands them to DockGatePiece.Setup.
 * It then adds the piece to the Hammer table and unlocks it for the local player, and Update
 * retries each unfinished stage on a timer. Web callbacks change config values directly but queue
 * scene changes through RunOnMainThread, which Update drains every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace DockFortress
{
    /// <summary>
    /// The dependency on Jotunn makes BepInEx load Jotunn first, so the PrefabManager and
    /// PieceManager events subscribed in Awake already exist.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class DockFortressPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so the UnpatchAll call in OnDestroy removes only
        /// the patches this plugin applied.
        /// </summary>
        public const string PluginGUID = "com.elvotia.dockfortress";
        public const string PluginName = "Dock Fortress";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Name given to the cloned prefab by CreateClonedPrefab. The success log in
        /// TryRegisterPrefab repeats it as a literal, so a rename must change both.
        /// </summary>
        public const string GatePrefabName = "piece_dockfortress";
        /// <summary>
        /// Becomes Piece.m_name, which EnsureKnownPiece then passes to IsRecipeKnown, so this text
        /// also serves as the key that decides whether the player already knows the piece.
        /// </summary>
        public const string PieceDisplayName = "Dock Fortress Water Gate";

        // Configs
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Enabled and AddBuildPiece are checked only by the retry loop in Update. The event
        /// handlers hooked in Awake still attempt registration when their events fire, whatever
        /// these two values are.
        /// </summary>
        internal static ConfigEntry<bool> AddBuildPiece;
        /// <summary>
        /// Read once at registration by DockGatePiece.Setup, and later pushed to live pieces
        /// through UpdateGateScale when the web tuner applies a new state.
        /// </summary>
        internal static ConfigEntry<float> GateScale;
        internal static ConfigEntry<float> DetectionRange;
        internal static ConfigEntry<float> TugSpeed;
        internal static ConfigEntry<bool> AutoEscort;
        internal static ConfigEntry<float> BeaconHeight;

        /// <summary>
        /// The public entries below are read by GetWebGuiState and overwritten one by one in
        /// ApplyWebGuiState. That method then queues a rebuild of every live DockGatePiece with the
        /// new values.
        /// </summary>
        public static ConfigEntry<float> GateCenterX;
        public static ConfigEntry<float> GateCenterZ;
        public static ConfigEntry<float> GateClosedY;
        public static ConfigEntry<float> GateOpenY;
        public static ConfigEntry<float> GateWidth;
        public static ConfigEntry<float> GateHeight;
        /// <summary>
        /// Stored as an int, but it goes through the web round trip as a number and is rounded on
        /// the way back. For example, 8.6 from the tuner becomes 9 bars.
        /// </summary>
        public static ConfigEntry<int> GateBarCount;
        public static ConfigEntry<float> GateAngle;
        public static ConfigEntry<float> BeaconPosX;
        public static ConfigEntry<float> BeaconPosY;
        public static ConfigEntry<float> BeaconPosZ;
        /// <summary>
        /// Rounded to whole metres into Piece.m_extraPlacementDistance, both at registration and on
        /// every web update. For example, 65.4 becomes 65.
        /// </summary>
        public static ConfigEntry<float> PlacementDistance;

        public static ConfigEntry<float> CraneScale;
        public static ConfigEntry<float> CranePosX;
        public static ConfigEntry<float> CranePosY;
        public static ConfigEntry<float> CranePosZ;
        public static ConfigEntry<float> CraneAngle;
        public static ConfigEntry<float> CraneLiftHeight;

        public static ConfigEntry<float> HelicopterScale;
        public static ConfigEntry<float> HelicopterFlightAltitude;
        public static ConfigEntry<float> HelicopterSpeed;
        public static ConfigEntry<bool> HelicopterPilotVoice;

        public static ConfigEntry<float> LandingPadScale;
        public static ConfigEntry<float> LandingPadPosX;
        public static ConfigEntry<float> LandingPadPosY;
        public static ConfigEntry<float> LandingPadPosZ;
        public static ConfigEntry<float> LandingPadAngle;

        public static ConfigEntry<float> DryDockScale;
        public static ConfigEntry<float> DryDockPosX;
        public static ConfigEntry<float> DryDockPosY;
        public static ConfigEntry<float> DryDockPosZ;
        public static ConfigEntry<float> DryDockAngle;
        public static ConfigEntry<bool> DryDockAutoRepair;
        public static ConfigEntry<bool> AutoDryDockOnArrival;

        public static ConfigEntry<bool> EnableWebGui;
        public static ConfigEntry<int> WebGuiPort;

        /// <summary>
        /// Holds the Harmony instance so OnDestroy can undo the patches that Awake applied.
        /// </summary>
        private Harmony m_harmony;

        /// <summary>
        /// Stage flags for registration: prefab cloned and added, piece placed in the Hammer table,
        /// piece known to the local player. Each stage is attempted only after the one before it is
        /// set. Because the flags are static, a completed stage is never repeated for the life of
        /// the process.
        /// </summary>
        private static bool s_prefabRegistered;
        private static bool s_pieceInTable;
        private static bool s_pieceKnown;

        /// <summary>
        /// Accumulate Time.deltaTime between retries. They are reset to zero when they fire, so any
        /// overshoot past the threshold is dropped rather than carried over.
        /// </summary>
        private static float s_retryTimer;
        private static float s_knownTimer;

        /// <summary>
        /// The registered clone. It stays null until TryRegisterPrefab gets as far as cloning, and
        /// it is the object that TryAddToHammerTable and ApplyWebGuiState change afterwards.
        /// </summary>
        private static GameObject s_gatePrefab;
        /// <summary>
        /// Model templates kept across scene loads with DontDestroyOnLoad. TryRegisterPrefab fills
        /// them all, and the lazy getters fill any that are still null when first asked for.
        /// </summary>
        private static GameObject s_gateModelSource;
        private static GameObject s_tugModelSource;
        private static GameObject s_helicopterModelSource;
        private static GameObject s_landingPadModelSource;
        private static GameObject s_drydockModelSource;

        /// <summary>
        /// Created only when EnableWebGui is on at startup; OnDestroy stops it if it exists.
        /// </summary>
        private static DockFortressWebGui s_webGui;

        /// <summary>
        /// Tried in this order. The first prefab that exists in ZNetScene and carries a Piece
        /// becomes the clone source, and its renderers, mesh filters, colliders and containers are
        /// removed or disabled after cloning.
        /// </summary>
        private static readonly string[] BasePieceCandidates =
        {
            "piece_stonefloor4x4",
            "piece_stonefloor2x2",
            "piece_stone_wall_4x2",
            "stone_arch",
            "piece_groundbeam01"
        };

        /// <summary>
        /// Cache of ItemDrop by item prefab name, filled by ResolveItem. Only lookups that succeed
        /// are stored, so names that fail are looked up again on the next call.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> s_requirementItems = new Dictionary<string, ItemDrop>();

        /// <summary>
        /// These properties defer to the lazy getters, so reading one can trigger a GLB load from
        /// disk on first use.
        /// </summary>
        public static GameObject TugModelSource
        {
            get
            {
                return GetTugModel();
            }
        }

        public static GameObject HelicopterModelSource
        {
            get
            {
                return GetHelicopterModel();
            }
        }

        public static GameObject LandingPadModelSource
        {
            get
            {
                return GetLandingPadModel();
            }
        }

        public static GameObject DrydockModelSource
        {
            get
            {
                return GetDrydockModel();
            }
        }

        /// <summary>
        /// Can be called from any thread; the lock guards the queue. A null action is dropped.
        /// Update is the only consumer, so queued work runs on the frame loop in the order it was
        /// queued.
        /// </summary>
        public static void RunOnMainThread(Action action)
        {
            if (action == null) return;
            lock (s_mainThreadQueue)
            {
                s_mainThreadQueue.Enqueue(action);
            }
        }

        /// <summary>
        /// Locked on itself by both producer and consumer. Static field initializers run before any
        /// static member is used, so declaring it below RunOnMainThread is fine.
        /// </summary>
        private static readonly Queue<Action> s_mainThreadQueue = new Queue<Action>();

        /// <summary>
        /// Cached reflection handles for Player methods, looked up on first need in
        /// EnsureKnownPiece. Both public and non-public instance members are searched.
        /// </summary>
        private static System.Reflection.MethodInfo s_addKnownPiece;
        private static System.Reflection.MethodInfo s_updatePieces;

        /// <summary>
        /// Config entries must be bound before anything else here, because StartWebGui reads
        /// WebGuiPort and the web callbacks read every entry.
        /// </summary>
        private void Awake()
        {
            Enabled = Config.Bind("1 - General", "Enabled", true, "Enable the Dock Fortress mod.");
            AddBuildPiece = Config.Bind("1 - General", "AddBuildPiece", true, "Add the fortress water gate to the build Hammer.");
            GateScale = Config.Bind("1 - General", "GateScale", 88f, "Structural scale multiplier for the Dock Fortress (default 88 for colossal harbor portal).");
            PlacementDistance = Config.Bind("1 - General", "PlacementDistance", 65f, "Extended build reach distance (meters) into open water.");

            DetectionRange = Config.Bind("2 - Harbor Master", "DetectionRange", 85f, "Range (meters) to scan for arriving ships to dispatch the escort tugboat.");
            TugSpeed = Config.Bind("2 - Harbor Master", "TugSpeed", 9f, "Cruising speed of the escort tugboat (m/s).");
            AutoEscort = Config.Bind("2 - Harbor Master", "AutoEscort", true, "Automatically dispatch tugboat when player sails into range.");

            BeaconHeight = Config.Bind("3 - Crimson Beacon", "BeaconHeight", 280f, "Vertical height of the ocean navigation beacon beam.");
            BeaconPosX = Config.Bind("3 - Crimson Beacon", "BeaconPosX", -3.6f, "Crimson beacon mount X position.");
            BeaconPosY = Config.Bind("3 - Crimson Beacon", "BeaconPosY", 24.5f, "Crimson beacon mount Y position.");
            BeaconPosZ = Config.Bind("3 - Crimson Beacon", "BeaconPosZ", -11f, "Crimson beacon mount Z position.");

            GateCenterX = Config.Bind("4 - Gate Alignment", "GateCenterX", -3.6f, "Portcullis center position along X axis.");
            GateCenterZ = Config.Bind("4 - Gate Alignment", "GateCenterZ", -11f, "Portcullis center position along Z axis.");
            GateClosedY = Config.Bind("4 - Gate Alignment", "GateClosedY", 4f, "Portcullis bottom position when closed.");
            GateOpenY = Config.Bind("4 - Gate Alignment", "GateOpenY", 22f, "Portcullis raised position when opened.");
            GateWidth = Config.Bind("4 - Gate Alignment", "GateWidth", 16f, "Portcullis passage width opening.");
            GateHeight = Config.Bind("4 - Gate Alignment", "GateHeight", 18f, "Portcullis vertical height.");
            GateBarCount = Config.Bind("4 - Gate Alignment", "GateBarCount", 9, "Number of vertical iron portcullis bars.");
            GateAngle = Config.Bind("4 - Gate Alignment", "GateAngle", 0f, "Portcullis horizontal rotation angle (degrees around Y axis) for aligning with the entrance passage.");

            CraneScale = Config.Bind("5 - Giant Crane", "CraneScale", 55f, "Structural scale of the giant harbor crane.");
            CranePosX = Config.Bind("5 - Giant Crane", "CranePosX", -3.6f, "Local X position of the giant crane relative to the fortress (aligned with gate center).");
            CranePosY = Config.Bind("5 - Giant Crane", "CranePosY", 0f, "Local Y position of the giant crane.");
            CranePosZ = Config.Bind("5 - Giant Crane", "CranePosZ", 36f, "Local Z position of the giant crane (set back in the middle basin).");
            CraneAngle = Config.Bind("5 - Giant Crane", "CraneAngle", 0f, "Base yaw rotation angle (degrees) of the crane.");
            CraneLiftHeight = Config.Bind("5 - Giant Crane", "CraneLiftHeight", 18f, "Vertical lift height (meters) during aerial vessel transfer.");

            HelicopterScale = Config.Bind("5 - Helicopter & Helipad", "HelicopterScale", 14f, "Structural scale of the Sky-Crane Helicopter.");
            HelicopterFlightAltitude = Config.Bind("5 - Helicopter & Helipad", "HelicopterFlightAltitude", 22f, "Cruising transit flight altitude (meters) above water level.");
            HelicopterSpeed = Config.Bind("5 - Helicopter & Helipad", "HelicopterSpeed", 14f, "Flight speed (m/s) of the Sky-Crane Helicopter.");
            HelicopterPilotVoice = Config.Bind("5 - Helicopter & Helipad", "HelicopterPilotVoice", true, "Enable humorous pilot voice lines and speech bubbles for the Sky-Crane Helicopter pilot.");
            LandingPadScale = Config.Bind("5 - Helicopter & Helipad", "LandingPadScale", 18f, "Scale of the central helicopter landing pad.");
            LandingPadPosX = Config.Bind("5 - Helicopter & Helipad", "LandingPadPosX", 0f, "Local X position of the central landing pad.");
            LandingPadPosY = Config.Bind("5 - Helicopter & Helipad", "LandingPadPosY", 3.5f, "Local Y position of the central landing pad.");
            LandingPadPosZ = Config.Bind("5 - Helicopter & Helipad", "LandingPadPosZ", 62f, "Local Z position of the central landing pad (head of central basin).");
            LandingPadAngle = Config.Bind("5 - Helicopter & Helipad", "LandingPadAngle", 0f, "Yaw rotation angle of the landing pad.");

            DryDockScale = Config.Bind("6 - Dry Dock", "DryDockScale", 38f, "Structural scale of the static grid dry docks.");
            DryDockPosX = Config.Bind("6 - Dry Dock", "DryDockPosX", -46f, "Local X position offset for port dry docks.");
            DryDockPosY = Config.Bind("6 - Dry Dock", "DryDockPosY", 0f, "Local Y position of the dry docks.");
            DryDockPosZ = Config.Bind("6 - Dry Dock", "DryDockPosZ", 16f, "Local Z position of front dry docks.");
            DryDockAngle = Config.Bind("6 - Dry Dock", "DryDockAngle", 0f, "Yaw rotation angle (degrees) of the dry docks.");
            DryDockAutoRepair = Config.Bind("6 - Dry Dock", "DryDockAutoRepair", true, "Automatically restore vessel durability while in dry dock.");
            AutoDryDockOnArrival = Config.Bind("6 - Dry Dock", "AutoDryDockOnArrival", false, "Automatically hoist ships into dry dock immediately after tugboat escort.");

            EnableWebGui = Config.Bind("7 - Web Tuner", "EnableWebGui", true, "Enable the localhost Web GUI tuner for real-time gate and beacon alignment.");
            WebGuiPort = Config.Bind("7 - Web Tuner", "WebGuiPort", 8793, "Local port for the Dock Fortress live alignment tuner.");

            // PatchAll applies every Harmony-attributed patch class in this assembly under the
            // plugin's id.
            m_harmony = new Harmony(PluginGUID);
            m_harmony.PatchAll();

            // These fire during game startup. Until they do, the prefab cannot be cloned and the
            // Hammer table is not ready, so the Update retries act as a backstop if an event is
            // missed.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;

            // The tuner starts only if enabled at launch; turning the setting on later has no
            // effect until restart.
            if (EnableWebGui.Value)
            {
                StartWebGui();
            }

            Logger.LogInfo("Dock Fortress v" + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Undoes Awake in reverse: it unhooks the events, removes only this plugin's patches and
        /// stops the web tuner if one was started.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
            if (m_harmony != null)
            {
                m_harmony.UnpatchAll(m_harmony.Id);
            }
            if (s_webGui != null)
            {
                s_webGui.Stop();
            }
        }

        /// <summary>
        /// Vanilla prefabs being available means ZNetScene can supply a base piece, so the first
        /// registration attempt is made here.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            Logger.LogInfo("Dock Fortress: vanilla prefabs available, initiating registration.");
            TryRegisterPrefab();
        }

        /// <summary>
        /// Does nothing if the prefab is not registered yet. In that case the piece reaches the
        /// table later, through TryRegisterPrefab's direct call or through the retry in Update.
        /// </summary>
        private void OnPiecesRegistered()
        {
            TryAddToHammerTable();
        }

        /// <summary>
        /// Each frame it first runs all queued main-thread actions, then advances the registration
        /// retry timers.
        /// </summary>
        private void Update()
        {
            // Process main thread queue
            while (s_mainThreadQueue.Count > 0)
            {
                // The action is taken out under the lock but run outside it, so producers are
                // never blocked by a long action. An action that queues further work keeps the
                // loop running in the same frame.
                Action action = null;
                lock (s_mainThreadQueue)
                {
                    if (s_mainThreadQueue.Count > 0)
                    {
                        action = s_mainThreadQueue.Dequeue();
                    }
                }
                // Each action has its own try, so one failing action is logged and the rest of the
                // queue still runs.
                try
                {
                    if (action != null) action();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Dock Fortress main thread error: " + ex.ToString());
                }
            }

            // The queue is drained even when the mod is disabled; only the registration retries
            // stop.
            if (!Enabled.Value || !AddBuildPiece.Value) return;

            // At 60 fps, deltaTime is about 0.0167, so roughly 60 frames pass between attempts.
            s_retryTimer += Time.deltaTime;
            if (s_retryTimer >= 1f)
            {
                s_retryTimer = 0f;
                // Only one stage is attempted per tick. A successful registration still reaches
                // the table in the same call, because TryRegisterPrefab calls TryAddToHammerTable
                // itself.
                if (!s_prefabRegistered)
                {
                    TryRegisterPrefab();
                }
                else if (!s_pieceInTable)
                {
                    TryAddToHammerTable();
                }
            }

            // Retried every 1.5 s. While no local player exists, for example at the main menu,
            // EnsureKnownPiece returns without setting s_pieceKnown, so this keeps trying until a
            // player spawns.
            if (s_pieceInTable && !s_pieceKnown)
            {
                s_knownTimer += Time.deltaTime;
                if (s_knownTimer >= 1.5f)
                {
                    s_knownTimer = 0f;
                    EnsureKnownPiece();
                }
            }
        }

        /// <summary>
        /// Loads from the folder of the executing assembly on first call. A null load result is not
        /// cached, so the next call tries the load again.
        /// </summary>
        public static GameObject GetTugModel()
        {
            if (s_tugModelSource != null) return s_tugModelSource;

            string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string tugPath = FindAssetPath("tug.glb", pluginFolder);

            Shader shader = DockFortressGlb.FindValidShader();
            s_tugModelSource = DockFortressGlb.Load(tugPath, shader, "DockTugModel");
            if (s_tugModelSource != null)
            {
                UnityEngine.Object.DontDestroyOnLoad(s_tugModelSource);
            }
            return s_tugModelSource;
        }

        /// <summary>
        /// Same lazy load-and-cache pattern as GetTugModel, using the helicopter file name and
        /// object name.
        /// </summary>
        public static GameObject GetHelicopterModel()
        {
            if (s_helicopterModelSource != null) return s_helicopterModelSource;

            string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string helicopterPath = FindAssetPath("helicopter.glb", pluginFolder);

            Shader shader = DockFortressGlb.FindValidShader();
            s_helicopterModelSource = DockFortressGlb.Load(helicopterPath, shader, "DockHelicopterModel");
            if (s_helicopterModelSource != null)
            {
                UnityEngine.Object.DontDestroyOnLoad(s_helicopterModelSource);
            }
            return s_helicopterModelSource;
        }

        /// <summary>
        /// Fallback names are tried one by one. Each is tried only when the previous name did not
        /// resolve to an existing file. If no file exists, or the load returns null, a procedural
        /// pad is built instead. Unlike the other models, the landing pad therefore has a
        /// code-built fallback.
        /// </summary>
        public static GameObject GetLandingPadModel()
        {
            if (s_landingPadModelSource != null) return s_landingPadModelSource;

            string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string padPath = FindAssetPath("landing_pad.glb", pluginFolder);
            if (!File.Exists(padPath)) padPath = FindAssetPath("landingpad.glb", pluginFolder);
            if (!File.Exists(padPath)) padPath = FindAssetPath("helipad.glb", pluginFolder);

            Shader shader = DockFortressGlb.FindValidShader();
            if (File.Exists(padPath))
            {
                s_landingPadModelSource = DockFortressGlb.Load(padPath, shader, "LandingPadModel");
            }

            if (s_landingPadModelSource == null)
            {
                s_landingPadModelSource = CreateProceduralLandingPad(shader);
            }

            if (s_landingPadModelSource != null)
            {
                UnityEngine.Object.DontDestroyOnLoad(s_landingPadModelSource);
            }
            return s_landingPadModelSource;
        }

        /// <summary>
        /// Builds the pad from Unity primitives. A default cylinder is 1 unit wide and 2 units
        /// tall, so y-scale 0.06 gives a half-height of 0.06. The deck top sits at 0.06+0.06=0.12,
        /// the border top at 0.127 and the inner deck top at 0.134. Each layer is slightly narrower
        /// and higher, leaving a yellow ring between radius 0.825 and 0.925 without coplanar faces
        /// fighting.
        /// </summary>
        private static GameObject CreateProceduralLandingPad(Shader shader)
        {
            GameObject root = new GameObject("ProceduralLandingPad");

            // Each material is shared through sharedMaterial by every part of its color. The color
            // is set only when the shader exposes _Color; otherwise the shader's default look is
            // kept.
            Material matDeck = new Material(shader)
            {
                name = "HelipadDeckMat"
            };
            if (matDeck.HasProperty("_Color")) matDeck.SetColor("_Color", new Color(0.2f, 0.22f, 0.24f, 1f));

            Material matYellow = new Material(shader)
            {
                name = "HelipadYellowMat"
            };
            if (matYellow.HasProperty("_Color")) matYellow.SetColor("_Color", new Color(0.95f, 0.78f, 0.12f, 1f));

            Material matWhite = new Material(shader)
            {
                name = "HelipadWhiteMat"
            };
            if (matWhite.HasProperty("_Color")) matWhite.SetColor("_Color", new Color(0.92f, 0.94f, 0.96f, 1f));

            // 1. Main gray deck disk
            GameObject deck = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            deck.name = "DeckDisk";
            deck.transform.SetParent(root.transform, false);
            deck.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            deck.transform.localScale = new Vector3(2.0f, 0.06f, 2.0f);
            Renderer rDeck = deck.GetComponent<Renderer>();
            if (rDeck != null) rDeck.sharedMaterial = matDeck;

            // 2. Bright yellow safety border line
            GameObject border = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            border.name = "YellowBorder";
            border.transform.SetParent(root.transform, false);
            border.transform.localPosition = new Vector3(0f, 0.065f, 0f);
            border.transform.localScale = new Vector3(1.85f, 0.062f, 1.85f);
            Renderer rBorder = border.GetComponent<Renderer>();
            if (rBorder != null) rBorder.sharedMaterial = matYellow;

            // Inner deck gray cylinder slightly raised for beveled marking
            GameObject innerDeck = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            innerDeck.name = "InnerDeck";
            innerDeck.transform.SetParent(root.transform, false);
            innerDeck.transform.localPosition = new Vector3(0f, 0.07f, 0f);
            innerDeck.transform.localScale = new Vector3(1.65f, 0.064f, 1.65f);
            Renderer rInner = innerDeck.GetComponent<Renderer>();
            if (rInner != null) rInner.sharedMaterial = matDeck;

            // 3. White 'H' marking on deck
            // Left vertical bar of H
            GameObject hLeft = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hLeft.name = "H_Left";
            hLeft.transform.SetParent(root.transform, false);
            hLeft.transform.localPosition = new Vector3(-0.35f, 0.14f, 0f);
            hLeft.transform.localScale = new Vector3(0.14f, 0.02f, 0.95f);
            Renderer rHLeft = hLeft.GetComponent<Renderer>();
            if (rHLeft != null) rHLeft.sharedMaterial = matWhite;

            // Right vertical bar of H
            GameObject hRight = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hRight.name = "H_Right";
            hRight.transform.SetParent(root.transform, false);
            hRight.transform.localPosition = new Vector3(0.35f, 0.14f, 0f);
            hRight.transform.localScale = new Vector3(0.14f, 0.02f, 0.95f);
            Renderer rHRight = hRight.GetComponent<Renderer>();
            if (rHRight != null) rHRight.sharedMaterial = matWhite;

            // Middle horizontal connecting cross bar of H
            GameObject hCross = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hCross.name = "H_Cross";
            hCross.transform.SetParent(root.transform, false);
            hCross.transform.localPosition = new Vector3(0f, 0.14f, 0f);
            hCross.transform.localScale = new Vector3(0.65f, 0.02f, 0.14f);
            Renderer rHCross = hCross.GetComponent<Renderer>();
            if (rHCross != null) rHCross.sharedMaterial = matWhite;

            // Clean all Unity primitive colliders
            foreach (var col in root.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }

            return root;
        }

        /// <summary>
        /// The dock model is preferred and the dry-dock file is the fallback. There is no
        /// procedural fallback here, so this can return null when neither loads.
        /// </summary>
        public static GameObject GetDrydockModel()
        {
            if (s_drydockModelSource != null) return s_drydockModelSource;

            string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dockPath = FindAssetPath("simple_dock.glb", pluginFolder);
            string drydockPath = File.Exists(dockPath) ? dockPath : FindAssetPath("drydock.glb", pluginFolder);

            Shader shader = DockFortressGlb.FindValidShader();
            s_drydockModelSource = DockFortressGlb.Load(drydockPath, shader, "DryDockModel");
            if (s_drydockModelSource != null)
            {
                UnityEngine.Object.DontDestroyOnLoad(s_drydockModelSource);
            }
            return s_drydockModelSource;
        }

        /// <summary>
        /// Runs to completion at most once. Any early return or exception leaves s_prefabRegistered
        /// false, so the Update loop tries again a second later.
        /// </summary>
        private void TryRegisterPrefab()
        {
            if (s_prefabRegistered) return;

            try
            {
                // Returns null until ZNetScene exists, which quietly defers registration to a
                // later retry.
                GameObject basePiece = FindBasePiece();
                if (basePiece == null) return;

                Logger.LogInfo("Dock Fortress: using base piece '" + basePiece.name + "'.");

                // The gate model is looked up under three file names in order, each tried only
                // when the previous one is not an existing file.
                string pluginFolder = Path.GetDirectoryName(Info.Location);
                string gatePath = FindAssetPath("dock_gate.glb", pluginFolder);
                if (!File.Exists(gatePath)) gatePath = FindAssetPath("new_gate.glb", pluginFolder);
                if (!File.Exists(gatePath)) gatePath = FindAssetPath("newdock.glb", pluginFolder);

                string tugPath = FindAssetPath("tug.glb", pluginFolder);
                string helicopterPath = FindAssetPath("helicopter.glb", pluginFolder);
                string padPath = FindAssetPath("landing_pad.glb", pluginFolder);
                if (!File.Exists(padPath)) padPath = FindAssetPath("landingpad.glb", pluginFolder);
                if (!File.Exists(padPath)) padPath = FindAssetPath("helipad.glb", pluginFolder);

                string wetDockPath = FindAssetPath("simple_dock.glb", pluginFolder);
                string drydockPath = File.Exists(wetDockPath) ? wetDockPath : FindAssetPath("drydock.glb", pluginFolder);

                // If no suitable shader is found, the shader of the base piece's first renderer is
                // used instead, so GLB materials still get a shader the game can render.
                Shader shader = DockFortressGlb.FindValidShader();
                if (shader == null)
                {
                    Renderer bpRenderer = basePiece.GetComponentInChildren<Renderer>();
                    if (bpRenderer != null && bpRenderer.sharedMaterial != null && bpRenderer.sharedMaterial.shader != null)
                    {
                        shader = bpRenderer.sharedMaterial.shader;
                    }
                }

                Logger.LogInfo("Dock Fortress: resolved shader '" + (shader != null ? shader.name : "null") + "' for custom GLB models.");

                // All models are loaded here, replacing any template a lazy getter may already
                // have cached.
                s_gateModelSource = DockFortressGlb.Load(gatePath, shader, "DockGateModel");
                s_tugModelSource = DockFortressGlb.Load(tugPath, shader, "DockTugModel");
                s_helicopterModelSource = DockFortressGlb.Load(helicopterPath, shader, "DockHelicopterModel");

                // Attempt to load physical landing_pad GLB mesh first
                if (File.Exists(padPath))
                {
                    s_landingPadModelSource = DockFortressGlb.Load(padPath, shader, "LandingPadModel");
                }

                // If the mesh is missing, generate a procedural landing pad in code
                if (s_landingPadModelSource == null)
                {
                    s_landingPadModelSource = CreateProceduralLandingPad(shader);
                }

                s_drydockModelSource = DockFortressGlb.Load(drydockPath, shader, "DryDockModel");

                // Keeps each loaded template alive across scene changes so later placements can
                // still copy from it.
                if (s_gateModelSource != null) UnityEngine.Object.DontDestroyOnLoad(s_gateModelSource);
                if (s_tugModelSource != null) UnityEngine.Object.DontDestroyOnLoad(s_tugModelSource);
                if (s_helicopterModelSource != null) UnityEngine.Object.DontDestroyOnLoad(s_helicopterModelSource);
                if (s_landingPadModelSource != null) UnityEngine.Object.DontDestroyOnLoad(s_landingPadModelSource);
                if (s_drydockModelSource != null) UnityEngine.Object.DontDestroyOnLoad(s_drydockModelSource);

                // Only the gate model is required; the tug, helicopter and dry dock may be null
                // when passed to Setup. Failing here means the next retry reloads every model.
                if (s_gateModelSource == null)
                {
                    Logger.LogError("Dock Fortress: dock_gate.glb could not be loaded! Aborting piece creation.");
                    return;
                }

                // Clones the base piece under GatePrefabName, so the gate inherits the components
                // a stock piece carries.
                s_gatePrefab = PrefabManager.Instance.CreateClonedPrefab(GatePrefabName, basePiece);
                if (s_gatePrefab == null)
                {
                    Logger.LogError("Dock Fortress: failed to clone base piece for fortress gate.");
                    return;
                }

                // First removes any network ZDOs the clone's views hold, then deletes network view
                // and sync components below the root, leaving the root's own ones in place.
                ReleaseAccidentalViews(s_gatePrefab);
                StripNestedNetworkObjects(s_gatePrefab);

                // Activating the clone runs component Awake methods, which may attach network
                // state again, so views are released a second time afterwards.
                if (!s_gatePrefab.activeSelf)
                {
                    s_gatePrefab.SetActive(true);
                    ReleaseAccidentalViews(s_gatePrefab);
                }

                // The stone piece's storage, visible meshes and collision are taken away before
                // Setup. Components that Setup adds afterwards are therefore not caught by these
                // loops. Renderers are disabled rather than destroyed.
                Container[] containersInChildren = s_gatePrefab.GetComponentsInChildren<Container>(true);
                for (int i = 0; i < containersInChildren.Length; i++)
                {
                    UnityEngine.Object.DestroyImmediate(containersInChildren[i]);
                }

                Renderer[] renderersInChildren = s_gatePrefab.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderersInChildren.Length; i++)
                {
                    renderersInChildren[i].enabled = false;
                }

                Collider[] collidersInChildren = s_gatePrefab.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < collidersInChildren.Length; i++)
                {
                    UnityEngine.Object.DestroyImmediate(collidersInChildren[i]);
                }

                MeshFilter[] meshFiltersInChildren = s_gatePrefab.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < meshFiltersInChildren.Length; i++)
                {
                    UnityEngine.Object.DestroyImmediate(meshFiltersInChildren[i]);
                }

                // Gives the large piece 10000 health and turns off roof and support wear, so
                // standing in open water without supports or roof does not wear it down.
                WearNTear wearNTear = s_gatePrefab.GetComponent<WearNTear>();
                if (wearNTear != null)
                {
                    wearNTear.m_health = 10000f;
                    wearNTear.m_noRoofWear = true;
                    wearNTear.m_noSupportWear = true;
                }

                // Setup receives the stripped clone and the model templates, and builds the
                // fortress content at the configured scale.
                DockGatePiece.Setup(s_gatePrefab, s_gateModelSource, s_tugModelSource, s_helicopterModelSource, s_landingPadModelSource, s_drydockModelSource, GateScale.Value);

                // The flag is set only after AddPrefab succeeds, so an exception before this point
                // leaves registration open for retry.
                PrefabManager.Instance.AddPrefab(s_gatePrefab);
                s_prefabRegistered = true;

                Logger.LogInfo("Dock Fortress: registered 'piece_dockfortress' prefab with scale " + GateScale.Value + ".");

                // Called directly so the piece can reach the table in the same call. If ObjectDB
                // is not ready yet, it returns quietly and the Update loop finishes the job.
                TryAddToHammerTable();
            }
            catch (Exception ex)
            {
                Logger.LogError("Dock Fortress: exception registering fortress prefab: " + ex.ToString());
            }
        }

        /// <summary>
        /// Needs a registered prefab and an ObjectDB. Any exception is logged as a warning and the
        /// attempt repeats every second until s_pieceInTable is set.
        /// </summary>
        private void TryAddToHammerTable()
        {
            if (s_pieceInTable || !s_prefabRegistered || s_gatePrefab == null || ObjectDB.instance == null) return;

            try
            {
                Piece piece = s_gatePrefab.GetComponent<Piece>();
                if (piece == null)
                {
                    piece = s_gatePrefab.AddComponent<Piece>();
                }

                piece.m_name = PieceDisplayName;
                piece.m_description = "Towering harbor fortress with central Sky-Crane Helicopter, Helipad, and 4 Dry Docks. Placement point is on the central helipad (align with your shoreline); the canal and water gates project outward into open sea.";
                // Creates or looks up the custom Hammer tab and stores its category value on the
                // piece; this runs again on every attempt.
                piece.m_category = PieceManager.Instance.AddPieceCategory("ELVOTIA");
                piece.m_craftingStation = null;
                // Together these flags allow placement on ground or over water, with clipping
                // allowed and the ground not cut away.
                piece.m_waterPiece = true;
                piece.m_groundPiece = true;
                piece.m_groundOnly = false;
                piece.m_clipGround = false;
                piece.m_noInWater = false;
                piece.m_noClipping = true;
                piece.m_extraPlacementDistance = Mathf.RoundToInt(PlacementDistance.Value);
                piece.m_canRotate = true;
                piece.m_canBeRemoved = true;

                // The icon is replaced only if an image file loads; otherwise the base piece's
                // icon stays.
                Sprite icon = LoadModIcon();
                if (icon != null) piece.m_icon = icon;

                PieceConfig config = new PieceConfig
                {
                    Name = piece.m_name,
                    Description = piece.m_description,
                    PieceTable = "Hammer",
                    Category = "ELVOTIA",
                    Enabled = true
                };

                // The piece goes through Jotunn's AddPiece and is also placed directly into the
                // Hammer table under the custom category.
                CustomPiece customPiece = new CustomPiece(s_gatePrefab, false, config);
                PieceManager.Instance.AddPiece(customPiece);
                PieceManager.Instance.RegisterPieceInPieceTable(s_gatePrefab, "Hammer", "ELVOTIA");

                // The costs are 35 stone, 20 iron, 25 wood and 1 surtling core, set after
                // registration. Any item that ResolveItem cannot find is left out, so the cost
                // list can be shorter than four entries.
                piece.m_resources = BuildRequirements(35, 20, 25, 1);

                s_pieceInTable = true;
                Logger.LogInfo("Dock Fortress: successfully added 'Dock Fortress Water Gate' to the Hammer ELVOTIA tab!");

                EnsureKnownPiece();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Dock Fortress: waiting for Hammer table ready: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlocks the piece for the local player by reflection on Player methods. If either method
        /// is not found, the null-conditional call skips it and s_pieceKnown is still set, so no
        /// further attempts are made.
        /// </summary>
        private void EnsureKnownPiece()
        {
            if (Player.m_localPlayer == null || s_gatePrefab == null) return;

            Piece piece = s_gatePrefab.GetComponent<Piece>();
            if (piece == null) return;

            if (!Player.m_localPlayer.IsRecipeKnown(piece.m_name))
            {
                if (s_addKnownPiece == null)
                    s_addKnownPiece = typeof(Player).GetMethod("AddKnownPiece", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (s_updatePieces == null)
                    s_updatePieces = typeof(Player).GetMethod("UpdateAvailablePiecesList", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                try
                {
                    // AddKnownPiece receives the Piece component itself. UpdateAvailablePiecesList
                    // is then called so the build menu rebuilds from the updated known set.
                    s_addKnownPiece?.Invoke(Player.m_localPlayer, new object[] { piece });
                    s_updatePieces?.Invoke(Player.m_localPlayer, null);

                    RefreshHammerCategories();

                    s_pieceKnown = true;
                    Logger.LogInfo("Dock Fortress: unlocked in Hammer menu for local player!");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Dock Fortress: could not unlock piece for player: " + ex.Message);
                }
            }
            else
            {
                s_pieceKnown = true;
            }
        }

        /// <summary>
        /// Calls PieceManager's non-public RefreshCategories by reflection so the new tab appears.
        /// Lookup or call failures are swallowed.
        /// </summary>
        private static void RefreshHammerCategories()
        {
            try
            {
                var refreshMethod = typeof(PieceManager).GetMethod("RefreshCategories", BindingFlags.Instance | BindingFlags.NonPublic);
                if (refreshMethod != null)
                    refreshMethod.Invoke(PieceManager.Instance, null);
            }
            catch { }
        }

        /// <summary>
        /// Requirement order follows the calls: stone, iron, wood, then surtling cores. Amounts of
        /// zero or less are skipped.
        /// </summary>
        private Piece.Requirement[] BuildRequirements(int stone, int iron, int wood, int surtlingCores)
        {
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            AddReq(reqs, "Stone", stone);
            AddReq(reqs, "Iron", iron);
            AddReq(reqs, "Wood", wood);
            AddReq(reqs, "SurtlingCore", surtlingCores);
            return reqs.ToArray();
        }

        /// <summary>
        /// Adds the item only if its shared item data exists. Resources are marked recoverable, so
        /// removing the piece returns them.
        /// </summary>
        private void AddReq(List<Piece.Requirement> reqs, string prefabName, int amount)
        {
            if (amount <= 0) return;
            ItemDrop item = ResolveItem(prefabName);
            if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
            {
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = amount,
                    m_recover = true
                });
            }
        }

        /// <summary>
        /// The cached item is accepted only if it still passes Unity's null check, so a destroyed
        /// ItemDrop triggers a fresh lookup in ObjectDB.
        /// </summary>
        private ItemDrop ResolveItem(string prefabName)
        {
            ItemDrop item;
            if (s_requirementItems.TryGetValue(prefabName, out item) && item != null) return item;

            if (ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab != null)
                {
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop != null)
                    {
                        s_requirementItems[prefabName] = drop;
                        return drop;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null both when ZNetScene is missing and when no candidate fits; callers treat
        /// both cases as "try again later".
        /// </summary>
        private GameObject FindBasePiece()
        {
            if (ZNetScene.instance == null) return null;

            foreach (string candidate in BasePieceCandidates)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(candidate);
                if (prefab != null && prefab.GetComponent<Piece>() != null)
                {
                    return prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the plugin folder, then two subfolders of it, then two fixed folders, and returns
        /// the first path that exists. If none exists, it returns the bare file name. Callers test
        /// File.Exists on the result before relying on it. A null pluginDir is treated as empty,
        /// which makes the first three candidates relative paths.
        /// </summary>
        private static string FindAssetPath(string fileName, string pluginDir)
        {
            string[] paths = new string[]
            {
                Path.Combine(pluginDir ?? "", fileName),
                Path.Combine(Path.Combine(pluginDir ?? "", "DockFortress"), fileName),
                Path.Combine(Path.Combine(pluginDir ?? "", "ELVOTIA-DockFortress"), fileName),
                Path.Combine("C:\\Users\\modder\\Documents\\MelvoVia\\DockFortress", fileName),
                Path.Combine("C:\\Users\\modder\\Documents\\MelvoVia", fileName)
            };

            foreach (string path in paths)
            {
                if (File.Exists(path)) return path;
            }
            return fileName;
        }

        /// <summary>
        /// The 2x2 texture is only a starting size; LoadImage resizes it to the image. The sprite
        /// covers the whole texture with a centered pivot. Any failure returns null.
        /// </summary>
        private Sprite LoadModIcon()
        {
            try
            {
                string dir = Path.GetDirectoryName(Info.Location);
                string iconPath = FindAssetPath("dockfortress_icon.png", dir);
                if (!File.Exists(iconPath)) iconPath = FindAssetPath("icon.png", dir);

                if (File.Exists(iconPath))
                {
                    byte[] data = File.ReadAllBytes(iconPath);
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(tex, data))
                    {
                        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Destroys the ZDO behind each view in the prefab, the root included. The ZNetView
        /// components themselves are kept.
        /// </summary>
        private static void ReleaseAccidentalViews(GameObject prefab)
        {
            ZNetView[] views = prefab.GetComponentsInChildren<ZNetView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                ZNetView view = views[i];
                if (view != null && ZNetScene.instance != null)
                {
                    ZDO zdo = view.GetZDO();
                    if (zdo != null)
                    {
                        ZDOMan.instance?.DestroyZDO(zdo);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys ZNetView and ZSyncTransform components on children only, so the root keeps its
        /// own network identity.
        /// </summary>
        private static void StripNestedNetworkObjects(GameObject target)
        {
            ZNetView[] views = target.GetComponentsInChildren<ZNetView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                if (views[i] != null && views[i].gameObject != target)
                {
                    UnityEngine.Object.DestroyImmediate(views[i]);
                }
            }

            ZSyncTransform[] syncs = target.GetComponentsInChildren<ZSyncTransform>(true);
            for (int i = 0; i < syncs.Length; i++)
            {
                if (syncs[i] != null && syncs[i].gameObject != target)
                {
                    UnityEngine.Object.DestroyImmediate(syncs[i]);
                }
            }
        }

        /// <summary>
        /// Hands the tuner one state getter, one state setter and six actions. The two dock actions
        /// take a 1-based dock index.
        /// </summary>
        private void StartWebGui()
        {
            s_webGui = new DockFortressWebGui(
                WebGuiPort.Value,
                GetWebGuiState,
                ApplyWebGuiState,
                () => ToggleGatesFromWeb(),
                () => SaveWebGuiConfig(),
                () => DispatchTugboatInFromWeb(),
                () => DispatchTugboatOutFromWeb(),
                (di) => DispatchHoistFromWeb(di),
                (di) => DispatchLaunchFromWeb(di));
            s_webGui.Start();
        }

        /// <summary>
        /// Reports only the first live DockGatePiece. With none, the gate shows closed, the tug and
        /// helicopter show Idle, and docks is an empty list.
        /// </summary>
        private string GetWebGuiState()
        {
            DockGatePiece piece = DockGatePiece.Instances.Count > 0 ? DockGatePiece.Instances[0] : null;
            string tugState = (piece != null && piece.Tugboat != null) ? piece.Tugboat.State.ToString() : "Idle";
            string heliState = (piece != null && piece.Helicopter != null) ? piece.Helicopter.State.ToString() : "Idle";

            List<object> docks = new List<object>();
            if (piece != null)
            {
                for (int i = 0; i < piece.DryDocks.Count; i++)
                {
                    DryDockArea d = piece.DryDocks[i];
                    bool docked = d != null && d.DryDockedShip != null;
                    string shipName = docked ? d.DryDockedShip.name : "None";
                    // Empty docks report 100. For a docked ship, a health fraction of 0.734 is
                    // reported as 73.
                    int hp = 100;
                    if (docked)
                    {
                        WearNTear wnt = d.DryDockedShip.GetComponent<WearNTear>();
                        if (wnt != null) hp = Mathf.RoundToInt(wnt.GetHealthPercentage() * 100f);
                    }
                    docks.Add(new
                    {
                        id = i + 1,
                        label = i < DockGatePiece.DockLabels.Length ? DockGatePiece.DockLabels[i] : "Dock " + (i + 1),
                        docked = docked,
                        shipName = shipName,
                        hp = hp
                    });
                }
            }

            // The short keys must match those read in ApplyWebGuiState so values round-trip.
            // Status keys such as "tug", "heli" and "docks" are output only.
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "open", piece != null && piece.GatesOpen },
                { "gscale", GateScale.Value },
                { "gx", GateCenterX.Value },
                { "gz", GateCenterZ.Value },
                { "ga", GateAngle.Value },
                { "gyc", GateClosedY.Value },
                { "gyo", GateOpenY.Value },
                { "gw", GateWidth.Value },
                { "gh", GateHeight.Value },
                { "gbc", GateBarCount.Value },
                { "bx", BeaconPosX.Value },
                { "by", BeaconPosY.Value },
                { "bz", BeaconPosZ.Value },
                { "reach", PlacementDistance.Value },
                { "tug", tugState },
                { "hs", HelicopterScale.Value },
                { "hfa", HelicopterFlightAltitude.Value },
                { "hspd", HelicopterSpeed.Value },
                { "lps", LandingPadScale.Value },
                { "lpx", LandingPadPosX.Value },
                { "lpy", LandingPadPosY.Value },
                { "lpz", LandingPadPosZ.Value },
                { "lpa", LandingPadAngle.Value },
                { "ds", DryDockScale.Value },
                { "da", DryDockAngle.Value },
                { "heli", heliState },
                { "crane", heliState },
                { "docks", docks }
            });
        }

        /// <summary>
        /// Keys that are missing, null or unparsable keep their current value. Parsing uses the
        /// invariant culture, so "12.5" is read as 12.5 whatever the system locale, while "12,5"
        /// fails and the current value is kept.
        /// </summary>
        private void ApplyWebGuiState(string json)
        {
            try
            {
                Dictionary<string, object> dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                // The local function only reads dict when called, and every call comes after the
                // null check below.
                float GetFloat(string key, float current)
                {
                    object val;
                    if (dict.TryGetValue(key, out val) && val != null)
                    {
                        float parsed;
                        if (float.TryParse(val.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                            return parsed;
                    }
                    return current;
                }

                if (dict == null) return;

                GateScale.Value = GetFloat("gscale", GateScale.Value);
                GateCenterX.Value = GetFloat("gx", GateCenterX.Value);
                GateCenterZ.Value = GetFloat("gz", GateCenterZ.Value);
                GateAngle.Value = GetFloat("ga", GateAngle.Value);
                GateClosedY.Value = GetFloat("gyc", GateClosedY.Value);
                GateOpenY.Value = GetFloat("gyo", GateOpenY.Value);
                GateWidth.Value = GetFloat("gw", GateWidth.Value);
                GateHeight.Value = GetFloat("gh", GateHeight.Value);
                GateBarCount.Value = Mathf.RoundToInt(GetFloat("gbc", GateBarCount.Value));
                BeaconPosX.Value = GetFloat("bx", BeaconPosX.Value);
                BeaconPosY.Value = GetFloat("by", BeaconPosY.Value);
                BeaconPosZ.Value = GetFloat("bz", BeaconPosZ.Value);

                // The template piece's reach is updated too, so pieces placed afterwards use the
                // new distance.
                float reach = GetFloat("reach", PlacementDistance.Value);
                PlacementDistance.Value = reach;
                if (s_gatePrefab != null)
                {
                    Piece piece = s_gatePrefab.GetComponent<Piece>();
                    if (piece != null) piece.m_extraPlacementDistance = Mathf.RoundToInt(reach);
                }

                HelicopterScale.Value = GetFloat("hs", HelicopterScale.Value);
                HelicopterFlightAltitude.Value = GetFloat("hfa", HelicopterFlightAltitude.Value);
                HelicopterSpeed.Value = GetFloat("hspd", HelicopterSpeed.Value);
                LandingPadScale.Value = GetFloat("lps", LandingPadScale.Value);
                LandingPadPosX.Value = GetFloat("lpx", LandingPadPosX.Value);
                LandingPadPosY.Value = GetFloat("lpy", LandingPadPosY.Value);
                LandingPadPosZ.Value = GetFloat("lpz", LandingPadPosZ.Value);
                LandingPadAngle.Value = GetFloat("lpa", LandingPadAngle.Value);
                DryDockScale.Value = GetFloat("ds", DryDockScale.Value);
                DryDockAngle.Value = GetFloat("da", DryDockAngle.Value);

                // Config values change immediately, but the scene rebuild is queued, so every live
                // piece is rebuilt on the frame loop from the values just stored.
                RunOnMainThread(() =>
                {
                    foreach (DockGatePiece piece in DockGatePiece.Instances)
                    {
                        if (piece != null)
                        {
                            piece.UpdateGateScale(GateScale.Value);
                            piece.RebuildPortcullis(GateCenterX.Value, GateCenterZ.Value, GateClosedY.Value, GateOpenY.Value, GateWidth.Value, GateHeight.Value, GateBarCount.Value, BeaconPosX.Value, BeaconPosY.Value, BeaconPosZ.Value, GateAngle.Value);
                            piece.UpdateHelicopter(LandingPadPosX.Value, LandingPadPosY.Value, LandingPadPosZ.Value, LandingPadScale.Value, HelicopterScale.Value);
                            piece.UpdateDryDocks(DryDockScale.Value, DryDockAngle.Value);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Dock Fortress: apply state error: " + ex.Message);
            }
        }

        /// <summary>
        /// Toggles every live gate, not just the first one.
        /// </summary>
        private void ToggleGatesFromWeb()
        {
            RunOnMainThread(() =>
            {
                foreach (DockGatePiece piece in DockGatePiece.Instances)
                {
                    if (piece != null) piece.ToggleGateState();
                }
            });
        }

        /// <summary>
        /// Writes the current config values, including those set by the tuner, to the config file.
        /// </summary>
        private void SaveWebGuiConfig()
        {
            Config.Save();
        }

        /// <summary>
        /// For each piece with an idle tug, it picks the nearest ship closer than 160 m to the
        /// gate. For example, with ships at 90 m, 140 m and 170 m, the one at 90 m is escorted. The
        /// return ends the whole queued action, so only one escort starts.
        /// </summary>
        private void DispatchTugboatInFromWeb()
        {
            RunOnMainThread(() =>
            {
                foreach (DockGatePiece piece in DockGatePiece.Instances)
                {
                    if (piece == null) continue;
                    piece.EnsureTugboat();
                    if (piece.Tugboat != null && piece.Tugboat.State == DockTugboat.TugState.Idle)
                    {
                        if (Ship.Instances != null)
                        {
                            Ship best = null;
                            float bestDist = 160f;
                            Vector3 gatePos = piece.GetGateWorldPosition();
                            foreach (Ship ship in Ship.Instances)
                            {
                                if (ship == null) continue;
                                float dist = Vector3.Distance(ship.transform.position, gatePos);
                                if (dist < bestDist)
                                {
                                    bestDist = dist;
                                    best = ship;
                                }
                            }
                            if (best != null)
                            {
                                piece.Tugboat.StartInboundEscort(best);
                                return;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Starts at most one departure escort: the first piece with an idle tug and a moored ship
        /// wins.
        /// </summary>
        private void DispatchTugboatOutFromWeb()
        {
            RunOnMainThread(() =>
            {
                foreach (DockGatePiece piece in DockGatePiece.Instances)
                {
                    if (piece == null) continue;
                    piece.EnsureTugboat();
                    if (piece.Tugboat != null && piece.Tugboat.State == DockTugboat.TugState.Idle)
                    {
                        Ship ship = piece.FindMooredShip();
                        if (ship != null)
                        {
                            piece.Tugboat.BeginDepartureEscort(ship);
                            return;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The dock index is 1-based. An index of 2 targets DryDocks[1], while 0 or an out-of-range
        /// index passes a null dock, leaving the choice to the helicopter. Only the first piece
        /// with a moored ship and a free helicopter acts.
        /// </summary>
        private void DispatchHoistFromWeb(int dockIndex = 0)
        {
            RunOnMainThread(() =>
            {
                foreach (DockGatePiece piece in DockGatePiece.Instances)
                {
                    if (piece == null) continue;
                    Ship ship = piece.FindMooredShip();
                    if (ship != null && piece.Helicopter != null && !piece.Helicopter.IsBusy)
                    {
                        DryDockArea targetDock = null;
                        if (dockIndex > 0 && dockIndex <= piece.DryDocks.Count)
                        {
                            targetDock = piece.DryDocks[dockIndex - 1];
                        }
                        piece.Helicopter.StartHoistToDryDock(ship, targetDock);
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// With a valid index whose dock is empty, nothing launches for that piece and the loop
        /// moves on to the next piece. With 0 or an out-of-range index, the first occupied dock is
        /// launched.
        /// </summary>
        private void DispatchLaunchFromWeb(int dockIndex = 0)
        {
            RunOnMainThread(() =>
            {
                foreach (DockGatePiece piece in DockGatePiece.Instances)
                {
                    if (piece == null) continue;
                    if (piece.Helicopter != null && !piece.Helicopter.IsBusy)
                    {
                        if (dockIndex > 0 && dockIndex <= piece.DryDocks.Count)
                        {
                            DryDockArea d = piece.DryDocks[dockIndex - 1];
                            if (d != null && d.DryDockedShip != null)
                            {
                                piece.Helicopter.StartLaunchFromDryDock(d);
                                return;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < piece.DryDocks.Count; i++)
                            {
                                DryDockArea d = piece.DryDocks[i];
                                if (d != null && d.DryDockedShip != null)
                                {
                                    piece.Helicopter.StartLaunchFromDryDock(d);
                                    return;
                                }
                            }
                        }
                    }
                }
            });
        }
    }
}
