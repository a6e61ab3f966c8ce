// Stand-in for Solbero's SettlerController: its status line, storage, cargo and holding still.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        public Character Char => _body;

        /// <summary>The nearest container inside the settlement.</summary>
        public Container ResolveStorage() { return ResolveIntakeStorages().FirstOrDefault(); }

        /// <summary>The settlement's containers, nearest first.</summary>
        public IEnumerable<Container> ResolveIntakeStorages()
        {
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => InSettlementArea(c.transform.position))
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).ToList();
        }

    }
}
