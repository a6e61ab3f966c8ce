// Stand-in for Solbero's settler AI: fighting (steer straight at the hostile and strike in
// reach), keeping the door and recovery routes, detours, reach and the hostile-near-gate veto.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>Strikes made at the target.</summary>
        public int _strikes;

        /// <summary>One combat step: out of reach, steer straight at the target; in reach, strike.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DriveCombat(float dt)
        {
            Character target = m_targetCreature;
            if (target == null || target.IsDead()) return;
            _controller.SetCombatStatus("$inn_status_fighting");
            float reach = MeleeReach();
            if (Vector3.Distance(transform.position, target.transform.position) - target.GetRadius() > reach)
                MoveAndAvoid(dt, target.transform.position, reach, true);
            else
            {
                StopMoving();
                _strikes++;
            }
        }

        public float MeleeReach() { return 2f; }

        public float RangedReach(ItemDrop.ItemData weapon) { return 12f; }

        /// <summary>A solid piece (not a creature) stands between the settler and the point.</summary>
        public bool HasStructuralObstructionTowards(Vector3 point)
        {
            Vector3 from = transform.position + Vector3.up;
            Vector3 to = point + Vector3.up;
            foreach (RaycastHit hit in Physics.RaycastAll(from, to - from, Vector3.Distance(from, to), ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<Character>() == null) return true;
            return false;
        }

        /// <summary>Steps the door route on: approach points, then across from Entry to Exit; it
        /// is dropped once expired.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MaintainDoorRoute()
        {
            DoorRoute route = _doorRoute;
            if (route == null) return;
            if (route.ExpiresAt > 0f && Time.time > route.ExpiresAt)
            {
                _doorRoute = null;
                return;
            }
            if (!route.Crossing)
            {
                while (route.ApproachIndex < route.Approach.Count && Utils.DistanceXZ(transform.position, route.Approach[route.ApproachIndex]) < 0.5f) route.ApproachIndex++;
                if (route.ApproachIndex >= route.Approach.Count && Utils.DistanceXZ(transform.position, route.Entry) < 0.5f) route.Crossing = true;
            }
            else if (Utils.DistanceXZ(transform.position, route.Exit) < 0.5f)
            {
                _doorRoute = null;
                return;
            }
            _moveTarget = route.Crossing ? route.Exit : route.ApproachIndex < route.Approach.Count ? route.Approach[route.ApproachIndex] : route.Entry;
        }

        /// <summary>Steps the recovery route on; it ends after its last point or once expired.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MaintainRecoveryRoute()
        {
            RecoveryRoute route = _recoveryRoute;
            if (route == null) return;
            while (route.Index < route.Points.Count && Utils.DistanceXZ(transform.position, route.Points[route.Index]) < 0.5f) route.Index++;
            if (route.Index >= route.Points.Count || (route.ExpiresAt > 0f && Time.time > route.ExpiresAt)) { _recoveryRoute = null; return; }
            _moveTarget = route.Points[route.Index];
        }

        /// <summary>Another creature hostile to the settler stands within the radius of the door.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HostileNearDoor(Door door, float radius)
        {
            foreach (Character creature in Character.GetAllCharacters())
                if (creature != m_character && !creature.IsDead() && IsEnemy(m_character, creature) &&
                    Utils.DistanceXZ(creature.transform.position, door.transform.position) <= radius) return true;
            return false;
        }
    }
}
