/*
 * Tests how SettlerAI reuses a route it already has. A move to nearly the same destination keeps
 * the path in progress and only updates pace and stop distance, while a 2 m shift drops the path.
 * A recovery route's expiry is pushed out while progress is recent and the route is removed once
 * progress stalls. FindPath's periodic refresh keeps its last target for a near-identical goal.
 * The Path helper and the third test reach BaseAI's private members through reflection, so a
 * renamed member makes the lookup return null and the test fail.
 */
using System.Collections.Generic;
using System.Reflection;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class HealthyRouteReuseTuningTests
    {
        private static SettlerAI Worker()
        {
            GameObject go = new GameObject("worker");
            SettlerAI ai = go.AddComponent<SettlerAI>();
            // The AI needs its controller set before MoveTo or DriveAI is called.
            ai._controller = go.AddComponent<SettlerController>();
            return ai;
        }

        private static List<Vector3> Path(BaseAI ai)
        {
            return (List<Vector3>)typeof(BaseAI).GetField("m_path", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ai);
        }

        [Fact]
        public void SameDestinationCommandKeepsTheRouteInProgressAndOnlyUpdatesPace()
        {
            SettlerAI ai = Worker();
            try
            {
                ai.MoveTo(new Vector3(10, 0, 0), 1f, false);
                // A single 0.1 s AI step is enough to build a non-empty path.
                ai.DriveAI(0.1f);
                Assert.NotEmpty(Path(ai));

                // A target 0.2 m away counts as the same destination: the target and the path
                // survive, while run and stop distance take the new values.
                ai.MoveTo(new Vector3(10.2f, 0, 0), 2f, true);

                // Stock would take the new target and drop the path to rebuild it.
                Assert.Equal(new Vector3(10, 0, 0), ai._requestedTarget);
                Assert.NotEmpty(Path(ai));
                Assert.True(ai._run && ai._requestedRun);
                Assert.Equal(2f, ai._stopDistance);

                // A 2 m shift is a new command.
                ai.MoveTo(new Vector3(12, 0, 0), 1f, false);
                Assert.Equal(new Vector3(12, 0, 0), ai._requestedTarget);
                Assert.Empty(Path(ai));
            }
            finally { Object.Destroy(ai.gameObject); }
        }

        [Fact]
        public void RecoveryRouteLivesOnWhileProgressingAndExpiresOnceProgressStops()
        {
            SettlerAI ai = Worker();
            try
            {
                float now = Time.time;
                ai._recoveryRoute = new SettlerAI.RecoveryRoute { Points = { new Vector3(10, 0, 0) }, ExpiresAt = now + 0.5f };
                ai._progressTime = now - 0.2f;
                ai.MaintainRecoveryRoute();
                // With progress 0.2 s old, the expiry moves from now + 0.5 to now + 2.5.
                Assert.Equal(now + 2.5f, ai._recoveryRoute.ExpiresAt);

                ai._progressTime = now - 2f;
                ai.MaintainRecoveryRoute();
                // With progress 2 s old, the route is removed rather than extended.
                Assert.Null(ai._recoveryRoute);
            }
            finally { Object.Destroy(ai.gameObject); }
        }

        [Fact]
        public void PeriodicSameTargetPathRefreshIsHeldWhileTheBodyClosesOnTheWaypoint()
        {
            SettlerAI ai = Worker();
            MethodInfo findPath = typeof(BaseAI).GetMethod("FindPath", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo lastTarget = typeof(BaseAI).GetField("m_lastFindPathTarget", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                ai.MoveTo(new Vector3(10, 0, 0), 1f, false);
                ai.DriveAI(0.1f);
                // Advancing 0.5 s makes a periodic path refresh due.
                GalmeRex.Example.Host.RunFrames(1, 0.5f);

                // A target 0.1 m away still returns true but keeps (10, 0, 0) as the last target,
                // so the current path is not refreshed.
                Assert.True((bool)findPath.Invoke(ai, new object[] { new Vector3(10.1f, 0, 0) }));
                Assert.Equal(new Vector3(10, 0, 0), lastTarget.GetValue(ai));

                // A target 10 m away replaces the last target.
                findPath.Invoke(ai, new object[] { new Vector3(20, 0, 0) });
                Assert.Equal(new Vector3(20, 0, 0), lastTarget.GetValue(ai));
            }
            finally { Object.Destroy(ai.gameObject); }
        }
    }
}
