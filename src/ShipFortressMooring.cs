using UnityEngine;

namespace DockFortress
{
    /// <summary>
    /// Added by the tugboat to a ship it berths: holds the ship still at the inner berth
    /// and records whether it is moored or lifted into a dry dock.
    /// </summary>
    public class ShipFortressMooring : MonoBehaviour
    {
        private bool m_isMoored;
        private bool m_isDryDocked;

        public bool IsMoored => m_isMoored;
        public bool IsDryDocked => m_isDryDocked;

        /// <summary>
        /// Puts the ship at the berth and holds it still: its rigidbody is kinematic with no velocity.
        /// The lock is set once, so the helicopter can lift the ship away without the mooring pulling it back.
        /// </summary>
        public void MooringLock(Ship ship, DockGatePiece gate, Vector3 position, Quaternion rotation)
        {
            if (ship == null) return;

            ship.transform.position = position;
            ship.transform.rotation = rotation;

            Rigidbody rb = ship.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }

            m_isMoored = true;
        }

        /// <summary>
        /// Frees the ship from the berth (the tugboat then tows it out).
        /// </summary>
        public void MooringRelease()
        {
            m_isMoored = false;
        }

        public void SetDryDocked(bool dryDocked)
        {
            m_isDryDocked = dryDocked;
        }
    }
}
