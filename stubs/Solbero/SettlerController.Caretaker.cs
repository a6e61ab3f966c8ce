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

        /// <summary>Set by Hold: the settler was told to stand still.</summary>
        public bool _holding;

        /// <summary>Stops where it stands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hold()
        {
            _holding = true;
            Goal = null;
            _moveTarget = null;
            _body?.SetMoveDir(Vector3.zero);
            SettlerAI ai = Ai;
            if (ai == null) return;
            ai._requestedTarget = transform.position;
            ai.StopMoving();
        }

        /// <summary>Within reach, and no solid collider of a third object lies in between.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanInteractWith(GameObject target, float reach)
        {
            if (target == null || Vector3.Distance(transform.position, target.transform.position) > reach) return false;
            Vector3 to = target.transform.position - transform.position;
            return to.magnitude < 0.01f || !Physics.RaycastAll(transform.position, to, to.magnitude, ~0, QueryTriggerInteraction.Ignore)
                .Any(h => h.collider.transform.root != target.transform.root && h.collider.transform.root != transform.root);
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
