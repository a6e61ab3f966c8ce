// Stand-in for Solbero's SettlerController: the settler's pace — whether it may run to a
// target and whether it must walk.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Field workers run on their own on trips longer than this.</summary>
        public const float FieldWorkerRunDistance = 12f;

        /// <summary>True while the settler sneaks, and while it moves because of a threat.</summary>
        public bool IsSneaking { get; set; }
        public bool ThreatMovement { get; set; }

        /// <summary>The settler may run when asked to, and a field worker (farmer, lumberjack,
        /// forager) also on a trip longer than FieldWorkerRunDistance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AllowCivilRun(bool requestedRun, Vector3 target)
        {
            if (requestedRun) return true;
            bool fieldWorker = CurrentRole == SettlerRole.Farmer || CurrentRole == SettlerRole.Lumberjack || CurrentRole == SettlerRole.Forager;
            return fieldWorker && Utils.DistanceXZ(transform.position, target) > FieldWorkerRunDistance;
        }

        /// <summary>The settler must walk while it sneaks.</summary>
        public bool ShouldForceWalk
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return IsSneaking; }
        }
    }
}
