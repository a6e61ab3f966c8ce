// Stand-in for Solbero's SettlerAI: the door route (the walk up to and through a door), the
// navigation flags, and the upkeep of the active recovery and door routes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>Set while something other than the settler's own job steers it.</summary>
        public bool _navigationOverride;
    }
}
