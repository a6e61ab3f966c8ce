/*
 * Tests the cache in front of WorkArea.Anchors, which is keyed by exact home position, owner and
 * role. Repeat calls within the TTL get equal but separate copies of the cached list. Any change
 * to the key, or the expiry of the TTL, returns the recomputed result.
 */
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class WorkAreaAnchorCacheTuningTests
    {
        [Fact]
        public void AnchorsAreServedAsCopiesPerExactKeyUntilTheTtlRunsOut()
        {
            Vector3 home = new Vector3(101.5f, 2f, -7.25f);
            // Two marked areas share the same home, owner and role and differ only in radius. The
            // second is added after the first lookup has filled the cache.
            WorkArea.Marked marked = new WorkArea.Marked { OwnerId = 4242L, Role = SettlerRole.Lumberjack, Anchor = new WorkAnchor { Position = home, Radius = 6f } };
            WorkArea.Marked later = new WorkArea.Marked { OwnerId = 4242L, Role = SettlerRole.Lumberjack, Anchor = new WorkAnchor { Position = home, Radius = 3f } };
            WorkArea.MarkedAreas.Add(marked);
            try
            {
                var first = WorkArea.Anchors(home, 4242L, SettlerRole.Lumberjack);
                // The 2 entries are the marked area plus one more anchor; after "later" is added,
                // an uncached call returns 3.
                Assert.Equal(2, first.Count);
                WorkArea.MarkedAreas.Add(later);

                // Same home, owner and role within the TTL: the cached set, as a fresh copy.
                var hit = WorkArea.Anchors(home, 4242L, SettlerRole.Lumberjack);
                Assert.NotSame(first, hit);
                Assert.Equal(first, hit);
                // Clearing the returned copy leaves the cache intact, so the next call still
                // returns 2.
                hit.Clear();
                Assert.Equal(2, WorkArea.Anchors(home, 4242L, SettlerRole.Lumberjack).Count);

                // Any other key is computed by Solbero.
                Assert.Equal(3, WorkArea.Anchors(home + new Vector3(0.001f, 0f, 0f), 4242L, SettlerRole.Lumberjack).Count);

                // After 51 frames the TTL has run out and the same key is recomputed to include
                // "later".
                Host.RunFrames(51);
                Assert.Equal(3, WorkArea.Anchors(home, 4242L, SettlerRole.Lumberjack).Count);
            }
            finally
            {
                // MarkedAreas is static, so both entries are removed even if an assertion fails.
                WorkArea.MarkedAreas.Remove(marked);
                WorkArea.MarkedAreas.Remove(later);
            }
        }
    }
}
