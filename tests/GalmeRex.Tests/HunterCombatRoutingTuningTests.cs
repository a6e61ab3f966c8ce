/*
 * Tests how hunters and guards handle a combat target they cannot reach, using the CombatKit
 * helpers. The first HoldAgainstUnreachableTarget call shows the fighting status and starts a
 * timer. After more than six seconds without progress, the target is dropped, the combat command
 * cleared and the creature put on the ignore list. Holding gives way to an active door route, or
 * to a bow with clear sight. Hunters choose prey and judge chase reach by their marked hunting
 * grounds, skipping creatures that are not networked. Small retargets wait while a door route is
 * active.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class HunterCombatRoutingTuningTests
    {
        [Fact]
        public void HunterHoldsItsGroundThenGivesUpPreyAfterSixSecondsWithoutProgress()
        {
            SettlerAI ai = CombatKit.Settler(SettlerRole.Hunter, new Vector3(0f, 0f, 100f));
            Character deer = CombatKit.Creature("Deer", new Vector3(20f, 0f, 100f));
            try
            {
                CombatKit.SetTarget(ai, deer);
                ai.HoldAgainstUnreachableTarget(0.1f, deer.transform.position, false); // stock: defensive ground
                Assert.Equal("$inn_status_fighting", ai._controller.CurrentStatusText);
                // The unreachable timer starts at the current time on the first hold.
                Assert.Equal(Time.time, ai._unreachableSince);
                Assert.Same(deer, CombatKit.Target(ai));

                // One 6.5 s frame passes the six-second limit.
                GalmeRex.Example.Host.RunFrames(1, 6.5f);
                // A combat command is set so the test can see it cleared when the prey is dropped.
                ai._combatCommand = deer.transform.position;
                ai.HoldAgainstUnreachableTarget(0.1f, deer.transform.position, false);
                Assert.Null(CombatKit.Target(ai));
                Assert.Equal(0f, ai._unreachableSince);
                Assert.Null(ai._combatCommand);
                // The dropped deer is also put in the ignore list.
                Assert.True(ai._ignoredUntil.ContainsKey(deer));
            }
            finally { CombatKit.Destroy(ai, deer); }
        }

        [Fact]
        public void HoldYieldsToAnActiveRouteOrAVisibleBowShotAndGuardsTurnToTheHostile()
        {
            SettlerAI hunter = CombatKit.Settler(SettlerRole.Hunter, new Vector3(0f, 0f, 120f));
            SettlerAI guard = CombatKit.Settler(SettlerRole.Guard, new Vector3(0f, 0f, 140f));
            Character deer = CombatKit.Creature("Deer", new Vector3(20f, 0f, 120f));
            Character troll = CombatKit.Creature("Troll", new Vector3(10f, 0f, 140f));
            BoxCollider wall = new GameObject("wall").AddComponent<BoxCollider>();
            wall.transform.position = CombatKit.Origin + new Vector3(10f, 0f, 120f);
            wall.size = new Vector3(1f, 4f, 4f);
            // The wall starts disabled so the bow has clear sight; enabling it later blocks the
            // line.
            wall.enabled = false;
            try
            {
                CombatKit.SetTarget(hunter, deer);
                hunter._doorRoute = new SettlerAI.DoorRoute();
                // A non-zero timer shows that an active door route resets it to 0.
                hunter._unreachableSince = 5f;
                hunter.HoldAgainstUnreachableTarget(0.1f, deer.transform.position, false);
                Assert.Equal(0f, hunter._unreachableSince);
                Assert.Equal("$inn_status_fighting", hunter._controller.CurrentStatusText);

                hunter.HoldAgainstUnreachableTarget(0.1f, deer.transform.position, true); // bow, in sight: stock
                Assert.Equal("$inn_status_defending", hunter._controller.CurrentStatusText);
                wall.enabled = true;
                hunter.HoldAgainstUnreachableTarget(0.1f, deer.transform.position, true); // bow, a wall between: held
                Assert.Equal("$inn_status_fighting", hunter._controller.CurrentStatusText);

                CombatKit.SetTarget(guard, troll);
                guard.HoldAgainstUnreachableTarget(0.1f, troll.transform.position, false);
                Assert.Equal(0f, guard._unreachableSince);
                Assert.Equal("$inn_status_fighting", guard._controller.CurrentStatusText);
                // The troll lies straight to the guard's side, 90 degrees away, yet one 0.1 s hold
                // turns the guard only about 24 degrees (within 2) toward it.
                Assert.Equal(24f, Vector3.Angle(Vector3.forward, guard.transform.forward), 2);
            }
            finally { CombatKit.Destroy(hunter, guard, deer, troll, wall); }
        }

        [Fact]
        public void HunterPreyIsChosenByItsWorkGroundsAloneAndOnlyOnceNetworkReady()
        {
            SettlerAI ai = CombatKit.Settler(SettlerRole.Hunter, new Vector3(0f, 0f, 200f));
            SettlerController hunter = ai._controller;
            // Hunting grounds: radius 10 m, centred 80 m east of the hunter.
            WorkArea.Marked grounds = new WorkArea.Marked { Role = SettlerRole.Hunter, Anchor = new WorkAnchor { Position = CombatKit.Origin + new Vector3(80f, 0f, 200f), Radius = 10f } };
            Character far = CombatKit.Creature("Deer", new Vector3(80f, 0f, 200f));
            Character margin = CombatKit.Creature("Boar", new Vector3(40f, 0f, 200f));
            Character unsynced = CombatKit.Creature("Neck", new Vector3(5f, 0f, 200f), networked: false);
            WorkArea.MarkedAreas.Add(grounds);
            try
            {
                Assert.True(hunter.TryFindPrey(out Character prey)); // stock: 60 m cutoff, the boar by the +15 m margin
                Assert.Same(far, prey);
                // The boar at 40 m lies outside the marked grounds, so it is not prey.
                Assert.False(hunter.IsPrey(margin, WorkArea.Anchors(hunter.HomePosition, 0L, SettlerRole.Hunter)));
                // A creature created without networking is never a prey kind.
                Assert.False(hunter.IsPreyKind(unsynced));
                Assert.True(SettlerWork.Reachable(hunter, far.transform.position, SettlerWork.TargetKind.Chase)); // stock: 80 m > 60 m
                Assert.False(SettlerWork.Reachable(hunter, margin.transform.position, SettlerWork.TargetKind.Chase));
                // The same 40 m point is reachable as work, so the grounds limit applies only to
                // chasing.
                Assert.True(SettlerWork.Reachable(hunter, margin.transform.position, SettlerWork.TargetKind.Work));
            }
            finally { WorkArea.MarkedAreas.Remove(grounds); CombatKit.Destroy(ai, far, margin, unsynced); }
        }

        [Fact]
        public void SmallRetargetsWaitForAnActiveDoorRoute()
        {
            SettlerAI ai = CombatKit.Settler(SettlerRole.Hunter, new Vector3(0f, 0f, 160f));
            Character deer = CombatKit.Creature("Deer", new Vector3(10f, 0f, 160f));
            try
            {
                CombatKit.SetTarget(ai, deer);
                ai._doorRoute = new SettlerAI.DoorRoute();
                // Zeroed so the test can tell whether a retarget reached the move target.
                ai._moveTarget = Vector3.zero;
                ai.CommandCombatMove(deer.transform.position + new Vector3(2f, 0f, 1f), 1f, true);
                // An offset of about 2.2 m is ignored while the door route is active.
                Assert.Equal(Vector3.zero, ai._moveTarget);
                ai.CommandCombatMove(deer.transform.position + new Vector3(5f, 0f, 0f), 1f, true);
                // An offset of 5 m is taken despite the door route.
                Assert.Equal(deer.transform.position + new Vector3(5f, 0f, 0f), ai._moveTarget);
            }
            finally { CombatKit.Destroy(ai, deer); }
        }
    }
}
