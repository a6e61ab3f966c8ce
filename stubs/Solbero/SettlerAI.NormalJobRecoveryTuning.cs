// Stand-in for Solbero's SettlerAI: its progress watchdog — when the body last moved, when the
// route last made progress — and the checks built on it (old route, going nowhere, wedged body,
// hostile target).
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>Seconds without progress after which a route counts as suspect.</summary>
        public const float RouteSuspectSeconds = 2f;

        /// <summary>When and where the body last moved, and when the route last made progress.</summary>
        public float _bodyMovedAt;
        public Vector3 _lastBodyPosition;
        public float _progressTime;

        /// <summary>True while a living creature is targeted.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasHostileTarget()
        {
            return m_targetCreature != null && !m_targetCreature.IsDead();
        }

        /// <summary>The settler wants its own physical route when it is not there yet and the
        /// current route has made no progress for RouteSuspectSeconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool WantsOwnRoute(Vector3 target, float stopDistance)
        {
            return Utils.DistanceXZ(transform.position, target) > stopDistance
                && Time.time - _progressTime > RouteSuspectSeconds;
        }

        /// <summary>Not there yet and the body has not moved for RouteSuspectSeconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GoingNowhere(Vector3 target)
        {
            return Utils.DistanceXZ(transform.position, target) > _stopDistance
                && Time.time - _bodyMovedAt > RouteSuspectSeconds;
        }

        /// <summary>A settler whose path keeps failing steps 0.3 m sideways from the way to the
        /// target, unless a collider stands there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStepOutOfWedge()
        {
            if (!_pathFailing) return false;
            Vector3 way = _requestedTarget - transform.position;
            way.y = 0f;
            Vector3 spot = transform.position + Vector3.Cross(Vector3.up, way.normalized) * 0.3f;
            if (Physics.OverlapSphere(spot, 0.2f).Any(c => c.gameObject != gameObject)) return false;
            transform.position = spot;
            return true;
        }
    }
}
