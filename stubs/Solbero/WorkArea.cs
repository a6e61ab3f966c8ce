// Stand-in for Solbero's WorkArea: the grounds a resident of a role works in, as anchors (the
// home's work radius plus the areas marked for that owner and role); a Forbidden anchor is
// ground to keep out of.
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public static partial class WorkArea
    {
        /// <summary>An area a player marked for one role.</summary>
        public class Marked
        {
            public long OwnerId;
            public SettlerRole Role;
            public WorkAnchor Anchor;
        }

        public static readonly List<Marked> MarkedAreas = new List<Marked>();

        /// <summary>The home's work radius, then every area the owner marked for the role.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<WorkAnchor> Anchors(Vector3 home, long ownerId, SettlerRole role)
        {
            float radius = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            List<WorkAnchor> anchors = new List<WorkAnchor> { new WorkAnchor { Position = home, Radius = radius } };
            foreach (Marked area in MarkedAreas)
                if (area.OwnerId == ownerId && area.Role == role) anchors.Add(area.Anchor);
            return anchors;
        }

        /// <summary>Inside some allowed anchor circle (XZ) and inside no forbidden one.</summary>
        public static bool Contains(Vector3 point, List<WorkAnchor> anchors)
        {
            if (anchors == null) return false;
            bool inside = false;
            foreach (WorkAnchor a in anchors)
            {
                bool within = Utils.DistanceXZ(point, a.Position) <= a.Radius;
                if (within && a.Forbidden) return false;
                inside |= within;
            }
            return inside;
        }
    }
}
