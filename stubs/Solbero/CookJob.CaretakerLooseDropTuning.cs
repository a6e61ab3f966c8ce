// Stand-in for Solbero's cook job: collecting a cooked dish lying loose.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class CookJob
    {
        /// <summary>Goes after the loose dish (_looseDish).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectLoose(SettlerController settler)
        {
            settler.PickUpOrApproach(_looseDish); // a drop picked up is gone (null) after
        }
    }
}
