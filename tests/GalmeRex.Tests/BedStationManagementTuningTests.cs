/*
 * Tests a plug-in module that lets the local player, while holding LeftControl, toggle whether
 * Solbero settlers ignore a player-built station. The same module lets the player give a selected
 * settler a bed or a favourite chair. The module is found by reflection and its private static
 * methods are called by name. Dispose resets its _selectedSettler field, so a selection cannot
 * leak into the next test. Every object is built through Make, which records it for Dispose to
 * destroy, and assertions read the ZDO keys, hover text and player messages the module produces.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class BedStationManagementTuningTests : IDisposable
    {
        /// <summary>
        /// The module is looked up by name in the plug-in's assembly, so a renamed or moved type
        /// leaves this null and every Call and Dispose then fails.
        /// </summary>
        private static readonly Type Module = typeof(Plugin).Assembly.GetType("GalmeRex.BedStationManagementTuning");
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Player.m_localPlayer is static and shared with the other tests in the Host collection,
        /// so the previous value is kept here for Dispose to restore.
        /// </summary>
        private readonly Player _oldLocal = Player.m_localPlayer;
        private readonly Player _player;
        private readonly Frithstone _frith;

        /// <summary>Player 42 is local, holds LeftControl and founded a frith at the origin.</summary>
        public BedStationManagementTuningTests()
        {
            _player = NewPlayer(42L);
            Player.m_localPlayer = _player;
            _frith = Make("frith", Vector3.zero).AddComponent<Frithstone>();
            _frith.OwnerId = 42L;
            Input.SetKey(KeyCode.LeftControl, true);
        }

        public void Dispose()
        {
            Input.SetKey(KeyCode.LeftControl, false);
            Player.m_localPlayer = _oldLocal;
            Module.GetField("_selectedSettler", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
        }

        private static object Call(string name, params object[] args) =>
            Module.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        private GameObject Make(string name, Vector3 at, long creator = -1L)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            // A creator of 0 or above adds a Piece with that creator, while the default -1 adds no
            // Piece. The tests use 42 for the founder's own building and 0 for a station no player
            // built.
            if (creator >= 0L) go.AddComponent<Piece>().m_creator = creator;
            _made.Add(go);
            return go;
        }

        private Player NewPlayer(long id)
        {
            Player p = Make("player" + id, Vector3.zero).AddComponent<Player>();
            p.m_playerID = id;
            return p;
        }

        private SettlerController Settler(string name)
        {
            SettlerController s = Make(name, Vector3.zero).AddComponent<SettlerController>();
            s.PanelName = name;
            return s;
        }

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        private Bed NewBed(Vector3 at) => Make("bed", at).AddComponent<Bed>();

        [Fact]
        public void ModifierUseOnStationTogglesItIgnoredBySolbero()
        {
            CookingStation cook = Make("cooking station", new Vector3(4f, 0f, 0f), 42L).AddComponent<CookingStation>();
            ZNetView view = cook.GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            // A planted claim lets the test see that toggling the station wipes it.
            zdo.Set("inn_station_claim", new ZDOID(5L, 5u));
            zdo.Set("inn_station_claim_until", 99L);

            Input.SetKey(KeyCode.LeftControl, false);
            Assert.False(cook.Interact(_player, false, false)); // stock: nothing to cook
            Assert.False(zdo.GetBool("inn_lagfix_ignore_station"));
            Input.SetKey(KeyCode.LeftControl, true);
            Assert.EndsWith("] Ignore Station", cook.GetHoverText());

            // With the modifier held, the first use sets the ignore flag and clears both the claim
            // and its expiry. Both Solbero job kinds then treat the station as not worth working.
            Assert.True(cook.Interact(_player, false, false));
            Assert.True(zdo.GetBool("inn_lagfix_ignore_station"));
            Assert.Equal(ZDOID.None, zdo.GetZDOID("inn_station_claim"));
            Assert.Equal(0L, zdo.GetLong("inn_station_claim_until"));
            Assert.True((bool)Call("IsStationIgnored", view));
            Assert.EndsWith("] Use Station\n<color=#d99a76>Ignored by Solbero</color>", cook.GetHoverText());
            Assert.False(new CookJob { _target = cook }.StillWorthDoing());
            Assert.False(new CaretakerJob { _target = cook.gameObject }.TargetStillValid(null));

            // A second use clears the flag, and the cooking job counts the station again.
            Assert.True(cook.Interact(_player, false, false));
            Assert.False(zdo.GetBool("inn_lagfix_ignore_station"));
            Assert.True(new CookJob { _target = cook }.StillWorthDoing());
        }

        [Fact]
        public void OnlyTheFounderOrALeaderMayToggleAPlayerBuiltStation()
        {
            Fireplace fire = Make("fire", new Vector3(4f, 0f, 0f), 42L).AddComponent<Fireplace>();
            CookingStation wild = Make("wild", new Vector3(6f, 0f, 0f), 0L).AddComponent<CookingStation>();
            ZDO zdo = Zdo(fire);
            Assert.False(wild.Interact(_player, false, false)); // not player-built: stock use
            Assert.False(Zdo(wild).GetBool("inn_lagfix_ignore_station"));

            // Player 7 gets frith access but no roster title, which is not enough to toggle a
            // station built by the founder.
            Player member = NewPlayer(7L);
            _frith.Access.Add(7L);
            Player.m_localPlayer = member;
            Assert.False(fire.Interact(member, false, false));
            Assert.False(zdo.GetBool("inn_lagfix_ignore_station"));

            // Giving player 7 roster title 1 on the frith's ZDO makes them count as a leader, so
            // the same use now toggles the station.
            Zdo(_frith).Set("inn_roster_title_7", 1);
            Assert.True(fire.Interact(member, false, false));
            Assert.True(zdo.GetBool("inn_lagfix_ignore_station"));

            // A request naming a player this peer does not play is refused.
            Zdo(member).SetOwner(99L);
            // The RPC names requester 7 and asks for the flag to be false. Because the member's
            // ZDO is now owned by 99, the request is rejected and the flag stays set.
            fire.GetComponent<ZNetView>().InvokeRPC("InnLagFix_StationIgnore_104", 7L, false);
            Assert.True(zdo.GetBool("inn_lagfix_ignore_station"));
            Assert.True(HostFixture.Logged("[STATION-IGNORE] Rejected unmanaged station toggle for requester=7."));
        }

        [Fact]
        public void SelectedResidentIsAssignedTheBedPressedNext()
        {
            SettlerController ada = Settler("Ada");
            Bed bed = NewBed(new Vector3(3f, 10f, 4f));
            Assert.EndsWith("[<color=yellow><b>Ctrl+E</b></color>] Assign Bed/Chair", ada.GetHoverText());

            // Using Ada with the modifier held selects her instead of opening her panel, so
            // _panelOpenFor stays null.
            Assert.True(ada.Interact(_player, false, false));
            Assert.Null(ada._panelOpenFor);
            Assert.EndsWith("] Assign to Ada", bed.GetHoverText());
            Assert.True(bed.Interact(_player, false, false));

            Assert.Equal(Zdo(bed).m_uid, Zdo(ada).GetZDOID("inn_bed"));
            Assert.Equal(ada.StableIdentity, Zdo(bed).GetString("inn_claim_identity"));
            // The stored distance is the horizontal one from Ada at the origin to the bed at
            // (3,10,4): sqrt(3²+4²) = 5. The 10 m of height is left out; the full distance would
            // be about 11.18.
            Assert.Equal(5f, ada.Rest._bedDistance, 3);
            Assert.Equal("was reassigned to a bed", ada.Rest._claimReason);
            Assert.Equal("Bed", bed.GetHoverText()); // the selection is used up
        }

        [Fact]
        public void BedOfALoadedResidentIsSwappedAndForeignOrFarBedsAreRefused()
        {
            SettlerController ada = Settler("Ada"), rolf = Settler("Rolf");
            Bed x = NewBed(new Vector3(2f, 0f, 0f)), b = NewBed(new Vector3(0f, 0f, 2f));
            // Ada holds bed x and Rolf holds bed b, both claimed at distance 2.
            ada.Rest.ClaimBed(x, 2f, "found a bed");
            rolf.Rest.ClaimBed(b, 2f, "found a bed");

            ada.Interact(_player, false, false);
            Assert.EndsWith("] Swap Ada with Rolf", b.GetHoverText());
            // Pressing Rolf's bed while Ada is selected swaps the pair. Each settler's inn_bed and
            // each bed's claim identity change hands.
            b.Interact(_player, false, false);
            Assert.Equal(Zdo(b).m_uid, Zdo(ada).GetZDOID("inn_bed"));
            Assert.Equal(Zdo(x).m_uid, Zdo(rolf).GetZDOID("inn_bed"));
            Assert.Equal(rolf.StableIdentity, Zdo(x).GetString("inn_claim_identity"));
            Assert.Equal(ada.StableIdentity, Zdo(b).GetString("inn_claim_identity"));

            Bed foreign = NewBed(new Vector3(1f, 0f, 1f));
            // This identity belongs to no loaded settler, so the bed counts as held by someone
            // absent and is refused with a message.
            Zdo(foreign).Set("inn_claim_identity", "someone unloaded");
            ada.Interact(_player, false, false);
            foreign.Interact(_player, false, false);
            Assert.Contains("whose resident is not currently loaded", _player.Messages[_player.Messages.Count - 1]);

            // At 31 m this bed is past Ada's search range. Its hover offers nothing, and pressing
            // it only sends a message, so Ada keeps bed b.
            Bed far = NewBed(new Vector3(31f, 0f, 0f));
            ada.Interact(_player, false, false);
            Assert.Equal("Bed", far.GetHoverText()); // no assignment offered out of range
            far.Interact(_player, false, false);
            Assert.Equal("That bed is outside Ada's Solbero bed-search range.", _player.Messages[_player.Messages.Count - 1]);
            Assert.Equal(Zdo(b).m_uid, Zdo(ada).GetZDOID("inn_bed"));
        }

        [Fact]
        public void ABedStillClaimedIsRetriedForFourSeconds()
        {
            SettlerController ada = Settler("Ada");
            Bed bed = NewBed(new Vector3(2f, 0f, 0f));
            ZNetView view = ada.GetComponent<ZNetView>();
            // A leftover claim identity makes the assignment wait and retry rather than fail
            // outright.
            Zdo(bed).Set("inn_claim_identity", "leaving");
            view.InvokeRPC("InnLagFix_BedAssign_104", Zdo(bed).m_uid, 42L);
            Assert.Equal(ZDOID.None, Zdo(ada).GetZDOID("inn_bed"));
            Zdo(bed).Set("inn_claim_identity", "");
            // Once the claim is cleared, one frame is enough for the pending retry to take the
            // bed.
            Host.RunFrames(1);
            Assert.Equal(Zdo(bed).m_uid, Zdo(ada).GetZDOID("inn_bed"));

            Bed late = NewBed(new Vector3(0f, 0f, 3f));
            Zdo(late).Set("inn_claim_identity", "leaving");
            view.InvokeRPC("InnLagFix_BedAssign_104", Zdo(late).m_uid, 42L);
            // Here the claim stays for 41 frames before it clears. The late bed is still not taken
            // afterwards, so the request has been dropped and Ada keeps her first bed.
            Host.RunFrames(41);
            Zdo(late).Set("inn_claim_identity", "");
            Host.RunFrames(1);
            Assert.Equal(Zdo(bed).m_uid, Zdo(ada).GetZDOID("inn_bed"));
        }

        [Fact]
        public void SelectedResidentFavoursThePressedSeatAndASecondPressUnassignsIt()
        {
            SettlerController ada = Settler("Ada");
            Chair chair = Make("chair", new Vector3(2f, 0f, 2f), 42L).AddComponent<Chair>();
            chair.m_attachPoint = chair.transform;
            Chair outside = Make("far chair", new Vector3(90f, 0f, 0f), 42L).AddComponent<Chair>();
            outside.m_attachPoint = outside.transform;

            ada.Interact(_player, false, false);
            Assert.EndsWith("] Assign Favourite Chair to Ada", chair.GetHoverText());
            // Pressing the chair assigns it instead of seating the player, so m_sitting stays
            // false. The seat key "seat:0" is stored beside the chair's id.
            Assert.True(chair.Interact(_player, false, false));
            Assert.False(_player.m_sitting);
            Assert.Equal(Zdo(chair).m_uid, Zdo(ada).GetZDOID("inn_favourite_chair"));
            Assert.Equal("seat:0", Zdo(ada).GetString("inn_favourite_chair_seat"));
            // args[1] is the out parameter, and after Invoke it carries the chair the module
            // resolved from Ada's ZDO.
            object[] args = { ada, null };
            Assert.True((bool)Call("TryResolveFavouriteChair", args));
            Assert.Same(chair, args[1]);
            // The hover now offers an unassign, so assigning a chair, unlike assigning a bed,
            // leaves Ada selected.
            Assert.Contains("\n<color=#d9c58c>Favourite chair: Ada</color>\n[<color=yellow><b>Ctrl+E</b></color>] Unassign Favourite Chair from Ada", chair.GetHoverText());

            // The chair 90 m away is refused with a message, yet Interact still reports true.
            Assert.True(outside.Interact(_player, false, false));
            Assert.Equal("That chair cannot be assigned as this resident's favourite.", _player.Messages[_player.Messages.Count - 1]);

            // With Ada still selected, pressing her favourite chair again unassigns it and empties
            // both ZDO keys.
            chair.Interact(_player, false, false);
            Assert.Equal(ZDOID.None, Zdo(ada).GetZDOID("inn_favourite_chair"));
            Assert.Equal("", Zdo(ada).GetString("inn_favourite_chair_seat"));
        }
    }
}
