/*
 * Counts the chest and reservation reads a caretaker's sorting survey makes, using
 * settler.ChestReads and the SettlementChores.Lookups counter. The source chest holds 5 wood, and
 * three empty destinations lie beyond it.
 */
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class CaretakerSortingScanCacheTests
    {
        [Fact]
        public void SourceCountAndReservationAreReadOncePerSurvey()
        {
            SettlerController settler = CaretakerKit.Settler();
            Container source = CaretakerKit.Chest(new Vector3(2f, 0f, 0f), "$item_wood", 5);
            Container b = CaretakerKit.Chest(new Vector3(4f, 0f, 0f)), c = CaretakerKit.Chest(new Vector3(6f, 0f, 0f)), d = CaretakerKit.Chest(new Vector3(8f, 0f, 0f));
            try
            {
                CaretakerJob job = new CaretakerJob();
                job._destinations.AddRange(new[] { b, c, d });
                // Lookups is a running total, so only the change across the call is compared.
                int lookups = SettlementChores.Lookups;
                Assert.False(job.FindSortingOffer(settler, source));
                // One read of the source and one read of each of the three destinations.
                Assert.Equal(1 + 3, settler.ChestReads); // stock: 3 source reads + 3 destination reads
                Assert.Equal(1, SettlementChores.Lookups - lookups); // stock: 3

                // Putting a single wood into c makes it the chest that takes the source's wood, so
                // the offer names c and all 5 pieces.
                c.GetInventory().AddItem(CaretakerKit.Item("$item_wood", 1));
                Assert.True(job.FindSortingOffer(settler, source));
                Assert.Equal(c.gameObject, job._target);
                Assert.Equal(5, job._remaining);
                settler.CountIn(source, "$item_wood");
                settler.CountIn(source, "$item_wood");
                // Nine reads: the first survey's four, then one source read plus two destination
                // reads (b, then c) for the second survey, and one read for each CountIn call. The
                // count cached by the survey is not reused by CountIn.
                Assert.Equal(4 + 1 + 2 + 2, settler.ChestReads);
            }
            finally { CaretakerKit.Destroy(settler, source, b, c, d); }
        }
    }
}
