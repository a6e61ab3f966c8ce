// Stand-in for Solbero's SettlerController: the errand-refusal flag and the hard free of a
// wedged body.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>True when the last errand given to the settler was refused.</summary>
        public bool LastErrandRefused { get; set; }

        /// <summary>Lifts the body 0.5 m clear of whatever wedges it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FreeTheBody(Character body)
        {
            body.transform.position += Vector3.up * 0.5f;
        }
    }
}
