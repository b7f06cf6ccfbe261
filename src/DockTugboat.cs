/*
 * Drives a harbor tug as a per-frame state machine. Spawn clones the tug model, makes its
 * colliders triggers and calls Initialize, which adds lantern lights, a tow line and a wake
 * particle system as children. StartInboundEscort and BeginDepartureEscort move the tug out of
 * Idle, and both ignore the call unless it is Idle. Each frame, Update runs the handler for
 * m_state and then redraws the tow line and wake. The handlers move the tug and the target ship by
 * setting their transforms directly, with the ship's rigidbody made kinematic while it is towed.
 * Every finished or aborted escort goes through ReturnToStation, which ends in Idle with the gates
 * closed.
 */
using System;
using UnityEngine;
using Jotunn.Managers;

namespace DockFortress
{
    /// <summary>
    /// DockTugboat: Harbor tugboat controller. Waits at its station near the gate,
    /// heads out to incoming ships, harpoons the ship with a visible tow line, and
    /// tows it into the berth. Also escorts departing ships out to sea.
    /// </summary>
    public class DockTugboat : MonoBehaviour
    {
        /// <summary>
        /// Stages in the order they normally run: inbound goes from DeployingOutStraight to
        /// BerthingAtCrane, outbound is the single departure stage, and both finish with
        /// ReturningToStationStraight. Idle is the only state in which the escort entry points
        /// accept a ship.
        /// </summary>
        public enum TugState
        {
            Idle,
            DeployingOutStraight,
            TurningToFaceShip,
            HarpooningShip,
            ReelingIn,
            TurningToFaceGate,
            TowingInStraight,
            BerthingAtCrane,
            DepartingEscortStraight,
            ReturningToStationStraight
        }

        /// <summary>
        /// Gate piece that supplies channel, gate, berth and departure positions and is opened and
        /// closed by the tug; some handlers fall back to the tug's own transform when it is null.
        /// </summary>
        private DockGatePiece m_gate;
        /// <summary>
        /// Current stage, read by Update every frame; it is changed only by this class's entry
        /// points and handlers.
        /// </summary>
        private TugState m_state = TugState.Idle;
        /// <summary>
        /// Ship being escorted; it is cleared only when the tug reaches its station and goes back
        /// to Idle.
        /// </summary>
        private Ship m_targetShip;
        private LineRenderer m_towLine;
        private ParticleSystem m_wakeParticles;
        private Light m_lanternLight;

        /// <summary>
        /// Station pose captured at Spawn; Idle floats around it and the return leg heads back to
        /// it.
        /// </summary>
        private Vector3 m_stationPos;
        private Quaternion m_stationRot;

        /// <summary>
        /// Seconds spent in the timed stages (harpoon 1 s, reel 3 s, berth 0.8 s), reset whenever
        /// one of those stages begins.
        /// </summary>
        private float m_stateTimer;
        /// <summary>
        /// Fraction from 0 to 1 for the tow-in and departure legs, advanced at 0.08 per second, so
        /// each leg takes 1 / 0.08 = 12.5 seconds.
        /// </summary>
        private float m_towingProgress;
        /// <summary>
        /// Ship pose when the current reel or tow began, used as the fixed start of the
        /// interpolation so the path does not shift as the ship moves.
        /// </summary>
        private Vector3 m_towStartShipPos;
        private Quaternion m_towStartShipRot;

        /// <summary>
        /// Read from the plugin config on every access, so a changed value takes effect on the next
        /// frame; used as units per second in MoveTowards.
        /// </summary>
        private static float TugSpeed => DockFortressPlugin.TugSpeed.Value;
        /// <summary>
        /// Degrees per second for RotateTowards, so a 90 degree turn takes about 1.3 seconds.
        /// </summary>
        private const float TurnSpeed = 70.0f;
        /// <summary>
        /// Gap kept between the tug and the ship centres along the towing axis while reeling and
        /// towing.
        /// </summary>
        private const float TugTowDistance = 12.0f;

        // Shared wake material, cached once a usable one is found
        private static Material s_wakeMat;

        public TugState State => m_state;
        public Ship TargetShip => m_targetShip;

