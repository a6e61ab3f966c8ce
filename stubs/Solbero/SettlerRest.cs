// Stand-in for Solbero's SettlerRest: a settler's sleep, which lays it on its bed and gets it up again.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerRest
    {
        private Transform _bed;

        /// <summary>Lays the settler on the bed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartSleep(Transform bed)
        {
            _bed = bed;
            _sleeping = true;
            if (_settler != null && bed != null) _settler.transform.position = bed.position + Vector3.up * 0.5f;
        }

        /// <summary>Gets the settler up beside the bed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopSleep()
        {
            _sleeping = false;
            if (_settler != null && _bed != null) _settler.transform.position = _bed.position + _bed.right;
            _bed = null;
        }
    }
}
