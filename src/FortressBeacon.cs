using UnityEngine;

namespace DockFortress
{
    /// <summary>
    /// The crimson ocean navigation beacon on the fortress: a red light and a vertical beam.
    /// </summary>
    public class FortressBeacon : MonoBehaviour
    {
        private static readonly Color CrimsonColor = new Color(0.86f, 0.08f, 0.16f, 1f);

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

            Light light = beaconObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 60f;
            light.intensity = 2.5f;
            light.color = CrimsonColor;
            light.shadows = LightShadows.None;

            // Vertical beam in local space, so it follows the mount when the beacon is moved
            LineRenderer beam = beaconObj.AddComponent<LineRenderer>();
            beam.useWorldSpace = false;
            beam.startWidth = 1.2f;
            beam.endWidth = 0.4f;
            beam.positionCount = 2;
            beam.SetPosition(0, Vector3.zero);
            beam.SetPosition(1, Vector3.up * beamHeight);

            Material beamMat = new Material(Shader.Find("Sprites/Default") ?? DockFortressGlb.FindValidShader());
            beamMat.name = "FortressBeaconBeamMat";
            if (beamMat.HasProperty("_Color")) beamMat.SetColor("_Color", CrimsonColor);
            beam.sharedMaterial = beamMat;

            return beacon;
        }
    }
}
