// Stand-in for Solbero's StructureRepair: the built pieces around a point and the most worn of
// them (by the health kept on the piece's ZDO), which HotpathAuditTuning times. Nothing else in
// the stand-ins repairs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public static class StructureRepair
    {
        /// <summary>The built pieces within radius of center.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<WearNTear> Building(Vector3 center, float radius)
        {
            List<WearNTear> pieces = new List<WearNTear>();
            foreach (WearNTear piece in Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
                if (Vector3.Distance(piece.transform.position, center) <= radius) pieces.Add(piece);
            return pieces;
        }

        /// <summary>The piece with the least health left (null for none).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static WearNTear Worst(List<WearNTear> pieces)
        {
            WearNTear worst = null;
            float least = float.MaxValue;
            foreach (WearNTear piece in pieces)
            {
                ZNetView view = piece.GetComponent<ZNetView>();
                float health = view != null && view.IsValid() ? view.GetZDO().GetFloat("health", 1000f) : 1000f;
                if (health < least) { worst = piece; least = health; }
            }
            return worst;
        }
    }
}
