// Stand-in for Solbero's SettlerAI: the door route (the walk up to and through a door) and the
// upkeep of the active recovery and door routes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>A route up to a door and through it, kept until ExpiresAt.</summary>
        public class DoorRoute
        {
            public List<Vector3> Approach = new List<Vector3>();
            public int ApproachIndex;
            public float ExpiresAt;
        }
    }
}
