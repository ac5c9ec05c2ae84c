using UnityEngine;

namespace HoleBuffs
{
    /// <summary>
    /// Bumper Carts: gives the driver's own cart an extra shove away from any cart it hits.
    /// Runs only on the driving client.
    /// </summary>
    public class BumperBounce : MonoBehaviour
    {
        private float next;
        void OnCollisionEnter(Collision c)
        {
            try
            {
                if (!Minigames.LocalBumperCarts || Time.time < next || c.rigidbody == null) return;
                if (c.rigidbody.GetComponentInParent<GolfCartInfo>() == null) return;
                var mv = GetComponent<GolfCartMovement>();
                if (mv == null || !Local.IAmDriving(mv)) return;
                var rb = GetComponent<Rigidbody>();
                if (rb == null || rb.isKinematic) return;
                // A 0.35 s cooldown, so a hit that fires several contacts shoves only once.
                next = Time.time + 0.35f;
                Vector3 dir = rb.worldCenterOfMass - c.rigidbody.worldCenterOfMass;
                // Flattened so the shove is horizontal; the lift is added separately below.
                dir.y = 0f;
                // If the centres nearly coincide, there is no usable direction, so the cart is
                // pushed backwards.
                if (dir.sqrMagnitude < 1e-4f) dir = -transform.forward;
                dir.Normalize();
                // Example: a relative speed of 10 with a tuning of 1 gives a 13 speed change plus
                // 3.9 upward. VelocityChange ignores mass.
                float shove = (4f + c.relativeVelocity.magnitude * 0.9f) * Tuner.V("BumperBounce");
                rb.AddForce(dir * shove + Vector3.up * shove * 0.3f, ForceMode.VelocityChange);
            }
            catch { }
        }
    }
}
