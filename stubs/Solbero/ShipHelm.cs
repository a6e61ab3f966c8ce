// Stand-in for Solbero's ShipHelm: settlers taking, steering and releasing a ship's helm, and the
// water probes a helmsman makes (depth under a point, obstacles around it, nearest hull point).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public static class ShipHelm
    {
        /// <summary>Which settler holds each ship's helm.</summary>
        public static readonly Dictionary<Ship, SettlerController> Helms = new Dictionary<Ship, SettlerController>();

        /// <summary>How many depth probes were measured.</summary>
        public static int DepthProbes;

        private static float SeaLevel { get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; } }

        /// <summary>The settler takes the helm unless another settler holds it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Take(Ship ship, SettlerController settler)
        {
            if (ship == null || settler == null) return false;
            if (Helms.TryGetValue(ship, out SettlerController holder) && holder != null && holder != settler) return false;
            Helms[ship] = settler;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Release(Ship ship)
        {
            if (ship != null) Helms.Remove(ship);
        }

        /// <summary>Heading control toward a point: the heading error, less the turn the ship
        /// still makes over the lead time at its present turn rate, over the rudder gain, is the
        /// rudder command (-1 .. 1) it returns. The sail setting is not modelled.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Steer(Ship ship, Vector3 target, bool fullSail)
        {
            if (ship == null) return 0f;
            Vector3 to = target - ship.transform.position;
            Vector3 fwd = ship.transform.forward;
            float err = Mathf.DeltaAngle(Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            Rigidbody body = ship.GetComponent<Rigidbody>();
            float yawRate = body != null ? body.angularVelocity.y * Mathf.Rad2Deg : 0f;
            float lead = yawRate * 5f;
            return Mathf.Clamp((err - lead) / 45f, -1f, 1f);
        }

        /// <summary>Sea level less the sea bed under the point: the top of the highest solid
        /// collider (not a ship's) over that spot, else the world floor at y = 0; 0 on land.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float WaterDepth(Vector3 point)
        {
            DepthProbes++;
            float bed = 0f;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!Solid(c)) continue;
                Bounds b = c.bounds;
                if (point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z) bed = Mathf.Max(bed, b.max.y);
            }
            return Mathf.Max(0f, SeaLevel - bed);
        }

        /// <summary>True when nothing solid (but ships) rises out of the water within radius.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ClearOfObstacles(Vector3 point, float radius)
        {
            float sea = SeaLevel;
            foreach (Collider c in Physics.OverlapSphere(new Vector3(point.x, sea, point.z), radius))
                if (Solid(c) && c.bounds.max.y > sea) return false;
            return true;
        }

        /// <summary>The nearest point on the ship's solid colliders, else the ship's position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 ClosestHull(Ship ship, Vector3 from)
        {
            Vector3 best = ship.transform.position;
            float bestD = float.MaxValue;
            foreach (Collider c in ship.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                Vector3 p = c.ClosestPoint(from);
                if (Vector3.Distance(from, p) < bestD) { bestD = Vector3.Distance(from, p); best = p; }
            }
            return best;
        }

        private static bool Solid(Collider c)
        {
            return c != null && c.enabled && !c.isTrigger && c.GetComponentInParent<Ship>() == null;
        }
    }
}
