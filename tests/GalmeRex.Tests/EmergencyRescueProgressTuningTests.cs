using Solbero;
using UnityEngine;
using Xunit;
using GalmeRex.Example;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class EmergencyRescueProgressTuningTests
    {
        private static readonly Vector3 Goal = new Vector3(0, 0, 10);
        private static readonly Vector3 Home = new Vector3(50, 0, 50);

        /// <summary>A resident 59 s without getting closer to its goal, standing at the origin.</summary>
        private static SettlerController Resident()
        {
            SettlerController c = new GameObject("resident").AddComponent<SettlerController>();
            c.HomePosition = Home;
            c._stuckBest = 9.5f;
            c._stuckSince = Time.time - 59f;
            c._stillSince = Time.time;
            return c;
        }

        [Fact]
        public void RealTravelAlongACurveKeepsTheRescueWatchdogFromCarryingTheResidentHome()
        {
            SettlerController walker = Resident(), creeper = Resident();
            try
            {
                walker.WatchForBeingStuck(Goal);
                creeper.WatchForBeingStuck(Goal);
                // 0.78 m of travel that does not bring the walker closer to the goal.
                walker.transform.position = new Vector3(0.6f, 0, 0.5f);
                creeper.transform.position = new Vector3(0.5f, 0, 0);
                Host.RunFrames(1, 2f);

                walker.WatchForBeingStuck(Goal);
                creeper.WatchForBeingStuck(Goal);

                Assert.Equal(new Vector3(0.6f, 0, 0.5f), walker.transform.position);
                Assert.Equal(new Vector3(0.6f, 0, 0.5f), walker._stuckFrom);
                Assert.Equal(Time.time, walker._stuckSince);
                Assert.InRange(walker._stuckBest, 9.5f, 9.6f);
                // Half a metre is not progress: the stock rescue still carries that one home.
                Assert.Equal(Home, creeper.transform.position);
            }
            finally
            {
                Object.Destroy(walker.gameObject);
                Object.Destroy(creeper.gameObject);
            }
        }
    }
}
