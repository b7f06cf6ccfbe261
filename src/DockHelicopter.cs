/*
 * Drives a scripted sky-crane helicopter that flies from its pad, hooks a ship on four cable
 * lines, carries it between the water and a dry-dock cradle of the gate it belongs to, and then
 * returns and lands. Setup attaches and initialises the component. A public Start… command or an
 * interaction then records the active ship and dock, makes the ship kinematic and enters the first
 * state. From then on Update runs one handler per frame, and each handler moves the helicopter or
 * the ship along a leg held in shared interpolation fields, then fills those fields for the next
 * state when its progress reaches 1. Pilot chat lines, sounds and the cable visuals are side
 * effects called from the state changes, rate-limited by a shared cooldown.
 */
using BepInEx;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace DockFortress
{
    /// <summary>
    /// Doubles as a hover/interact target: looking at it shows its status, and using it either
    /// starts the next transfer or makes the pilot speak.
    /// </summary>
    public class DockHelicopter : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The hoist chain (TakingOffToShip…DetachingAtDock) and the launch chain
        /// (TakingOffToDock…DetachingAtBerth) are each walked strictly in declaration order by the
        /// handlers, and both end in ReturningToPad then LandingOnPad, which leads back to
        /// IdleOnPad.
        /// </summary>
        public enum HeliState
        {
            /// <summary>
            /// The only state that counts as not busy; commands are accepted only here, and the
            /// rotor spins down only here.
            /// </summary>
            IdleOnPad,

            // HOIST: MOORED SHIP -> DRY DOCK
            TakingOffToShip,
            FlyingToShip,
            HoveringAndHarpooningShip,
            HoistingShip,
            FlyingShipToDock,
            LoweringShipToDock,
            DetachingAtDock,

            // LAUNCH: DRY DOCK -> CANAL BERTH
            TakingOffToDock,
            FlyingToDock,
            HoveringAndHarpooningDock,
            HoistingFromDock,
            FlyingShipToBerth,
            LoweringShipToBerth,
            DetachingAtBerth,

            /// <summary>
            /// In this state and LandingOnPad the active ship is already null, so Update exempts
            /// them from the lost-ship abort.
            /// </summary>
            ReturningToPad,
            LandingOnPad
        }

        /// <summary>
        /// Full pool of pilot lines; the categorized pools below refer to it by index, so inserting
        /// or removing an entry here shifts what every pool says.
        /// </summary>
        public static readonly string[] PilotQuotes = new string[]
        {
            "She may not look like much, but she's got it where it counts. Now hook up that longship before the Greydwarfs get here.",
            "You want me to lift a wooden boat with this? What do I look like, a Corellian cargo crane?",
            "I take orders from one person: me. But since you're paying in silver, I'll drop your little canoe in the water.",
            "Never tell me the weight limit!",
            "Great, another storm. Chewie, angle the deflector shields—I mean, roll up the windows!",
            "This dry dock is tighter than the Kessel Run. Watch the paint job on the chopper!",
            "I've outrun Imperial starships. You really think I can't hover over a puddle in the Meadows?",
            "Who builds a ship out of fine wood and iron nails? This thing is heavier than a Hutt on a holiday.",
            "Easy... easy... If you scratch my landing skids on your Viking fortress, the deal's off.",
            "I thought you said this was a light Karve! My stabilizers are screaming back here!",
            "Don't get cocky, kid. It's just a boat drop. We still gotta dodge those flying needle bugs.",
            "Listen, your majesty, I'm dropping the longship in the water, but I'm not sticking around if a serpent shows up.",
            "Yeah, yeah, praise Odin or whatever. Just lock the winch cables.",
            "This chopper made the Valheim drop in less than twelve parsecs. Respect the rig.",
            "You call this a dry dock? Looks more like a pile of core wood and wishful thinking.",
            "Chewie, lock in the auxiliary power. This Black Metal barge is dragging us down!",
            "I ain't in this for your tenth realm glory, viking. I expect to be well paid. I'm in it for the coins.",
            "Bring her up slow. If this winch snaps, I'm billing you for the rotor blades.",
            "Look, good against remotes is one thing, but good against a two-star Troll throwing rocks? Step on it!",
            "You like my ride? Won it in a game of sabacc from some dwarf named Haldor.",
            "That's no moon... oh wait, it is. And it's freezing. Let's get this boat docked so I can get a mead.",
            "I've got a bad feeling about this pickup. The wind's howling like a Wookiee with a toothache.",
            "Watch the mast! Watch the mast! Do I have to fly and give you spatial awareness lessons too?",
            "Dropping the payload. Splashdown in 3, 2... hope your hull doesn't leak, kid.",
            "Look, I'm a smuggler, not a valet. But for a chest of rubies, I'll park your boat.",
            "Keep your bearded friends back. The downdraft from these rotors will blow their horned helmets clean off.",
            "Boring conversation anyway. Chewie, cut the coms and lower the hoist.",
            "If I drop this ship, it's not my fault! It's the... uh... the localized swamp magnetic field!",
            "We're coming in hot! Clear the dock! I didn't install brakes on this hoist!",
            "Job's done. Ship is dry. Now, where's my chest of gold and the princess?"
        };

        // Categorized quote arrays for contextual atmosphere
        private static readonly string[] QuotesTakeoffHoist = new string[]
        {
            PilotQuotes[0], // She may not look like much
            PilotQuotes[3], // Never tell me the weight limit
            PilotQuotes[4], // Chewie, angle the deflector shields
            PilotQuotes[13], // This chopper made the Valheim drop
            PilotQuotes[21], // I've got a bad feeling about this pickup
            PilotQuotes[25]  // Keep your bearded friends back
        };

        /// <summary>
        /// Static initializers run in textual order, so every pool must stay declared below
        /// PilotQuotes; otherwise PilotQuotes is still null when the pool reads an index and type
        /// initialization fails.
        /// </summary>
        private static readonly string[] QuotesTakeoffLaunch = new string[]
        {
            PilotQuotes[2], // I take orders from one person
            PilotQuotes[10], // don't get cocky kid
            PilotQuotes[11], // listen, your majesty
            PilotQuotes[24]  // Look, I'm a smuggler, not a valet
        };

        /// <summary>
        /// Used by both chains when the cables first go on, at the ship and at the dock.
        /// </summary>
        private static readonly string[] QuotesHoverAndHook = new string[]
        {
            PilotQuotes[1], // You want me to lift a wooden boat with this?
            PilotQuotes[6], // I've outrun Imperial starships...
            PilotQuotes[12], // Yeah, yeah, praise Odin... just lock the winch cables
            PilotQuotes[26]  // Boring conversation anyway...
        };

        /// <summary>
        /// Drawn on the change into either hoisting state, so the line matches the ship being
        /// winched up.
        /// </summary>
        private static readonly string[] QuotesHoisting = new string[]
        {
            PilotQuotes[7],  // Who builds a ship out of fine wood and iron nails?
            PilotQuotes[9],  // I thought you said this was a light Karve!
            PilotQuotes[15], // This Black Metal barge is dragging us down!
            PilotQuotes[17]  // Bring her up slow. If this winch snaps...
        };

        /// <summary>
        /// Shared by both loaded flights (to a dock and to the berth); index 5 and 28 also appear
        /// in the dock-lowering pool.
        /// </summary>
        private static readonly string[] QuotesFlyingShip = new string[]
        {
            PilotQuotes[5],  // This dry dock is tighter than the Kessel Run
            PilotQuotes[22], // Watch the mast!
            PilotQuotes[27], // If I drop this ship, it's not my fault!
            PilotQuotes[28]  // We're coming in hot!
        };

        /// <summary>
        /// Drawn only in the hoist chain, when the ship starts going down onto a cradle.
        /// </summary>
        private static readonly string[] QuotesLoweringDock = new string[]
        {
            PilotQuotes[5],  // This dry dock is tighter than the Kessel Run
            PilotQuotes[8],  // Easy... easy...
            PilotQuotes[14], // You call this a dry dock?
            PilotQuotes[28]  // We're coming in hot!
        };

        /// <summary>
        /// Drawn only in the launch chain, when the ship starts going down into the canal.
        /// </summary>
        private static readonly string[] QuotesLoweringBerth = new string[]
        {
            PilotQuotes[23], // Dropping the payload. Splashdown in 3, 2...
            PilotQuotes[11], // listen, your majesty
            PilotQuotes[8]   // Easy... easy... If you scratch my landing skids
        };

        /// <summary>
        /// Used with force, so one of these lines always shows when a ship is seated, even during
        /// the chat cooldown.
        /// </summary>
        private static readonly string[] QuotesFinishedDryDock = new string[]
        {
            PilotQuotes[29], // Job's done. Ship is dry. Now, where's my chest of gold and the princess?
            PilotQuotes[16]  // I ain't in this for your tenth realm glory...
        };

        /// <summary>
        /// Drawn without force after touchdown, so it is skipped if another line was shown in the
        /// previous 4 seconds.
        /// </summary>
        private static readonly string[] QuotesLandingPad = new string[]
        {
            PilotQuotes[8],   // Easy... easy...
            PilotQuotes[16],  // I ain't in this for your tenth realm glory
            PilotQuotes[19],  // You like my ride?
            PilotQuotes[20]   // That's no moon...
        };

        /// <summary>
        /// Source of the dry-dock list, the moored ship to fetch and the berth position and
        /// rotation; several handlers fall back to other values when it is null.
        /// </summary>
        private DockGatePiece m_gate;
        private HeliState m_state = HeliState.IdleOnPad;
        /// <summary>
        /// The ship currently being carried; cleared when the cables detach, and a null here while
        /// busy is treated as a lost ship.
        /// </summary>
        private Ship m_activeShip;
        /// <summary>
        /// Kept after the ship is released until landing finishes, so the launch chain can still
        /// clear the dock it came from.
        /// </summary>
        private DryDockArea m_activeDock;

        /// <summary>
        /// Landing target; taken from the object's transform in Setup and replaced by
        /// SetPadTransform.
        /// </summary>
        private Vector3 m_padPosition;
        private Quaternion m_padRotation;

        // Flight & Hoisting Interpolation Vectors
        private Vector3 m_flightStartPos;
        private Quaternion m_flightStartRot;
        private Vector3 m_flightTargetPos;
        private Quaternion m_flightTargetRot;

        /// <summary>
        /// Same idea for the ship during hoisting and lowering; during the loaded flights only the
        /// two rotations are read, since the position is pinned to the cargo hook.
        /// </summary>
        private Vector3 m_shipLiftStartPos;
        private Quaternion m_shipLiftStartRot;
        private Vector3 m_shipLiftTargetPos;
        private Quaternion m_shipLiftTargetRot;

        /// <summary>
        /// Normalized 0–1 progress of the current leg; it can pass 1 by one frame's step, which
        /// SmoothStep clamps.
        /// </summary>
        private float m_progress = 0f;
        /// <summary>
        /// Seconds spent in a timed state (hovering before the hoist, detaching); unlike m_progress
        /// it is not normalized.
        /// </summary>
        private float m_stateTimer = 0f;

        // Rotor Animation (tripo_part_1 component)
        private Transform m_partRotor;
        /// <summary>
        /// 1080°/s is three turns per second at full speed.
        /// </summary>
        private const float MaxRotorSpeed = 1080f; // Degrees per second
        /// <summary>
        /// Eased toward 0 or MaxRotorSpeed each frame, so the blade keeps spinning for a few
        /// seconds after landing.
        /// </summary>
        private float m_currentRotorSpeed = 0f;

        // Naval Slings / Lift Cables
        private Material m_cableMat;
        /// <summary>
        /// Exactly four renderers, one per ship hardpoint, in the order bow-port, bow-starboard,
        /// stern-port, stern-starboard that UpdateSlingVisuals relies on.
        /// </summary>
        private LineRenderer[] m_slings;
        /// <summary>
        /// True only between the hook-up and detach states; when false, UpdateSlingVisuals hides
        /// all four lines every frame.
        /// </summary>
        private bool m_slingsActive = false;

        // Searchlight
        private Light m_searchLight;

        // Pilot Communication
        private float m_pilotChatCooldown = 0f;
        /// <summary>
        /// Counts time idle on the pad; reset while busy so the first idle remark comes 75 s after
        /// landing.
        /// </summary>
        private float m_idleChatTimer = 0f;

        public HeliState State => m_state;
        public Ship ActiveShip => m_activeShip;
        public DryDockArea ActiveDock => m_activeDock;
        /// <summary>
        /// Every state except IdleOnPad counts as busy, including the return flight, so no new
        /// command can start until the helicopter has landed.
        /// </summary>
        public bool IsBusy => m_state != HeliState.IdleOnPad;

        /// <summary>
        /// Idempotent on one GameObject: the component is reused if present. The pad pose comes
        /// from the object's current transform rather than the two pad arguments; call
        /// SetPadTransform to change it.
        /// </summary>
        public static DockHelicopter Setup(GameObject heliObj, DockGatePiece gate, Vector3 padWorldPos, Quaternion padWorldRot)
        {
            // Returns null instead of throwing, so callers must check the result.
            if (heliObj == null) return null;

            DockHelicopter heli = heliObj.GetComponent<DockHelicopter>();
            if (heli == null) heli = heliObj.AddComponent<DockHelicopter>();

            heli.m_gate = gate;
            heli.m_padPosition = heli.transform.position;
            heli.m_padRotation = heli.transform.rotation;

            // Runs on every Setup call; the cable and searchlight setup below reuse their existing
            // objects instead of stacking duplicates.
            heli.Initialize();
            return heli;
        }

        /// <summary>
        /// Order matters only in that the cables must exist before SetSlingsVisible hides them; the
        /// state and rotor speed are forced to idle, which also cancels any transfer in progress
        /// when Setup is called again.
        /// </summary>
        private void Initialize()
        {
            // Map model parts by name, with a mesh fallback
            MapModelParts();

            // Setup Naval Slings cables
            SetupCables();

            // Setup Searchlight component
            SetupSearchlight();

            m_state = HeliState.IdleOnPad;
            m_currentRotorSpeed = 0f;
            SetSlingsVisible(false);
        }

        /// <summary>
        /// First looks for the named rotor part anywhere in the hierarchy; if none is found it
        /// takes a mesh guess, and if that also fails m_partRotor stays null and UpdateRotor simply
        /// skips the spin.
        /// </summary>
        private void MapModelParts()
        {
            // Find main rotor tripo_part_1 by exact name
            m_partRotor = FindChildRecursive(transform, "tripo_part_1");
            
            if (m_partRotor != null)
            {
                Jotunn.Logger.LogInfo("Dock Fortress: Helicopter main rotor (tripo_part_1) mapped successfully.");
            }
            else
            {
                Jotunn.Logger.LogWarning("Dock Fortress: Helicopter main rotor part not found by name, searching for top mesh...");
                // Fallback heuristic: first mesh whose bounds reach above 0.6 on Y
                MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter filter in filters)
                {
                    if (filter.sharedMesh != null)
                    {
                        // The root's own mesh is skipped so the whole model is never picked up and
                        // spun as the rotor.
                        if (filter.sharedMesh.bounds.max.y > 0.6f && filter.gameObject != gameObject)
                        {
                            m_partRotor = filter.transform;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first, parent before children, and the parent itself can match; returns the first
        /// hit, so a duplicate name deeper in an earlier branch wins over a later shallow one.
        /// </summary>
        private Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent.name == childName) return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform result = FindChildRecursive(parent.GetChild(i), childName);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Shader lookup falls through two built-in names before the mod's own finder; the material
        /// is created once and shared by all four lines, so changing its colour changes every
        /// cable.
        /// </summary>
        private void SetupCables()
        {
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? DockFortressGlb.FindValidShader();
            if (m_cableMat == null) m_cableMat = new Material(shader);
            m_cableMat.name = "HeliCableMat";
            // Property checks keep this working with whichever shader was found, since the
            // fallback shaders may not define colour or emission.
            if (m_cableMat.HasProperty("_Color"))
            {
                m_cableMat.SetColor("_Color", new Color(0.25f, 0.28f, 0.32f, 0.95f));
            }
            if (m_cableMat.HasProperty("_EmissionColor"))
            {
                m_cableMat.SetColor("_EmissionColor", new Color(0.35f, 0.38f, 0.42f) * 0.4f);
                m_cableMat.EnableKeyword("_EMISSION");
            }

            // Rebuilds the array only when it is missing or the wrong size, so a repeat Initialize
            // does not create a second set of child objects.
            if (m_slings == null || m_slings.Length != 4)
            {
                m_slings = new LineRenderer[4];
                string[] names = { "HeliSlingBowPort", "HeliSlingBowStbd", "HeliSlingSternPort", "HeliSlingSternStbd" };
                for (int i = 0; i < 4; i++)
                {
                    GameObject slingObj = new GameObject(names[i]);
                    slingObj.transform.SetParent(transform, false);
                    LineRenderer lr = slingObj.AddComponent<LineRenderer>();
                    // World space is required because UpdateSlingVisuals writes world positions of
                    // the hook and the ship each frame.
                    lr.useWorldSpace = true;
                    lr.startWidth = 0.18f;
                    lr.endWidth = 0.18f;
                    lr.positionCount = 2;
                    lr.sharedMaterial = m_cableMat;
                    lr.enabled = false;
                    m_slings[i] = lr;
                }
            }
        }

        private void SetupSearchlight()
        {
            // transform.Find looks only at direct children, so a light named this way deeper in
            // the model would not be reused and a new one would be added.
            Transform existing = transform.Find("HeliSearchlight");
            if (existing != null)
            {
                m_searchLight = existing.GetComponent<Light>();
            }
            else
            {
                GameObject spotObj = new GameObject("HeliSearchlight");
                spotObj.transform.SetParent(transform, false);
                spotObj.transform.localPosition = new Vector3(-0.05f, 0.05f, 0f);
                
                m_searchLight = spotObj.AddComponent<Light>();
                m_searchLight.type = LightType.Spot;
                // Uses the x scale if it is above 0.01, otherwise the configured helicopter scale,
                // otherwise 14. Example: lossyScale.x = 14 gives a range of 30 / 14 ≈ 2.14.
                float currentScale = transform.lossyScale.x > 0.01f ? transform.lossyScale.x : DockFortressPlugin.HelicopterScale.Value;
                if (currentScale < 0.01f) currentScale = 14f;
                m_searchLight.range = 30f / currentScale;
                m_searchLight.intensity = 1.0f;
                m_searchLight.color = new Color(1.0f, 0.92f, 0.8f);
                m_searchLight.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// The pose is always stored, but the helicopter is moved only when idle; during a transfer
        /// the new pad is used as the target of the return flight and landing.
        /// </summary>
        public void SetPadTransform(Vector3 padWorldPos, Quaternion padWorldRot)
        {
            m_padPosition = padWorldPos;
            m_padRotation = padWorldRot;
            if (m_state == HeliState.IdleOnPad)
            {
                transform.position = m_padPosition;
                transform.rotation = m_padRotation;
            }
        }

        /// <summary>
        /// The offset is in model space, so it moves with the model's rotation and scale; the 11 m
        /// hang distance used elsewhere is added in world space below this point.
        /// </summary>
        public Vector3 GetCargoHookWorldPosition()
        {
            return transform.TransformPoint(new Vector3(-0.05f, 0.08f, 0f));
        }

        // ==========================================
        // PUBLIC COMMANDS
        // ==========================================

        public bool StartHoistToDryDock(Ship ship, DryDockArea targetDock = null)
        {
            // Refuses while any transfer or the return flight is running; nothing is changed on a
            // refusal.
            if (ship == null || IsBusy) return false;

            // Find an open dry dock automatically if not specified
            if (targetDock == null && m_gate != null && m_gate.DryDocks.Count > 0)
            {
                // Picks the first free dock in list order; null entries are skipped.
                foreach (DryDockArea dock in m_gate.DryDocks)
                {
                    if (dock != null && dock.DryDockedShip == null)
                    {
                        targetDock = dock;
                        break;
                    }
                }
            }

            // Also covers a caller-given dock that is already occupied; the on-screen text names
            // four docks whatever the list length is.
            if (targetDock == null || targetDock.DryDockedShip != null)
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=yellow>All 4 Dry Docks are currently occupied!</color>", 0, null);
                }
                return false;
            }

            m_activeShip = ship;
            m_activeDock = targetDock;

            // Freezes the ship before the helicopter leaves so it cannot drift away from the
            // pickup point computed in the next state.
            LockShipKinematics(ship);

            m_flightStartPos = transform.position;
            m_flightStartRot = transform.rotation;

            // The first leg is a vertical climb from the current spot to transit height straight
            // above the pad; the pickup leg is aimed later from the ship's position at that
            // moment.
            float transitY = GetTransitAltitude();
            m_flightTargetPos = new Vector3(m_padPosition.x, transitY, m_padPosition.z);
            m_flightTargetRot = m_padRotation;

            m_state = HeliState.TakingOffToShip;
            m_progress = 0f;
            m_stateTimer = 0f;
            m_slingsActive = false;
            SetSlingsVisible(false);

            PlaySound("sfx_wheel_turn");

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=#00E5FF>Sky-Crane Helicopter launching to hoist vessel into Dry Dock #{targetDock.DockIndex} ({targetDock.DockName})...</color>", 0, null);
            }
            
            // Trigger contextual atmospheric takeoff quote
            PilotSayRandom(QuotesTakeoffHoist, true);

            Jotunn.Logger.LogInfo($"Dock Fortress: Helicopter launching for hoist into Dry Dock #{targetDock.DockIndex}.");
            return true;
        }

        /// <summary>
        /// Works only on a dock that currently holds a ship; the ship comes from the dock, not from
        /// the caller.
        /// </summary>
        public bool StartLaunchFromDryDock(DryDockArea sourceDock)
        {
            if (sourceDock == null || sourceDock.DryDockedShip == null || IsBusy) return false;

            m_activeShip = sourceDock.DryDockedShip;
            m_activeDock = sourceDock;

            // Stops the docked ship's physics so the lift starts from exactly where the cradle
            // holds it.
            LockShipKinematics(m_activeShip);

            m_flightStartPos = transform.position;
            m_flightStartRot = transform.rotation;

            // Same vertical climb over the pad as the hoist chain; the leg toward the cradle is
            // set up when the climb ends.
            float transitY = GetTransitAltitude();
            m_flightTargetPos = new Vector3(m_padPosition.x, transitY, m_padPosition.z);
            m_flightTargetRot = m_padRotation;

            m_state = HeliState.TakingOffToDock;
            m_progress = 0f;
            m_stateTimer = 0f;
            m_slingsActive = false;
            SetSlingsVisible(false);

            PlaySound("sfx_wheel_turn");

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=#00E5FF>Sky-Crane Helicopter launching to lift vessel from Dry Dock #{sourceDock.DockIndex} into water...</color>", 0, null);
            }
            
            // Trigger contextual atmospheric takeoff quote
            PilotSayRandom(QuotesTakeoffLaunch, true);

            Jotunn.Logger.LogInfo($"Dock Fortress: Helicopter launching for launch from Dry Dock #{sourceDock.DockIndex}.");
            return true;
        }

        /// <summary>
        /// Returns false if the ship is not seated in any of the gate's docks or the gate is
        /// missing, without a message.
        /// </summary>
        public bool StartLaunchToWater(Ship ship)
        {
            if (ship == null || IsBusy) return false;
            if (m_gate != null)
            {
                foreach (DryDockArea dock in m_gate.DryDocks)
                {
                    if (dock != null && dock.DryDockedShip == ship)
                    {
                        return StartLaunchFromDryDock(dock);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Launching has priority: if any dock is occupied the first such dock is emptied, and a
        /// moored ship is fetched only when every dock is free. Returns false when there is nothing
        /// to move.
        /// </summary>
        public bool ToggleAction()
        {
            if (IsBusy) return false;
            if (m_gate != null)
            {
                foreach (DryDockArea dock in m_gate.DryDocks)
                {
                    if (dock != null && dock.DryDockedShip != null)
                    {
                        return StartLaunchFromDryDock(dock);
                    }
                }
            }
            Ship mooredShip = m_gate != null ? m_gate.FindMooredShip() : null;
            if (mooredShip != null)
            {
                // Passing null lets StartHoistToDryDock pick the first free dock.
                return StartHoistToDryDock(mooredShip, null);
            }
            return false;
        }

        /// <summary>
        /// Transit height is the sea level plus the configured altitude, e.g. 30 + 20 = 50; without
        /// a ZoneSystem it falls back to the helicopter's own height, so repeated calls during
        /// flight would keep rising.
        /// </summary>
        private float GetTransitAltitude()
        {
            return (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y) + DockFortressPlugin.HelicopterFlightAltitude.Value;
        }

        // ==========================================
        // STATE UPDATE MACHINE
        // ==========================================

        private void Update()
        {
            // Runs before the state check so the rotor keeps easing down while idle.
            UpdateRotor();

            if (m_pilotChatCooldown > 0f) m_pilotChatCooldown -= Time.deltaTime;

            // Randomized idle flavor chatter
            if (m_state == HeliState.IdleOnPad)
            {
                m_idleChatTimer += Time.deltaTime;
                // Fires once every 75 s while idle, but the line is shown only if the local player
                // is within 25 m; the timer resets either way.
                if (m_idleChatTimer >= 75f) // Every 75 seconds
                {
                    m_idleChatTimer = 0f;
                    if (Player.m_localPlayer != null && Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) < 25f)
                    {
                        PilotSay();
                    }
                }
            }
            else
            {
                m_idleChatTimer = 0f;
            }

            // A carried ship that was destroyed compares equal to null in Unity, so this aborts
            // the job and snaps back to the pad without the flight home; the return states are
            // exempt because the ship is cleared on purpose before they begin.
            if (m_activeShip == null && IsBusy && m_state != HeliState.ReturningToPad && m_state != HeliState.LandingOnPad)
            {
                ResetToPad();
                return;
            }

            // IdleOnPad has no case, so idle frames only do the rotor, chat and cable hiding.
            switch (m_state)
            {
                case HeliState.TakingOffToShip: HandleTakingOffToShip(); break;
                case HeliState.FlyingToShip: HandleFlyingToShip(); break;
                case HeliState.HoveringAndHarpooningShip: HandleHoveringAndHarpooningShip(); break;
                case HeliState.HoistingShip: HandleHoistingShip(); break;
                case HeliState.FlyingShipToDock: HandleFlyingShipToDock(); break;
                case HeliState.LoweringShipToDock: HandleLoweringShipToDock(); break;
                case HeliState.DetachingAtDock: HandleDetachingAtDock(); break;
                
                case HeliState.TakingOffToDock: HandleTakingOffToDock(); break;
                case HeliState.FlyingToDock: HandleFlyingToDock(); break;
                case HeliState.HoveringAndHarpooningDock: HandleHoveringAndHarpooningDock(); break;
                case HeliState.HoistingFromDock: HandleHoistingFromDock(); break;
                case HeliState.FlyingShipToBerth: HandleFlyingShipToBerth(); break;
                case HeliState.LoweringShipToBerth: HandleLoweringShipToBerth(); break;
                case HeliState.DetachingAtBerth: HandleDetachingAtBerth(); break;

                case HeliState.ReturningToPad: HandleReturningToPad(); break;
                case HeliState.LandingOnPad: HandleLandingOnPad(); break;
            }

            // Runs after the handler so the cables end at the positions just set this frame
            // instead of lagging one frame behind.
            UpdateSlingVisuals();
        }

        /// <summary>
        /// MoveTowards gives a linear ramp: 1080 / 700 ≈ 1.5 s to full speed after takeoff, and
        /// 1080 / 250 ≈ 4.3 s to stop after landing.
        /// </summary>
        private void UpdateRotor()
        {
            bool isFlying = m_state != HeliState.IdleOnPad;
            float targetSpeed = isFlying ? MaxRotorSpeed : 0f;
            float accelRate = isFlying ? 700f : 250f;

            m_currentRotorSpeed = Mathf.MoveTowards(m_currentRotorSpeed, targetSpeed, accelRate * Time.deltaTime);

            if (m_partRotor != null && m_currentRotorSpeed > 0.1f)
            {
                // Spins about the part's own up axis, so the rotor part's local Y must be its
                // shaft.
                m_partRotor.Rotate(Vector3.up, m_currentRotorSpeed * Time.deltaTime, Space.Self);
            }
        }

        private void HandleTakingOffToShip()
        {
            // 0.45 per second makes the climb last about 2.2 s whatever the height; SmoothStep
            // eases both ends.
            m_progress += Time.deltaTime * 0.45f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);
            
            transform.position = Vector3.Lerp(m_flightStartPos, m_flightTargetPos, t);
            // Heading is held at the pad rotation so the helicopter climbs straight without
            // turning.
            transform.rotation = m_padRotation;

            if (m_progress >= 1f)
            {
                m_state = HeliState.FlyingToShip;
                m_progress = 0f;

                // Prepare flight to ship
                m_flightStartPos = transform.position;
                m_flightStartRot = transform.rotation;

                // The ship's position is sampled once here; if it moves during the flight, the
                // hover state corrects toward it afterwards.
                Vector3 shipPos = m_activeShip.transform.position;
                m_flightTargetPos = new Vector3(shipPos.x, GetTransitAltitude(), shipPos.z);
                m_flightTargetRot = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);
                
                PlaySound("sfx_gate_open");
            }
        }

        /// <summary>
        /// Leg time is distance over configured speed with a 2.5 s floor: 60 m at speed 10 takes 6
        /// s, and 10 m takes 2.5 s instead of 1 s.
        /// </summary>
        private void HandleFlyingToShip()
        {
            float dist = Vector3.Distance(m_flightStartPos, m_flightTargetPos);
            float speed = DockFortressPlugin.HelicopterSpeed.Value;
            float duration = Mathf.Max(2.5f, dist / speed);

            m_progress += Time.deltaTime / duration;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            transform.position = Vector3.Lerp(m_flightStartPos, m_flightTargetPos, t);
            
            Quaternion flightDir = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);
            // Turns toward the travel heading during the first half of the leg (t × 2 reaches 1 at
            // t = 0.5) and then holds it.
            transform.rotation = Quaternion.Slerp(m_flightStartRot, flightDir, Mathf.Clamp01(t * 2f));

            // Final approach orientation alignment
            if (t > 0.75f)
            {
                // Over the last quarter, (t − 0.75) × 4 runs from 0 to 1, so by arrival the model
                // faces opposite to the gate's forward; this needs a gate.
                transform.rotation = Quaternion.Slerp(transform.rotation, CalculateModelFacing(-m_gate.transform.forward), (t - 0.75f) * 4f);
            }

            if (m_progress >= 1f)
            {
                m_state = HeliState.HoveringAndHarpooningShip;
                m_stateTimer = 0f;
                // Cables are switched on together with the hover state, so they show for the whole
                // wait before the lift.
                m_slingsActive = true;
                SetSlingsVisible(true);

                PlaySound("sfx_spear_throw");
                PlaySound("sfx_chain_equip");
                
                // Pilot contextual action line
                PilotSayRandom(QuotesHoverAndHook, false);

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#00E5FF>Helicopter hovering over vessel! Deploying heavy lift slings...</color>", 0, null);
                }
            }
        }

        /// <summary>
        /// Each frame closes a share of about 4 × deltaTime of the gap to a point above the ship at
        /// transit height, so the helicopter settles over it even if the ship is slightly off.
        /// </summary>
        private void HandleHoveringAndHarpooningShip()
        {
            m_stateTimer += Time.deltaTime;

            Vector3 hoverPos = new Vector3(m_activeShip.transform.position.x, GetTransitAltitude(), m_activeShip.transform.position.z);
            transform.position = Vector3.Lerp(transform.position, hoverPos, Time.deltaTime * 4f);

            // After 1.5 s the hover ends; the helicopter then stays where it is for the whole
            // lift.
            if (m_stateTimer >= 1.5f)
            {
                m_state = HeliState.HoistingShip;
                m_progress = 0f;

                // Pilot strain quote
                PilotSayRandom(QuotesHoisting, false);

                // Lift ship geometry interpolation:
                // Start pos is ship's current underwater/water position
                // Target pos is ship hovering directly below the helicopter's cargo hook
                m_shipLiftStartPos = m_activeShip.transform.position;
                m_shipLiftStartRot = m_activeShip.transform.rotation;

                // The ship hull is hoisted to 11m below the helicopter
                m_shipLiftTargetPos = new Vector3(m_shipLiftStartPos.x, transform.position.y - 11.0f, m_shipLiftStartPos.z);
                m_shipLiftTargetRot = m_shipLiftStartRot; // Keep horizontal level hoist without tilting

                PlaySound("sfx_wheel_turn");
                PlayWaterSplash(m_shipLiftStartPos);
            }
        }

        private void HandleHoistingShip()
        {
            // 0.28 per second makes every hoist and lower take about 3.6 s, independent of the
            // height moved.
            m_progress += Time.deltaTime * 0.28f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            // Only the ship moves in this state; its rotation stays as it was at pickup.
            m_activeShip.transform.position = Vector3.Lerp(m_shipLiftStartPos, m_shipLiftTargetPos, t);

            if (m_progress >= 1f)
            {
                m_state = HeliState.FlyingShipToDock;
                m_progress = 0f;

                m_flightStartPos = transform.position;
                m_flightStartRot = transform.rotation;

                // The flight targets the cradle's x and z at transit height; the ship's goal
                // rotation is the cradle's, applied gradually during the flight.
                Vector3 dockCenter = m_activeDock.GetCradleWorldPosition();
                m_flightTargetPos = new Vector3(dockCenter.x, GetTransitAltitude(), dockCenter.z);
                m_flightTargetRot = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);

                m_shipLiftStartPos = m_activeShip.transform.position;
                m_shipLiftStartRot = m_activeShip.transform.rotation;
                m_shipLiftTargetPos = new Vector3(dockCenter.x, m_flightTargetPos.y - 11.0f, dockCenter.z);
                m_shipLiftTargetRot = m_activeDock.GetCradleRotation();

                PlaySound("sfx_gate_open");

                // Pilot flight quote
                PilotSayRandom(QuotesFlyingShip, false);
            }
        }

        /// <summary>
        /// Carrying runs at 85 % of the configured speed with a 3 s floor: 51 m at speed 10 takes
        /// 51 / 8.5 = 6 s.
        /// </summary>
        private void HandleFlyingShipToDock()
        {
            float speedMult = DockFortressPlugin.HelicopterSpeed.Value * 0.85f;
            float dist = Vector3.Distance(m_flightStartPos, m_flightTargetPos);
            float duration = Mathf.Max(3.0f, dist / speedMult);

            m_progress += Time.deltaTime / duration;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            // Quadratic Bézier through a control point 2 m above the midpoint; at t = 0.5 the path
            // is 1 m above the straight line, giving a slight arc while loaded.
            Vector3 midPoint = (m_flightStartPos + m_flightTargetPos) * 0.5f + Vector3.up * 2.0f;
            Vector3 p0 = Vector3.Lerp(m_flightStartPos, midPoint, t);
            Vector3 p1 = Vector3.Lerp(midPoint, m_flightTargetPos, t);
            transform.position = Vector3.Lerp(p0, p1, t);

            Quaternion flightDir = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);
            transform.rotation = Quaternion.Slerp(m_flightStartRot, flightDir, Mathf.Clamp01(t * 2f));

            if (t > 0.75f)
            {
                // Unlike the pickup approach, the final facing here follows the dock's own
                // forward.
                transform.rotation = Quaternion.Slerp(transform.rotation, CalculateModelFacing(m_activeDock.transform.forward), (t - 0.75f) * 4f);
            }

            // Keep the ship hanging below the cargo hook
            Vector3 cargoHookPos = GetCargoHookWorldPosition();
            // The ship is pinned 11 m under the hook every frame instead of being interpolated, so
            // it follows the arc and any turn of the helicopter exactly.
            m_activeShip.transform.position = cargoHookPos - Vector3.up * 11.0f;
            // The ship turns from its pickup rotation to the cradle rotation over the whole leg.
            m_activeShip.transform.rotation = Quaternion.Slerp(m_shipLiftStartRot, m_shipLiftTargetRot, t);

            if (m_progress >= 1f)
            {
                m_state = HeliState.LoweringShipToDock;
                m_progress = 0f;
                
                // Lowering starts from where the ship hangs now, so there is no jump between the
                // two states.
                m_shipLiftStartPos = m_activeShip.transform.position;
                m_shipLiftTargetPos = m_activeDock.GetCradleWorldPosition();
                m_shipLiftStartRot = m_activeShip.transform.rotation;
                m_shipLiftTargetRot = m_activeDock.GetCradleRotation();

                PlaySound("sfx_wheel_turn");
                
                // Pilot lowering quote
                PilotSayRandom(QuotesLoweringDock, false);
            }
        }

        /// <summary>
        /// Moves the ship straight down-and-across from the hook to the cradle point while
        /// finishing any remaining turn; the helicopter holds its position.
        /// </summary>
        private void HandleLoweringShipToDock()
        {
            m_progress += Time.deltaTime * 0.28f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            m_activeShip.transform.position = Vector3.Lerp(m_shipLiftStartPos, m_shipLiftTargetPos, t);
            m_activeShip.transform.rotation = Quaternion.Slerp(m_shipLiftStartRot, m_shipLiftTargetRot, t);

            if (m_progress >= 1f)
            {
                m_state = HeliState.DetachingAtDock;
                m_stateTimer = 0f;
                PlaySound("sfx_stone_hit");
                PlaySound("sfx_wood_hit");

                // Seat ship in specific Dry Dock
                if (m_activeDock != null)
                {
                    // The dock is marked as holding this ship only after it has reached the
                    // cradle, so a failed lift does not mark the dock as occupied.
                    m_activeDock.SetDryDockedShip(m_activeShip);
                }

                // Ships without the mooring component are still seated in the dock but do not have
                // their dry-dock flag set.
                ShipFortressMooring mooring = m_activeShip.GetComponent<ShipFortressMooring>();
                if (mooring != null)
                {
                    mooring.SetDryDocked(true);
                }

                // Finish flight quote
                PilotSayRandom(QuotesFinishedDryDock, true);

                if (Player.m_localPlayer != null && m_activeDock != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=#A3E635>Vessel securely cradled in Dry Dock #{m_activeDock.DockIndex} ({m_activeDock.DockName})! Automated hull restoration active.</color>", 0, null);
                }
            }
        }

        /// <summary>
        /// Waits 1.2 s with the cables still drawn before releasing; the ship stays kinematic at
        /// the cradle.
        /// </summary>
        private void HandleDetachingAtDock()
        {
            m_stateTimer += Time.deltaTime;
            if (m_stateTimer >= 1.2f)
            {
                m_slingsActive = false;
                SetSlingsVisible(false);
                // Cleared before the state change, and Update's lost-ship check ran earlier this
                // frame and exempts ReturningToPad next frame, so this does not trigger a reset.
                m_activeShip = null;

                m_state = HeliState.ReturningToPad;
                m_progress = 0f;
                m_flightStartPos = transform.position;
                m_flightStartRot = transform.rotation;
                // Return leg goes to transit height above the pad; the descent is a separate
                // state.
                m_flightTargetPos = new Vector3(m_padPosition.x, GetTransitAltitude(), m_padPosition.z);
                m_flightTargetRot = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);

                PlaySound("sfx_gate_open");
            }
        }


        // ==========================================
        // LAUNCH SEQUENCE (DRY DOCK -> WATER)
        // ==========================================

        private void HandleTakingOffToDock()
        {
            m_progress += Time.deltaTime * 0.45f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);
            
            transform.position = Vector3.Lerp(m_flightStartPos, m_flightTargetPos, t);
            // Same 2.2 s vertical climb as the hoist chain, heading fixed to the pad rotation.
            transform.rotation = m_padRotation;

            if (m_progress >= 1f)
            {
                m_state = HeliState.FlyingToDock;
                m_progress = 0f;
                m_flightStartPos = transform.position;
                m_flightStartRot = transform.rotation;

                // The pickup point is the cradle position of the dock, not the ship's current
                // position.
                Vector3 cradlePos = m_activeDock.GetCradleWorldPosition();
                m_flightTargetPos = new Vector3(cradlePos.x, GetTransitAltitude(), cradlePos.z);
                m_flightTargetRot = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);
                
                PlaySound("sfx_gate_open");
            }
        }

        /// <summary>
        /// Same timing and turning as the flight to a moored ship, except the final facing follows
        /// the dock's forward, which needs an active dock.
        /// </summary>
        private void HandleFlyingToDock()
        {
            float dist = Vector3.Distance(m_flightStartPos, m_flightTargetPos);
            float speed = DockFortressPlugin.HelicopterSpeed.Value;
            float duration = Mathf.Max(2.5f, dist / speed);

            m_progress += Time.deltaTime / duration;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            transform.position = Vector3.Lerp(m_flightStartPos, m_flightTargetPos, t);
            
            Quaternion flightDir = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);
            transform.rotation = Quaternion.Slerp(m_flightStartRot, flightDir, Mathf.Clamp01(t * 2f));

            if (t > 0.75f)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, CalculateModelFacing(m_activeDock.transform.forward), (t - 0.75f) * 4f);
            }

            if (m_progress >= 1f)
            {
                m_state = HeliState.HoveringAndHarpooningDock;
                m_stateTimer = 0f;
                m_slingsActive = true;
                SetSlingsVisible(true);

                PlaySound("sfx_spear_throw");
                PlaySound("sfx_chain_equip");
                
                PilotSayRandom(QuotesHoverAndHook, false);
            }
        }

        /// <summary>
        /// Unlike the water pickup there is no position correction here: the helicopter waits 1.5 s
        /// exactly where the flight ended over the cradle.
        /// </summary>
        private void HandleHoveringAndHarpooningDock()
        {
            m_stateTimer += Time.deltaTime;

            if (m_stateTimer >= 1.5f)
            {
                m_state = HeliState.HoistingFromDock;
                m_progress = 0f;
                
                PilotSayRandom(QuotesHoisting, false);

                m_shipLiftStartPos = m_activeShip.transform.position;
                m_shipLiftStartRot = m_activeShip.transform.rotation;
                // Lifted to 11 m below the helicopter's pivot, keeping the cradle rotation for
                // now.
                m_shipLiftTargetPos = new Vector3(m_shipLiftStartPos.x, transform.position.y - 11.0f, m_shipLiftStartPos.z);
                m_shipLiftTargetRot = m_shipLiftStartRot;

                PlaySound("sfx_wheel_turn");
            }
        }

        private void HandleHoistingFromDock()
        {
            // About 3.6 s lift, rotation unchanged.
            m_progress += Time.deltaTime * 0.28f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            m_activeShip.transform.position = Vector3.Lerp(m_shipLiftStartPos, m_shipLiftTargetPos, t);

            if (m_progress >= 1f)
            {
                m_state = HeliState.FlyingShipToBerth;
                m_progress = 0f;
                
                PilotSayRandom(QuotesFlyingShip, false);

                m_flightStartPos = transform.position;
                m_flightStartRot = transform.rotation;

                // Without a gate the drop point is 20 m along world +Z from the helicopter, with
                // an identity rotation as the goal.
                Vector3 berthPos = m_gate != null ? m_gate.GetInnerBerthPosition() : (transform.position + Vector3.forward * 20f);
                m_flightTargetPos = new Vector3(berthPos.x, GetTransitAltitude(), berthPos.z);
                m_flightTargetRot = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);

                m_shipLiftStartPos = m_activeShip.transform.position;
                m_shipLiftStartRot = m_activeShip.transform.rotation;
                // This position is not used during the loaded flight, where the ship hangs from
                // the hook; only the two rotations drive the ship's turn.
                m_shipLiftTargetPos = new Vector3(berthPos.x, m_flightTargetPos.y - 11.0f, berthPos.z);
                m_shipLiftTargetRot = (m_gate != null ? m_gate.GetBerthRotation() : Quaternion.identity);

                PlaySound("sfx_gate_open");
            }
        }

        /// <summary>
        /// Same arched path and 85 % carrying speed as the flight to a dock.
        /// </summary>
        private void HandleFlyingShipToBerth()
        {
            float speedMult = DockFortressPlugin.HelicopterSpeed.Value * 0.85f;
            float dist = Vector3.Distance(m_flightStartPos, m_flightTargetPos);
            float duration = Mathf.Max(3.0f, dist / speedMult);

            m_progress += Time.deltaTime / duration;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            Vector3 midPoint = (m_flightStartPos + m_flightTargetPos) * 0.5f + Vector3.up * 2.0f;
            Vector3 p0 = Vector3.Lerp(m_flightStartPos, midPoint, t);
            Vector3 p1 = Vector3.Lerp(midPoint, m_flightTargetPos, t);
            transform.position = Vector3.Lerp(p0, p1, t);

            Quaternion flightDir = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);
            transform.rotation = Quaternion.Slerp(m_flightStartRot, flightDir, Mathf.Clamp01(t * 2f));

            if (t > 0.75f)
            {
                // Final facing is opposite to the gate's forward, matching the water pickup; this
                // needs a gate.
                transform.rotation = Quaternion.Slerp(transform.rotation, CalculateModelFacing(-m_gate.transform.forward), (t - 0.75f) * 4f);
            }

            Vector3 cargoHookPos = GetCargoHookWorldPosition();
            // Pinned under the hook each frame while turning from the cradle rotation to the berth
            // rotation.
            m_activeShip.transform.position = cargoHookPos - Vector3.up * 11.0f;
            m_activeShip.transform.rotation = Quaternion.Slerp(m_shipLiftStartRot, m_shipLiftTargetRot, t);

            if (m_progress >= 1f)
            {
                m_state = HeliState.LoweringShipToBerth;
                m_progress = 0f;
                
                PilotSayRandom(QuotesLoweringBerth, false);

                // The lowering target is the berth point itself, so the ship ends at water level
                // there rather than 11 m below the hook.
                Vector3 berthPos = m_gate != null ? m_gate.GetInnerBerthPosition() : transform.position;
                m_shipLiftStartPos = m_activeShip.transform.position;
                m_shipLiftTargetPos = berthPos;
                m_shipLiftStartRot = m_activeShip.transform.rotation;
                // Without a gate the ship keeps whatever rotation it has now.
                m_shipLiftTargetRot = (m_gate != null ? m_gate.GetBerthRotation() : m_activeShip.transform.rotation);

                PlaySound("sfx_wheel_turn");
            }
        }

        private void HandleLoweringShipToBerth()
        {
            // About 3.6 s descent onto the berth, interpolating position and rotation together.
            m_progress += Time.deltaTime * 0.28f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            m_activeShip.transform.position = Vector3.Lerp(m_shipLiftStartPos, m_shipLiftTargetPos, t);
            m_activeShip.transform.rotation = Quaternion.Slerp(m_shipLiftStartRot, m_shipLiftTargetRot, t);

            if (m_progress >= 1f)
            {
                m_state = HeliState.DetachingAtBerth;
                m_stateTimer = 0f;
                
                PlayWaterSplash(m_activeShip.transform.position);

                // The dock is freed only once the ship is down in the water, so the dock stays
                // occupied while the lift is in progress.
                if (m_activeDock != null)
                {
                    m_activeDock.ClearDryDockedShip();
                }

                ShipFortressMooring mooring = m_activeShip.GetComponent<ShipFortressMooring>();
                if (mooring != null)
                {
                    mooring.SetDryDocked(false);
                    if (m_gate != null)
                    {
                        // The mooring lock gets the exact berth pose that lowering just reached,
                        // and runs only when both the mooring component and the gate exist.
                        mooring.MooringLock(m_activeShip, m_gate, m_shipLiftTargetPos, m_gate.GetBerthRotation());
                    }
                }

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#A3E635>Vessel successfully launched into harbor canal! Ready for sea departure.</color>", 0, null);
                }
            }
        }

        /// <summary>
        /// Same 1.2 s release and return setup as HandleDetachingAtDock; here m_activeDock still
        /// refers to the dock that was just cleared until landing.
        /// </summary>
        private void HandleDetachingAtBerth()
        {
            m_stateTimer += Time.deltaTime;
            if (m_stateTimer >= 1.2f)
            {
                m_slingsActive = false;
                SetSlingsVisible(false);
                m_activeShip = null;

                m_state = HeliState.ReturningToPad;
                m_progress = 0f;
                m_flightStartPos = transform.position;
                m_flightStartRot = transform.rotation;
                m_flightTargetPos = new Vector3(m_padPosition.x, GetTransitAltitude(), m_padPosition.z);
                m_flightTargetRot = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);

                PlaySound("sfx_gate_open");
            }
        }

        // ==========================================
        // RETURN & LAND ON PAD
        // ==========================================

        private void HandleReturningToPad()
        {
            // Same timing as the outbound flights: configured speed, 2.5 s floor.
            float dist = Vector3.Distance(m_flightStartPos, m_flightTargetPos);
            float speed = DockFortressPlugin.HelicopterSpeed.Value;
            float duration = Mathf.Max(2.5f, dist / speed);

            m_progress += Time.deltaTime / duration;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            transform.position = Vector3.Lerp(m_flightStartPos, m_flightTargetPos, t);
            
            Quaternion flightDir = CalculateFlightRotation(m_flightStartPos, m_flightTargetPos);
            transform.rotation = Quaternion.Slerp(m_flightStartRot, flightDir, Mathf.Clamp01(t * 2f));

            if (t > 0.75f)
            {
                // Over the last quarter the heading blends to the pad rotation so the descent
                // starts already aligned.
                transform.rotation = Quaternion.Slerp(transform.rotation, m_padRotation, (t - 0.75f) * 4f);
            }

            if (m_progress >= 1f)
            {
                m_state = HeliState.LandingOnPad;
                m_progress = 0f;
                m_flightStartPos = transform.position;
                // The descent ends at the stored pad pose, including any pose set by
                // SetPadTransform during the transfer.
                m_flightTargetPos = m_padPosition;
                
                PlaySound("sfx_wheel_turn");
            }
        }

        /// <summary>
        /// Takes about 2.2 s. The rotation blend starts from the current rotation each frame, so it
        /// converges faster than the rising t alone would give.
        /// </summary>
        private void HandleLandingOnPad()
        {
            m_progress += Time.deltaTime * 0.45f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);
            
            transform.position = Vector3.Lerp(m_flightStartPos, m_flightTargetPos, t);
            transform.rotation = Quaternion.Slerp(transform.rotation, m_padRotation, t);

            if (m_progress >= 1f)
            {
                // Snaps to the exact pad pose to remove any leftover error from the interpolation.
                transform.position = m_padPosition;
                transform.rotation = m_padRotation;

                m_state = HeliState.IdleOnPad;
                m_progress = 0f;
                // Both references are dropped only now, which is when IsBusy becomes false and a
                // new command can be accepted.
                m_activeShip = null;
                m_activeDock = null;

                PlaySound("sfx_wood_hit");
                
                // Pilot finalized landing quote
                PilotSayRandom(QuotesLandingPad, false);
                
                Jotunn.Logger.LogInfo("Dock Fortress: Helicopter safely landed on central helipad.");
            }
        }

        // ==========================================
        // HARPOONING LINES & KINEMATICS VISUALS
        // ==========================================

        private void UpdateSlingVisuals()
        {
            // Hides the cables whenever there is nothing to draw, including a ship that was
            // destroyed mid-job.
            if (!m_slingsActive || m_activeShip == null || m_slings == null)
            {
                SetSlingsVisible(false);
                return;
            }

            Vector3 hookPos = GetCargoHookWorldPosition();
            Transform ship = m_activeShip.transform;

            // Four points 4.5 m fore and aft, 1.5 m to each side and 0.6 m up in the ship's own
            // axes. The fixed numbers do not follow the ship's size or scale, and the order must
            // match the names given in SetupCables.
            Vector3[] shipHardpoints = new Vector3[]
            {
                ship.position + ship.forward * 4.5f - ship.right * 1.5f + Vector3.up * 0.6f,
                ship.position + ship.forward * 4.5f + ship.right * 1.5f + Vector3.up * 0.6f,
                ship.position - ship.forward * 4.5f - ship.right * 1.5f + Vector3.up * 0.6f,
                ship.position - ship.forward * 4.5f + ship.right * 1.5f + Vector3.up * 0.6f
            };

            for (int i = 0; i < 4; i++)
            {
                if (m_slings[i] != null)
                {
                    // Re-enabled every frame because SetSlingsVisible may have turned the lines
                    // off between updates.
                    m_slings[i].enabled = true;
                    m_slings[i].SetPosition(0, hookPos);
                    m_slings[i].SetPosition(1, shipHardpoints[i]);
                }
            }
        }

        private void SetSlingsVisible(bool visible)
        {
            if (m_slings == null) return;
            foreach (LineRenderer lr in m_slings)
            {
                if (lr != null) lr.enabled = visible;
            }
        }

        /// <summary>
        /// Uses only the horizontal direction, so climbs and descents do not tilt the nose. When
        /// start and end are under 0.1 m apart horizontally (squared length under 0.01), the
        /// current rotation is kept because the direction would be undefined.
        /// </summary>
        private Quaternion CalculateFlightRotation(Vector3 fromPos, Vector3 toPos)
        {
            Vector3 dir = toPos - fromPos;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return transform.rotation;
            
            Quaternion baseDir = CalculateModelFacing(dir.normalized);
            // Adds a fixed 8° rotation about the model's local X axis, which CalculateModelFacing
            // has aimed along the travel direction.
            Quaternion forwardLean = Quaternion.Euler(8.0f, 0f, 0f);
            return baseDir * forwardLean;
        }

        /// <summary>
        /// LookRotation points local +Z along worldForward; the extra 90° yaw applied first leaves
        /// the model's local −X axis pointing along worldForward instead.
        /// </summary>
        private static Quaternion CalculateModelFacing(Vector3 worldForward)
        {
            return Quaternion.LookRotation(worldForward, Vector3.up) * Quaternion.Euler(0f, 90f, 0f);
        }

        /// <summary>
        /// Velocities are zeroed before switching to kinematic so no motion is left over when the
        /// transforms are driven by hand; nothing in this class turns kinematic back off.
        /// </summary>
        private void LockShipKinematics(Ship ship)
        {
            if (ship == null) return;
            Rigidbody rb = ship.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
        }

        /// <summary>
        /// Instant abort: snaps to the pad with no landing and drops the dock reference without
        /// changing the dock's own record of its ship.
        /// </summary>
        private void ResetToPad()
        {
            m_state = HeliState.IdleOnPad;
            m_progress = 0f;
            m_slingsActive = false;
            SetSlingsVisible(false);
            m_activeShip = null;
            m_activeDock = null;
            transform.position = m_padPosition;
            transform.rotation = m_padRotation;
        }

        /// <summary>
        /// Plays a sound by spawning the named prefab from the scene's prefab table at the
        /// helicopter's position. A missing prefab or any exception is ignored, so a wrong name
        /// fails silently.
        /// </summary>
        private void PlaySound(string soundName)
        {
            try
            {
                if (ZNetScene.instance != null)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(soundName);
                    if (prefab != null)
                    {
                        Instantiate(prefab, transform.position, Quaternion.identity);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The sound plays at the helicopter while the splash effect spawns at the given point,
        /// which is the ship's position in both callers.
        /// </summary>
        private void PlayWaterSplash(Vector3 pos)
        {
            PlaySound("sfx_water_splash");
            try
            {
                if (ZNetScene.instance != null)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab("vfx_water_splash");
                    if (prefab != null)
                    {
                        Instantiate(prefab, pos, Quaternion.identity);
                    }
                }
            }
            catch { }
        }

        // ==========================================
        // CHAT & PILOT INTERACTION INTERFACES
        // ==========================================

        public void PilotSay(string specificLine = null, bool force = false)
        {
            // The pilot speaks when the voice setting is missing or turned on; only an explicit
            // off setting silences it.
            if (DockFortressPlugin.HelicopterPilotVoice != null && !DockFortressPlugin.HelicopterPilotVoice.Value) return;
            // Forced lines bypass the cooldown but still restart it below, so they also hold back
            // the next non-forced line for 4 s.
            if (!force && m_pilotChatCooldown > 0f) return;

            string text = specificLine;
            if (string.IsNullOrEmpty(text))
            {
                // With no line given, any of the full set may be chosen, including ones that
                // belong to other phases.
                text = PilotQuotes[UnityEngine.Random.Range(0, PilotQuotes.Length)];
            }

            m_pilotChatCooldown = 4.0f;

            // Display native NPC floating bubble chat balloons
            Vector3 bubbleAnchor = Vector3.up * Mathf.Max(3.5f, 0.65f * transform.lossyScale.y);
            if (Chat.instance != null)
            {
                Chat.instance.SetNpcText(gameObject, bubbleAnchor, 50f, 6f, "Helicopter Pilot", text, false);
            }

            // Broadcast to top-left log if local player is in visual range
            if (Player.m_localPlayer != null && Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) < 55f)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "<color=#00E5FF>Helicopter Pilot:</color> \"" + text + "\"", 0, null);
            }
        }

        /// <summary>
        /// An empty or null pool falls back to a random line from the full list instead of staying
        /// silent.
        /// </summary>
        public void PilotSayRandom(string[] pool, bool force = false)
        {
            if (pool == null || pool.Length == 0)
            {
                PilotSay(null, force);
                return;
            }
            PilotSay(pool[UnityEngine.Random.Range(0, pool.Length)], force);
        }

        /// <summary>
        /// While busy, the status shows the raw state name, such as FlyingShipToDock.
        /// </summary>
        public string GetHoverText()
        {
            string statusStr = m_state == HeliState.IdleOnPad
                ? "<color=#A3E635>READY ON PAD</color>"
                : $"<color=yellow>{m_state}</color>";

            string extraActionLine = m_state == HeliState.IdleOnPad
                ? "\n[<color=yellow><b>E</b></color>] Launch Sky-Crane transfer / Hail Pilot"
                : "\n[<color=yellow><b>E</b></color>] Hail Pilot";

            return "[<color=#00E5FF><b>Sky-Crane Helicopter</b></color>]\n" +
                   "Status: " + statusStr + extraActionLine;
        }
        public string GetHoverName() => "Sky-Crane Helicopter";
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Holding the key is ignored; otherwise the call always returns true. While busy, or when
        /// ToggleAction finds nothing to move, the pilot says a random line, subject to the 4 s
        /// cooldown.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;

            if (IsBusy)
            {
                PilotSay();
                return true;
            }

            if (!ToggleAction())
            {
                PilotSay();
            }
            return true;
        }

        /// <summary>
        /// Items cannot be used on the helicopter; always returns false.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
