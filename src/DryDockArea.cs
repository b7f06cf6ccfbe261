using UnityEngine;

namespace DockFortress
{
    /// <summary>
    /// One of the 4 dry dock basins (DryDock_N) of the fortress.
    /// Holds the cradled ship and, while DryDockAutoRepair is on, restores its hull.
    /// </summary>
    public class DryDockArea : MonoBehaviour
    {
        private DockGatePiece m_gate;
        private int m_dockIndex;
        private string m_dockName;
        private Ship m_dryDockedShip;

        public int DockIndex => m_dockIndex;
        public string DockName => m_dockName;
        public Ship DryDockedShip => m_dryDockedShip;

        public static DryDockArea Setup(GameObject dockObj, DockGatePiece gate, int index, string label)
        {
            if (dockObj == null) return null;

            DryDockArea area = dockObj.GetComponent<DryDockArea>();
            if (area == null) area = dockObj.AddComponent<DryDockArea>();

            area.m_gate = gate;
            area.m_dockIndex = index;
            area.m_dockName = label;
            return area;
        }

        /// <summary>
        /// Where a dry-docked ship rests: the centre of the basin.
        /// </summary>
        public Vector3 GetCradleWorldPosition()
        {
            return transform.position;
        }

        /// <summary>
        /// Which way a dry-docked ship faces: along the basin's forward axis.
        /// </summary>
        public Quaternion GetCradleRotation()
        {
            return transform.rotation;
        }

        public void SetDryDockedShip(Ship ship)
        {
            m_dryDockedShip = ship;
        }

        public void ClearDryDockedShip()
        {
            m_dryDockedShip = null;
        }

        /// <summary>
        /// Live-updates the basin's local position, uniform scale and yaw (degrees).
        /// </summary>
        public void UpdateTransform(float x, float y, float z, float scale, float angle)
        {
            transform.localPosition = new Vector3(x, y, z);
            transform.localScale = Vector3.one * scale;
            transform.localRotation = Quaternion.Euler(0f, angle, 0f);
        }

        private void Update()
        {
            if (m_dryDockedShip == null || !DockFortressPlugin.DryDockAutoRepair.Value) return;

            // Automated hull restoration of the cradled vessel
            WearNTear wearNTear = m_dryDockedShip.GetComponent<WearNTear>();
            if (wearNTear != null && wearNTear.GetHealthPercentage() < 1f && wearNTear.Repair())
            {
                Jotunn.Logger.LogInfo($"Dock Fortress: hull of '{m_dryDockedShip.name}' restored in Dry Dock #{m_dockIndex}.");
            }
        }
    }
}
