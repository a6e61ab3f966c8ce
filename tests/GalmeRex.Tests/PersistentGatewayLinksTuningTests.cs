/*
 * Checks how shut doors near a Frithstone get navmesh links for settler agents. Door and Stone
 * create objects offset from CombatKit.Origin, and LinksAt gathers the active links that start
 * within 4 m of a door on the XZ plane. The first test shows one centreline link per settler agent
 * type, no duplicates after a second bridge, and removal by Clear. The second covers a door
 * outside coverage, a door inside a marked work area, and the config switch that takes links down
 * on the next Tick.
 */
using System.Linq;
using BepInEx.Configuration;
using Solbero;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class PersistentGatewayLinksTuningTests
    {
        /// <summary>
        /// The given state is stored in the door's ZDO before the Door component is added; the
        /// tests vary it to change whether a door can be bridged.
        /// </summary>
        internal static Door Door(Vector3 offset, int state = 0)
        {
            GameObject go = new GameObject("wood_door");
            go.transform.position = CombatKit.Origin + offset;
            go.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_state, state);
            return go.AddComponent<Door>();
        }

        internal static Frithstone Stone(Vector3 offset)
        {
            GameObject go = new GameObject("frithstone");
            go.transform.position = CombatKit.Origin + offset;
            return go.AddComponent<Frithstone>();
        }

        private static NavMeshLinkData[] LinksAt(Door door)
        {
            // XZ distance ignores height, and 4 m reaches both link ends, which lie 1.85 m from
            // the door.
            return NavMesh.ActiveLinks.Where(l => Utils.DistanceXZ(l.startPosition, door.transform.position) < 4f).ToArray();
        }

        [Fact]
        public void ShutDoorInAFrithKeepsOneCentrelineLinkPerSettlerAgentType()
        {
            Frithstone stone = Stone(new Vector3(0f, 0f, -300f));
            Door door = Door(new Vector3(5f, 0f, -300f));
            try
            {
                Assert.True(GatewayLinks.Bridgeable(door)); // stock: shut, no resident near
                // A second bridge with the same key adds nothing; the exact agent-type list below
                // would fail on duplicates.
                GatewayLinks.TryBridge(door, door.GetInstanceID());
                GatewayLinks.TryBridge(door, door.GetInstanceID());
                NavMeshLinkData[] links = LinksAt(door);
                Assert.Equal(new[] { 1, 8 }, links.Select(l => l.agentTypeID).OrderBy(i => i).ToArray());
                foreach (NavMeshLinkData link in links)
                {
                    // Ends 1.85 m either side along Z make a 3.7 m crossing through the door's
                    // centre.
                    Assert.Equal(door.transform.position + new Vector3(0f, 0f, 1.85f), link.startPosition);
                    Assert.Equal(door.transform.position + new Vector3(0f, 0f, -1.85f), link.endPosition);
                    Assert.Equal(0f, link.width);
                    Assert.True(link.bidirectional);
                }
                GatewayLinks.Clear();
                Assert.Empty(LinksAt(door));
            }
            finally { GatewayLinks.Clear(); CombatKit.Destroy(stone, door); }
        }

        [Fact]
        public void DoorsOutsideCoverageKeepTheStockRuleAndWorkAreasOrTheSwitchDecide()
        {
            Frithstone stone = Stone(new Vector3(0f, 0f, -400f));
            // Owner 77 is shared with the marked work area below.
            stone.OwnerId = 77L;
            Door outside = Door(new Vector3(100f, 0f, -400f), 1);
            Door field = Door(new Vector3(0f, 0f, -480f));
            SettlerAI resident = CombatKit.Settler(SettlerRole.Farmer, new Vector3(102f, 0f, -400f));
            // The anchor sits on the field door with a 5 m radius, so that door lies inside the
            // area.
            WorkArea.Marked area = new WorkArea.Marked { OwnerId = 77L, Role = SettlerRole.Farmer, Anchor = new WorkAnchor { Position = field.transform.position, Radius = 5f } };
            ConfigEntry<bool> enabled = CombatKit.Setting<bool>("Movement", "PersistentFrithDoorNavLinks");
            try
            {
                GatewayLinks.TryBridge(outside, outside.GetInstanceID()); // stock bridge, its report reworded
                Assert.Contains(" as a gateway; a route across it ", GatewayLinks.LastReport);
                // A stock bridge links agent type 1 only, unlike the two types inside coverage.
                Assert.Equal(new[] { 1 }, LinksAt(outside).Select(l => l.agentTypeID).ToArray());
                outside.SetState(0);
                // At state 0 the stock rule no longer bridges this door.
                Assert.False(GatewayLinks.Bridgeable(outside));

                // Before the area is marked, the field door 80 m from the stone cannot be bridged.
                Assert.False(GatewayLinks.Bridgeable(field));
                WorkArea.MarkedAreas.Add(area);
                GalmeRex.Example.Host.RunFrames(1, 5.5f); // past the door eligibility and work-area anchor caches
                Assert.True(GatewayLinks.Bridgeable(field));
                GatewayLinks.TryBridge(field, field.GetInstanceID());
                Assert.Equal(2, LinksAt(field).Length);

                enabled.Value = false;
                // With the switch off, the next Tick removes links already made.
                GatewayLinks.Tick();
                Assert.Empty(LinksAt(field));
            }
            finally
            {
                enabled.Value = true;
                WorkArea.MarkedAreas.Remove(area);
                GatewayLinks.Clear();
                CombatKit.Destroy(stone, outside, field, resident);
            }
        }
    }
}
