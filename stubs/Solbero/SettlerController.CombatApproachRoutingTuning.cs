// Stand-in for Solbero's settler controller: the movement states combat reads.
namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>A badly wounded settler retreats instead of fighting on.</summary>
        public bool WoundedRetreatActive { get; set; }
    }
}
