// Stand-in for Solbero's lumberjack job (Solbero.Jobs.LumberjackJob): gathering loose wood.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class LumberjackJob
    {
        /// <summary>The loose wood the lumberjack is going after.</summary>
        public ItemDrop _loose;

        /// <summary>Goes after the loose wood found, looking for the nearest when there is none,
        /// and takes it when the settler may collect it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GatherLoose(SettlerController settler)
        {
            if (_loose == null) _loose = settler.FindNearestWoodDrop();
            if (_loose == null || !settler.Collectable(_loose, false)) return;
            settler.PickUpOrApproach(_loose);
            if (_loose == null) _loose = null; // a drop picked up is destroyed: forget it
        }
    }
}
