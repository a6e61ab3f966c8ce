// Stand-in for Solbero's caretaker job: collecting loose items around the settler.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero.Jobs
{
    public partial class CaretakerJob
    {
        /// <summary>Stops waiting for a seat; walks to the loose item it is after (_loose) until it
        /// is within 2.5 m, then picks up loose items within 5 m.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectLoose(SettlerController settler)
        {
            settler.Seats.StopWaitingSit();
            if (_loose != null && settler.DistanceTo3D(_loose.transform.position) > 2.5f)
            {
                Vector3 to = SettlerWork.AcceptTarget(settler, _loose.transform.position, SettlerWork.TargetKind.WorkTarget, "CaretakerJob.CollectLoose", "CollectLoose");
                settler.GoToChecked(to, 1f, true);
                return;
            }
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToList())
                if (Vector3.Distance(drop.transform.position, settler.transform.position) <= 5f) settler.TryPickup(drop, false);
        }
    }
}
