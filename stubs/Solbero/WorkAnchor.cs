// Stand-in for Solbero's work-area anchor: a circle a settler works in, or (Forbidden) must keep out of.
using UnityEngine;

namespace Solbero
{
    public class WorkAnchor
    {
        public Vector3 Position;
        public float Radius;
        public bool Forbidden;
    }
}
