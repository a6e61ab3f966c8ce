// Stand-in for Solbero's lumberjack seed sowing (Solbero.Jobs.SeedSowing): picks a sapling spot and keeps it while it stays good.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class SeedSowing
    {
        /// <summary>The chosen sowing spot, if any.</summary>
        public Vector3? _spot;

        /// <summary>Drops a spot that is no longer good and searches a new one around the settler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(SettlerController settler)
        {
            if (_spot.HasValue && !StillGood(settler, _spot.Value)) _spot = null;
            if (!_spot.HasValue) _spot = TreeCatalog.FindPlantPoint(settler.transform.position, 8f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StillGood(SettlerController settler, Vector3 spot)
        {
            return TreeCatalog.Free(spot);
        }
    }
}
