/*
 * Checks how a settler gives way to a player. The first test shows that yielding refreshes the
 * settler's movement and progress stamps. When the yield ends, the base AI's cached path result is
 * cleared and its path time is pushed back, so the next step searches again. The second test
 * drives the base movement routine by reflection: the settler keeps moving beside a player while
 * it has no hostile target, but stops once one is set.
 */
using GalmeRex.Example;
using System.Collections.Generic;
using System.Reflection;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class PlayerYieldCommitTuningTests
    {
        private static readonly Vector3 Goal = new Vector3(10, 0, 0);

        /// <summary>
        /// GetField returns null for a missing name, so a renamed private field makes this throw.
        /// </summary>
        private static object Base(BaseAI ai, string field)
        {
            return typeof(BaseAI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ai);
        }

        [Fact]
        public void YieldPauseIsNotStuckAndItsEndForcesAFreshPath()
        {
            GameObject go = new GameObject("worker");
            SettlerAI ai = go.AddComponent<SettlerAI>();
            ai._controller = go.AddComponent<SettlerController>();
            Player player = new GameObject("player").AddComponent<Player>();
            player.transform.position = new Vector3(1, 0, 0);
            try
            {
                ai.MoveTo(Goal, 1f, false);
                // One drive step runs the base AI's path search, which the next assertion expects
                // to have succeeded.
                ai.DriveAI(0.1f);
                Assert.True((bool)Base(ai, "m_lastFindPathResult"));
                // Back-dating both stamps by 5 s makes the refresh done by the yield visible.
                ai._bodyMovedAt = ai._progressTime = Time.time - 5f;

                Assert.True(ai.TryYieldToPlayer(Goal));
                Assert.Equal(Time.time, ai._bodyMovedAt);
                Assert.Equal(Time.time, ai._progressTime);

                // After 2 s the player moves to x = -5, behind the settler, so the next call ends
                // the yield.
                Host.RunFrames(1, 2f);
                player.transform.position = new Vector3(-5, 0, 0);
                Assert.False(ai.TryYieldToPlayer(Goal));

                // The next path step searches afresh instead of trusting the cached result.
                Assert.False((bool)Base(ai, "m_lastFindPathResult"));
                Assert.Equal(Time.time - 10f, (float)Base(ai, "m_lastFindPathTime"));
                Assert.Equal(Time.time, ai._progressTime);
            }
            finally
            {
                Object.Destroy(go);
                Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void CombatMovementGivesWayToAPlayerOnlyWithAHostileTarget()
        {
            GameObject go = new GameObject("hunter", typeof(Character));
            SettlerAI ai = go.AddComponent<SettlerAI>();
            Character body = go.GetComponent<Character>();
            Character deer = new GameObject("deer").AddComponent<Character>();
            Player player = new GameObject("player").AddComponent<Player>();
            player.transform.position = new Vector3(1, 0, 0);
            MethodInfo moveAndAvoid = typeof(BaseAI).GetMethod("MoveAndAvoid", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                moveAndAvoid.Invoke(ai, new object[] { 0.1f, Goal, 0.5f, true });
                // With no target, the settler keeps heading for the goal along +X, even though the
                // player stands 1 m ahead.
                Assert.Equal(new Vector3(1, 0, 0), body.GetMoveDir());

                // Setting MonsterAI's private field on ai works because SettlerAI inherits it; the
                // deer becomes the target.
                typeof(MonsterAI).GetField("m_targetCreature", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ai, deer);
                moveAndAvoid.Invoke(ai, new object[] { 0.1f, Goal, 0.5f, true });
                // With a target, the same call gives a zero move direction: the settler waits for
                // the player.
                Assert.Equal(Vector3.zero, body.GetMoveDir());
            }
            finally
            {
                Object.Destroy(go);
                Object.Destroy(deer.gameObject);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
