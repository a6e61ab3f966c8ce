// Stand-in for Solbero's settler controller: hunting (prey kinds, prey in the grounds, finding
// prey within the engage distance, the work area) and the combat status.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {

        /// <summary>How far a Hunter goes after prey.</summary>
        public static float MaxEngage { get { return 60f; } }

        public void SetCombatStatus(string status) { SetStatus(status); }

        /// <summary>Prey are creatures with their own monster AI, never players or settlers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPreyKind(Character creature)
        {
            return creature != null && !(creature is Player) && creature.GetComponent<MonsterAI>() != null &&
                creature.GetComponent<SettlerController>() == null;
        }

        /// <summary>A live prey kind within 15 m of the work grounds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPrey(Character creature, List<WorkAnchor> anchors)
        {
            if (!IsPreyKind(creature) || creature.IsDead() || anchors == null) return false;
            foreach (WorkAnchor anchor in anchors)
                if (Utils.DistanceXZ(anchor.Position, creature.transform.position) <= anchor.Radius + 15f) return true;
            return false;
        }

        /// <summary>The nearest prey within MaxEngage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindPrey(out Character prey)
        {
            prey = null;
            float best = float.MaxValue;
            List<WorkAnchor> anchors = WorkArea.Anchors(HomePosition, OwnerId, CurrentRole);
            foreach (Character creature in Character.GetAllCharacters().ToArray())
            {
                if (!IsPrey(creature, anchors)) continue;
                float distance = Vector3.Distance(transform.position, creature.transform.position);
                if (distance > MaxEngage || distance >= best) continue;
                best = distance;
                prey = creature;
            }
            return prey != null;
        }

        public bool IsInWorkArea(Vector3 point)
        {
            return WorkArea.Contains(point, WorkArea.Anchors(HomePosition, OwnerId, CurrentRole));
        }
    }
}
