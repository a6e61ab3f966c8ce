// Stand-in for Solbero's cook job: the cooking station it works at.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class CookJob
    {
        public Component _target;

        /// <summary>The station still exists and is active.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StillWorthDoing()
        {
            return _target != null && _target.gameObject.activeInHierarchy;
        }
    }
}
