// Stand-in for Solbero's SettlerController: reaching storage — standing posts around a chest, approaching targets, going to checked points.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>How far a settler reaches into storage, horizontally and vertically.</summary>
        public static float StorageReach { get; set; } = 3.2f;
        public static float StorageVerticalReach { get; set; } = 3f;
        /// <summary>Radius of the settlement around its home when no Frithstone covers it.</summary>
        public const float SettlementAreaRadius = 50f;

        /// <summary>The standing post chosen for the current storage trip.</summary>
        public Vector3 _storagePost;
        public GameObject _storagePostTarget;
        public bool _storagePostValid;
        public float _storagePostExpires;

        /// <summary>A post must lie in the settlement and not inside the target's footprint.</summary>
        public bool PostAllowed(Vector3 post, Vector3 targetPosition)
        {
            return InSettlementArea(post) && Utils.DistanceXZ(post, targetPosition) >= 0.5f;
        }

        /// <summary>True if the target is within reach of the post (a vertical reach of 0 sets no vertical limit).</summary>
        public bool CanInteractFrom(Vector3 post, GameObject target, float reach, float verticalReach, bool ignoreContainers)
        {
            Vector3 t = target.transform.position;
            if (Utils.DistanceXZ(post, t) > reach) return false;
            return verticalReach <= 0f || Mathf.Abs(t.y - post.y) <= verticalReach;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanReachStorage(GameObject storage)
        {
            return CanInteractFrom(transform.position, storage, StorageReach, StorageVerticalReach, true);
        }

        /// <summary>The first candidate post around the storage from which it can be reached.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SearchStoragePost(GameObject storage, out Vector3 post)
        {
            post = storage.transform.position;
            foreach (Vector3 candidate in StoragePostCandidates(storage.transform.position, 2f))
            {
                if (!PostAllowed(candidate, storage.transform.position) || !CanInteractFrom(candidate, storage, StorageReach, StorageVerticalReach, true)) continue;
                post = candidate;
                return true;
            }
            return false;
        }

        /// <summary>Eight points on a ring around the centre, starting at +X.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<Vector3> StoragePostCandidates(Vector3 centre, float radius)
        {
            List<Vector3> points = new List<Vector3>(8);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f * Mathf.Deg2Rad;
                points.Add(centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius);
            }
            return points;
        }

        /// <summary>Walks to the walkable point nearest the given one; false when no route leads there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GoToChecked(Vector3 point, float stopDistance, bool run)
        {
            SettlerAI ai = Ai;
            if (ai != null && ai.PathBlocked) return false;
            if (!CivilPathPlanner.TryProjectWalkPoint(point, transform, out Vector3 walk, false)) return false;
            Goal = walk;
            GoalStop = stopDistance;
            _moveTarget = walk;
            _running = run;
            if (ai == null) return true;
            ai._requestedTarget = walk;
            ai._stopDistance = stopDistance;
            ai._run = run;
            return true;
        }

        /// <summary>Walks straight at the target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Approach(GameObject target, float stopDistance, bool run)
        {
            GoToChecked(target.transform.position, stopDistance, run);
        }

        /// <summary>Walks to a standing post of the storage, or straight at it if none is found.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApproachStorage(GameObject storage, bool run)
        {
            if (!TryFindStoragePost(storage, out Vector3 post))
            {
                Approach(storage, 1f, run);
                return;
            }
            _storagePost = post;
            _storagePostTarget = storage;
            _storagePostValid = true;
            _storagePostExpires = Time.time + 5f;
            GoToChecked(post, 0.25f, run);
        }
    }
}
