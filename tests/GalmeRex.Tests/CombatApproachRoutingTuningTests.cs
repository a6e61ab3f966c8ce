/*
 * Checks how SettlerAI.DriveCombat brings a fighter to its target. Out of reach it sets a combat
 * command, stop distance and navmesh path; in reach it strikes. A recovery route takes over
 * steering, and a chase that stalls starts one. A shut door on a frith route is opened for a
 * fighter but not for a guard. Each test works at its own z offset so its settlers, creatures and
 * doors stay apart. Fighter arms a CombatKit farmer with a one-handed sword, and Path reads
 * BaseAI's private m_path by reflection.
 */
using System.Collections.Generic;
using HarmonyLib;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class CombatApproachRoutingTuningTests
    {
        private static SettlerAI Fighter(Vector3 offset)
        {
            SettlerAI ai = CombatKit.Settler(SettlerRole.Farmer, offset);
            ItemDrop.ItemData sword = CaretakerKit.Item("$item_sword", 1);
            sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            ai._controller.Inv.AddItem(sword);
            return ai;
        }

        /// <summary>
        /// m_path is private to BaseAI, so HarmonyLib's AccessTools reads it.
        /// </summary>
        private static List<Vector3> Path(BaseAI ai) { return (List<Vector3>)AccessTools.Field(typeof(BaseAI), "m_path").GetValue(ai); }

        [Fact]
        public void OutOfReachFightingFollowsTheNavMeshPath()
        {
            SettlerAI ai = Fighter(new Vector3(0f, 0f, -760f));
            Character boar = CombatKit.Creature("Boar", new Vector3(10f, 0f, -760f));
            try
            {
                CombatKit.SetTarget(ai, boar);
                // The boar is 10 m away, out of reach.
                ai.DriveCombat(0.02f); // stock: steers straight at the boar without a command or a path
                Assert.Equal(boar.transform.position, ai._combatCommand);
                Assert.Equal(1.4f, ai._stopDistance);
                // The last path point is the boar, so the walk to it goes along the planned path.
                Assert.Equal(boar.transform.position, Path(ai)[Path(ai).Count - 1]);
                Assert.Equal("$inn_status_fighting", ai._controller.CurrentStatusText);

                // Moves the boar to 1.5 m and clears the command, so the null checked below shows
                // that no new command was issued.
                boar.transform.position = ai.transform.position + new Vector3(1.5f, 0f, 0f);
                ai._combatCommand = null;
                ai.DriveCombat(0.02f); // in reach: stock strikes
                Assert.Equal(1, ai._strikes);
                Assert.Null(ai._combatCommand);
            }
            finally { CombatKit.Destroy(ai, boar); }
        }

        [Fact]
        public void ARecoveryRouteIsWalkedAndAStalledChaseStartsOne()
        {
            SettlerAI walker = Fighter(new Vector3(0f, 0f, -800f));
            SettlerAI stuck = Fighter(new Vector3(0f, 0f, -840f));
            Character boar = CombatKit.Creature("Boar", new Vector3(10f, 0f, -800f));
            Character wolf = CombatKit.Creature("Wolf", new Vector3(10f, 0f, -840f));
            try
            {
                CombatKit.SetTarget(walker, boar);
                Vector3 detour = walker.transform.position + new Vector3(0f, 0f, 5f);
                walker._recoveryRoute = new SettlerAI.RecoveryRoute { Points = new List<Vector3> { detour } };
                walker.DriveCombat(0.02f);
                // The detour lies 5 m along +z while the boar lies along +x, so a forward move
                // direction shows the route, not the target, steering.
                CombatKit.Near(Vector3.forward, walker.GetComponent<Character>().GetMoveDir());

                CombatKit.SetTarget(stuck, wolf);
                stuck.DriveCombat(0.02f);
                // A single drive does not start a recovery route.
                Assert.Null(stuck._recoveryRoute);
                GalmeRex.Example.Host.RunFrames(1, 2.3f); // no 0.45 m of progress in 2.25 s
                stuck.DriveCombat(0.02f);
                Assert.NotNull(stuck._recoveryRoute);
            }
            finally { CombatKit.Destroy(walker, stuck, boar, wolf); }
        }

        private static Door ShutDoorAcrossTheRoute(Vector3 at)
        {
            // The door stands 2 m along x from the stone, between the fighter and the boar.
            Door door = PersistentGatewayLinksTuningTests.Door(at + new Vector3(2f, 0f, 0f));
            // Turned to face +x and given a collider, so the door stands across the straight way
            // to the boar.
            door.transform.rotation = Quaternion.LookRotation(Vector3.right);
            door.gameObject.AddComponent<BoxCollider>();
            return door;
        }

        [Fact]
        public void FightingOpensTheShutFrithDoorItsRouteCrossesDespiteItsOwnTarget()
        {
            Vector3 at = new Vector3(0f, 0f, -880f);
            Frithstone stone = PersistentGatewayLinksTuningTests.Stone(at);
            Door door = ShutDoorAcrossTheRoute(at);
            SettlerAI ai = Fighter(at);
            Character boar = CombatKit.Creature("Boar", at + new Vector3(6f, 0f, 0f));
            // The wolf is about 3.2 m from the door and is not the fighter's target.
            Character wolf = CombatKit.Creature("Wolf", at + new Vector3(3f, 0f, 3f));
            try
            {
                CombatKit.SetTarget(ai, boar);
                ai.DriveCombat(0.02f); // another hostile by the gate: it stays shut
                // State 0 is the shut door.
                Assert.Equal(0, door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0));

                CombatKit.Destroy(wolf);
                ai.DriveCombat(0.02f); // stock: the boar itself, 4 m from the door, vetoes it
                // With the wolf gone, only the fighter's own target is near and the door opens
                // (state 1); the fighter does not move on that call.
                Assert.Equal(1, door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0));
                Assert.Equal(Vector3.zero, ai.GetComponent<Character>().GetMoveDir());
            }
            finally { CombatKit.Destroy(stone, door, ai, boar, wolf); }
        }

        [Fact]
        public void AGuardLeavesTheShutFrithDoorItsRouteCrossesShut()
        {
            Vector3 at = new Vector3(0f, 0f, -920f);
            Frithstone stone = PersistentGatewayLinksTuningTests.Stone(at);
            Door door = ShutDoorAcrossTheRoute(at);
            SettlerAI ai = Fighter(at);
            // Same layout as the fighter test, without the wolf; only the role changes.
            ai._controller.CurrentRole = SettlerRole.Guard;
            Character boar = CombatKit.Creature("Boar", at + new Vector3(6f, 0f, 0f));
            try
            {
                CombatKit.SetTarget(ai, boar);
                ai.DriveCombat(0.02f); // a fighter opens it here; a guard never opens a persistent door
                Assert.Equal(0, door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0));
            }
            finally { CombatKit.Destroy(stone, door, ai, boar); }
        }
    }
}