        /// <summary>
        /// Returns null when gate or model is missing; otherwise places the clone at the station
        /// pose, scaled up ninefold, with every collider set as a trigger so it produces no
        /// physical collisions.
        /// </summary>
        public static DockTugboat Spawn(DockGatePiece gate, GameObject tugModel, Vector3 stationPos, Quaternion stationRot)
        {
            if (gate == null || tugModel == null) return null;

            GameObject tugGo = UnityEngine.Object.Instantiate(tugModel);
            tugGo.name = "DockFortress_Tugboat";
            tugGo.SetActive(true);

            tugGo.transform.position = stationPos;
            tugGo.transform.rotation = stationRot;
            // Must be set before Initialize, because SetupLighting reads lossyScale to size its
            // light ranges.
            tugGo.transform.localScale = Vector3.one * 9.0f;

            // The true argument also includes colliders on inactive children.
            Collider[] childCols = tugGo.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in childCols)
                c.isTrigger = true;

            DockTugboat tugComp = tugGo.AddComponent<DockTugboat>();
            tugComp.Initialize(gate, stationPos, stationRot);
            return tugComp;
        }

        private void Initialize(DockGatePiece gate, Vector3 stationPos, Quaternion stationRot)
        {
            m_gate = gate;
            m_stationPos = stationPos;
            m_stationRot = stationRot;

            SetupLighting();
            SetupTowLine();
            SetupWakeParticles();
        }

        private void SetupLighting()
        {
            // Falls back to 9 when the x scale is near zero or negative, so the ranges below are
            // never divided by a tiny number; at scale 9 the mast lantern range is 10 / 9, about
            // 1.11.
            float scale = transform.lossyScale.x > 0.01f ? transform.lossyScale.x : 9.0f;

            GameObject mastLight = new GameObject("TugMastLantern");
            mastLight.transform.SetParent(transform, false);
            // Offsets are in model units and are multiplied by the parent's ninefold scale in the
            // world.
            mastLight.transform.localPosition = new Vector3(0f, 0.45f, 0f);
            m_lanternLight = mastLight.AddComponent<Light>();
            m_lanternLight.type = LightType.Point;
            m_lanternLight.range = 10.0f / scale;
            m_lanternLight.intensity = 1.0f;
            m_lanternLight.color = new Color(1.0f, 0.85f, 0.55f);
            m_lanternLight.shadows = LightShadows.None;

            // Red light on the negative-x side and green light on the positive-x side, both at the
            // same height and forward offset.
            GameObject portLight = new GameObject("PortLight");
            portLight.transform.SetParent(transform, false);
            portLight.transform.localPosition = new Vector3(-0.25f, 0.25f, 0.3f);
            Light portL = portLight.AddComponent<Light>();
            portL.type = LightType.Point;
            portL.range = 5.0f / scale;
            portL.intensity = 0.8f;
            portL.color = Color.red;
            portL.shadows = LightShadows.None;

            GameObject stbdLight = new GameObject("StbdLight");
            stbdLight.transform.SetParent(transform, false);
            stbdLight.transform.localPosition = new Vector3(0.25f, 0.25f, 0.3f);
            Light stbdL = stbdLight.AddComponent<Light>();
            stbdL.type = LightType.Point;
            stbdL.range = 5.0f / scale;
            stbdL.intensity = 0.8f;
            stbdL.color = Color.green;
            stbdL.shadows = LightShadows.None;
        }

        /// <summary>
        /// Finds a usable particle material in three tiers, stopping at the first success:
        /// particles on the game's water effect prefabs, then a new material from a built-in
        /// shader, then any loaded particle renderer. Returns null if all three fail.
        /// </summary>
        private static Material GetValidWakeMaterial()
        {
            // Static cache shared by every tug, so once a material is found no later call repeats
            // the search.
            if (s_wakeMat != null) return s_wakeMat;

            // 1. Harvest surface froth/splash material from the game's water VFX prefabs
            if (ZNetScene.instance != null)
            {
                // Prefabs are tried in this order; the first one whose child particle renderer has
                // a shader name without "Error" is used.
                string[] sources = { "vfx_water_surface", "vfx_water_splash", "vfx_splash", "vfx_water_froth" };
                foreach (string src in sources)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(src);
                    if (prefab == null) continue;

                    ParticleSystemRenderer pr = prefab.GetComponentInChildren<ParticleSystemRenderer>(true);
                    if (pr != null && pr.sharedMaterial != null && pr.sharedMaterial.shader != null)
                    {
                        string sName = pr.sharedMaterial.shader.name;
                        if (!sName.Contains("InternalError") && !sName.Contains("Error"))
                        {
                            s_wakeMat = pr.sharedMaterial;
                            return s_wakeMat;
                        }
                    }
                }
            }

