// Stand-in for Solbero's settlement chores board: reservations of items in a chest by settler.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Solbero
{
    public static partial class SettlementChores
    {
        private sealed class Reservation
        {
            internal Container Chest;
            internal string Item;
            internal int Amount;
            internal ZDOID Claimant;
        }

        private static readonly List<Reservation> Reservations = new List<Reservation>();

        /// <summary>How many reservation look-ups have run.</summary>
        public static int Lookups;

        /// <summary>Reserves amount of item in chest for claimant (replacing its earlier reservation there).</summary>
        public static void WillTake(Container chest, string item, int amount, ZDOID claimant)
        {
            Reservations.RemoveAll(r => r.Chest == (object)chest && r.Item == item && r.Claimant == claimant);
            if (amount > 0) Reservations.Add(new Reservation { Chest = chest, Item = item, Amount = amount, Claimant = claimant });
        }

        /// <summary>How many of item in chest other settlers than claimant have reserved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int BeingTakenFrom(Container chest, string item, ZDOID claimant)
        {
            Lookups++;
            return Reservations.Where(r => r.Chest == (object)chest && r.Item == item && r.Claimant != claimant).Sum(r => r.Amount);
        }
    }
}
