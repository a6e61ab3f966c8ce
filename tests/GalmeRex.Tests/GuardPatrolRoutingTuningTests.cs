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
            guard._stuckBest = 3f;
            return guard;
        }

        [Fact]
        public void PatrolBlockedByAWallHoldsInsteadOfWalkingAPartialRoute()
        {
            SettlerController guard = Guard();
            GameObject wall = new GameObject("wall");
            wall.transform.position = new Vector3(0, 0, 5);
            wall.AddComponent<BoxCollider>().size = new Vector3(6, 2, 0.4f);
            try
            {
                guard.GoTo(Post, 1f, false, SettlerWork.TargetKind.PatrolPost, "", "");

                // Stock would start a route pulled back short of the wall and walk into it.
                Assert.Null(guard._ai._recoveryRoute);
                Assert.Equal(Vector3.zero, guard._ai._requestedTarget);
                Assert.Equal(float.MaxValue, guard._stuckBest);
                Assert.Equal(Time.time, guard._stuckSince);
            }
            finally
            {
                Object.Destroy(guard.gameObject);
                Object.Destroy(wall);
            }
        }

        [Fact]
        public void PatrolWithAnOpenWayStartsTheCompleteRoute()
        {
            SettlerController guard = Guard();
            try
            {
                guard.GoTo(Post, 1f, false, SettlerWork.TargetKind.PatrolPost, "", "");

                Assert.Equal(new[] { Post }, guard._ai._recoveryRoute.Points);
                Assert.Equal(Post, guard._ai._requestedTarget);
            }
            finally { Object.Destroy(guard.gameObject); }
        }
    }
}