            // 2. Direct load from standard, guaranteed-safe unlit transparent shaders
            string[] safeShaders = { "Particles/Standard Unlit", "Sprites/Default", "Unlit/Transparent", "Unlit/Color" };
            // The first shader name that Shader.Find resolves becomes a new material, tinted pale
            // translucent white when the shader has a _Color property.
            foreach (string safe in safeShaders)
            {
                Shader shader = Shader.Find(safe);
                if (shader != null)
                {
                    s_wakeMat = new Material(shader);
                    s_wakeMat.name = "TugWakeMat";
                    if (s_wakeMat.HasProperty("_Color"))
                        s_wakeMat.SetColor("_Color", new Color(0.92f, 0.96f, 1.0f, 0.35f));
                    return s_wakeMat;
                }
            }

            // 3. Global memory search fallback
            ParticleSystemRenderer[] allRenderers = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
            // Scans every loaded particle renderer, including assets not in the scene, and skips
            // materials whose name contains "Default".
            foreach (var r in allRenderers)
            {
                if (r != null && r.sharedMaterial != null && r.sharedMaterial.shader != null)
                {
                    string mName = r.sharedMaterial.name;
                    string sName = r.sharedMaterial.shader.name;
                    if (!mName.Contains("Default") && !sName.Contains("InternalError") && !sName.Contains("Error"))
                    {
                        s_wakeMat = r.sharedMaterial;
                        return s_wakeMat;
                    }
                }
            }

