/*
 * Checks throttling of network writes for settler objects owned by the local peer. Position writes
 * are held to a 20 Hz rate unless the move is large, and velocity and animation-float writes are
 * skipped for small changes. On a client whose local player is dead, nothing is throttled. Each
 * test runs inside a PeerScope that is disposed at the end.
 */
using GalmeRex.Example;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class SettlerSyncThrottleTests
    {
        /// <summary>
        /// The station is created with the local session id as its owner, so the owner-side sync
        /// path runs.
        /// </summary>
        private static ZSyncTransform Settler(PeerScope peer, Vector3 at)
        {
            ZNetView view = peer.Station("Solbero_Settler(Clone)", at, ZDOMan.s_sessionID);
            view.gameObject.AddComponent<ZSyncAnimation>();
            view.gameObject.AddComponent<Character>();
            return view.gameObject.AddComponent<ZSyncTransform>();
        }

        private static Vector3 Sync(ZSyncTransform sync, float x)
        {
            sync.transform.position = new Vector3(x, 0f, 0f);
            // Each call advances one frame of 0.02 s, so successive calls are 20 ms apart.
            Host.RunFrames(1, 0.02f); // LateUpdate: OwnerSync
            return sync.GetComponent<ZNetView>().GetZDO().GetPosition();
        }

        [Fact]
        public void OwnedSettlerTransformWritesAreHeldToTheRateButLargeMovesGoAtOnce()
        {
            using (PeerScope peer = new PeerScope(true, true, 1L))
            {
                ZSyncTransform sync = Settler(peer, Vector3.zero);
                // Trace: 0 is written first. The small move to 0.1 is held, while 0.3 differs from
                // the written 0 enough to go out at once. The move to 0.35 then waits until the
                // 0.05 s period has passed.
                Assert.Equal(0f, Sync(sync, 0f).x);
                Assert.Equal(0f, Sync(sync, 0.1f).x);
                Assert.Equal(0.3f, Sync(sync, 0.3f).x);
                Assert.Equal(0.3f, Sync(sync, 0.35f).x);
                Assert.Equal(0.3f, Sync(sync, 0.35f).x); // 0.04 s since 0.3 went out
                Assert.Equal(0.35f, Sync(sync, 0.35f).x); // 0.06 s: the 20 Hz timer is due
            }
        }

        [Fact]
        public void VelocityAndAnimationWritesAreThrottledAndAClientWithoutLivePlayerIsNot()
        {
            using (PeerScope peer = new PeerScope(true, true, 1L))
            {
                ZSyncTransform sync = Settler(peer, Vector3.zero);
                ZDO zdo = sync.GetComponent<ZNetView>().GetZDO();
                Character body = sync.GetComponent<Character>();
                ZSyncAnimation anim = sync.GetComponent<ZSyncAnimation>();
                int forward = 438569 + "forward".GetStableHashCode();

                // Velocity 1 is written, 1.2 (a change of 0.2) is held, and 1.6 (0.6 from the
                // written 1) goes out. The animation float follows the same pattern with 0.5, 0.55
                // and 0.7.
                body.SetVelocity(new Vector3(1f, 0f, 0f));
                body.SyncVelocity();
                body.SetVelocity(new Vector3(1.2f, 0f, 0f));
                body.SyncVelocity();
                Assert.Equal(1f, zdo.GetVec3("vel", Vector3.zero).x);
                body.SetVelocity(new Vector3(1.6f, 0f, 0f));
                body.SyncVelocity();
                Assert.Equal(1.6f, zdo.GetVec3("vel", Vector3.zero).x);

                anim.SetFloat("forward", 0.5f);
                anim.SetFloat("forward", 0.55f);
                Assert.Equal(0.5f, zdo.GetFloat(forward));
                anim.SetFloat("forward", 0.7f);
                Assert.Equal(0.7f, zdo.GetFloat(forward));

                // On a client whose local player is dead, every write goes through.
                ZNet.instance.m_isServer = false;
                ZNet.instance.m_isDedicated = false;
                peer.LocalPlayer(Vector3.zero).m_health = 0f;
                // Both 5 and the small move to 5.1 land in consecutive frames, which shows no rate
                // limit applies in this state.
                Assert.Equal(5f, Sync(sync, 5f).x);
                Assert.Equal(5.1f, Sync(sync, 5.1f).x);
            }
        }
    }
}
