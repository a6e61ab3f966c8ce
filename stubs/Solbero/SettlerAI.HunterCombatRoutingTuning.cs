// Stand-in for Solbero's settler AI: combat movement orders, an unreachable target (fall back to
// the defensive ground at home), ignoring a creature for a while, dropping the physical route.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>When the target was first found unreachable (0: it is not).</summary>
        public float _unreachableSince;
        /// <summary>Where the current combat order sends the settler (null: none).</summary>
        public Vector3? _combatCommand;
        /// <summary>Creatures ignored until the given time.</summary>
        public readonly Dictionary<Character, float> _ignoredUntil = new Dictionary<Character, float>();

        /// <summary>Orders a combat move toward the point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CommandCombatMove(Vector3 target, float arrival, bool run)
        {
            _combatCommand = target;
            _moveTarget = target;
            _stopDistance = arrival;
            _run = run;
        }

        /// <summary>The target cannot be reached: start the unreachable clock and fall back to
        /// the defensive ground at home.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HoldAgainstUnreachableTarget(float dt, Vector3 targetPosition, bool usingBow)
        {
            if (_unreachableSince <= 0f) _unreachableSince = Time.time;
            _controller.SetCombatStatus("$inn_status_defending");
            MoveTo(dt, _controller.HomePosition, 1f, true);
        }

        public void IgnoreForNow(Character creature)
        {
            if (creature != null) _ignoredUntil[creature] = Time.time + 30f;
        }

        public void ClearPhysicalRoute()
        {
            _doorRoute = null;
            _recoveryRoute = null;
        }
    }
}
