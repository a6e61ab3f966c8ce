// Stand-in for Solbero's SettlerAI: drives the settler toward the target its controller requested.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        public SettlerController _controller;
        public Vector3 _requestedTarget;
        public float _stopDistance = 0.5f;
        public bool _run;
        /// <summary>Active door and recovery routes (null when none).</summary>
        public DoorRoute _doorRoute;
        public RecoveryRoute _recoveryRoute;

        /// <summary>One AI step: path toward the requested target; true once there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DriveAI(float dt)
        {
            return MoveTo(dt, _requestedTarget, _stopDistance, _run);
        }
    }
}
