// Stand-in for Solbero's work areas: the anchors that bound where a resident of a home works
// in a role (the home itself plus the areas its owner marked for that role).
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public sealed class WorkAnchor
    {
        public Vector3 Center;
        public float Radius;
        public bool Forbidden;
        public long OwnerId;
        public SettlerRole Role;
    }

    public static class WorkArea
    {
        public const float HomeRadius = 32f;

        /// <summary>Areas marked by owners in the world.</summary>
        public static readonly List<WorkAnchor> Marked = new List<WorkAnchor>();

        /// <summary>The anchors for a home's resident of one role: the home circle and every
        /// area that owner marked for the role.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<WorkAnchor> Anchors(Vector3 home, long ownerId, SettlerRole role)
        {
            List<WorkAnchor> anchors = new List<WorkAnchor> { new WorkAnchor { Center = home, Radius = HomeRadius, OwnerId = ownerId, Role = role } };
            foreach (WorkAnchor area in Marked)
                if (area.OwnerId == ownerId && area.Role == role) anchors.Add(area);
            return anchors;
        }
    }
}
