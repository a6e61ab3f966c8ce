// Stand-in for Solbero's SettlerController: the long-term stuck watchdog that carries a resident
// who makes no progress toward its goal back home (the Frithstone rescue).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Seconds without getting closer to the goal before the resident is rescued.</summary>
        public const float StuckRescueSeconds = 60f;
        /// <summary>Seconds of standing still on the spot before the resident is rescued.</summary>
        public const float StillRescueSeconds = 20f;

        /// <summary>Where the last progress toward the goal was seen, when, and the best distance
        /// to the goal reached since.</summary>
        public Vector3 _stuckFrom;
        public float _stuckSince;
        public float _stuckBest = float.MaxValue;
        /// <summary>Where the body last moved from, and since when it stands there.</summary>
        public Vector3 _stillFrom;
        public float _stillSince;

        /// <summary>One watchdog sample: getting 0.5 m closer to the goal than ever is progress;
        /// no progress for StuckRescueSeconds, or no body movement for StillRescueSeconds,
        /// carries the resident home.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WatchForBeingStuck(Vector3 goal)
        {
            Vector3 position = transform.position;
            float now = Time.time;
            if (Vector3.Distance(position, _stillFrom) >= 0.5f)
            {
                _stillFrom = position;
                _stillSince = now;
            }
            float distance = Utils.DistanceXZ(position, goal);
            if (distance < _stuckBest - 0.5f)
            {
                _stuckBest = distance;
                _stuckFrom = position;
                _stuckSince = now;
            }
            if (now - _stuckSince < StuckRescueSeconds && now - _stillSince < StillRescueSeconds) return;
            transform.position = HomePosition;
            _stuckFrom = _stillFrom = HomePosition;
            _stuckSince = _stillSince = now;
            _stuckBest = float.MaxValue;
        }
    }
}
