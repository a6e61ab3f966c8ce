// Stand-in for the parts of Solbero's settler controller that caretaker and storage work use:
// identity, pack, status, movement goal and storage reach.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController : MonoBehaviour
    {
        /// <summary>Horizontal and vertical reach for storage interaction.</summary>
        public static float StorageReach { get { return 3.2f; } }
        public static float StorageVerticalReach { get { return 3f; } }

        /// <summary>Chests and drawers within this distance belong to the settler's settlement.</summary>
        public const float SettlementRadius = 30f;

        /// <summary>The settler's persistent id: its ZDO id.</summary>
        public ZDOID PersistentId
        {
            get
            {
                ZNetView view = GetComponent<ZNetView>();
                ZDO zdo = view != null ? view.GetZDO() : null;
                return zdo != null ? zdo.m_uid : ZDOID.None;
            }
        }

        public SettlerAI Ai { get { return GetComponent<SettlerAI>(); } }

        /// <summary>Where the settler is walking, with its stop distance; null while held.</summary>
        public Vector3? Goal { get; private set; }
        public float GoalStop { get; private set; }

        public string CurrentStatusText { get { return _status; } }

        /// <summary>Stops where it stands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hold()
        {
            Goal = null;
            _moveTarget = null;
            Ai?.StopMoving();
        }

        /// <summary>Walks towards point; false when no route leads there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GoToChecked(Vector3 point, float stopDistance, bool run)
        {
            SettlerAI ai = Ai;
            if (ai != null && ai.PathBlocked) return false;
            Goal = point;
            GoalStop = stopDistance;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanInteractWith(GameObject target, float reach)
        {
            return target != null && Vector3.Distance(transform.position, target.transform.position) <= reach;
        }

        /// <summary>Within storage reach: horizontal StorageReach and vertical StorageVerticalReach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanReachStorage(GameObject target)
        {
            if (target == null) return false;
            Vector3 d = target.transform.position - transform.position;
            return Mathf.Sqrt(d.x * d.x + d.z * d.z) <= StorageReach && Mathf.Abs(d.y) <= StorageVerticalReach;
        }

        /// <summary>The shared name of the sorting cargo carried (a stack tagged inn_sort_cargo).</summary>
        public string FindSortingCargoName()
        {
            ItemDrop.ItemData cargo = Inv.GetAllItems().FirstOrDefault(i => i.m_customData.ContainsKey("inn_sort_cargo"));
            return cargo != null ? cargo.m_shared.m_name : null;
        }

        /// <summary>The settlement's chests: every active Container within SettlementRadius.</summary>
        public IEnumerable<Container> NearbyChests()
        {
            return FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => Vector3.Distance(c.transform.position, transform.position) <= SettlementRadius);
        }
    }
}
