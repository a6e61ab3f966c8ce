// Stand-in for Solbero's FarmMarker seed checks (SeedHeld, Sowable and its predicate lambda),
// which FarmerHotpathTuning transpiles (the SeedHeld call in the lambda).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class FarmMarker
    {
        /// <summary>How many of crop's planting item the local player carries.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SeedHeld(CropKind crop)
        {
            Player player = Player.m_localPlayer;
            return player == null || crop == null ? 0 : player.GetInventory().CountItems(crop.SeedName);
        }

        /// <summary>The crops player may choose for this field that can be sown now (seeds held).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<CropKind> Sowable(Player player)
        {
            return CropCatalog.AvailableTo(player).Where(crop => SeedHeld(crop) > 0).ToList();
        }
    }
}
