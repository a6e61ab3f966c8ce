using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class NormalJobRecoveryTuningTests
    {
        private static readonly Vector3 Target = new Vector3(5, 0, 0);

        /// <summary>A worker at the origin walking to Target whose route made no progress for 10 s.</summary>
        private static SettlerAI Worker()
        {
            GameObject go = new GameObject("worker", typeof(Character));
            SettlerAI ai = go.AddComponent<SettlerAI>();
            ai._controller = go.AddComponent<SettlerController>();
            ai._requestedTarget = Target;
            ai._progressTime = ai._bodyMovedAt = Time.time - 10f;
            return ai;
        }

        [Fact]
        public void AnOldRouteIsKeptWhileTheBodyMovesAndReplacedOnceItStandsStill()
        {
            SettlerAI ai = Worker();
            try
            {
                // Stock: 10 s without route progress wants a new route at once.
                Assert.False(ai.WantsOwnRoute(Target, 1f));
                Assert.False(ai.GoingNowhere(Target));
                Host.RunFrames(1, 3.5f);
                Assert.True(ai.WantsOwnRoute(Target, 1f));
            }
            finally { Object.Destroy(ai.gameObject); }
        }

        [Fact]
        public void BlockedVerdictWaitsForTheGiveUpGraceAndAStillBodyIsHardFreed()
        {
            SettlerAI ai = Worker();
            try
            {
                ai.PathBlocked = true;
                Assert.False(ai.PathBlocked);
                Host.RunFrames(1, 3.5f);

                // Still for 3.5 s: the hard free lifts the body instead of the stock sidestep.
                Assert.True(ai.TryStepOutOfWedge());
                Assert.Equal(new Vector3(0, 0.5f, 0), ai.transform.position);
                Assert.Equal(Time.time, ai._bodyMovedAt);
                Assert.Equal(ai.transform.position, ai._lastBodyPosition);

                // Job give-up: max(6, 3 stuck + 5 reuse + 1) = 9 s of stillness.
                Host.RunFrames(1, 8.5f);
                Assert.False(ai.PathBlocked);
                Host.RunFrames(1, 1f);
                Assert.True(ai.PathBlocked);
            }
            finally { Object.Destroy(ai.gameObject); }
        }
    }
}
