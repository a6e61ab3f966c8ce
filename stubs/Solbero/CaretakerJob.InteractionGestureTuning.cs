// Stand-in for Solbero's caretaker job: feeds the wanted item from the settler's pack into a machine.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class CaretakerJob
    {
        /// <summary>Puts one wanted item from the settler's pack into the machine.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Feed(SettlerController settler)
        {
            if (!string.IsNullOrEmpty(_wantedItem) && settler._inv.CountItems(_wantedItem) > 0) settler._inv.RemoveItem(_wantedItem, 1);
        }
    }
}
