/*
 * Carries a Ship between a canal berth and a dry-dock cradle by running a state machine that
 * advances once per frame. Setup attaches the component, or reuses an existing one, and Initialize
 * regroups the model's loose meshes under a yaw pivot with a nested arm pitch pivot, then builds
 * the cable line renderers and a floodlight. A Start method, called from Interact,
 * ToggleCraneAction or other code, claims a ship, freezes its rigidbody and picks the first state.
 * Update then calls one handler each frame; each handler advances a progress value or timer, poses
 * the arm, moves the ship transform and eventually hands off to the next state. The handlers share
 * fields (the active ship and dock, the ship's start and target pose for the current leg, and the
 * counters), so each one relies on the previous state having set them. Both routes end in
 * ReturningToCenter, which parks the arm and goes back to Idle.
 */
using System;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace DockFortress
{
    /// <summary>
    /// =========================================================================
    /// DOCK FORTRESS — GIANT HULL-SPANNING CRANE SCRIPTS
    ///
    /// A Transfer Crane that lifts moored vessels out of the canal in a
    /// harness of sling lines, slews them 180° across the deep stone void,
    /// and sets them squarely in the Dry Dock cradles.
    /// =========================================================================
    /// </summary>
    public class DockCrane : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Two chains share this enum. A hoist runs SlewingToShip through DetachingAtDryDock, and a
        /// launch runs SlewingToTargetDock through DetachingAtBerth. Both then pass through
        /// ReturningToCenter back to Idle, and only Idle counts as not busy.
        /// </summary>
        public enum CraneState
        {
            /// <summary>
            /// Update has no handler for Idle, so in this state it only keeps the cables hidden.
            /// </summary>
            Idle,
            
            // RAISE & TRANSFERANCE TO DRY DOCK
            SlewingToShip,        // 1. Turn to face moored vessel
            /// <summary>
            /// This state and HarpooningFromDryDock each last a fixed 1.5 s while the sling lines
            /// grow out from the hook.
            /// </summary>
            HarpooningFromBerth,  // 2. Fire heavy sling spars into ship
            ReelingFromBerth,     // 3. Raise out of canal
            SlewingToDryDock,     // 4. Slew 180° over canal
            LoweringToDryDock,    // 5. Lower into stone cradle
            DetachingAtDryDock,   // 6. Release sling-lines
            
            // LOWER & DELIVERY TO CANAL
            SlewingToTargetDock,  // 7. Turn to face cradle to pick up
            HarpooningFromDryDock,// 8. Fire sling spars under ship hull
            ReelingFromDryDock,   // 9. Raise out of cradle
            SlewingToBerth,       // 10. Slew 180° back to canal
            LoweringToBerth,      // 11. Lower into deep water
            DetachingAtBerth,     // 12. Release and splash ship
            
            /// <summary>
            /// Both chains enter this state after their detach state has already cleared the active
            /// ship.
            /// </summary>
            ReturningToCenter     // 13. Park crane centered
        }

        public CraneState State => m_state;
        public Ship ActiveShip => m_activeShip;
        public DryDockArea DryDock => m_dryDock;

        public int CraneIndex => m_craneIndex;

        /// <summary>
        /// ReturningToCenter also counts as busy, so a new transfer can't start until the arm is
        /// fully parked.
        /// </summary>
        public bool IsBusy => m_state != CraneState.Idle;
        
        /// <summary>
        /// Set by Setup and shown in the hover text, log lines and player messages, where it is
        /// also used as the dry dock number.
        /// </summary>
        private int m_craneIndex = 1;
        /// <summary>
        /// Supplies the moored ship, the berth pose and the dock list. When it is null, the
        /// handlers fall back to points 20 units from the crane.
        /// </summary>
        private DockGatePiece m_gate;
        private DryDockArea m_dryDock; // Non-null only if this crane is bound to a cradle
        /// <summary>
        /// Stored by Setup and UpdateTransform; only UpdateTransform applies it, as the root's
        /// local yaw, and only while the crane is idle.
        /// </summary>
        private float m_baseAngle = 0f;

        // State Machine & Vessel State
        private CraneState m_state = CraneState.Idle;
        /// <summary>
        /// The ship being carried. Update aborts the transfer if this becomes null in any busy
        /// state other than ReturningToCenter.
        /// </summary>
        private Ship m_activeShip;
        /// <summary>
        /// The cradle used by the current transfer. It can differ from m_dryDock when
        /// StartHoistToDryDock picks a free dock from the gate's list.
        /// </summary>
        private DryDockArea m_activeDock;

        // Kinematic Model Pivot Mapping
        private GameObject m_slewPivot;
        /// <summary>
        /// Built in MapModelParts. The slew pivot is a child of the crane root and turns about Y;
        /// the pitch pivot is its child and turns about local Z; the hook tip marker sits under the
        /// pitch pivot, so the tip follows both rotations.
        /// </summary>
        private GameObject m_armPitchPivot;
        private GameObject m_hookTipMarker;
        
        // Individual Meshes
        private Transform m_partTurntable;   // tripo_part_6 / tripo_part_10
        private Transform m_partCog;         // tripo_part_121 (Drive motor/cog)
        private Transform m_partCounter;     // tripo_part_4 (Counterweight)
        private Transform m_partArmMain;     // tripo_part_5 / tripo_part_3 (Main horizontal beam)
        private Transform m_partArmOuter;    // tripo_part_45 / tripo_part_14 (Outer spar boom/hook)
        private Transform m_partStaticLine;  // tripo_part_15 (Parked parallel ground line)
        private Transform m_partStaticHook;  // tripo_part_25 (Parked parallel ground hook)

        // Dynamic cables
        private LineRenderer m_mainCable;
        /// <summary>
        /// Always four entries, in the order bow port, bow starboard, stern port, stern starboard,
        /// which matches the ring order in UpdateCableVisuals.
        /// </summary>
        private LineRenderer[] m_slingCables;
        /// <summary>
        /// When false, UpdateCableVisuals hides every cable.
        /// </summary>
        private bool m_slingsActive = false;
        /// <summary>
        /// Runs from 0 to 1 during the two harpooning states and sets how far the lines have
        /// extended.
        /// </summary>
        private float m_harpoonProgress = 0f;
        /// <summary>
        /// Seconds spent in the current timed state (harpooning and detaching).
        /// </summary>
        private float m_stateTimer = 0f;

        // Animation trackers
        private float m_progress = 0f;
        /// <summary>
        /// The ship's start and end pose for the current leg. They are captured at each state
        /// change, so every leg interpolates from where the previous leg actually left the ship.
        /// </summary>
        private Vector3 m_liftStartPos;
        private Quaternion m_liftStartRot;
        private Vector3 m_liftTargetPos;
        private Quaternion m_liftTargetRot;

        // Slew Angles (World Yaw degrees)
        // Canal berth faces Directional Mountain. Dry docks face East AWAY from mountain.
        private const float CanalYaw = 0f;         // Faces -X (Canal Gate & Directional Mountain)
        /// <summary>
        /// Both yaws are rotations of the slew pivot about Y, measured in the crane root's local
        /// frame from its -X axis.
        /// </summary>
        private const float DockYaw = 180f;        // Faces +X (Dry Docks & Open Sea)
        private float m_targetSlewYaw = DockYaw;
        /// <summary>
        /// Mirrors the last value passed to ApplySlewYaw. SlewingToTargetDock and ReturningToCenter
        /// ease from it.
        /// </summary>
        private float m_currentSlewYaw = CanalYaw;

        // Pitch arm tracking
        private float m_aimShipYaw = 0f;
        
        // Arm pitch angles: 0° is horizontal, positive pitches the outer end downward towards waterline
        public const float RestPitch = 0f;              // Level (Parked out of the way)
        /// <summary>
        /// A hoist runs the pitch through 0, 22, -10, 18 and back to 0; a launch runs 0, 18, -10,
        /// 22 and back to 0.
        /// </summary>
        public const float LoweredWaterPitch = 22.0f;   // Outer tip down at canal surface
        public const float ElevatedLiftPitch = -10.0f;  // Outer tip UP towards raised vessel
        public const float LoweredDryDockPitch = 18.0f; // Outer tip down onto elevated cradle
        /// <summary>
        /// Mirrors the last value passed to ApplyPitch and is read by the exit test in
        /// SlewingToShip.
        /// </summary>
        private float m_currentPitchAngle = 0f;

        // Cable material
        private Material m_cableMat;

        /// <summary>
        /// Returns null for a null object. Otherwise it reuses any DockCrane already on the object,
        /// so calling it again reconfigures that component instead of adding a second one. The
        /// gate, index and angle are assigned before Initialize because Initialize logs the index
        /// and uses the gate indirectly.
        /// </summary>
        public static DockCrane Setup(GameObject craneObj, DockGatePiece gate, int craneIndex = 1, float baseAngle = 0f)
        {
            if (craneObj == null) return null;
            DockCrane script = craneObj.GetComponent<DockCrane>();
            if (script == null) script = craneObj.AddComponent<DockCrane>();
            script.m_gate = gate;
            script.m_craneIndex = craneIndex;
            script.m_baseAngle = baseAngle;
            // The pivots, cables and floodlight are each guarded by null checks, so a repeat call
            // builds nothing twice. It does, however, snap the arm back to the canal rest pose.
            script.Initialize();
            return script;
        }

        /// <summary>
        /// Binding a cradle changes how the crane behaves. Interact, ToggleCraneAction and the
        /// hover text then act only on this cradle, and StartHoistToDryDock tries it before
        /// searching the gate's list.
        /// </summary>
        public void SetDryDock(DryDockArea dryDock)
        {
            m_dryDock = dryDock;
        }

        /// <summary>
        /// Toggles both the GameObject and its Renderer for the parked line and hook parts. They
        /// are hidden when a transfer starts and shown again once Idle is reached, so the moving
        /// cable renderers take their place while the crane works.
        /// </summary>
        public void SetStaticRiggingVisible(bool visible)
        {
            if (m_partStaticLine != null)
            {
                m_partStaticLine.gameObject.SetActive(visible);
                Renderer r = m_partStaticLine.GetComponent<Renderer>();
                if (r != null) r.enabled = visible;
            }
            if (m_partStaticHook != null)
            {
                m_partStaticHook.gameObject.SetActive(visible);
                Renderer r = m_partStaticHook.GetComponent<Renderer>();
                if (r != null) r.enabled = visible;
            }
        }

        /// <summary>
        /// MapModelParts must run first. SetupFloodlight parents the light under the slew pivot
        /// that MapModelParts creates, and ApplySlewYaw and ApplyPitch do nothing until the pivots
        /// exist.
        /// </summary>
        private void Initialize()
        {
            MapModelParts();
            SetupCables();
            SetupFloodlight();

            // The arm starts at yaw 0, facing the root's -X axis, with a level pitch, whatever
            // state the crane was in before.
            m_currentSlewYaw = CanalYaw;
            m_targetSlewYaw = DockYaw;
            m_aimShipYaw = 0f;
            ApplySlewYaw(m_currentSlewYaw);
            ApplyPitch(RestPitch);
            
            SetStaticRiggingVisible(true);
        }

        /// <summary>
        /// Builds the two-level pivot rig by reparenting meshes with worldPositionStays set, so
        /// nothing moves on screen while the rig is built. The pitch pass searches only the slew
        /// pivot's children, so a part can join the arm only if the first pass moved it.
        /// </summary>
        private void MapModelParts()
        {
            // Map the identified individual meshes
            m_partTurntable = FindChildRecursive(transform, "tripo_part_6") ?? FindChildRecursive(transform, "tripo_part_10");
            m_partCog = FindChildRecursive(transform, "tripo_part_121");
            m_partCounter = FindChildRecursive(transform, "tripo_part_4");
            // The ?? operator tries the second name when the first isn't found.
            m_partArmMain = FindChildRecursive(transform, "tripo_part_3") ?? FindChildRecursive(transform, "tripo_part_5");
            m_partArmOuter = FindChildRecursive(transform, "tripo_part_45") ?? FindChildRecursive(transform, "tripo_part_14");
            m_partStaticLine = FindChildRecursive(transform, "tripo_part_15");
            m_partStaticHook = FindChildRecursive(transform, "tripo_part_25");

            // Create kinematic pivot parents
            if (m_slewPivot == null)
            {
                // Guarded by the null check, so a repeat call keeps the existing rig and its
                // parenting.
                m_slewPivot = new GameObject("CraneSlewPivot");
                m_slewPivot.transform.SetParent(transform, false);

                // Determine pivot location (turntable center or default rotating zero)
                Vector3 pivotPos = new Vector3(0.08f, 0.08f, 0f);
                // The turntable mesh's bounds center is a point in the mesh's own space, and it is
                // used directly as the pivot's local position under the crane root. When there is
                // no mesh, the part's localPosition is used instead.
                if (m_partTurntable != null)
                {
                    MeshFilter mf = m_partTurntable.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        Bounds b = mf.sharedMesh.bounds;
                        pivotPos = b.center;
                    }
                    else
                    {
                        pivotPos = m_partTurntable.localPosition;
                    }
                }
                // Ensure pivot is positioned inside the main pedestal column base
                pivotPos.y = Mathf.Max(0.08f, pivotPos.y);
                // The height is clamped to at least 0.08, the same value as the fallback.
                m_slewPivot.transform.localPosition = pivotPos;

                // Parent all structural parts to this pivot
                Transform root = transform.Find("ROOT");
                // Searches under a child named ROOT if one exists, otherwise under the whole
                // crane. GetComponentsInChildren returns a snapshot array, so reparenting inside
                // the loop doesn't disturb the iteration.
                Transform searchRoot = root != null ? root : transform;
                foreach (Transform child in searchRoot.GetComponentsInChildren<Transform>(true))
                {
                    // Skips the crane root, the pivot itself and parts already directly under it.
                    if (child == transform || child == m_slewPivot.transform || child.parent == m_slewPivot.transform)
                        continue;
                    // Only objects whose names start with tripo_part_ move; every other object
                    // stays where it is.
                    if (!child.name.StartsWith("tripo_part_"))
                        continue;

                    // Determine if this mesh belongs to the rotating superstructure or static parked line
                    MeshFilter mf = child.GetComponent<MeshFilter>();
                    // Parts without a mesh never move. A part joins the rotating rig if it has one
                    // of the four listed names, or if its bounds reach y 0.25 with a center within
                    // 0.15 of z 0. Because && binds tighter than ||, the bounds test counts as a
                    // single alternative. Example: max.y 0.3 with center.z 0.1 passes, but
                    // center.z 0.2 fails.
                    if (mf != null && mf.sharedMesh != null)
                    {
                        Bounds b = mf.sharedMesh.bounds;
                        // Parts above the deck base (y >= 0.25f) and any distributable superstructure parts
                        if (child.name == "tripo_part_6" || child.name == "tripo_part_10" ||
                            child.name == "tripo_part_15" || child.name == "tripo_part_25" ||
                            b.max.y >= 0.25f && Mathf.Abs(b.center.z) <= 0.15f)
                        {
                            child.SetParent(m_slewPivot.transform, true);
                        }
                    }
                }
            }

            // Runs only once the slew pivot exists. The hinge goes at the cog mesh's bounds center
            // mapped through the crane root, or at a fixed local point when there is no cog mesh.
            if (m_armPitchPivot == null && m_slewPivot != null)
            {
                m_armPitchPivot = new GameObject("CraneArmPitchPivot");
                m_armPitchPivot.transform.SetParent(m_slewPivot.transform, false);

                Vector3 cogLocalCenter = new Vector3(0.086f, 0.48f, -0.015f);
                if (m_partCog != null)
                {
                    MeshFilter cf = m_partCog.GetComponent<MeshFilter>();
                    if (cf != null && cf.sharedMesh != null)
                    {
                        cogLocalCenter = cf.sharedMesh.bounds.center;
                    }
                }
                Vector3 cogWorldPos = transform.TransformPoint(cogLocalCenter);
                // The position is set in world space, so the pivot lands on the cog point even
                // though its parent is the slew pivot.
                m_armPitchPivot.transform.position = cogWorldPos;

                // Parent mechanical arm parts to m_armPitchPivot
                foreach (Transform child in m_slewPivot.GetComponentsInChildren<Transform>(true))
                {
                    // The loop walks a snapshot of everything under the slew pivot, including
                    // nested objects, but skips the pivots and anything already attached to the
                    // arm.
                    if (child == m_slewPivot.transform || child == m_armPitchPivot.transform || child.parent == m_armPitchPivot.transform)
                        continue;
                    if (!child.name.StartsWith("tripo_part_"))
                        continue;

                    MeshFilter mf = child.GetComponent<MeshFilter>();
                    // A part moves with the arm if its bounds reach y 0.25 and extend past x -0.02
                    // or x 0.2, or if its name is on the list. The inner exclusion list then keeps
                    // base and ring parts on the slew pivot even when the bounds test matched.
                    if (mf != null && mf.sharedMesh != null)
                    {
                        Bounds b = mf.sharedMesh.bounds;
                        // Move outer spreader boxes, counterweights, drive box, and ALL outer hook spares to arm pitch
                        if (b.max.y >= 0.25f && (b.min.x < -0.02f || b.max.x > 0.2f) || 
                            child.name == "tripo_part_3" || child.name == "tripo_part_4" || child.name == "tripo_part_5" ||
                            child.name == "tripo_part_7" || child.name == "tripo_part_12" || child.name == "tripo_part_13" ||
                            child.name == "tripo_part_14" || child.name == "tripo_part_15" || child.name == "tripo_part_23" ||
                            child.name == "tripo_part_25" || child.name == "tripo_part_26" || child.name == "tripo_part_30" ||
                            child.name == "tripo_part_33" || child.name == "tripo_part_35" || child.name == "tripo_part_45" ||
                            child.name == "tripo_part_48" || child.name == "tripo_part_53" || child.name == "tripo_part_60" ||
                            child.name == "tripo_part_79" || child.name == "tripo_part_82" || child.name == "tripo_part_85" ||
                            child.name == "tripo_part_90" || child.name == "tripo_part_101" || child.name == "tripo_part_105" ||
                            child.name == "tripo_part_121")
                        {
                            // Exclude purely rotating slewing ring/pedestal base parts
                            if (child.name == "tripo_part_6" || child.name == "tripo_part_10" || 
                                child.name == "tripo_part_16" || child.name == "tripo_part_17" || 
                                child.name == "tripo_part_32" || child.name == "tripo_part_36")
                                continue;

                            // worldPositionStays keeps each part in place. This is correct because
                            // the pitch pivot still has identity rotation at this point.
                            child.SetParent(m_armPitchPivot.transform, true);
                        }
                    }
                }
            }

            // Create hook tip marker at outer spreader boom end
            if (m_hookTipMarker == null)
            {
                // Guarded like the pivots, so a repeat call keeps the existing marker.
                m_hookTipMarker = new GameObject("CraneHookTipMarker");
                m_hookTipMarker.transform.SetParent(transform, false);

                Vector3 tipLocal = new Vector3(-0.489f, 0.655f, -0.023f); // Default from part bounds min.x, max.y
                if (m_partArmOuter != null)
                {
                    MeshFilter mf = m_partArmOuter.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        Bounds b = mf.sharedMesh.bounds;
                        // The tip is taken at the far -X, top corner of the outer arm's bounds, at
                        // its middle depth.
                        tipLocal = new Vector3(b.min.x, b.max.y, b.center.z);
                    }
                }
                // The marker is placed through the crane root first and then reparented with
                // worldPositionStays. It therefore starts at the tip in the rest pose and
                // afterwards rotates with slew and pitch.
                m_hookTipMarker.transform.position = transform.TransformPoint(tipLocal);

                // Keep marker parented under arm pitch pivot so it tracks rotation perfectly
                if (m_armPitchPivot != null)
                {
                    m_hookTipMarker.transform.SetParent(m_armPitchPivot.transform, true);
                }
            }
            
            Jotunn.Logger.LogInfo($"Dock Fortress: Crane #{m_craneIndex} parts mapped with arm pitch pivot and tip marker.");
        }

        /// <summary>
        /// Depth-first pre-order search that checks the given transform itself first. The first
        /// match found wins, and it returns null when no name matches.
        /// </summary>
        private Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent.name == childName) return parent;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform t = FindChildRecursive(parent.GetChild(i), childName);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Reuses a CraneFloodlight under the slew pivot or the root only if it already has a
        /// Light; otherwise it creates a new one under the slew pivot. The light is always set to a
        /// warm spotlight without shadows.
        /// </summary>
        private void SetupFloodlight()
        {
            Transform fl = (m_slewPivot != null ? m_slewPivot.transform.Find("CraneFloodlight") : null) ?? transform.Find("CraneFloodlight");
            Light light = fl != null ? fl.GetComponent<Light>() : null;
            if (light == null)
            {
                GameObject lightObj = new GameObject("CraneFloodlight");
                lightObj.transform.SetParent(m_slewPivot != null ? m_slewPivot.transform : transform, false);
                lightObj.transform.localPosition = new Vector3(-0.35f, 0.48f, 0.0f);
                light = lightObj.AddComponent<Light>();
            }

            light.type = LightType.Spot;
            // Scale source: the root's world X scale if above 0.01, otherwise the configured
            // CraneScale, and 55 if that is also 0.01 or less. Example: a scale of 55 gives a
            // range of 26 / 55, about 0.47.
            float scale = transform.lossyScale.x > 0.01f ? transform.lossyScale.x : DockFortressPlugin.CraneScale.Value;
            if (scale < 0.01f) scale = 55f;
            light.range = 26f / scale;
            light.intensity = 1.0f;
            light.color = new Color(1f, 0.9f, 0.72f);
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Creates one shared material for all five line renderers, and only once. Color and
        /// emission are set only when the shader exposes those properties.
        /// </summary>
        private void SetupCables()
        {
            Shader shader = DockFortressGlb.FindValidShader();
            if (m_cableMat == null) m_cableMat = new Material(shader);
            m_cableMat.name = "CraneCableMat";
            if (m_cableMat.HasProperty("_Color")) m_cableMat.SetColor("_Color", new Color(0.2f, 0.22f, 0.25f, 0.95f));
            if (m_cableMat.HasProperty("_EmissionColor"))
            {
                m_cableMat.SetColor("_EmissionColor", new Color(0.35f, 0.38f, 0.42f));
                m_cableMat.EnableKeyword("_EMISSION");
            }

            // Create main vertical hoist cable
            if (m_mainCable == null)
            {
                // The cable renderers use world-space points, so UpdateCableVisuals can write
                // world positions directly. They start disabled.
                GameObject go = new GameObject("MainHoistCable");
                go.transform.SetParent(transform, false);
                m_mainCable = go.AddComponent<LineRenderer>();
                m_mainCable.useWorldSpace = true;
                m_mainCable.startWidth = 0.22f;
                m_mainCable.endWidth = 0.22f;
                m_mainCable.positionCount = 2;
                m_mainCable.sharedMaterial = m_cableMat;
                m_mainCable.enabled = false;
            }

            // Create 4 sling cables
            if (m_slingCables == null || m_slingCables.Length != 4)
            {
                // Rebuilt only when the array is missing or not four long, so a repeat call keeps
                // the existing slings.
                m_slingCables = new LineRenderer[4];
                string[] names = { "SlingBowPort", "SlingBowStbd", "SlingSternPort", "SlingSternStbd" };
                for (int i = 0; i < 4; i++)
                {
                    GameObject go = new GameObject(names[i]);
                    go.transform.SetParent(transform, false);
                    LineRenderer lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    lr.startWidth = 0.16f;
                    lr.endWidth = 0.16f;
                    lr.positionCount = 2;
                    lr.sharedMaterial = m_cableMat;
                    lr.enabled = false;
                    m_slingCables[i] = lr;
                }
            }
        }

        /// <summary>
        /// Falls back step by step. It tries the tip marker first, then the outer arm's bounds
        /// corner, then the fixed default corner in the arm's or slew pivot's space, and finally 20
        /// units above the crane root.
        /// </summary>
        public Vector3 GetHookTipWorldPosition()
        {
            if (m_hookTipMarker != null)
            {
                return m_hookTipMarker.transform.position;
            }
            if (m_partArmOuter != null)
            {
                MeshFilter mf = m_partArmOuter.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                {
                    Bounds b = mf.sharedMesh.bounds;
                    return m_partArmOuter.TransformPoint(new Vector3(b.min.x, b.max.y, b.center.z));
                }
                return m_partArmOuter.TransformPoint(new Vector3(-0.489f, 0.655f, -0.023f));
            }
            if (m_slewPivot != null)
            {
                return m_slewPivot.transform.TransformPoint(new Vector3(-0.489f, 0.655f, -0.023f));
            }
            return transform.position + Vector3.up * 20f;
        }

        /// <summary>
        /// Position and scale are in the parent's space. The rotation is applied only while idle,
        /// so a transfer in progress isn't twisted mid-swing, but the new angle is stored either
        /// way.
        /// </summary>
        public void UpdateTransform(float x, float y, float z, float scale, float baseAngle)
        {
            transform.localPosition = new Vector3(x, y, z);
            transform.localScale = Vector3.one * scale;
            m_baseAngle = baseAngle;
            if (!IsBusy)
            {
                transform.localRotation = Quaternion.Euler(0f, baseAngle, 0f);
            }

            // The floodlight range follows the same rule of 26 divided by scale, and is left
            // unchanged for scales of 0.01 or less.
            Transform fl = (m_slewPivot != null ? m_slewPivot.transform.Find("CraneFloodlight") : null) ?? transform.Find("CraneFloodlight");
            if (fl != null)
            {
                Light light = fl.GetComponent<Light>();
                if (light != null && scale > 0.01f)
                {
                    light.range = 26f / scale;
                }
            }
        }

        // =====================================================================
        // SLEWING & ARM KINEMATICS
        // =====================================================================
        private float CalculateSlewYawToPosition(Vector3 worldPos)
        {
            // Converts the direction into the crane root's frame and flattens it, so the result is
            // directly a yaw for the slew pivot. Within about 0.1 units horizontally it returns 0.
            // Example: a ship straight along local -X gives 0 and one along local +Z gives +90,
            // and Quaternion.Euler(0, 90, 0) does turn -X onto +Z.
            Vector3 localDir = transform.InverseTransformDirection(worldPos - transform.position);
            localDir.y = 0f;
            if (localDir.sqrMagnitude < 0.01f) return 0f;
            // Signed angle between Vector3.left (-X) and target direction around the up axis
            return Vector3.SignedAngle(Vector3.left, localDir.normalized, Vector3.up);
        }

        /// <summary>
        /// Records the yaw even when the pivot is missing. The rotation is local, so the root's
        /// base angle adds to it.
        /// </summary>
        private void ApplySlewYaw(float yawAngle)
        {
            m_currentSlewYaw = yawAngle;
            if (m_slewPivot != null)
            {
                m_slewPivot.transform.localRotation = Quaternion.Euler(0f, yawAngle, 0f);
            }
        }

        private void ApplyPitch(float pitchAngle)
        {
            m_currentPitchAngle = pitchAngle;
            if (m_armPitchPivot != null)
            {
                // Inside m_slewPivot local space, the hook end of the arm lies towards -X, lateral is +Z.
                // Rotating around Z by a positive angle pitches the -X end (hook) downwards towards water.
                m_armPitchPivot.transform.localRotation = Quaternion.Euler(0f, 0f, pitchAngle);
            }
        }

        /// <summary>
        /// The speed is in degrees per second, scaled by frame time, and its sign sets the
        /// direction. Lifting states pass +240 and lowering states pass -240.
        /// </summary>
        private void SpinDriveCog(float speedDegreesPerSec)
        {
            if (m_partCog != null)
            {
                // Rotate drive cog continuously around its local Z-axis
                m_partCog.Rotate(Vector3.forward, speedDegreesPerSec * Time.deltaTime, Space.Self);
            }
        }

        // =====================================================================
        // MOTION COMMAND HANDLERS
        // =====================================================================
        public bool StartHoistToDryDock(Ship ship, DryDockArea targetDock = null)
        {
            // Rejects a null ship or a crane that is already busy. The dock is chosen in this
            // order: the argument, then the bound cradle, then the first non-null empty dock in
            // the gate's list.
            if (ship == null || IsBusy) return false;

            if (targetDock == null) targetDock = m_dryDock;

            // If this crane isn't hardwired to a specific cradle, find an empty one
            if (targetDock == null && m_gate != null && m_gate.DryDocks.Count > 0)
            {
                foreach (var dock in m_gate.DryDocks)
                {
                    if (dock != null && dock.DryDockedShip == null)
                    {
                        targetDock = dock;
                        break;
                    }
                }
            }

            // Fails with a message if no cradle was found or the chosen one is occupied. The ?.
            // operator covers the null case, which prints an empty name.
            if (targetDock == null || targetDock.DryDockedShip != null)
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"<color=yellow>Dry Dock #{m_craneIndex} ({targetDock?.DockName}) is occupied!</color>");
                return false;
            }

            // Claims the ship and freezes its body before the first handler runs, so the handlers
            // can move its transform directly.
            m_activeShip = ship;
            m_activeDock = targetDock;
            
            LockShipKinematics(ship);
            
            // Aim towards the moored ship's position along the canal
            m_aimShipYaw = CalculateSlewYawToPosition(ship.transform.position);
            // The aim yaw is computed from the ship's position and captured here. SlewingToShip
            // and SlewingToDryDock read it later, so it must not change during the transfer.
            m_targetSlewYaw = DockYaw; // End facing Dry Dock

            m_state = CraneState.SlewingToShip;
            m_stateTimer = 0f;
            m_progress = 0f;
            m_slingsActive = false;
            // Hidden here and shown again only in ReturningToCenter or ResetCraneState.
            SetStaticRiggingVisible(false);

            PlaySound("sfx_wheel_turn");
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    $"<color=#00E5FF>Crane #{m_craneIndex} lowering arm and aligning directly with vessel...</color>");

            Jotunn.Logger.LogInfo($"Dock Fortress: Crane #{m_craneIndex} aligning with ship for hoist into Dry Dock #{targetDock.DockIndex}.");
            return true;
        }

        /// <summary>
        /// If a cradle is bound, it is the source regardless of the ship passed in, and the launch
        /// lifts whatever that cradle holds. Otherwise the gate's docks are scanned for the one
        /// holding this ship. Returns false when none is found.
        /// </summary>
        public bool StartLaunchToWater(Ship ship)
        {
            if (ship == null || IsBusy) return false;

            DryDockArea srcDock = m_dryDock;
            if (srcDock == null && m_gate != null)
            {
                foreach (var dock in m_gate.DryDocks)
                {
                    if (dock != null && dock.DryDockedShip == ship)
                    {
                        srcDock = dock;
                        break;
                    }
                }
            }

            if (srcDock != null)
            {
                return StartLaunchFromDryDock(srcDock);
            }
            return false;
        }

        /// <summary>
        /// Requires an occupied cradle and a crane that isn't busy. The ship to carry is read from
        /// the cradle, not passed in.
        /// </summary>
        public bool StartLaunchFromDryDock(DryDockArea sourceDock)
        {
            if (sourceDock == null || sourceDock.DryDockedShip == null || IsBusy) return false;

            m_activeShip = sourceDock.DryDockedShip;
            m_activeDock = sourceDock;

            LockShipKinematics(m_activeShip);

            m_targetSlewYaw = DockYaw; // Starts facing Dry Dock cradle

            // The launch chain starts by easing from wherever the arm currently points toward
            // DockYaw.
            m_state = CraneState.SlewingToTargetDock;
            m_stateTimer = 0f;
            m_progress = 0f;
            m_slingsActive = false;
            SetStaticRiggingVisible(false);

            PlaySound("sfx_wheel_turn");
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                    $"<color=#00E5FF>Crane #{m_craneIndex} lowering arm into Dry Dock #{sourceDock.DockIndex} to lift vessel...</color>");

            Jotunn.Logger.LogInfo($"Dock Fortress: Crane #{m_craneIndex} launching vessel from Dry Dock #{sourceDock.DockIndex} started.");
            return true;
        }

        /// <summary>
        /// Acts only for a crane bound to a cradle. It launches if the cradle holds a ship, hoists
        /// the gate's moored ship if the cradle is empty, and otherwise does nothing. Unlike
        /// Interact, it returns no result.
        /// </summary>
        public void ToggleCraneAction()
        {
            if (IsBusy) return;

            if (m_dryDock != null && m_dryDock.DryDockedShip != null)
            {
                StartLaunchFromDryDock(m_dryDock);
            }
            else
            {
                Ship ship = m_gate != null ? m_gate.FindMooredShip() : null;
                if (ship != null && m_dryDock != null && m_dryDock.DryDockedShip == null)
                {
                    StartHoistToDryDock(ship, m_dryDock);
                }
            }
        }

        // =====================================================================
        // UPDATE LOOP & STATE MACHINE
        // =====================================================================
        private void Update()
        {
            // A ship that is cleared or destroyed mid-transfer (Unity's == treats destroyed
            // objects as null) aborts the transfer to Idle and snaps the arm to rest.
            // ReturningToCenter is excluded because both detach states clear m_activeShip before
            // entering it.
            if (m_activeShip == null && IsBusy && m_state != CraneState.ReturningToCenter)
            {
                ResetCraneState();
                return;
            }

            switch (m_state)
            {
                case CraneState.SlewingToShip:
                    HandleSlewingToShip();
                    break;
                case CraneState.HarpooningFromBerth:
                    HandleHarpooningFromBerth();
                    break;
                case CraneState.ReelingFromBerth:
                    HandleReelingFromBerth();
                    break;
                case CraneState.SlewingToDryDock:
                    HandleSlewingToDryDock();
                    break;
                case CraneState.LoweringToDryDock:
                    HandleLoweringToDryDock();
                    break;
                case CraneState.DetachingAtDryDock:
                    HandleDetachingAtDryDock();
                    break;
                case CraneState.SlewingToTargetDock:
                    HandleSlewingToTargetDock();
                    break;
                case CraneState.HarpooningFromDryDock:
                    HandleHarpooningFromDryDock();
                    break;
                case CraneState.ReelingFromDryDock:
                    HandleReelingFromDryDock();
                    break;
                case CraneState.SlewingToBerth:
                    HandleSlewingToBerth();
                    break;
                case CraneState.LoweringToBerth:
                    HandleLoweringToBerth();
                    break;
                case CraneState.DetachingAtBerth:
                    HandleDetachingAtBerth();
                    break;
                case CraneState.ReturningToCenter:
                    HandleReturningToCenter();
                    break;
            }

            // Runs after the handler, so the cables match this frame's arm and ship pose. It also
            // hides them once the slings are off.
            UpdateCableVisuals();
        }

        // Phase 1: Lower arm and slew to face moored vessel position
        private void HandleSlewingToShip()
        {
            // Progress grows by 0.4 per second, so the state takes about 2.5 s. SmoothStep eases
            // both ends, and yaw and pitch share the same t, so the arm drops while it turns.
            m_progress += Time.deltaTime * 0.4f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            // Slew towards vessel yaw
            m_currentSlewYaw = Mathf.LerpAngle(CanalYaw, m_aimShipYaw, t);
            ApplySlewYaw(m_currentSlewYaw);

            // Lower outer tip down towards the water surface
            ApplyPitch(Mathf.Lerp(RestPitch, LoweredWaterPitch, t));
            SpinDriveCog(60f);

            // Ends at full progress or when yaw and pitch are both within 0.5° of their targets.
            // Since both follow the same eased t, the pitch test only passes close to the end. The
            // final values are snapped so harpooning starts from exact targets.
            if (m_progress >= 1f || (Mathf.Abs(Mathf.DeltaAngle(m_currentSlewYaw, m_aimShipYaw)) < 0.5f && Mathf.Abs(m_currentPitchAngle - LoweredWaterPitch) < 0.5f))
            {
                m_currentSlewYaw = m_aimShipYaw;
                ApplySlewYaw(m_currentSlewYaw);
                ApplyPitch(LoweredWaterPitch);

                m_state = CraneState.HarpooningFromBerth;
                m_stateTimer = 0f;
                m_harpoonProgress = 0f;
                // Turning the slings on here lets UpdateCableVisuals start drawing the lines as
                // they grow.
                m_slingsActive = true;
                PlaySound("sfx_spear_throw");
                PlaySound("sfx_chain_equip");
                
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        $"<color=#00E5FF>Crane boom lowered over vessel! Firing lift slings from hook...</color>");
            }
        }

        // Phase 2: Fire sling lines into ship deck rings (1.5s duration)
        private void HandleHarpooningFromBerth()
        {
            m_stateTimer += Time.deltaTime;
            m_harpoonProgress = Mathf.Clamp01(m_stateTimer / 1.5f);
            
            // The arm is re-posed every frame so it stays fixed while the lines extend.
            m_currentSlewYaw = m_aimShipYaw;
            ApplySlewYaw(m_currentSlewYaw);
            ApplyPitch(LoweredWaterPitch);

            if (m_stateTimer >= 1.5f)
            {
                m_state = CraneState.ReelingFromBerth;
                m_progress = 0f;

                m_liftStartPos = m_activeShip.transform.position;
                m_liftStartRot = m_activeShip.transform.rotation;
                // The lift leg goes straight up by the configured CraneLiftHeight from wherever
                // the ship floats.
                m_liftTargetPos = m_liftStartPos + Vector3.up * DockFortressPlugin.CraneLiftHeight.Value;

                PlaySound("sfx_wheel_turn");
                PlayWaterSplash(m_liftStartPos);
            }
        }

        // Phase 3: Bring hook up and pitch arm smoothly to raise ship to lift height
        private void HandleReelingFromBerth()
        {
            // Progress grows by 0.22 per second, about 4.5 s. The pitch rises from 22 to -10 as
            // the ship climbs on the same t.
            m_progress += Time.deltaTime * 0.22f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            SpinDriveCog(240f);
            ApplyPitch(Mathf.Lerp(LoweredWaterPitch, ElevatedLiftPitch, t));
            m_activeShip.transform.position = Vector3.Lerp(m_liftStartPos, m_liftTargetPos, t);

            if (m_progress >= 1f)
            {
                m_state = CraneState.SlewingToDryDock;
                m_progress = 0f;

                m_liftStartPos = m_activeShip.transform.position;
                m_liftStartRot = m_activeShip.transform.rotation;

                // The next leg targets the cradle pose raised by CraneLiftHeight, so the ship
                // arrives above the cradle. Without a dock, the target is 20 units along the
                // crane's right, keeping the ship's own rotation.
                Vector3 cradlePos = m_activeDock != null ? m_activeDock.GetCradleWorldPosition() : (transform.position + transform.right * 20f);
                Quaternion cradleRot = m_activeDock != null ? m_activeDock.GetCradleRotation() : m_activeShip.transform.rotation;

                m_liftTargetPos = cradlePos + Vector3.up * DockFortressPlugin.CraneLiftHeight.Value;
                m_liftTargetRot = cradleRot;

                PlaySound("sfx_gate_open");
            }
        }

        // Phase 4: Smooth 180° slewing overhead from canal to Dry Dock cradle
        private void HandleSlewingToDryDock()
        {
            // Progress grows by 0.14 per second, about 7.1 s. LerpAngle takes the shorter way
            // round: an aim of 30° turns +150° to 180°, an aim of -30° turns -150°, and an aim of
            // exactly 0° gives a delta of 180°, which turns positive.
            m_progress += Time.deltaTime * 0.14f; // Slow stately slew
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            ApplyPitch(ElevatedLiftPitch);

            // Smooth yaw from the vessel aim yaw to DockYaw
            m_currentSlewYaw = Mathf.LerpAngle(m_aimShipYaw, DockYaw, t);
            ApplySlewYaw(m_currentSlewYaw);

            // Swing ship position along arc
            Vector3 arcPeak = (m_liftStartPos + m_liftTargetPos) * 0.5f + Vector3.up * 3.0f;
            // A quadratic Bezier whose control point sits 3 units above the midpoint. At t = 0.5
            // the ship is at 0.25·start + 0.5·peak + 0.25·end, which is the midpoint plus 1.5
            // units up, the highest point of the arc above the straight line.
            Vector3 pos = Vector3.Lerp(Vector3.Lerp(m_liftStartPos, arcPeak, t), Vector3.Lerp(arcPeak, m_liftTargetPos, t), t);
            m_activeShip.transform.position = pos;
            // Turns the ship from its lifted rotation to the cradle rotation over the same t.
            m_activeShip.transform.rotation = Quaternion.Slerp(m_liftStartRot, m_liftTargetRot, t);

            if (m_progress >= 1f)
            {
                m_state = CraneState.LoweringToDryDock;
                m_progress = 0f;
                m_liftStartPos = m_activeShip.transform.position;
                m_liftStartRot = m_activeShip.transform.rotation;
                // The lowering leg drops straight down. Rotation isn't touched again because the
                // slew already ended at the cradle rotation.
                m_liftTargetPos = m_activeDock != null ? m_activeDock.GetCradleWorldPosition() : (transform.position + transform.right * 20f);

                PlaySound("sfx_wheel_turn");
            }
        }

        // Phase 5: Lower arm to set vessel cleanly onto Dry Dock cradle
        private void HandleLoweringToDryDock()
        {
            m_progress += Time.deltaTime * 0.22f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            // The cog spins in reverse while lowering, and the pitch moves from -10 to 18.
            SpinDriveCog(-240f);
            ApplyPitch(Mathf.Lerp(ElevatedLiftPitch, LoweredDryDockPitch, t));
            m_activeShip.transform.position = Vector3.Lerp(m_liftStartPos, m_liftTargetPos, t);

            if (m_progress >= 1f)
            {
                m_state = CraneState.DetachingAtDryDock;
                m_stateTimer = 0f;
                PlaySound("sfx_stone_hit");
                PlaySound("sfx_wood_hit");

                // The cradle, and the ship's ShipFortressMooring if it has one, are told the ship
                // is docked as soon as it touches down, before the slings release.
                if (m_activeDock != null)
                {
                    m_activeDock.SetDryDockedShip(m_activeShip);
                }

                ShipFortressMooring mooring = m_activeShip.GetComponent<ShipFortressMooring>();
                if (mooring != null)
                {
                    mooring.SetDryDocked(true);
                }

                if (Player.m_localPlayer != null && m_activeDock != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        $"<color=#A3E635>Vessel securely cradled in Dry Dock #{m_activeDock.DockIndex} ({m_activeDock.DockName})! Automated hull restoration active.</color>");
            }
        }

        // Phase 6: Release hook, kneel down
        private void HandleDetachingAtDryDock()
        {
            // The arm levels out over 1.5 s, but the state lasts 1.8 s. Clearing m_activeShip
            // turns the cables off on the next frame.
            m_stateTimer += Time.deltaTime;
            ApplyPitch(Mathf.Lerp(LoweredDryDockPitch, RestPitch, Mathf.Clamp01(m_stateTimer / 1.5f)));

            if (m_stateTimer > 1.8f)
            {
                m_slingsActive = false;
                m_activeShip = null;
                m_state = CraneState.ReturningToCenter;
                m_progress = 0f;
            }
        }

        // Phase 7: Lower arm and slew to face the Dry Dock cradle holding the vessel
        private void HandleSlewingToTargetDock()
        {
            // Progress grows by 0.35 per second, about 2.9 s. The yaw eases from its own last
            // value, so each frame covers a fraction t of the remaining gap and arrives faster
            // than t alone would; the end value is snapped.
            m_progress += Time.deltaTime * 0.35f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            m_currentSlewYaw = Mathf.LerpAngle(m_currentSlewYaw, DockYaw, t);
            ApplySlewYaw(m_currentSlewYaw);

            ApplyPitch(Mathf.Lerp(RestPitch, LoweredDryDockPitch, t));
            SpinDriveCog(60f);

            if (m_progress >= 1f)
            {
                m_currentSlewYaw = DockYaw;
                ApplySlewYaw(DockYaw);
                ApplyPitch(LoweredDryDockPitch);

                m_state = CraneState.HarpooningFromDryDock;
                m_stateTimer = 0f;
                m_harpoonProgress = 0f;
                m_slingsActive = true;
                PlaySound("sfx_spear_throw");
                PlaySound("sfx_chain_equip");
            }
        }

        // Phase 8: Fire lift slings into ship hull (1.5s)
        private void HandleHarpooningFromDryDock()
        {
            // The same 1.5 s sling extension as at the berth, with the arm held at the cradle
            // pose.
            m_stateTimer += Time.deltaTime;
            m_harpoonProgress = Mathf.Clamp01(m_stateTimer / 1.5f);

            // Keep slewing completed
            m_currentSlewYaw = DockYaw;
            ApplySlewYaw(DockYaw);
            ApplyPitch(LoweredDryDockPitch);

            if (m_stateTimer >= 1.5f)
            {
                m_state = CraneState.ReelingFromDryDock;
                m_progress = 0f;

                m_liftStartPos = m_activeShip.transform.position;
                m_liftStartRot = m_activeShip.transform.rotation;
                // The ship is lifted straight up out of the cradle by CraneLiftHeight.
                m_liftTargetPos = m_liftStartPos + Vector3.up * DockFortressPlugin.CraneLiftHeight.Value;

                PlaySound("sfx_wheel_turn");
            }
        }

        // Phase 9: Raise arm to bring vessel up to lift height in dock
        private void HandleReelingFromDryDock()
        {
            // Mirror of the berth lift: about 4.5 s, with the pitch going from 18 to -10.
            m_progress += Time.deltaTime * 0.22f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            SpinDriveCog(240f);
            ApplyPitch(Mathf.Lerp(LoweredDryDockPitch, ElevatedLiftPitch, t));
            m_activeShip.transform.position = Vector3.Lerp(m_liftStartPos, m_liftTargetPos, t);

            if (m_progress >= 1f)
            {
                m_state = CraneState.SlewingToBerth;
                m_progress = 0f;
                m_liftStartPos = m_activeShip.transform.position;
                m_liftStartRot = m_activeShip.transform.rotation;

                // The target is the gate's inner berth with z forced to the crane's world z,
                // raised by CraneLiftHeight. Without a gate, it is 20 units behind the crane's
                // forward axis with identity rotation.
                Vector3 waterPos = m_gate != null ? m_gate.GetInnerBerthPosition() : (transform.position + transform.forward * -20f);
                waterPos.z = transform.position.z; // Canal plane lateral alignment

                Quaternion waterRot = m_gate != null ? m_gate.GetBerthRotation() : Quaternion.identity;
                m_liftTargetPos = waterPos + Vector3.up * DockFortressPlugin.CraneLiftHeight.Value;
                m_liftTargetRot = waterRot;

                PlaySound("sfx_gate_open");
            }
        }

        // Phase 10: Smooth 180° slewing overhead from Dry Dock back to canal
        private void HandleSlewingToBerth()
        {
            // The same 7.1 s arc. LerpAngle from 180 to 0 has a delta of +180, so the arm keeps
            // turning in the positive direction rather than reversing.
            m_progress += Time.deltaTime * 0.14f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            ApplyPitch(ElevatedLiftPitch);

            // Yaw from DockYaw back to CanalYaw
            m_currentSlewYaw = Mathf.LerpAngle(DockYaw, CanalYaw, t);
            ApplySlewYaw(m_currentSlewYaw);

            Vector3 arcPeak = (m_liftStartPos + m_liftTargetPos) * 0.5f + Vector3.up * 3.0f;
            Vector3 pos = Vector3.Lerp(Vector3.Lerp(m_liftStartPos, arcPeak, t), Vector3.Lerp(arcPeak, m_liftTargetPos, t), t);
            m_activeShip.transform.position = pos;
            m_activeShip.transform.rotation = Quaternion.Slerp(m_liftStartRot, m_liftTargetRot, t);

            if (m_progress >= 1f)
            {
                m_state = CraneState.LoweringToBerth;
                m_progress = 0f;
                m_liftStartPos = m_activeShip.transform.position;
                m_liftStartRot = m_activeShip.transform.rotation;

                // The lowering target uses the same z alignment. Without a gate it is the ship's
                // current raised point with its z realigned.
                Vector3 waterPos = m_gate != null ? m_gate.GetInnerBerthPosition() : m_liftStartPos;
                waterPos.z = transform.position.z; // Realign canal lateral center
                m_liftTargetPos = waterPos;

                PlaySound("sfx_wheel_turn");
            }
        }

        // Phase 11: Lower crane to drop vessel into canal
        private void HandleLoweringToBerth()
        {
            // The cog spins in reverse while lowering, and the pitch moves from -10 to 22.
            m_progress += Time.deltaTime * 0.22f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            SpinDriveCog(-240f);
            ApplyPitch(Mathf.Lerp(ElevatedLiftPitch, LoweredWaterPitch, t));
            m_activeShip.transform.position = Vector3.Lerp(m_liftStartPos, m_liftTargetPos, t);

            if (m_progress >= 1f)
            {
                m_state = CraneState.DetachingAtBerth;
                m_stateTimer = 0f;

                PlayWaterSplash(m_activeShip.transform.position);

                // Free it from its dry dock record
                if (m_activeDock != null)
                {
                    // The cradle record is cleared and the mooring leaves dry-dock mode.
                    // MooringLock receives the berth point and rotation, which happen only when a
                    // gate exists.
                    m_activeDock.ClearDryDockedShip();
                }

                // Reset fortress mooring to standard mode
                ShipFortressMooring mooring = m_activeShip.GetComponent<ShipFortressMooring>();
                if (mooring != null)
                {
                    mooring.SetDryDocked(false);
                    // Lock it back into canal location
                    if (m_gate != null) mooring.MooringLock(m_activeShip, m_gate, m_liftTargetPos, m_gate.GetBerthRotation());
                }

                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        $"<color=#00E5FF>Vessel launched into harbor canal by Crane #{m_craneIndex}! Ready for departure.</color>");
            }
        }

        // Phase 12: Detach sling lines from canal deck
        private void HandleDetachingAtBerth()
        {
            // Same timing as the detach at the dry dock: 1.5 s to level out inside a 1.8 s state.
            m_stateTimer += Time.deltaTime;
            ApplyPitch(Mathf.Lerp(LoweredWaterPitch, RestPitch, Mathf.Clamp01(m_stateTimer / 1.5f)));

            if (m_stateTimer > 1.8f)
            {
                m_slingsActive = false;
                m_activeShip = null;
                m_state = CraneState.ReturningToCenter;
                m_progress = 0f;
            }
        }

        // Phase 13: Return arm pitch and yaw back to canal center park position
        private void HandleReturningToCenter()
        {
            // Progress grows by 0.25 per second, 4 s. The yaw eases from its current value toward
            // 0 in the same way as SlewingToTargetDock, while the pitch is simply held level.
            m_progress += Time.deltaTime * 0.25f;
            float t = Mathf.SmoothStep(0f, 1f, m_progress);

            m_currentSlewYaw = Mathf.LerpAngle(m_currentSlewYaw, CanalYaw, t);
            ApplySlewYaw(m_currentSlewYaw);

            ApplyPitch(RestPitch);

            if (m_progress >= 1f)
            {
                m_currentSlewYaw = CanalYaw;
                ApplySlewYaw(CanalYaw);
                ApplyPitch(RestPitch);
                m_state = CraneState.Idle;
                // The parked rigging reappears only once Idle is reached.
                SetStaticRiggingVisible(true);
            }
        }

        /// <summary>
        /// Draws the hoist line and four slings each frame while the slings are on and a ship is
        /// held; otherwise it disables them all.
        /// </summary>
        private void UpdateCableVisuals()
        {
            if (!m_slingsActive || m_activeShip == null)
            {
                if (m_mainCable != null) m_mainCable.enabled = false;
                if (m_slingCables != null)
                {
                    foreach (var cable in m_slingCables)
                    {
                        if (cable != null) cable.enabled = false;
                    }
                }
                return;
            }

            // Standard cable segment setup
            Vector3 worldHook = GetHookTipWorldPosition();
            Vector3 shipPos = m_activeShip.transform.position;
            
            // Main hoist cable spans from hook down to top deck rail
            Vector3 topDeck = Vector3.Lerp(worldHook, shipPos + Vector3.up * 4.0f, 0.45f);
            // topDeck lies 45% of the way from the hook tip to a point 4 units above the ship's
            // origin. Example: a hook at y 30 over a ship at y 0 gives a target at y 4, so topDeck
            // is at y 30 + 0.45·(4 − 30) = 18.3. While harpooning, the main line grows out from
            // the hook by m_harpoonProgress.
            if (m_state == CraneState.HarpooningFromBerth || m_state == CraneState.HarpooningFromDryDock)
            {
                topDeck = Vector3.Lerp(worldHook, topDeck, m_harpoonProgress);
            }

            if (m_mainCable != null)
            {
                m_mainCable.enabled = true;
                m_mainCable.SetPosition(0, worldHook);
                m_mainCable.SetPosition(1, topDeck);
            }

            // Sling cables run from top deck down to vessel bow/stern quarter rings
            float gX = 2.4f; // Hull port/stbd spread
            float gZ = 6.5f; // Bow/stern distance
            
            // The rings are fixed offsets in the ship's own axes, 6.5 fore and aft, 2.4 to each
            // side and 0.8 up, so the slings follow the ship as it rotates. Port is the negative
            // right direction.
            Vector3 forward = m_activeShip.transform.forward;
            Vector3 right = m_activeShip.transform.right;

            Vector3[] shipRings = new Vector3[4] {
                shipPos + forward * gZ - right * gX + Vector3.up * 0.8f, // Bow Port
                shipPos + forward * gZ + right * gX + Vector3.up * 0.8f, // Bow Stbd
                shipPos - forward * gZ - right * gX + Vector3.up * 0.8f, // Stern Port
                shipPos - forward * gZ + right * gX + Vector3.up * 0.8f  // Stern Stbd
            };

            if (m_slingCables != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (m_slingCables[i] != null)
                    {
                        m_slingCables[i].enabled = true;
                        m_slingCables[i].SetPosition(0, topDeck);
                        
                        Vector3 ringPos = shipRings[i];
                        // While harpooning, each sling grows from topDeck toward its ring by the
                        // same progress value.
                        if (m_state == CraneState.HarpooningFromBerth || m_state == CraneState.HarpooningFromDryDock)
                        {
                            ringPos = Vector3.Lerp(topDeck, shipRings[i], m_harpoonProgress);
                        }
                        m_slingCables[i].SetPosition(1, ringPos);
                    }
                }
            }
        }

        /// <summary>
        /// Zeroes the ship's motion and makes the body kinematic so that physics doesn't fight the
        /// handlers' direct transform writes. A ship without a Rigidbody is left as it is.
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
        /// Called only from Update's abort path. It snaps straight to the parked pose instead of
        /// easing there.
        /// </summary>
        private void ResetCraneState()
        {
            m_state = CraneState.Idle;
            m_activeShip = null;
            m_activeDock = null;
            m_slingsActive = false;
            ApplySlewYaw(CanalYaw);
            ApplyPitch(RestPitch);
            SetStaticRiggingVisible(true);
        }

        /// <summary>
        /// Spawns a prefab found by name through ZNetScene at the crane root. It does nothing when
        /// the scene or the prefab is missing.
        /// </summary>
        private void PlaySound(string sfxName)
        {
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(sfxName);
                if (prefab != null)
                {
                    Instantiate(prefab, transform.position, Quaternion.identity);
                }
            }
        }

        /// <summary>
        /// Same lookup as PlaySound, but spawns a water effect and a splash sound at the given
        /// point. Each one is skipped independently if it is missing.
        /// </summary>
        private void PlayWaterSplash(Vector3 pos)
        {
            if (ZNetScene.instance != null)
            {
                GameObject vfxPrefab = ZNetScene.instance.GetPrefab("vfx_water_surface");
                if (vfxPrefab != null)
                {
                    Instantiate(vfxPrefab, pos, Quaternion.identity);
                }

                GameObject sfxPrefab = ZNetScene.instance.GetPrefab("sfx_water_splash");
                if (sfxPrefab != null)
                {
                    Instantiate(sfxPrefab, pos, Quaternion.identity);
                }
            }
        }

        // =====================================================================
        // INTERACT & DISPLAY
        // =====================================================================
        public string GetHoverText()
        {
            // The busy label shows the raw state identifier. $KEY_Use is resolved by the Localize
            // call at the end.
            string statusColor = IsBusy ? $"<color=yellow>TRANSFER IN PROGRESS ({m_state})</color>" : "<color=#00E5FF>STANDBY AT CANAL QUAY</color>";
            
            string dockName = m_dryDock != null ? m_dryDock.DockName : $"Dock #{m_craneIndex}";
            string dockStatus = m_dryDock != null && m_dryDock.DryDockedShip != null ? "<color=#A3E635>OCCUPIED</color>" : "<color=#94A3B8>EMPTY</color>";

            string actionPrompt = "";
            // The prompt follows the same priority as Interact: launch if the bound cradle is
            // occupied, otherwise hoist if the gate reports a moored ship.
            if (!IsBusy)
            {
                if (m_dryDock != null && m_dryDock.DryDockedShip != null)
                {
                    actionPrompt = $"\n[<color=yellow><b>$KEY_Use</b></color>] Launch Vessel from Dry Dock #{m_craneIndex} to Canal";
                }
                else 
                {
                    Ship moored = m_gate != null ? m_gate.FindMooredShip() : null;
                    if (moored != null)
                    {
                        actionPrompt = $"\n[<color=yellow><b>$KEY_Use</b></color>] Hoist Moored Vessel into Dry Dock #{m_craneIndex}";
                    }
                }
            }

            return Localization.instance.Localize(
                $"<color=#00E5FF><b>Dock Fortress — Giant Crane #{m_craneIndex}</b></color>\n" +
                $"Assigned Cradle: Dry Dock #{m_craneIndex} ({dockName}) [{dockStatus}]\n" +
                $"Crane Status: {statusColor}" + actionPrompt);
        }

        public string GetHoverName()
        {
            return $"Giant Crane #{m_craneIndex}";
        }

        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Holding the key does nothing. A bound, occupied cradle launches its ship; otherwise the
        /// gate's moored ship is hoisted into the bound cradle, and StartHoistToDryDock rejects an
        /// occupied one. A crane without a bound cradle returns false.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || IsBusy) return false;

            if (m_dryDock != null && m_dryDock.DryDockedShip != null)
            {
                return StartLaunchFromDryDock(m_dryDock);
            }
            else
            {
                Ship moored = m_gate != null ? m_gate.FindMooredShip() : null;
                if (moored != null && m_dryDock != null)
                {
                    return StartHoistToDryDock(moored, m_dryDock);
                }
            }
            return false;
        }

        /// <summary>
        /// No item can be used on the crane, so this always returns false.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
