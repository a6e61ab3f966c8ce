// Stand-in for Solbero's ForagerJob: a forager walks to a pickable and forages it once a short timer has run at pickup range.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public class ForagerJob
    {
        public const float PickupRange = 2.2f;
        public const float ForageSeconds = 1.1f;

        public Pickable _target;
        /// <summary>When the running forage timer ends (0: not started).</summary>
        public float _pickReadyAt;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WalkToTarget(SettlerController settler, Vector3 point)
        {
            settler.GoTo(point, 1.2f, false, SettlerWork.TargetKind.Work, "Foraging", "WalkToTarget");
        }

        /// <summary>Out of pickup range: the timer resets and the forager walks on. In range: the
        /// timer starts, and once it has run the target is picked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickTick(SettlerController settler)
        {
            if (_target == null) return;
            Vector3 at = _target.transform.position;
            if (settler.DistanceTo3D(at) > PickupRange)
            {
                _pickReadyAt = 0f;
                WalkToTarget(settler, at);
                return;
            }
            if (_pickReadyAt <= 0f) { _pickReadyAt = Time.time + ForageSeconds; return; }
            if (Time.time < _pickReadyAt) return;
            _target.RPC_Pick(0L, 0);
            _target = null;
            _pickReadyAt = 0f;
        }
    }
}
