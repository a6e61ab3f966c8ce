/*
 * Checks two performance tunings through the settler APIs. The first test seeds per-type scene
 * caches with empty arrays and back-dated refresh stamps. Whether a search then finds anything
 * shows reuse or rescan: a cache under 2.5 s old is reused, and an older one is rebuilt. The
 * second test toggles the incremental planner switch to show that a failed route is remembered per
 * settler and goal only while that switch is off.
 */
using System.Collections.Generic;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class PerformanceTuningTests
    {
        [Fact]
        public void SceneCachesStayFreshLongerDuringScans()
        {
            GameObject settler = new GameObject("forager", typeof(SettlerController));
            settler.transform.position = new Vector3(300f, 0f, 300f);
            GameObject berry = new GameObject("berry", typeof(Pickable));
            berry.transform.position = new Vector3(302f, 0f, 300f);
            berry.GetComponent<Pickable>().m_itemPrefab = new GameObject("berries", typeof(ItemDrop));
            GameObject drop = new GameObject("drop", typeof(ItemDrop));
            drop.transform.position = new Vector3(301f, 0f, 300f);
            try
            {
                SettlerController controller = settler.GetComponent<SettlerController>();
                controller.HomePosition = settler.transform.position; // the drop lies in the settlement
                // An initialized but empty entry can only yield a target if the cache is
                // rescanned, so each search result shows whether a refresh ran.
                SceneObjectCache.Entry<Pickable>.Items = new Pickable[0];
                SceneObjectCache.Entry<Pickable>.Initialized = true;
                float stale = SceneObjectCache.Entry<Pickable>.RefreshedAt = Time.unscaledTime - 1.8f;
                // 1.8 s old: past the stock 1 s, inside 2.5 s, so the empty cache is used as is.
                Assert.False(controller.TryFindForageTarget(out Pickable target));
                // An unchanged stamp confirms, apart from the search result, that nothing
                // rescanned.
                Assert.Equal(stale, SceneObjectCache.Entry<Pickable>.RefreshedAt);
                // At 3 s the age is past 2.5 s, so the cache is rebuilt and finds the bush 2 m
                // from the settler.
                SceneObjectCache.Entry<Pickable>.RefreshedAt = Time.unscaledTime - 3f;
                Assert.True(controller.TryFindForageTarget(out target));
                Assert.Same(berry.GetComponent<Pickable>(), target);

                SceneObjectCache.Entry<ItemDrop>.Items = new ItemDrop[0];
                SceneObjectCache.Entry<ItemDrop>.Initialized = true;
                // An age of 1 s is still fresh here, so the empty drop cache hides the drop 1 m
                // away and no drop is returned.
                SceneObjectCache.Entry<ItemDrop>.RefreshedAt = Time.unscaledTime - 1f;
                Assert.Null(controller.FindNearestCaretakerDrop());
            }
            finally
            {
                Object.Destroy(settler);
                Object.Destroy(berry.GetComponent<Pickable>().m_itemPrefab);
                Object.Destroy(berry);
                Object.Destroy(drop);
            }
        }

        [Fact]
        public void FailedRouteIsRememberedOnlyOutsideTheIncrementalPlanner()
        {
            // Bind hands back the already bound entry, so changes to Value here switch the live
            // setting.
            var incremental = Host.GalmeRex.Config.Bind("Performance", "PhysicalPlannerIncrementalEnabled", true);
            GameObject settler = new GameObject("router", typeof(SettlerAI));
            settler.transform.position = new Vector3(300f, 0f, 340f);
            Vector3 goal = new Vector3(301f, 0f, 340f), otherGoal = new Vector3(298.8f, 0f, 340f);
            GameObject wall = new GameObject("goal-wall", typeof(BoxCollider));
            // The wall sits on the goal, raised 1 m, so the first search fails.
            wall.transform.position = goal + Vector3.up;
            try
            {
                incremental.Value = false;
                SettlerAI ai = settler.GetComponent<SettlerAI>();
                Assert.False(ai.TryRouteTo(goal, "recovery", out List<Vector3> route));
                Object.Destroy(wall);

                // The goal is clear now, but the same settler asking for the same goal gets the
                // remembered failure without a search.
                Assert.False(ai.TryRouteTo(goal, "recovery", out route));
                Assert.Null(route);

                incremental.Value = true;
                Assert.True(ai.TryRouteTo(goal, "recovery", out route));
                incremental.Value = false;
                // A different goal still routes with the switch off, so the remembered failure is
                // tied to the goal.
                Assert.True(ai.TryRouteTo(otherGoal, "recovery", out route));
            }
            finally
            {
                // Restored in finally because other tests bind the same entry.
                incremental.Value = true;
                Object.Destroy(settler);
                Object.Destroy(wall);
            }
        }
    }
}
