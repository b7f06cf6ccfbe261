using UnityEngine;

namespace DockFortress
{
    /// <summary>
    /// The crimson ocean navigation beacon on the fortress: a red light and a vertical beam.
    /// </summary>
    public class FortressBeacon : MonoBehaviour
    {
        private static readonly Color CrimsonColor = new Color(0.86f, 0.08f, 0.16f, 1f);

        private Light m_light;
        private LineRenderer m_beam;

        public Light BeaconLight => m_light;
        public LineRenderer Beam => m_beam;

        /// <summary>
        /// Attaches the beacon as a child at the local offset, with a beam beamHeight metres tall.
        /// </summary>
        public static FortressBeacon Attach(GameObject parent, Vector3 localOffset, float beamHeight)
        {
            if (parent == null) return null;

            GameObject beaconObj = new GameObject("FortressBeacon");
            beaconObj.transform.SetParent(parent.transform, false);
            beaconObj.transform.localPosition = localOffset;

            FortressBeacon beacon = beaconObj.AddComponent<FortressBeacon>();

            beacon.m_light = beaconObj.AddComponent<Light>();
            beacon.m_light.type = LightType.Point;
            beacon.m_light.range = 60f;
            beacon.m_light.intensity = 2.5f;
            beacon.m_light.color = CrimsonColor;
            beacon.m_light.shadows = LightShadows.None;

            // Vertical beam in local space, so it follows the mount when the beacon is moved
            beacon.m_beam = beaconObj.AddComponent<LineRenderer>();
            beacon.m_beam.useWorldSpace = false;
            beacon.m_beam.startWidth = 1.2f;
            beacon.m_beam.endWidth = 0.4f;
            beacon.m_beam.positionCount = 2;
            beacon.m_beam.SetPosition(0, Vector3.zero);
            beacon.m_beam.SetPosition(1, Vector3.up * beamHeight);

            Material beamMat = new Material(Shader.Find("Sprites/Default") ?? DockFortressGlb.FindValidShader());
            beamMat.name = "FortressBeaconBeamMat";
            if (beamMat.HasProperty("_Color")) beamMat.SetColor("_Color", CrimsonColor);
            beacon.m_beam.sharedMaterial = beamMat;

            return beacon;
        }
    }
}
