// Stand-in for Solbero's SettlerAI: giving way to a player who blocks the settler's way.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
        /// <summary>How near a player ahead must stand for the settler to give way.</summary>
        public const float YieldDistance = 1.5f;

        /// <summary>Stands still (true) while a player stands within YieldDistance ahead, on the
        /// way to the destination.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryYieldToPlayer(Vector3 destination)
        {
            Vector3 way = destination - transform.position;
            way.y = 0f;
            foreach (Player player in Player.GetAllPlayers())
            {
                Vector3 to = player.transform.position - transform.position;
                to.y = 0f;
                if (to.magnitude > YieldDistance || Vector3.Dot(to, way) <= 0f) continue;
                StopMoving();
                return true;
            }
            return false;
        }
    }
}
