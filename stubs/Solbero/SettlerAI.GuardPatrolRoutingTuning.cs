// Stand-in for Solbero's SettlerAI: move commands, and the physical recovery route it plans
// (complete, or pulled back short of an obstacle) when the ordinary path fails.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>Seconds between two recovery-route searches, and how long a route lasts.</summary>
        public const float RecoverySearchInterval = 2f;
        public const float RecoveryRouteSeconds = 8f;

        /// <summary>The last move command (target, stop distance, run) and the target being walked to.</summary>
        public float _requestedStopDistance = 0.5f;
        public bool _requestedRun;
        public Vector3 _moveTarget;
        /// <summary>Set while the settler is told to stand where it is.</summary>
        public bool _holdPosition;
        /// <summary>No recovery-route search before this time.</summary>
        public float _nextRecoveryRouteSearch;

        /// <summary>A move command: takes the target, stop distance and pace, and drops the
        /// current path so the route is built afresh on the next step.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveTo(Vector3 target, float stopDistance, bool run)
        {
            _requestedTarget = _moveTarget = target;
            _requestedStopDistance = _stopDistance = stopDistance;
            _requestedRun = _run = run;
            _holdPosition = false;
            m_path.Clear();
        }

        /// <summary>Forgets the move command: the settler stands where it is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearMove()
        {
            _requestedTarget = _moveTarget = transform.position;
            _recoveryRoute = null;
            m_path.Clear();
        }

        /// <summary>Starts a recovery route to the move target: the complete one the physical
        /// planner builds for this settler, else (when allowShortOf) one pulled back short of the
        /// obstacle.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryBeginRecoveryRoute(bool allowShortOf)
        {
            if (Time.time < _nextRecoveryRouteSearch) return false;
            _nextRecoveryRouteSearch = Time.time + RecoverySearchInterval;
            List<Vector3> route = null;
            if (!CivilPathPlanner.TryBuildPath(transform.position, _moveTarget, transform, name + " (recovery)", ref route, false, 6f) || route == null || route.Count == 0)
            {
                route = null;
                if (!allowShortOf || !TryRouteShortOf(_moveTarget, ref route) || route == null || route.Count == 0)
                    return false;
            }
            _recoveryRoute = new RecoveryRoute { Points = route, ExpiresAt = Time.time + RecoveryRouteSeconds };
            _moveTarget = route[0];
            return true;
        }

        /// <summary>A route along the straight way to the target that stops 0.5 m before the
        /// first obstacle; false when the obstacle is right in front.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryRouteShortOf(Vector3 target, ref List<Vector3> route)
        {
            Vector3 from = transform.position;
            Vector3 leg = target - from;
            float reach = leg.magnitude;
            foreach (RaycastHit hit in Physics.RaycastAll(from, leg, reach, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider.gameObject != gameObject) reach = Mathf.Min(reach, hit.distance - 0.5f);
            if (reach < 0.5f)
            {
                route = null;
                return false;
            }
            route = new List<Vector3> { from + leg.normalized * reach };
            return true;
        }
    }
}
