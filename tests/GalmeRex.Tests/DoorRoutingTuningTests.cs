/*
 * Tests how settlers walk through doors. Settlers come from `CombatKit`; doors and Frithstones
 * come from `PersistentGatewayLinksTuningTests`. Each test uses its own z position so objects from
 * different tests don't meet. `RejectBacktrack` calls the private static
 * `RejectImmediateRecoveryBacktrack` by reflection. The tests cover four behaviours: crossing an
 * open Frith door through the doorway centre at a walk, portal normals taken from the frame and
 * the old door search left off, a recovery path refused for a short time after a crossing, and
 * settler movement pausing while a door just opened swings.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class DoorRoutingTuningTests
    {
        private static bool RejectBacktrack(Transform mover, string actor, Vector3 start, List<Vector3> path)
        {
            // The type is found by name in `Plugin`'s assembly, and the static method is invoked
            // with a null instance; the boxed result is cast to `bool`.
            return (bool)AccessTools.Method(typeof(Plugin).Assembly.GetType("GalmeRex.DoorRoutingTuning"), "RejectImmediateRecoveryBacktrack")
                .Invoke(null, new object[] { mover, actor, start, path });
        }

        [Fact]
        public void RouteThroughAnOpenFrithDoorPassesTheDoorwayCentre()
        {
            Vector3 at = new Vector3(0f, 0f, -500f);
            Frithstone stone = PersistentGatewayLinksTuningTests.Stone(at);
            Door door = PersistentGatewayLinksTuningTests.Door(at + new Vector3(3f, 0f, 0f), 1);
            Vector3 centre = door.transform.position;
            SettlerAI ai = CombatKit.Settler(SettlerRole.Farmer, at + new Vector3(3f, 0f, -2f));
            Character body = ai.GetComponent<Character>();
            try
            {
                ai._run = true;
                ai._pathFailing = true;
                // A crossing route whose exit lies 1 m past the doorway centre.
                ai._doorRoute = new SettlerAI.DoorRoute { Door = door, Crossing = true, Exit = centre + new Vector3(0f, 0f, 1f) };
                // The settler starts 2 m straight in front of the centre. It must head along +z at
                // a walk and clear the failing-path flag.
                ai.WalkTheRoute(0.02f, centre + new Vector3(1f, 0f, 3f), 5f); // stock: runs at the target
                CombatKit.Near(Vector3.forward, body.GetMoveDir());
                Assert.True(body.GetWalk());
                Assert.False(ai._pathFailing);

                // With the settler 1 m to the side, the move direction's negative x swings it back
                // toward the doorway's centre line.
                ai.transform.position = centre + new Vector3(1f, 0f, -2f); // off to the side: re-centre first
                ai.WalkTheRoute(0.02f, centre + new Vector3(1f, 0f, 3f), 5f);
                CombatKit.Near(new Vector3(-1f, 0f, 1.22f).normalized, body.GetMoveDir());
            }
            finally { CombatKit.Destroy(stone, door, ai); }
        }

        [Fact]
        public void OpenDoorsUseTheirFrameAxisAndTheLegacyDoorSearchIsOff()
        {
            Vector3 at = new Vector3(0f, 0f, -560f);
            Frithstone stone = PersistentGatewayLinksTuningTests.Stone(at);
            Door door = PersistentGatewayLinksTuningTests.Door(at + new Vector3(3f, 0f, 0f), 1);
            GameObject leaf = new GameObject("leaf");
            leaf.transform.SetParent(door.transform);
            leaf.transform.rotation = Quaternion.LookRotation(Vector3.right); // swung open
            leaf.AddComponent<BoxCollider>();
            SettlerAI ai = CombatKit.Settler(SettlerRole.Farmer, at + new Vector3(3f, 0f, -2f));
            try
            {
                // While open (state 1), the single portal normal is the frame's forward axis, not
                // the leaf's.
                CombatKit.Near(Vector3.forward, ai.DoorPortalNormals(door).Single()); // stock: the leaf's (1,0,0)
                // With the door shut, the normal follows the leaf's rotation, which now faces
                // right.
                door.SetState(0);
                CombatKit.Near(Vector3.right, ai.DoorPortalNormals(door).Single());
                // The door search does not start a route, and none is left behind.
                Assert.False(ai.TryBeginDoorRoute()); // stock: starts a route through the door
                Assert.Null(ai._doorRoute);
            }
            finally { CombatKit.Destroy(stone, door, ai); }
        }

        [Fact]
        public void ARecoveryPathMayNotStepStraightBackThroughTheDoorJustCrossed()
        {
            Vector3 at = new Vector3(0f, 0f, -620f);
            Door door = PersistentGatewayLinksTuningTests.Door(at); // shut and outside any Frith: stock walk
            Vector3 centre = door.transform.position;
            SettlerAI ai = CombatKit.Settler(SettlerRole.Farmer, at + new Vector3(0f, 0f, 1f));
            try
            {
                // The exit is the settler's own position, so the first walk ends the crossing.
                ai._doorRoute = new SettlerAI.DoorRoute { Door = door, Crossing = true, Exit = ai.transform.position };
                ai.WalkTheRoute(0.02f, centre + new Vector3(0f, 0f, 5f), 4f); // the crossing ends here
                Assert.Null(ai._doorRoute);
                // `back` lies 1 m behind the doorway; the settler is 1 m in front of it, so this
                // path goes straight back through.
                List<Vector3> back = new List<Vector3> { centre + new Vector3(0f, 0f, -1f) };
                List<Vector3> on = new List<Vector3> { centre + new Vector3(0f, 0f, 3f) };
                // Only an actor name marked "(recovery)" is refused, and only for a path back
                // through the door. A forward path and a normal actor pass.
                Assert.True(RejectBacktrack(ai.transform, "Ada (recovery)", ai.transform.position, back));
                Assert.False(RejectBacktrack(ai.transform, "Ada (recovery)", ai.transform.position, on));
                Assert.False(RejectBacktrack(ai.transform, "Ada", ai.transform.position, back));
                // After 1.6 s the crossing no longer counts as recent, so the same path is
                // allowed.
                GalmeRex.Example.Host.RunFrames(1, 1.6f);
                Assert.False(RejectBacktrack(ai.transform, "Ada (recovery)", ai.transform.position, back));
            }
            finally { CombatKit.Destroy(door, ai); }
        }

        [Fact]
        public void MovementWaitsWhileADoorJustOpenedSwings()
        {
            Vector3 at = new Vector3(0f, 0f, -680f);
            Door door = PersistentGatewayLinksTuningTests.Door(at);
            SettlerAI ai = CombatKit.Settler(SettlerRole.Farmer, at + new Vector3(0f, 0f, -1.5f));
            Character body = ai.GetComponent<Character>();
            // A monster 20 m away, used to show the wait applies only to settlers.
            Character wolf = CombatKit.Creature("Wolf", at + new Vector3(20f, 0f, -1.5f));
            MonsterAI wolfAi = wolf.GetComponent<MonsterAI>();
            Vector3 beyond = CombatKit.Origin + at + new Vector3(0f, 0f, 6f);
            try
            {
                // Opening the door starts the wait that the next move must respect.
                Assert.True(ai.TryOpenDoor(door));
                Assert.False(ai.MoveTo(0.02f, beyond, 0.5f, true)); // stock: walks on into the swinging leaf
                // While waiting, `MoveTo` leaves the body with no move direction at all.
                Assert.Equal(Vector3.zero, body.GetMoveDir());
                wolfAi.MoveTo(0.02f, beyond, 0.5f, true); // not a settler: unaffected
                Assert.NotEqual(Vector3.zero, wolf.GetMoveDir());

                GalmeRex.Example.Host.RunFrames(1, 0.35f); // no leaf colliders: clear after 0.3 s
                ai.MoveTo(0.02f, beyond, 0.5f, true);
                // Once the wait is over, the settler heads straight along +z toward `beyond`.
                CombatKit.Near(Vector3.forward, body.GetMoveDir());
            }
            finally { CombatKit.Destroy(door, ai, wolf); }
        }
    }
}
