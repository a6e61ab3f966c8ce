// Stand-in for Solbero's SettlerController: its status line, storage, cargo and holding still.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The status shown on the settler's panel.</summary>
        public string _status = "";

        public Inventory Inv => _inv;
        public Character Char => _body;

        public void SetStatus(string status) { _status = status ?? ""; }

        /// <summary>The nearest container inside the settlement.</summary>
        public Container ResolveStorage() { return ResolveIntakeStorages().FirstOrDefault(); }

        /// <summary>The settlement's containers, nearest first.</summary>
        public IEnumerable<Container> ResolveIntakeStorages()
        {
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => InSettlementArea(c.transform.position))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).ToList();
        }

        /// <summary>Items in the pack marked as cargo to deliver to storage.</summary>
        public int FarmCargoCount()
        {
            return _inv.GetAllItems().Where(i => i.m_customData != null && i.m_customData.TryGetValue("inn_farm_cargo", out string v) && v == "1").Sum(i => i.m_stack);
        }

        public bool CanInteractWith(GameObject target, float range)
        {
            return target != null && Utils.DistanceXZ(transform.position, target.transform.position) <= range;
        }

        /// <summary>Stays where the settler stands.</summary>
        public void Hold()
        {
            SettlerAI ai = Ai;
            if (ai != null) ai._requestedTarget = transform.position;
        }
    }
}
