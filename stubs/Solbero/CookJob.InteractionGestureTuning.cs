// Stand-in for Solbero's cook job: loading raw food and fuel from the cook's pack into a cooking station.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class CookJob
    {
        /// <summary>Puts one wanted raw item from the pack onto the station.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadRaw(SettlerController settler) { PutOne(settler); }

        /// <summary>Puts one wanted fuel item from the pack into the station's fire.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FeedFire(SettlerController settler) { PutOne(settler); }

        private void PutOne(SettlerController settler)
        {
            if (!string.IsNullOrEmpty(_wantedItem) && settler._inv.CountItems(_wantedItem) > 0) settler._inv.RemoveItem(_wantedItem, 1);
        }
    }
}
