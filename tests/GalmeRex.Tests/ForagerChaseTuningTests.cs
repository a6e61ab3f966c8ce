/*
 * Tests two forager tunings. WalkToTarget walks toward an anchor instead of the target itself. A 1
 * m move of the target keeps the anchor, while a 2.5 m move, or the settler nearing the anchor,
 * lets the new position through. A faderember whose pick timer has started can be finished from 6
 * m. Other forage, and timers not yet started, keep the stock range. Forage builds a pickable
 * whose item prefab's ItemDrop carries the given shared name.
 */
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class ForagerChaseTuningTests
    {
        private static Pickable Forage(string item, Vector3 at, out GameObject prefab)
        {
            prefab = new GameObject(item);
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = item;
            Pickable p = new GameObject("Pickable_" + item).AddComponent<Pickable>();
            p.m_itemPrefab = prefab;
            p.transform.position = at;
            return p;
        }

        [Fact]
        public void MovingTargetIsChasedThroughAStableAnchor()
        {
            GameObject settlerGo = new GameObject("forager", typeof(SettlerController), typeof(SettlerAI));
            Pickable target = Forage("$item_faderember", new Vector3(10f, 0f, 0f), out GameObject prefab);
            try
            {
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                ForagerJob job = new ForagerJob { _target = target };
                // The first call has no anchor yet, so the target's own position is requested.
                job.WalkToTarget(settler, new Vector3(10f, 0f, 0f));
                Assert.Equal(new Vector3(10f, 0f, 0f), settler.Ai._requestedTarget);
                Host.RunFrames(1);
                job.WalkToTarget(settler, new Vector3(11f, 0f, 0f));
                Assert.Equal(new Vector3(10f, 0f, 0f), settler.Ai._requestedTarget); // stock: (11,0,0)
                Host.RunFrames(1);
                job.WalkToTarget(settler, new Vector3(12.5f, 0f, 0f));
                Assert.Equal(new Vector3(12.5f, 0f, 0f), settler.Ai._requestedTarget); // moved 2.5 m from the anchor
                Host.RunFrames(1);
                settler.transform.position = new Vector3(12f, 0f, 0f); // at the anchor, target 2.4 m on
                job.WalkToTarget(settler, new Vector3(14.4f, 0f, 0f));
                // The target is only 1.9 m from the 12.5 m anchor, but with the settler 0.5 m from
                // that anchor the new position is requested directly.
                Assert.Equal(new Vector3(14.4f, 0f, 0f), settler.Ai._requestedTarget);
            }
            finally
            {
                Object.Destroy(settlerGo);
                Object.Destroy(target.gameObject);
                Object.Destroy(prefab);
            }
        }

        [Fact]
        public void StartedFaderEmberTimerFinishesWithinTheGraceRangeOnly()
        {
            GameObject settlerGo = new GameObject("forager", typeof(SettlerController), typeof(SettlerAI));
            Pickable ember = Forage("$item_faderember", new Vector3(4f, 0f, 0f), out GameObject emberPrefab);
            Pickable berry = Forage("$item_raspberries", new Vector3(0f, 0f, 4f), out GameObject berryPrefab);
            try
            {
                SettlerController settler = settlerGo.GetComponent<SettlerController>();
                // A ready time just in the past means the timer started and has run out, so this
                // tick tries to pick.
                ForagerJob job = new ForagerJob { _target = ember, _pickReadyAt = Time.time - 0.01f };
                job.PickTick(settler);
                Assert.True(ember.GetPicked()); // stock: 4 m > 2.2 m resets the timer

                ForagerJob other = new ForagerJob { _target = berry, _pickReadyAt = Time.time - 0.01f };
                other.PickTick(settler);
                Assert.False(berry.GetPicked()); // ordinary forage keeps the stock range
                // For the berry, being out of range resets the timer to 0 instead of picking.
                Assert.Equal(0f, other._pickReadyAt);

                // Unpicking lets the same ember serve the distance cases below.
                ember.SetPicked(false);
                ember.transform.position = new Vector3(7f, 0f, 0f); // beyond the 6 m grace
                ForagerJob far = new ForagerJob { _target = ember, _pickReadyAt = Time.time - 0.01f };
                far.PickTick(settler);
                Assert.False(ember.GetPicked());

                ember.transform.position = new Vector3(4f, 0f, 0f);
                // With no ready time set the timer has not started, so the 4 m distance gets no
                // grace.
                ForagerJob notStarted = new ForagerJob { _target = ember };
                notStarted.PickTick(settler);
                Assert.Equal(0f, notStarted._pickReadyAt); // no grace before the timer starts
            }
            finally
            {
                Object.Destroy(settlerGo);
                Object.Destroy(ember.gameObject);
                Object.Destroy(berry.gameObject);
                Object.Destroy(emberPrefab);
                Object.Destroy(berryPrefab);
            }
        }
    }
}
