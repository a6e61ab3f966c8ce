// Stand-in for Solbero's FarmerJob: collecting fallen produce (a crop's yield lying loose).
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class FarmerJob
    {
        /// <summary>Goes after the fallen produce found; looks again (at most once a second) when
        /// there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Collect(SettlerController settler)
        {
            if (_loose == null && Time.time >= _searchAt)
            {
                _searchAt = Time.time + 1f;
                _loose = NearestFallenProduce(settler);
            }
            settler.PickUpOrApproach(_loose); // a drop picked up is gone (null) after
        }

        /// <summary>The nearest loose item that some crop yields.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ItemDrop NearestFallenProduce(SettlerController settler)
        {
            return settler.NearestLoose(d => CropCatalog.Crops.Any(c => c.DropNames.Contains(d.m_itemData.m_shared.m_name)));
        }
    }
}
