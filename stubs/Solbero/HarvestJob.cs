// Stand-in for Solbero's harvest job (Solbero.Jobs.HarvestJob): going after what a harvest dropped.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class HarvestJob
    {
        /// <summary>Goes after the drop of the settler's own harvest; false when there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SeekDrop(SettlerController settler, ItemDrop drop) { return settler.PickUpOrApproach(drop); }

        /// <summary>Goes after a loose drop found nearby; false when there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SeekLooseDrop(SettlerController settler, ItemDrop drop) { return settler.PickUpOrApproach(drop); }
    }
}
