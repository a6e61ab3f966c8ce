// Stand-in for Solbero's ChopTarget built-on check.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class ChopTarget
    {
        /// <summary>Player-built pieces this close (XZ) to a tree count as built on it.</summary>
        public const float BuiltOnRange = 2f;

        /// <summary>Whether a player-placed piece stands on the tree.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CarriesSomethingBuilt(TreeBase tree)
        {
            foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                if (piece.IsPlacedByPlayer() && Utils.DistanceXZ(piece.transform.position, tree.transform.position) <= BuiltOnRange) return true;
            return false;
        }
    }
}
