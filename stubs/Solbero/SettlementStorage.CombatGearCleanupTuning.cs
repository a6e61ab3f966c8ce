// Stand-in for Solbero's settlement storage list: the chests a resident's settlement manages.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public static partial class SettlementStorage
    {
        /// <summary>How far from the resident a chest still belongs to its settlement.</summary>
        public const float ManagedRadius = 60f;

        /// <summary>The live chests with a valid view within ManagedRadius of the resident.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> Managed(SettlerController settler)
        {
            if (settler == null) return new List<Container>();
            Vector3 home = settler.transform.position;
            return Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c != null && c.GetComponent<ZNetView>() is ZNetView v && v.IsValid()
                    && Vector3.Distance(home, c.transform.position) <= ManagedRadius)
                .ToList();
        }
    }
}