            // Callers treat null as having no wake: setup stops early and the renderer is
            // disabled.
            return null;
        }

        /// <summary>
        /// Builds the tow line: a hidden, world-space, 10-point rope with an amber material, shown
        /// only while a tow is running.
        /// </summary>
        private void SetupTowLine()
        {
            GameObject lineObj = new GameObject("TowLine");
            lineObj.transform.SetParent(transform, false);
            m_towLine = lineObj.AddComponent<LineRenderer>();
            m_towLine.useWorldSpace = true;
            m_towLine.startWidth = 0.18f;
            m_towLine.endWidth = 0.18f;
            // UpdateTowLine spreads these points evenly along the rope and needs at least two of
            // them.
            m_towLine.positionCount = 10;
            m_towLine.enabled = false;

            Material lineMat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? DockFortressGlb.FindValidShader());
            lineMat.name = "DockFortress_TowLineMat";
            if (lineMat.HasProperty("_Color"))
                lineMat.SetColor("_Color", new Color(0.95f, 0.78f, 0.35f, 0.95f));
            // Emission is set only when the chosen shader has that property, which differs between
            // the fallback shaders.
            if (lineMat.HasProperty("_EmissionColor"))
            {
                lineMat.SetColor("_EmissionColor", new Color(0.95f, 0.78f, 0.35f) * 0.35f);
                lineMat.EnableKeyword("_EMISSION");
            }
            m_towLine.sharedMaterial = lineMat;
        }

        /// <summary>
        /// Removes any existing TugWake child first so repeated calls never stack emitters.
        /// DestroyImmediate takes effect at once, so the new child created below is the only one
        /// left.
        /// </summary>
        private void SetupWakeParticles()
        {
            Transform oldWake = transform.Find("TugWake");
            if (oldWake != null)
                UnityEngine.Object.DestroyImmediate(oldWake.gameObject);

            Material particleMat = GetValidWakeMaterial();
            // m_wakeParticles stays null here, so UpdateWakeParticles calls this setup again every
            // frame until a material turns up.
            if (particleMat == null) return; // Protect scene from shader compilation spam

            GameObject wakeObj = new GameObject("TugWake");
            wakeObj.transform.SetParent(transform, false);
            // Sits behind the model origin and slightly below it, in local units that the parent
            // scales ninefold.
            wakeObj.transform.localPosition = new Vector3(0f, -0.05f, -0.45f);

            m_wakeParticles = wakeObj.AddComponent<ParticleSystem>();
            var renderer = wakeObj.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
                renderer.sharedMaterial = particleMat;

            var main = m_wakeParticles.main;
            main.startLifetime = 1.4f;
            main.startSpeed = 1.8f;
            main.startSize = 1.2f;
            main.startColor = new Color(0.92f, 0.96f, 1.0f, 0.45f);
            main.maxParticles = 60;
            // World simulation lets emitted particles stay where they were spawned, leaving a
            // trail behind the moving tug.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = m_wakeParticles.emission;
            // Starts silent; UpdateWakeParticles sets the rate to 16 per second whenever the tug
            // is not Idle.
            emission.rateOverTime = 0f;

            var shape = m_wakeParticles.shape;
            shape.shapeType = ParticleSystemShapeType.ConeVolume;
            shape.radius = 0.8f;
        }

        /// <summary>
        /// Starts the inbound sequence and opens the gates straight away so the tug can leave the
        /// basin; ignored when busy or given no ship.
        /// </summary>
        public void StartInboundEscort(Ship ship)
        {
            if (m_state != TugState.Idle || ship == null) return;

            m_targetShip = ship;
            m_state = TugState.DeployingOutStraight;
            m_stateTimer = 0f;

            if (m_gate != null)
            {
                m_gate.OpenGates();
            }

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#00E5FF>Harbor Tugboat deploying straight out to sea to escort incoming vessel!</color>");
            }
            Jotunn.Logger.LogInfo($"Dock Fortress: tugboat departing straight out gate to intercept incoming ship '{ship.name}'.");
        }

        /// <summary>
        /// Starts the outbound tow. It releases any mooring and makes the rigidbody kinematic with
        /// zero velocity so physics does not fight the transform-driven motion. The start pose is
        /// recorded for interpolation, and the tow line is shown at once, while the inbound run
        /// shows it only from the harpoon stage on.
        /// </summary>
        public void BeginDepartureEscort(Ship ship)
        {
            if (m_state != TugState.Idle || ship == null) return;

            m_targetShip = ship;
            m_state = TugState.DepartingEscortStraight;
            m_stateTimer = 0f;
            // Reset here because this stage reads it right away; the inbound run resets it when it
            // starts towing.
            m_towingProgress = 0f;

            ShipFortressMooring mooring = ship.GetComponent<ShipFortressMooring>();
            if (mooring != null)
            {
                mooring.MooringRelease();
            }

            Rigidbody shipRb = ship.GetComponent<Rigidbody>();
            if (shipRb != null)
            {
                shipRb.velocity = Vector3.zero;
                shipRb.angularVelocity = Vector3.zero;
                shipRb.isKinematic = true;
            }

            m_towStartShipPos = ship.transform.position;
            m_towStartShipRot = ship.transform.rotation;

            if (m_gate != null)
            {
                m_gate.OpenGates();
            }

            if (m_towLine != null)
            {
                m_towLine.enabled = true;
            }

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#00E5FF>Tugboat opening gates and escorting vessel straight out to sea.</color>");
            }
            Jotunn.Logger.LogInfo($"Dock Fortress: tugboat beginning straight departure escort for '{ship.name}'.");
        }

        /// <summary>
        /// Bob of up to 0.12 units and roll of up to 1 degree follow sine waves over time, and only
        /// the Idle branch uses them.
        /// </summary>
        void Update()
        {
            float bobOffset = Mathf.Sin(Time.time * 2.2f) * 0.12f;
            float rollOffset = Mathf.Sin(Time.time * 1.6f) * 1.0f;

            switch (m_state)
            {
                case TugState.Idle:
                    // The lerp fraction of deltaTime * 3 gives exponential easing: at 60 fps the
                    // tug closes about 5 percent of the remaining gap per frame.
                    transform.position = Vector3.Lerp(transform.position, m_stationPos + new Vector3(0, bobOffset, 0), Time.deltaTime * 3.0f);
                    transform.rotation = Quaternion.Slerp(transform.rotation, m_stationRot * Quaternion.Euler(0, 0, rollOffset), Time.deltaTime * 3.0f);
                    break;

                case TugState.DeployingOutStraight:
                    HandleDeployingOutStraight();
                    break;

                case TugState.TurningToFaceShip:
                    HandleTurningToFaceShip();
                    break;

                case TugState.HarpooningShip:
                    HandleHarpooningShip();
                    break;

                case TugState.ReelingIn:
                    HandleReelingIn();
                    break;

                case TugState.TurningToFaceGate:
                    HandleTurningToFaceGate();
                    break;

                case TugState.TowingInStraight:
                    HandleTowingInStraight();
                    break;

                case TugState.BerthingAtCrane:
                    HandleBerthingAtCrane();
                    break;

                case TugState.DepartingEscortStraight:
                    HandleDepartingEscortStraight();
                    break;

                case TugState.ReturningToStationStraight:
                    HandleReturningToStationStraight();
                    break;
            }

            // Runs after the state handler so the rope and wake use the positions set this frame.
            UpdateTowLine();
            UpdateWakeParticles();
        }

        /// <summary>
        /// Moves straight toward the approach channel at TugSpeed. The heading is snapped seaward
        /// each frame instead of turned, and height is pinned to the station's y. Within 3 units of
        /// the target it switches to turning toward the ship.
        /// </summary>
        private void HandleDeployingOutStraight()
        {
            Vector3 targetChannelPos = m_gate != null ? m_gate.GetApproachChannelPosition() : (transform.position - transform.forward * 50f);
            targetChannelPos.y = m_stationPos.y;

            Vector3 seawardDir = m_gate != null ? -m_gate.transform.forward : -transform.forward;
            transform.rotation = Quaternion.LookRotation(seawardDir);

            transform.position = Vector3.MoveTowards(transform.position, targetChannelPos, TugSpeed * Time.deltaTime);
            if (Vector3.Distance(transform.position, targetChannelPos) < 3.0f)
            {
                m_state = TugState.TurningToFaceShip;
                m_stateTimer = 0f;
            }
        }

        /// <summary>
        /// Turns on the horizontal plane toward the ship at TurnSpeed and fires the harpoon once
        /// the heading is within 15 degrees or the ship is within 35 units, whichever comes first.
        /// A missing ship aborts to the return leg, and a ship almost directly overhead (squared
        /// flat distance at most 0.01) stalls the stage for that frame.
        /// </summary>
        private void HandleTurningToFaceShip()
        {
            if (m_targetShip == null)
            {
                ReturnToStation();
                return;
            }

            Vector3 toShip = m_targetShip.transform.position - transform.position;
            toShip.y = 0f;

            if (toShip.sqrMagnitude > 0.01f)
            {
                Quaternion lookRot = Quaternion.LookRotation(toShip);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, lookRot, TurnSpeed * Time.deltaTime);

                float dist = Vector3.Distance(transform.position, m_targetShip.transform.position);
                if (Quaternion.Angle(transform.rotation, lookRot) < 15.0f || dist < 35.0f)
                {
                    m_state = TugState.HarpooningShip;
                    m_stateTimer = 0f;

                    // Play harpoon sound effect if available
                    PlaySound("sfx_spear_throw");
                    PlaySound("sfx_chain_equip");

                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#00E5FF>Tugboat fired harpoon towline! Reeling vessel close...</color>");
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the ship frozen and kinematic every frame for one second with the rope visible,
        /// then records the ship's pose as the start of the reel.
        /// </summary>
        private void HandleHarpooningShip()
        {
            m_stateTimer += Time.deltaTime;
            m_towLine.enabled = true;

            // Stiffen inbound vessel to prevent drifting away while being harpooned
            Rigidbody shipRb = m_targetShip.GetComponent<Rigidbody>();
            if (shipRb != null)
            {
                shipRb.velocity = Vector3.zero;
                shipRb.angularVelocity = Vector3.zero;
                shipRb.isKinematic = true;
            }

            if (m_stateTimer >= 1.0f)
            {
                m_state = TugState.ReelingIn;
                m_stateTimer = 0f;
                m_towStartShipPos = m_targetShip.transform.position;
                m_towStartShipRot = m_targetShip.transform.rotation;
            }
        }

        /// <summary>
        /// Pulls the ship over 3 seconds from its recorded pose to a point 12 units behind the tug,
        /// keeping its starting height and rotation. The tug does not move in this stage, so the
        /// target stays fixed; at 1.5 s the ship is halfway.
        /// </summary>
        private void HandleReelingIn()
        {
            m_stateTimer += Time.deltaTime;
            float progress = Mathf.Clamp01(m_stateTimer / 3.0f);

            Vector3 towedShipTargetPos = transform.position - transform.forward * TugTowDistance;
            towedShipTargetPos.y = m_towStartShipPos.y;

            m_targetShip.transform.position = Vector3.Lerp(m_towStartShipPos, towedShipTargetPos, progress);

            if (progress >= 1.0f)
            {
                m_state = TugState.TurningToFaceGate;
                m_stateTimer = 0f;
            }
        }

        /// <summary>
        /// Swings the tug toward the gate's forward direction while the ship chases a point 12
        /// units astern at TugSpeed and eases toward the tug's heading. Once within 5 degrees it
        /// records the ship's pose, opens the gates and starts the tow.
        /// </summary>
        private void HandleTurningToFaceGate()
        {
            Quaternion gateRot = Quaternion.LookRotation(m_gate != null ? m_gate.transform.forward : transform.forward);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, gateRot, TurnSpeed * Time.deltaTime);

            Vector3 towedShipTargetPos = transform.position - transform.forward * TugTowDistance;
            towedShipTargetPos.y = m_targetShip.transform.position.y;
            m_targetShip.transform.position = Vector3.MoveTowards(m_targetShip.transform.position, towedShipTargetPos, TugSpeed * Time.deltaTime);
            m_targetShip.transform.rotation = Quaternion.Slerp(m_targetShip.transform.rotation, transform.rotation, 5.0f * Time.deltaTime);

            if (Quaternion.Angle(transform.rotation, gateRot) < 5.0f)
            {
                m_state = TugState.TowingInStraight;
                // Must be reset here because TowingInStraight keeps adding to it.
                m_towingProgress = 0f;
                m_towStartShipPos = m_targetShip.transform.position;
                m_towStartShipRot = m_targetShip.transform.rotation;

                // Open gates before towing in
                if (m_gate != null)
                {
                    m_gate.OpenGates();
                }

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#00E5FF>Towing vessel in a straight line through the gates to the Giant Crane!</color>");
                }
            }
        }

        /// <summary>
        /// Places the ship along a curve from its recorded pose, bending through the gate to the
        /// inner berth, as progress rises over 12.5 seconds. The tug is snapped 12 units ahead
        /// along the gate's forward axis each frame instead of being steered there.
        /// </summary>
        private void HandleTowingInStraight()
        {
            if (m_targetShip == null)
            {
                ReturnToStation();
                return;
            }

            // Slower, matched speed to berth towing (0.08) so ship does not smash into the wall
            m_towingProgress += Time.deltaTime * 0.08f;
            float progress = Mathf.Clamp01(m_towingProgress);

            Vector3 gatePos = m_gate.GetGateWorldPosition();
            Vector3 innerBerthPos = m_gate.GetInnerBerthPosition();
            Quaternion berthRot = m_gate.GetBerthRotation();

            // The nested lerps form a quadratic Bezier curve with the gate as control point; at
            // progress 0.5 the result is 0.25 of the start, plus 0.5 of the gate, plus 0.25 of the
            // berth.
            Vector3 targetPos = Vector3.Lerp(
                Vector3.Lerp(m_towStartShipPos, gatePos, progress),
                Vector3.Lerp(gatePos, innerBerthPos, progress),
                progress
            );
            // Height is pinned to the station's water level, not the ship's starting height.
            targetPos.y = m_stationPos.y;

            m_targetShip.transform.position = targetPos;
            // Rotation blends from the recorded pose to the berth rotation at the same rate as the
            // position.
            m_targetShip.transform.rotation = Quaternion.Slerp(m_towStartShipRot, berthRot, progress);

            // Tugboat steams 12m ahead of the docked vessel on the fortress bay axis
            Vector3 tugForward = m_gate.transform.forward;
            Vector3 tugTargetPos = targetPos + tugForward * TugTowDistance;
            tugTargetPos.y = m_stationPos.y;
            transform.position = tugTargetPos;
            transform.rotation = Quaternion.LookRotation(tugForward);

            if (m_towingProgress >= 1.0f)
            {
                m_state = TugState.BerthingAtCrane;
                m_stateTimer = 0f;
            }
        }

        /// <summary>
        /// After 0.8 seconds it adds a mooring component if the ship lacks one and locks it at the
        /// inner berth, hides the rope, closes the gates, optionally starts the hoist, and returns.
        /// ReturnToStation changes the state, so this block runs only once.
        /// </summary>
        private void HandleBerthingAtCrane()
        {
            m_stateTimer += Time.deltaTime;
            if (m_stateTimer > 0.8f)
            {
                // Lock mooring at the inner berth
                ShipFortressMooring mooring = m_targetShip.gameObject.GetComponent<ShipFortressMooring>();
                if (mooring == null)
                {
                    mooring = m_targetShip.gameObject.AddComponent<ShipFortressMooring>();
                }
                mooring.MooringLock(m_targetShip, m_gate, m_gate.GetInnerBerthPosition(), m_gate.GetBerthRotation());

                m_towLine.enabled = false;

                if (m_gate != null)
                {
                    // Close gates fully AFTER the tugboat has pushed it past the threshold
                    m_gate.CloseGates();
                }

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#00E5FF>Vessel moored in harbor basin! Sky-Crane Helicopter standby for dry dock transport.</color>");
                }

                // Optional Auto Dry Dock
                if (DockFortressPlugin.AutoDryDockOnArrival != null && DockFortressPlugin.AutoDryDockOnArrival.Value)
                {
                    if (m_gate != null && m_gate.Helicopter != null)
                    {
                        // Passes null as the second argument.
                        m_gate.Helicopter.StartHoistToDryDock(m_targetShip, null);
                    }
                }

                ReturnToStation();
            }
        }

        /// <summary>
        /// Mirrors the tow-in but follows a curve from the berth through the gate to the open-sea
        /// position, turning the ship to face seaward. On completion it hides the rope and restores
        /// the ship's physics before the tug heads home.
        /// </summary>
        private void HandleDepartingEscortStraight()
        {
            if (m_targetShip == null)
            {
                ReturnToStation();
                return;
            }

            // Slow, steady departure crawl speed (0.08) to prevent smashing into cliffs/walls
            m_towingProgress += Time.deltaTime * 0.08f;
            float progress = Mathf.Clamp01(m_towingProgress);

            Vector3 gatePos = m_gate.GetGateWorldPosition();
            Vector3 openSeaPos = m_gate.GetOpenSeaDeparturePosition();
            Quaternion seawardRot = Quaternion.LookRotation(-m_gate.transform.forward);

            // Same quadratic Bezier as the tow-in, with the gate as control point and the open-sea
            // position as the end.
            Vector3 targetPos = Vector3.Lerp(
                Vector3.Lerp(m_towStartShipPos, gatePos, progress),
                Vector3.Lerp(gatePos, openSeaPos, progress),
                progress
            );
            targetPos.y = m_stationPos.y;

            m_targetShip.transform.position = targetPos;
            m_targetShip.transform.rotation = Quaternion.Slerp(m_towStartShipRot, seawardRot, progress);

            // Tugboat steams 12m ahead of the departing vessel on the escort bearing
            Vector3 seawardDir = -m_gate.transform.forward;
            // Tug is snapped 12 units seaward of the ship each frame, facing out to sea.
            Vector3 tugTargetPos = targetPos + seawardDir * TugTowDistance;
            tugTargetPos.y = m_stationPos.y;
            transform.position = tugTargetPos;
            transform.rotation = Quaternion.LookRotation(seawardDir);

            if (m_towingProgress >= 1.0f)
            {
                m_towLine.enabled = false;

                // Set the departing ship free by re-enabling physics
                Rigidbody shipRb = m_targetShip.GetComponent<Rigidbody>();
                if (shipRb != null)
                {
                    shipRb.isKinematic = false;
                    shipRb.velocity = -m_gate.transform.forward * 4.0f; // Coast seaward
                }

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#00E5FF>Vessel cleared of fortress gates. Fair winds!</color>");
                }

                ReturnToStation();
            }
        }

        /// <summary>
        /// Turns and moves toward the station at TugSpeed until it is within 2 units horizontally;
        /// MoveTowards still targets the full station position, height included. On arrival it
        /// becomes Idle, drops the target ship, snaps to the station rotation and closes the gates.
        /// </summary>
        private void HandleReturningToStationStraight()
        {
            Vector3 toStation = m_stationPos - transform.position;
            toStation.y = 0f;

            if (toStation.magnitude > 2.0f)
            {
                Quaternion lookRot = Quaternion.LookRotation(toStation);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, lookRot, TurnSpeed * Time.deltaTime);
                transform.position = Vector3.MoveTowards(transform.position, m_stationPos, TugSpeed * Time.deltaTime);
            }
            else
            {
                m_state = TugState.Idle;
                m_targetShip = null;
                transform.rotation = m_stationRot;

                if (m_gate != null)
                {
                    m_gate.CloseGates();
                }
            }
        }

        /// <summary>
        /// Shared exit for completed and aborted escorts; the target stays set until the tug
        /// reaches its station, and the hidden rope keeps UpdateTowLine from drawing to it.
        /// </summary>
        private void ReturnToStation()
        {
            m_towLine.enabled = false;
            m_state = TugState.ReturningToStationStraight;
        }

        /// <summary>
        /// Draws the rope from 4 units behind the tug to 6.5 units ahead of the ship's origin,
        /// raised by 0.8 and 1.5 units, only while it is enabled and a ship exists.
        /// </summary>
        private void UpdateTowLine()
        {
            if (!m_towLine.enabled || m_targetShip == null) return;

            Vector3 tugSternEnd = transform.position - transform.forward * 4.0f + Vector3.up * 0.8f;
            Vector3 shipBowEnd = m_targetShip.transform.position + m_targetShip.transform.forward * 6.5f + Vector3.up * 1.5f;

            int posCount = m_towLine.positionCount;
            for (int i = 0; i < posCount; i++)
            {
                float t = (float)i / (posCount - 1);
                Vector3 pos = Vector3.Lerp(tugSternEnd, shipBowEnd, t);

                // Sag follows half a sine wave: 0 at both ends and largest at the middle; with 10
                // points, t = 4/9 gives about 0.49 units of drop.
                float sag = Mathf.Sin(t * Mathf.PI) * 0.5f;
                pos.y -= sag;

                m_towLine.SetPosition(i, pos);
            }
        }

        /// <summary>
        /// Each frame it retries wake setup if it is missing and swaps in a material when the
        /// renderer has none or one with "Default" in its name. If no material can be found it
        /// disables the renderer and returns, leaving the emission rate as it was.
        /// </summary>
        private void UpdateWakeParticles()
        {
            if (m_wakeParticles == null)
            {
                SetupWakeParticles();
                if (m_wakeParticles == null) return;
            }

            // Dynamic material validation: if no safe material was found during setup, reapply on the fly!
            var renderer = m_wakeParticles.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                if (renderer.sharedMaterial == null || renderer.sharedMaterial.name.Contains("Default"))
                {
                    Material fallback = GetValidWakeMaterial();
                    if (fallback != null)
                    {
                        renderer.sharedMaterial = fallback;
                        renderer.enabled = true;
                    }
                    else
                    {
                        renderer.enabled = false; // Mute completely if no safe shader is compiled to prevent error spam
                        return;
                    }
                }
            }

            // Any non-Idle state counts, including stationary ones such as harpooning and
            // berthing, so the wake keeps emitting while the tug holds position.
            bool isActuallyMoving = m_state != TugState.Idle;
            var emission = m_wakeParticles.emission;
            emission.rateOverTime = isActuallyMoving ? 16.0f : 0f;
        }

        /// <summary>
        /// Spawns the named prefab at the tug's position when the scene's prefab registry has it,
        /// and does nothing when the registry or the prefab is missing.
        /// </summary>
        private void PlaySound(string sfxName)
        {
            if (ZNetScene.instance != null)
            {
                GameObject sfxPrefab = ZNetScene.instance.GetPrefab(sfxName);
                if (sfxPrefab != null)
                {
                    UnityEngine.Object.Instantiate(sfxPrefab, transform.position, Quaternion.identity);
                }
            }
        }
    }
}
