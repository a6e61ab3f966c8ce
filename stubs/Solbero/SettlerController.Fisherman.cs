// Stand-in for Solbero's SettlerController: placing the settler's body and whether it is a live settler.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>A settler that still exists and whose network view (if any) is valid.</summary>
        public bool IsValidSettler { get { return this != null && (_nview == null || _nview.IsValid()); } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceBodyAt(Vector3 position) { transform.position = position; }
    }
}
