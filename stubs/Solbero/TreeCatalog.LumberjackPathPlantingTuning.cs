// Stand-in for Solbero's TreeCatalog sapling search and creation.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public static partial class TreeCatalog
    {
        /// <summary>Saplings keep this far (XZ) from any tree.</summary>
        public const float Spacing = 2f;

        /// <summary>True when no tree stands within Spacing of the point.</summary>
        public static bool Free(Vector3 point)
        {
            foreach (TreeBase tree in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
                if (Utils.DistanceXZ(tree.transform.position, point) < Spacing) return false;
            return true;
        }

        /// <summary>The first free spot among the centre and eight points on a ring of the given radius.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3? FindPlantPoint(Vector3 around, float radius)
        {
            if (Free(around)) return around;
            for (int i = 0; i < 8 && radius > 0f; i++)
            {
                float a = i * Mathf.PI / 4f;
                Vector3 p = around + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                if (Free(p)) return p;
            }
            return null;
        }

        /// <summary>Places a sapling made from the prefab at the point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Create(GameObject sapling, Vector3 at)
        {
            if (sapling == null) return false;
            Object.Instantiate(sapling).transform.position = at;
            return true;
        }
    }
}
