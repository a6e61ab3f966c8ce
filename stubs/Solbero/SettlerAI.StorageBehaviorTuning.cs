// Stand-in for Solbero's settler AI: whether the last route request found no path.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>True while the settler's current route is blocked (no path found).</summary>
        public bool PathBlocked { [MethodImpl(MethodImplOptions.NoInlining)] get; set; }
    }
}
