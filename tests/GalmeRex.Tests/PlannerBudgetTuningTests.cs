/*
 * Checks how the civil path planner spends its time. With the incremental planner, a long search
 * is queued: the first call returns false with a null path. AskEachFrameUntilReady then runs one
 * short frame per ask until the finished route is handed back. Short hops and callers with empty
 * names are covered as well. With the incremental switch off, the fallback runs searches at once
 * but clamps each one to a per-call budget and refuses further calls once a frame's total is
 * spent, until the next frame.
 */
using System.Collections.Generic;
using System.Diagnostics;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class PlannerBudgetTuningTests
    {
        /// <summary>Asks again after each frame, as Solbero does, until the route is handed out
        /// (at most 500 frames).</summary>
        private static bool AskEachFrameUntilReady(Vector3 start, Vector3 goal, Transform mover, string actor, ref List<Vector3> path)
        {
            // The 500-frame cap turns a route that never arrives into a false result instead of a
            // hang.
            for (int frame = 0; frame < 500; frame++)
            {
                // One 0.001 s frame runs before every ask, giving the queued search a frame to
                // progress.
                Host.RunFrames(1, 0.001f);
                // The same arguments are passed each time, so this is the request that the first
                // call queued.
                if (CivilPathPlanner.TryBuildPath(start, goal, mover, actor, ref path, true, 1000f)) return true;
            }
            return false;
        }

        [Fact]
        public void SearchIsSpreadOverFramesAndTheRouteIsHandedOutLater()
        {
            GameObject mover = new GameObject("planner-mover");
            GameObject wall = new GameObject("planner-wall", typeof(BoxCollider));
            // A wall 6 m long on Z, centred between start and goal, spans z 497 to 503, so any
            // route must leave the line z = 500 by more than 3 m.
            wall.transform.position = new Vector3(505f, 0.5f, 500f);
            wall.GetComponent<BoxCollider>().size = new Vector3(1f, 2f, 6f);
            Vector3 start = new Vector3(500f, 0f, 500f), goal = new Vector3(510f, 0f, 500f);
            try
            {
                // Stock Solbero would search the whole grid in this call (1000 ms budget).
                List<Vector3> path = new List<Vector3>();
                Assert.False(CivilPathPlanner.TryBuildPath(start, goal, mover.transform, "Worker", ref path, true, 1000f));
                // A queued request sets the caller's path to null, so callers must check the
                // return value before using it.
                Assert.Null(path);

                Assert.True(AskEachFrameUntilReady(start, goal, mover.transform, "Worker", ref path));
                Assert.Equal(goal, path[path.Count - 1]);
                // A waypoint more than 3 m off z = 500 shows that the route went round one end of
                // the wall.
                Assert.Contains(path, p => Mathf.Abs(p.z - 500f) > 3f);

                // Start and goal within 1.25 m: answered at once.
                Assert.True(CivilPathPlanner.TryBuildPath(start, start + new Vector3(1f, 0f, 0f), mover.transform, "Worker", ref path, true, 1000f));
                // The instant answer is a single waypoint, the goal itself.
                Assert.Equal(new[] { start + new Vector3(1f, 0f, 0f) }, path);
            }
            finally
            {
                Object.Destroy(mover);
                Object.Destroy(wall);
            }
        }

        [Fact]
        public void CallerWithAnEmptyNameGetsItsRouteWhenItAsksAgain()
        {
            GameObject mover = new GameObject("planner-unnamed");
            Vector3 start = new Vector3(300f, 0f, -300f), goal = new Vector3(306f, 0f, -300f);
            try
            {
                List<Vector3> path = null;
                // An empty actor name may be answered at once or after asking again; either way
                // the route must end at the goal 6 m away.
                bool ready = CivilPathPlanner.TryBuildPath(start, goal, mover.transform, "", ref path, true, 1000f)
                             || AskEachFrameUntilReady(start, goal, mover.transform, "", ref path);
                Assert.True(ready);
                Assert.Equal(goal, path[path.Count - 1]);
            }
            finally
            {
                Object.Destroy(mover);
            }
        }

        [Fact]
        public void FallbackClampsEachSearchAndRefusesCallsPastTheFrameCeiling()
        {
            var incremental = Host.GalmeRex.Config.Bind("Performance", "PhysicalPlannerIncrementalEnabled", true);
            GameObject mover = new GameObject("fallback-mover");
            GameObject block = new GameObject("fallback-block", typeof(BoxCollider));
            Vector3 start = new Vector3(-500f, 0f, 500f);
            // walledIn is inside the 4 m box, so its search can only fail and runs until its
            // budget ends; near is 1.3 m away, just past the 1.25 m instant distance.
            Vector3 walledIn = start + new Vector3(80f, 0f, 0f), near = start + new Vector3(0f, 0f, 1.3f);
            block.transform.position = walledIn;
            block.GetComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
            List<Vector3> path = null;
            try
            {
                incremental.Value = false;
                Host.RunFrames(1);
                // The stock search runs at once instead of being queued.
                Assert.True(CivilPathPlanner.TryBuildPath(start, start + new Vector3(1f, 0f, 0f), mover.transform, "Worker", ref path, true, 200f));

                // A search asking for 200 ms is cut to the 6 ms budget (unclamped it would run 200 ms).
                Stopwatch clock = Stopwatch.StartNew();
                Assert.False(CivilPathPlanner.TryBuildPath(start, walledIn, mover.transform, "Worker", ref path, false, 200f));
                // 150 ms leaves room for timing noise while still ruling out the 200 ms requested.
                Assert.True(clock.ElapsedMilliseconds < 150, "took " + clock.ElapsedMilliseconds + " ms");

                // Over 8 ms spent this frame: further calls are refused until the next frame.
                Assert.False(CivilPathPlanner.TryBuildPath(start, walledIn, mover.transform, "Worker", ref path, false, 200f));
                path = new List<Vector3>();
                // Even the 1.3 m goal is refused, and the refusal sets path to null just as
                // queuing does.
                Assert.False(CivilPathPlanner.TryBuildPath(start, near, mover.transform, "Worker", ref path, true, 200f));
                Assert.Null(path);
                Host.RunFrames(1);
                clock.Restart();
                CivilPathPlanner.TryBuildPath(start, walledIn, mover.transform, "Worker", ref path, false, 200f);
                // After a new frame the budget is available again, so the walled-in search runs
                // for at least 5 ms, near its 6 ms clamp.
                Assert.True(clock.ElapsedMilliseconds >= 5);
            }
            finally
            {
                incremental.Value = true;
                Object.Destroy(mover);
                Object.Destroy(block);
            }
        }
    }
}
