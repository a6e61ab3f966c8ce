// Stand-in for Solbero's caretaker job: collecting loose items around the settler.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class CaretakerJob
    {
        /// <summary>Stops waiting for a seat, then picks up loose items within 5 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectLoose(SettlerController settler)
        {
            settler.Seats.StopWaitingSit();
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToList())
                if (Vector3.Distance(drop.transform.position, settler.transform.position) <= 5f) settler.TryPickup(drop, false);
        }
    }
}
