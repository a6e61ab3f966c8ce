// Stand-in for Solbero's settler AI: physical door and recovery routes (search a door, open it,
// walk the route through it) and the doorway's portal normals.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>A walk through one door: approach points, then from Entry across to Exit.</summary>
        public class DoorRoute
        {
            public Door Door;
            public List<Vector3> Approach = new List<Vector3>();
            public int ApproachIndex;
            public bool Crossing;
            public Vector3 Entry;
            public Vector3 Exit;
            /// <summary>When the route is dropped unwalked (0: never).</summary>
            public float ExpiresAt;
        }

        /// <summary>A detour of points walked one after another.</summary>
        public class RecoveryRoute
        {
            public List<Vector3> Points = new List<Vector3>();
            public int Index;
            /// <summary>When the route is dropped unwalked (0: never).</summary>
            public float ExpiresAt;
        }

        /// <summary>Set while the settler's pathing keeps failing.</summary>
        public bool _pathFailing;
        /// <summary>No door is tried again before this time.</summary>
        public float _nextDoorTry;

        /// <summary>Starts a door route through the nearest door within 6 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryBeginDoorRoute()
        {
            Door best = null;
            float bestDistance = 6f;
            foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                float distance = Utils.DistanceXZ(door.transform.position, transform.position);
                if (distance <= bestDistance) { best = door; bestDistance = distance; }
            }
            if (best == null) return false;
            Vector3 axis = best.transform.forward;
            float side = Vector3.Dot(transform.position - best.transform.position, axis) >= 0f ? 1f : -1f;
            _doorRoute = new DoorRoute { Door = best, Entry = best.transform.position + axis * side, Exit = best.transform.position - axis * side };
            return true;
        }

        /// <summary>The normals of the door's leaves (the door's own forward without colliders).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Vector3> DoorPortalNormals(Door door)
        {
            List<Vector3> normals = new List<Vector3>();
            foreach (Collider leaf in door.GetComponentsInChildren<Collider>())
            {
                Vector3 normal = leaf.transform.forward;
                normal.y = 0f;
                if (normal.sqrMagnitude > 0.01f) normals.Add(normal.normalized);
            }
            if (normals.Count == 0) normals.Add(door.transform.forward);
            return normals;
        }

        /// <summary>Opens the door unless a try is not due yet or a hostile is near the gate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryOpenDoor(Door door)
        {
            if (door == null || Time.time < _nextDoorTry || HostileNearDoor(door, 5f)) return false;
            _nextDoorTry = Time.time + 1f;
            door.SetState(1);
            return true;
        }

        /// <summary>Walks the physical route toward the target; a door route ends at its exit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WalkTheRoute(float dt, Vector3 target, float remaining)
        {
            if (_doorRoute != null && _doorRoute.Crossing && Utils.DistanceXZ(transform.position, _doorRoute.Exit) < 0.5f) _doorRoute = null;
            if (remaining <= _stopDistance) { StopMoving(); return; }
            MoveAndAvoid(dt, target, _stopDistance, _run);
        }
    }
}
