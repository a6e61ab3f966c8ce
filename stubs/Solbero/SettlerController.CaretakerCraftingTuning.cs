// Stand-in for Solbero's settler controller: the owner and the carried-items check that
// CaretakerCraftingTuning binds.
using System.Linq;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The player the settler belongs to.</summary>
        public long OwnerId { get; set; }

        /// <summary>The pack holds something to put into storage.</summary>
        public bool HasDepositableItems() { return Inv.GetAllItems().Any(IsDepositable); }
    }
}
