/*
 * Tests ownership guarding and station leasing across peer roles. PeerScope switches the host into
 * a server, dedicated or client role with a chosen session id and peers, and builds networked
 * stations. Each test wraps its work in a using block, so Dispose puts the host back. The
 * ownership tests show a dedicated server declining to take objects that a connected peer owns or
 * that sit near a player. The lease tests cover client lease RPCs for stations the client does not
 * own, delayed releases, shared chests and ignored stations. They also cover diagnostics summaries
 * and suspension while the local player has no health.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>Puts this process in one peer role (server/dedicated/client, session id, peers,
    /// local player) for a test and restores the host's role and removes what it made after.</summary>
    public sealed class PeerScope : IDisposable
    {
        /// <summary>
        /// These initializers run before the constructor body overwrites the same values, so they
        /// capture the host's own role and session.
        /// </summary>
        private readonly bool _server = ZNet.instance.m_isServer, _dedicated = ZNet.instance.m_isDedicated;
        private readonly long _session = ZDOMan.s_sessionID;
        private readonly List<GameObject> _made = new List<GameObject>();

        public PeerScope(bool server, bool dedicated, long session, params long[] peers)
        {
            ZNet.instance.m_isServer = server;
            ZNet.instance.m_isDedicated = dedicated;
            ZDOMan.s_sessionID = session;
            // Dispose empties the peer list, so peers added here last only for the scope.
            foreach (long uid in peers) ZNet.instance.m_peers.Add(new ZNetPeer(uid));
        }

        public T Make<T>(string name, Vector3 position, Transform parent = null) where T : Component
        {
            GameObject go = new GameObject(name);
            // A parented object is left out of _made because destroying its parent removes it too.
            if (parent != null) go.transform.SetParent(parent); else _made.Add(go);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Setting the static local player makes code that reads it see this one; Dispose sets it
        /// back to null, not to any earlier player.
        /// </summary>
        public Player LocalPlayer(Vector3 position) { return Player.m_localPlayer = Make<Player>("player", position); }

        /// <summary>A networked station at position whose ZDO is owned by owner.</summary>
        public ZNetView Station(string name, Vector3 position, long owner, params Type[] parts)
        {
            // The parts are passed to the GameObject constructor, so components such as Container
            // exist before the ZNetView is added.
            GameObject go = new GameObject(name, parts);
            _made.Add(go);
            go.transform.position = position;
            ZNetView view = go.AddComponent<ZNetView>();
            // Position and owner are set on the ZDO itself, which is what the ownership and claim
            // checks read.
            view.GetZDO().SetPosition(position);
            view.GetZDO().SetOwner(owner);
            return view;
        }

        public void Dispose()
        {
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
            Player.m_localPlayer = null;
            ZNet.instance.m_peers.Clear();
            ZNet.instance.m_isServer = _server;
            ZNet.instance.m_isDedicated = _dedicated;
            ZDOMan.s_sessionID = _session;
        }

        /// <summary>
        /// Bind on an existing key returns the live entry, so tests change plugin settings through
        /// it; defaultValue applies only when the key is new.
        /// </summary>
        public static ConfigEntry<T> Config<T>(string section, string key, T defaultValue)
        {
            return Host.GalmeRex.Config.Bind(section, key, defaultValue, "");
        }

        /// <summary>
        /// Counts log lines that contain fragment anywhere, reading under the same lock as every
        /// other read of HostFixture.Lines here.
        /// </summary>
        public static int Count(string fragment) { lock (HostFixture.Lines) return HostFixture.Lines.Count(l => l.Contains(fragment)); }
    }

    [Collection("Host")]
    public class PluginTests
    {
        /// <summary>
        /// The RPC that carries a station lease to its owner; Rpcs filters recorded sends on this
        /// name.
        /// </summary>
        private const string LeaseRpc = "InnOwnFix_StationLease_022";
        /// <summary>
        /// Two claimants in the same session: the one under test and a competitor.
        /// </summary>
        private static readonly ZDOID Me = new ZDOID(5L, 100u), Other = new ZDOID(5L, 200u);

        /// <summary>
        /// Reads the claimant stored on the station's ZDO; the tests treat ZDOID.None as no claim
        /// written.
        /// </summary>
        private static ZDOID Claim(ZNetView station) { return station.GetZDO().GetZDOID("inn_station_claim"); }

        /// <summary>
        /// Payloads of lease RPCs in send order: index 0 holds the claimant and index 1 the expiry
        /// in UTC ticks, or 0 for a release.
        /// </summary>
        private static List<object[]> Rpcs(ZNetView station) { return station.SentRpcs.Where(r => r.Key == LeaseRpc).Select(r => r.Value).ToList(); }

        [Fact]
        public void DedicatedServerDoesNotTakeAnObjectAConnectedPeerOwns()
        {
            using (PeerScope peer = new PeerScope(true, true, 1L, 42L))
            {
                // Session 1 is the server, and owner 42 is in the connected peer list, so the
                // dedicated server leaves ownership with that peer.
                ZNetView chest = peer.Station("piece_chest", new Vector3(0f, 100f, 0f), 42L);
                Assert.False(Ownership.Take(chest));
                Assert.Equal(42L, chest.GetZDO().GetOwner());
            }
        }

        [Fact]
        public void DedicatedServerGuardRules()
        {
            using (PeerScope peer = new PeerScope(true, true, 1L, 42L))
            {
                // Ownerless with a player 50 m away on the XZ plane (100 m below): refused.
                Player player = peer.Make<Player>("player", new Vector3(50f, 0f, 0f));
                ZNetView ownerless = peer.Station("piece_chest", new Vector3(0f, 100f, 0f), 0L);
                Assert.False(Ownership.Take(ownerless));
                Assert.Equal(0L, ownerless.GetZDO().GetOwner());
                // The player beyond HandoffRadius (128 m): stock takes it.
                player.transform.position = new Vector3(200f, 0f, 0f);
                Assert.True(Ownership.Take(ownerless));
                // Taking hands ownership to this process's session id, 1.
                Assert.Equal(1L, ownerless.GetZDO().GetOwner());
                // Owned by a peer that is not connected: stock takes it.
                ZNetView stale = peer.Station("piece_chest", Vector3.zero, 99L);
                Assert.True(Ownership.Take(stale));
                Assert.Equal(1L, stale.GetZDO().GetOwner());
                // Not a dedicated server: stock takes even a connected peer's object.
                ZNet.instance.m_isDedicated = false;
                ZNetView peers = peer.Station("piece_chest", Vector3.zero, 42L);
                Assert.True(Ownership.Take(peers));
                Assert.Equal(1L, peers.GetZDO().GetOwner());
            }
        }

        [Fact]
        public void ClientTakesAnotherPlayersStationByRpcWithoutOwningIt()
        {
            using (PeerScope peer = new PeerScope(false, false, 5L, 1L))
            {
                // A local player is needed; the last test shows leases being dropped without a
                // live one.
                peer.LocalPlayer(Vector3.zero);
                ZNetView oven = peer.Station("piece_oven", Vector3.zero, 77L);
                Assert.True(StationClaim.Take(oven, Me, 30f));
                Assert.Equal(77L, oven.GetZDO().GetOwner());
                // Take succeeds, yet the owner stays 77 and the ZDO holds no claim: the lease
                // travels only by RPC.
                Assert.Equal(ZDOID.None, Claim(oven));
                object[] rpc = Assert.Single(Rpcs(oven));
                Assert.Equal(Me, rpc[0]);
                // The expiry is 30 s from now in UTC ticks; the 1 s margin either side absorbs the
                // time between Take and this check.
                Assert.InRange((long)rpc[1], DateTime.UtcNow.AddSeconds(29).Ticks, DateTime.UtcNow.AddSeconds(31).Ticks);
            }
        }

        [Fact]
        public void ClientStationLeaseRules()
        {
            using (PeerScope peer = new PeerScope(false, false, 5L, 1L))
            {
                peer.LocalPlayer(Vector3.zero);
                ZNetView oven = peer.Station("piece_oven", Vector3.zero, 77L);
                // Take is deduped while more than 15 s remain; the shadow lease answers Holds/IsFree.
                Assert.True(StationClaim.Take(oven, Me, 30f));
                Assert.True(StationClaim.Take(oven, Me, 30f));
                Assert.True(StationClaim.Holds(oven, Me));
                Assert.False(StationClaim.IsFree(oven, Other));
                // Renew with more than 15 s left sends nothing, so the single RPC so far is the
                // first Take.
                StationClaim.Renew(oven, Me, 30f);
                Assert.Single(Rpcs(oven));
                // Release waits 1 s; a retake by the same claimant cancels it.
                StationClaim.Release(oven, Me);
                Assert.True(StationClaim.Take(oven, Me, 30f));
                // Twelve frames are enough for a pending release to fire, as the later release
                // shows, yet none is sent here.
                Host.RunFrames(12);
                Assert.Single(Rpcs(oven));
                StationClaim.Release(oven, Me);
                // Right after Release nothing is sent yet, because of the delay.
                Assert.Single(Rpcs(oven));
                Host.RunFrames(12);
                // The delayed release sends a second lease RPC whose expiry is 0.
                Assert.Equal(2, Rpcs(oven).Count);
                Assert.Equal(0L, (long)Rpcs(oven)[1][1]);

                // Renew writes only in the last 15 s of a lease.
                ZNetView kiln = peer.Station("charcoal_kiln", Vector3.zero, 77L);
                Assert.True(StationClaim.Take(kiln, Me, 10f));
                StationClaim.Renew(kiln, Me, 30f);
                // A 10 s lease is already within the last 15 s, so Renew sends a new RPC with
                // about 30 s left.
                Assert.Equal(2, Rpcs(kiln).Count);
                Assert.True((long)Rpcs(kiln)[1][1] > DateTime.UtcNow.AddSeconds(25).Ticks);

                // A station this client owns gets the claim written to its ZDO.
                ZNetView own = peer.Station("piece_cauldron", Vector3.zero, 5L);
                Assert.True(StationClaim.Take(own, Me, 30f));
                Assert.Equal(Me, Claim(own));
                Assert.InRange(own.GetZDO().GetLong("inn_station_claim_until"), DateTime.UtcNow.AddSeconds(29).Ticks, DateTime.UtcNow.AddSeconds(31).Ticks);
                // A claim written locally needs no RPC.
                Assert.Empty(Rpcs(own));

                // A server-owned station keeps stock behaviour (ownership is claimed).
                ZNetView servers = peer.Station("smelter", Vector3.zero, 1L);
                Assert.True(StationClaim.Take(servers, Me, 30f));
                // Owner 1 is the server; the client taking the station becomes owner 5, its own
                // session id.
                Assert.Equal(5L, servers.GetZDO().GetOwner());

                // The owning client's handler applies a received lease to the station ZDO.
                ZDOMan.s_sessionID = 77L;
                long until = DateTime.UtcNow.AddSeconds(30).Ticks;
                oven.InvokeRPC(LeaseRpc, Other, until);
                Assert.Equal(Other, Claim(oven));
                Assert.Equal(until, oven.GetZDO().GetLong("inn_station_claim_until"));
            }
        }

        [Fact]
        public void ChestIsSharedByEveryClaimant()
        {
            using (PeerScope peer = new PeerScope(true, false, 1L))
            {
                ZNetView chest = peer.Station("piece_chest", Vector3.zero, 1L, typeof(Container));
                // Another claimant holds the chest for the next 60 s.
                chest.GetZDO().Set("inn_station_claim", Other);
                chest.GetZDO().Set("inn_station_claim_until", DateTime.UtcNow.AddSeconds(60).Ticks);
                // A Container station stays free to others despite an active claim.
                Assert.True(StationClaim.IsFree(chest, Me));
                Assert.True(StationClaim.Take(chest, Me, 30f));
                Assert.True(StationClaim.Holds(chest, Me));
                // Taking does not replace the stored claimant.
                Assert.Equal(Other, Claim(chest));
                StationClaim.Release(chest, Other);
                // Release by the stored claimant also leaves the claim in place.
                Assert.Equal(Other, Claim(chest));
            }
        }

        [Fact]
        public void StorageSharingRules()
        {
            ConfigEntry<bool> share = PeerScope.Config("Storage", "ShareStorageBetweenCaretakers", true);
            using (PeerScope peer = new PeerScope(true, false, 1L))
            {
                // A Container on a parent counts too.
                Container chest = peer.Make<Container>("piece_chest", Vector3.zero);
                // The ZNetView is a child of the container, so the Container can only be found by
                // looking at parents.
                ZNetView lid = peer.Make<ZNetView>("lid", Vector3.zero, chest.transform);
                lid.GetZDO().Set("inn_station_claim", Other);
                lid.GetZDO().Set("inn_station_claim_until", DateTime.UtcNow.AddSeconds(60).Ticks);
                Assert.True(StationClaim.IsFree(lid, Me));
                try
                {
                    share.Value = false;
                    // With sharing off, the other claimant's active lease makes the lid busy.
                    Assert.False(StationClaim.IsFree(lid, Me));
                }
                finally { share.Value = true; }
            }
        }

        [Fact]
        public void IgnoredStationIsNeverFreeTakenOrHeld()
        {
            using (PeerScope peer = new PeerScope(true, false, 1L))
            {
                ZNetView oven = peer.Station("piece_oven", Vector3.zero, 1L, typeof(CookingStation));
                // The ignore flag on the ZDO overrides every claim operation.
                oven.GetZDO().Set("inn_lagfix_ignore_station", true);
                Assert.False(StationClaim.IsFree(oven, Me));
                Assert.False(StationClaim.Take(oven, Me, 30f));
                Assert.Equal(ZDOID.None, Claim(oven));
                oven.GetZDO().Set("inn_station_claim", Me);
                oven.GetZDO().Set("inn_station_claim_until", DateTime.UtcNow.AddSeconds(60).Ticks);
                // Even a stored, unexpired claim for Me is not reported as held.
                Assert.False(StationClaim.Holds(oven, Me));
                StationClaim.Release(oven, Me);
                // Release does not clear that claim either.
                Assert.Equal(Me, Claim(oven));
            }
        }
            [Fact]
        public void DiagnosticsSummaryComesEveryMaxOfTwoAndSummarySeconds()
        {
            ConfigEntry<bool> diag = PeerScope.Config("Diagnostics", "Enabled", false);
            ConfigEntry<float> every = PeerScope.Config("Diagnostics", "SummarySeconds", 10f);
            using (PeerScope peer = new PeerScope(true, true, 1L, 42L))
            {
                try
                {
                    diag.Value = true;
                    // Per the test name, the period is the larger of 2 s and SummarySeconds, so
                    // 0.5 s still gives 2 s.
                    every.Value = 0.5f;
                    // A refused takeover gives the summary something to count under the probe's
                    // prefab name.
                    Assert.False(Ownership.Take(peer.Station("summary_probe", Vector3.zero, 42L)));
                    int before = PeerScope.Count("[SUMMARY][SERVER]");
                    // Runs up to 120 frames until one new summary appears, so counting starts at a
                    // summary boundary.
                    for (int i = 0; i < 120 && PeerScope.Count("[SUMMARY][SERVER]") == before; i++) Host.RunFrames(1);
                    Assert.Equal(before + 1, PeerScope.Count("[SUMMARY][SERVER]"));
                    Host.RunFrames(45);
                    // 45 more frames bring exactly two more summaries.
                    Assert.Equal(before + 3, PeerScope.Count("[SUMMARY][SERVER]"));
                    string last;
                    lock (HostFixture.Lines) last = HostFixture.Lines.Last(l => l.Contains("[SUMMARY][SERVER]"));
                    Assert.Contains("stockSettlerOwnership=true blockedObjectTakeovers=", last);
                    // The probe's prefab is counted once, next to the ownership fields.
                    Assert.Contains("summary_probe=1", last);
                }
                finally
                {
                    diag.Value = false;
                    every.Value = 10f;
                }
            }
        }

        [Fact]
        public void SolberoClaimOwnershipIsLoggedAndCountedWithItsSolberoCaller()
        {
            ConfigEntry<bool> diag = PeerScope.Config("Diagnostics", "Enabled", false);
            ConfigEntry<float> every = PeerScope.Config("Diagnostics", "SummarySeconds", 10f);
            GameObject settlerPrefab = new GameObject("Solbero_Settler");
            // Registering a prefab named Solbero_Settler lets the settler ZDO below be logged
            // under that name through its stable hash.
            ZNetScene.instance.m_prefabs.Add(settlerPrefab);
            // Runs frames until the next host summary and reads its Solbero claim count.
            Func<long> claims = () =>
            {
                // Each call waits up to 120 frames for the next host summary.
                for (int n = PeerScope.Count("[SUMMARY][HOST]"), i = 0; i < 120 && PeerScope.Count("[SUMMARY][HOST]") == n; i++) Host.RunFrames(1);
                // Parses clientSolberoClaims from the last host summary; long.Parse throws if the
                // field is missing.
                lock (HostFixture.Lines) return long.Parse(System.Text.RegularExpressions.Regex.Match(HostFixture.Lines.Last(l => l.Contains("[SUMMARY][HOST]")), @"clientSolberoClaims=(\d+)").Groups[1].Value);
            };
            try
            {
                diag.Value = true;
                every.Value = 0.5f;
                using (PeerScope peer = new PeerScope(true, false, 1L))
                {
                    long before = claims();
                    ZNetView oven = peer.Station("piece_oven", Vector3.zero, 42L);
                    // Not dedicated: the host takes the oven that 42 owns and logs the claim with
                    // the calling method.
                    Assert.True(Ownership.Take(oven));
                    Assert.True(HostFixture.Logged("[CLAIM][HOST] Solbero ClaimOwnership prefab=piece_oven id=" + oven.GetZDO().m_uid + " owner=42->1 caller=Solbero.Ownership.Take"));
                    // The count rises by exactly one in the next summary.
                    Assert.Equal(before + 1, claims());

                    ZNetView settler = peer.Station("settler", Vector3.zero, 1L);
                    settler.GetZDO().SetPrefab("Solbero_Settler".GetStableHashCode());
                    settler.GetZDO().SetOwner(7L);
                    // An owner change on a settler ZDO is logged with the old owner, the new owner
                    // and the requested owner.
                    Assert.True(HostFixture.Logged("[OWNER][HOST] Solbero_Settler id=" + settler.GetZDO().m_uid + " 1->7 requested=7"));
                }
                using (PeerScope peer = new PeerScope(true, true, 1L, 42L))
                {
                    ZNetView chest = peer.Station("piece_chest", Vector3.zero, 42L);
                    Assert.False(Ownership.Take(chest));
                    // On a dedicated server the refused takeover is logged as a block that names
                    // the connected owner and the caller.
                    Assert.True(HostFixture.Logged("[BLOCK] Solbero server object takeover prefab=piece_chest id=" + chest.GetZDO().m_uid + " owner=42 is a connected peer; caller=Solbero.Ownership.Take"));
                }
            }
            finally
            {
                diag.Value = false;
                every.Value = 10f;
                // The prefab leaves the scene's list before it is destroyed, so later lookups do
                // not meet a destroyed entry.
                ZNetScene.instance.m_prefabs.Remove(settlerPrefab);
                UnityEngine.Object.Destroy(settlerPrefab);
            }
        }

        [Fact]
        public void ClientWithoutLivePlayerDropsLeasesAndResumesWhenThePlayerIsBack()
        {
            ConfigEntry<bool> diag = PeerScope.Config("Diagnostics", "Enabled", false);
            using (PeerScope peer = new PeerScope(false, false, 5L, 1L))
            {
                try
                {
                    diag.Value = true;
                    Player player = peer.LocalPlayer(Vector3.zero);
                    ZNetView oven = peer.Station("piece_oven", Vector3.zero, 77L);
                    // A release is still pending when the player's health drops.
                    Assert.True(StationClaim.Take(oven, Me, 30f));
                    StationClaim.Release(oven, Me);
                    int suspended = PeerScope.Count("[CLIENT-SUSPEND]"), ready = PeerScope.Count("[CLIENT-READY]");
                    // Zero health counts as no live player; within 12 frames the client logs one
                    // suspension.
                    player.m_health = 0f;
                    Host.RunFrames(12);
                    Assert.Equal(suspended + 1, PeerScope.Count("[CLIENT-SUSPEND]"));
                    player.m_health = 100f;
                    Host.RunFrames(12);
                    // With health back, one ready line is logged.
                    Assert.Equal(ready + 1, PeerScope.Count("[CLIENT-READY]"));
                    Assert.Single(Rpcs(oven));
                    // Only the Take RPC was ever sent and the lease is no longer held: the pending
                    // release was dropped while suspended, not sent.
                    Assert.False(StationClaim.Holds(oven, Me));
                }
                finally { diag.Value = false; }
            }
        }
    }
}
