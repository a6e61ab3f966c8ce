// Stand-in for the ItemDrawers mod's public API (kg_ItemDrawers): the placed drawers, each seen
// through its network view.
using System.Collections.Generic;
using System.Linq;
using kg_ItemDrawers;
using UnityEngine;

namespace API
{
    public static class ItemDrawers_API
    {
        /// <summary>A placed drawer as the API hands it out.</summary>
        public class Drawer
        {
            public readonly ZNetView ZNV;

            public Drawer(ZNetView view) { ZNV = view; }
        }

        /// <summary>Every loaded drawer.</summary>
        public static IEnumerable<Drawer> AllDrawers
        {
            get
            {
                return Object.FindObjectsByType<DrawerComponent>(FindObjectsSortMode.None)
                    .Select(d => new Drawer(d.GetComponent<ZNetView>())).ToList();
            }
        }

        /// <summary>The loaded drawers within range of the point.</summary>
        public static IEnumerable<Drawer> AllDrawersInRange(Vector3 point, float range)
        {
            return AllDrawers.Where(d => d.ZNV != null && Vector3.Distance(d.ZNV.transform.position, point) <= range).ToList();
        }
    }
}
