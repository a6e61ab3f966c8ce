// Stand-in for Solbero's WorkArea: the grounds a resident of a role works in, as anchors (the
// home's work radius plus the areas marked for that owner and role).
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public static partial class WorkArea
    {
        /// <summary>A round piece of work grounds.</summary>
        public class WorkAnchor
        {
            public Vector3 Center;
            public float Radius;
        }

        /// <summary>An area a player marked for one role.</summary>
        public class Marked
        {
            public long OwnerId;
            public SettlerRole Role;
            public WorkAnchor Anchor;
        }

        public static readonly List<Marked> MarkedAreas = new List<Marked>();

        /// <summary>The home's work radius, then every area the owner marked for the role.</summary>
        public static List<WorkAnchor> Anchors(Vector3 home, long ownerId, SettlerRole role)
        {
            float radius = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            List<WorkAnchor> anchors = new List<WorkAnchor> { new WorkAnchor { Center = home, Radius = radius } };
            foreach (Marked area in MarkedAreas)
                if (area.OwnerId == ownerId && area.Role == role) anchors.Add(area.Anchor);
            return anchors;
        }

        /// <summary>The point lies in one of the anchors (flat).</summary>
        public static bool Contains(Vector3 point, List<WorkAnchor> anchors)
        {
            if (anchors == null) return false;
            foreach (WorkAnchor anchor in anchors)
                if (Utils.DistanceXZ(anchor.Center, point) <= anchor.Radius) return true;
            return false;
        }
    }
}
