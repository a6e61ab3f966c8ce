/*
 * Tests how a guard's patrol move to a post at z = 10 behaves with a wall halfway, at z = 5. When
 * no route is published, the guard holds and restarts its stuck tracking instead of moving. Once
 * the background planner publishes a route, GoTo adopts it as the recovery route and steers to its
 * first point. The second test calls GoTo on every frame, because the planner only works between
 * frames.
 */
using System.Collections.Generic;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class GuardPatrolRoutingTuningTests
    {
        private static readonly Vector3 Post = new Vector3(0, 0, 10);

        private static SettlerController Guard()
        {
            GameObject go = new GameObject("guard");
            SettlerController guard = go.AddComponent<SettlerController>();
            guard._ai = go.AddComponent<SettlerAI>();
            // A non-default value, so the reset to float.MaxValue after a held move can be seen.
            guard._stuckBest = 3f;
            return guard;
        }

        [Fact]
        public void PatrolBlockedByAWallHoldsInsteadOfWalkingAPartialRoute()
        {
            SettlerController guard = Guard();
            GameObject wall = new GameObject("wall");
            wall.transform.position = new Vector3(0, 0, 5);
            // At 6 m wide the wall spans x from -3 to 3 across the straight line to the post.
            wall.AddComponent<BoxCollider>().size = new Vector3(6, 2, 0.4f);
            try
            {
                guard.GoTo(Post, 1f, false, SettlerWork.TargetKind.PatrolPost, "", "");

                // Stock would start a route pulled back short of the wall and walk into it.
                Assert.Null(guard._ai._recoveryRoute);
                // The requested target stays at zero because no move command was issued.
                Assert.Equal(Vector3.zero, guard._ai._requestedTarget);
                Assert.Equal(float.MaxValue, guard._stuckBest);
                // Stuck tracking restarts at the current time so that holding is not counted as
                // being stuck.
                Assert.Equal(Time.time, guard._stuckSince);
            }
            finally
            {
                Object.Destroy(guard.gameObject);
                Object.Destroy(wall);
            }
        }

        [Fact]
        public void PatrolBehindAWallWalksTheCompleteRouteAroundItOnceThePlannerPublishes()
        {
            SettlerController guard = Guard();
            GameObject wall = new GameObject("wall");
            wall.transform.position = new Vector3(0, 0, 5);
            // At 8 m wide the wall spans x from -4 to 4, which is why a detour point must lie
            // beyond |x| = 4.
            wall.AddComponent<BoxCollider>().size = new Vector3(8, 2, 0.4f);
            try
            {
                float began = Time.time;
                // The patrol job asks for its post every frame; the planner works between frames.
                guard.GoTo(Post, 1f, false, SettlerWork.TargetKind.PatrolPost, "", "");
                Assert.Null(guard._ai._recoveryRoute);
                // Game time is capped at 3 s, in 0.01 s frames, so the loop ends even if the
                // planner never publishes.
                while (guard._ai._recoveryRoute == null && Time.time - began < 3f)
                {
                    Host.RunFrames(1, 0.01f);
                    guard.GoTo(Post, 1f, false, SettlerWork.TargetKind.PatrolPost, "", "");
                }

                Assert.NotNull(guard._ai._recoveryRoute);
                List<Vector3> route = guard._ai._recoveryRoute.Points;
                Assert.Equal(Post, route[route.Count - 1]);
                Assert.Contains(route, p => Mathf.Abs(p.x) > 4f); // round the wall's end
                // The guard steers straight to the route's first point.
                Assert.Equal(route[0], guard._ai._moveTarget);
            }
            finally
            {
                Object.Destroy(guard.gameObject);
                Object.Destroy(wall);
            }
        }
    }
}
