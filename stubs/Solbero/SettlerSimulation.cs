// Stand-in for Solbero's SettlerSimulation: decides whether a settler is watched (a player near
// enough for full path/recovery movement) or runs the reduced unwatched simulation.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public static class SettlerSimulation
    {
        /// <summary>Watched while a player is within 32 m; one already watched stays so up to 44 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Watched(Vector3 position, bool wasWatched)
        {
            float radius = wasWatched ? 44f : 32f;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && Vector3.Distance(player.transform.position, position) <= radius) return true;
            return false;
        }
    }
}
