/*
 * Checks the registry that records planner-relevant scene objects as they are created. It is
 * reached by reflection: Module is found by name in the plugin assembly, and Call invokes its
 * non-public static methods. The first test shows pickables and plants published into the scene
 * caches on each frame; only active pickables are cached, while the registry still knows inactive
 * ones, and destroyed objects drop out. The second shows chairs, beds and stations under pieces
 * and ships being found, and smelters being known.
 */
using System;
using System.Reflection;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class PlannerSceneRegistryTuningTests
    {
        /// <summary>
        /// If the type name changes, Module is null and every Call throws.
        /// </summary>
        private static readonly Type Module = typeof(Plugin).Assembly.GetType("GalmeRex.PlannerSceneRegistryTuning");

        private static object Call(string name, object[] args = null)
        {
            // Reflection writes out parameters back into args, which is why callers read args[0]
            // after the call.
            return Module.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void AwakeFedPickablesAndPlantsArePublishedEachTickActiveOnlyAndPrunedWhenDestroyed()
        {
            GameObject shown = new GameObject("Pickable_RegShown", typeof(Pickable)), hidden = new GameObject("Pickable_RegHidden", typeof(Pickable));
            GameObject sapling = new GameObject("sapling_reg", typeof(Plant), typeof(ZNetView));
            Pickable a = shown.GetComponent<Pickable>(), b = hidden.GetComponent<Pickable>();
            // The pickable is hidden only after its component exists, so it can be registered yet
            // kept out of the active-only cache.
            hidden.SetActive(false);
            try
            {
                Host.RunFrames(1);
                Assert.Contains(a, SceneObjectCache.Entry<Pickable>.Items); // stock: no entry until Solbero scans
                Assert.DoesNotContain(b, SceneObjectCache.Entry<Pickable>.Items);
                Assert.Equal(Time.unscaledTime, SceneObjectCache.Entry<Pickable>.RefreshedAt);
                Assert.True(SceneObjectCache.Entry<Pickable>.Initialized);
                Assert.Contains(sapling.GetComponent<Plant>(), SceneObjectCache.Entry<Plant>.Items);
                Assert.Contains(sapling.GetComponent<Plant>(), (Plant[])Call("KnownPlants"));
                Assert.Contains(b, (Pickable[])Call("KnownPickables")); // known even while inactive

                UnityEngine.Object.Destroy(shown);
                // The registry stops listing the object right after Destroy, while the cache drops
                // it only once the next frame publishes again.
                Assert.DoesNotContain(a, (Pickable[])Call("KnownPickables"));
                Host.RunFrames(1);
                Assert.DoesNotContain(a, SceneObjectCache.Entry<Pickable>.Items);
            }
            finally
            {
                UnityEngine.Object.Destroy(shown);
                UnityEngine.Object.Destroy(hidden);
                UnityEngine.Object.Destroy(sapling);
            }
        }

        [Fact]
        public void PiecesAndShipsFeedTheirChildStationsChairsAndBeds()
        {
            GameObject table = new GameObject("piece_table"), ship = new GameObject("ship");
            GameObject seat = new GameObject("seat", typeof(Chair)), bed = new GameObject("bed", typeof(Bed)), stove = new GameObject("stove", typeof(CookingStation));
            // The smelter has no Piece or Ship parent, yet it is still expected among the known
            // smelters.
            GameObject bench = new GameObject("bench", typeof(Chair)), smelter = new GameObject("smelter", typeof(Smelter));
            // Children are attached before Piece and Ship are added, so they are already in place
            // when those components are created.
            foreach (GameObject child in new[] { seat, bed, stove }) child.transform.SetParent(table.transform);
            bench.transform.SetParent(ship.transform);
            table.AddComponent<Piece>();
            ship.AddComponent<Ship>();
            try
            {
                // A one-slot array receives the out value. It is reset to null between calls so
                // that a stale value cannot pass the next check.
                object[] args = { null };
                Assert.True((bool)Call("TryGetKnownCookingStations", args));
                Assert.Contains(stove.GetComponent<CookingStation>(), (CookingStation[])args[0]);
                args[0] = null;
                Assert.True((bool)Call("TryGetKnownSmelters", args));
                Assert.Contains(smelter.GetComponent<Smelter>(), (Smelter[])args[0]);
                // Chairs, beds and pieces are read from the scene caches, so a frame must run
                // first to publish them.
                Host.RunFrames(1);
                Assert.Contains(seat.GetComponent<Chair>(), SceneObjectCache.Entry<Chair>.Items);
                Assert.Contains(bench.GetComponent<Chair>(), SceneObjectCache.Entry<Chair>.Items);
                Assert.Contains(bed.GetComponent<Bed>(), SceneObjectCache.Entry<Bed>.Items);
                Assert.Contains(table.GetComponent<Piece>(), SceneObjectCache.Entry<Piece>.Items);
            }
            finally
            {
                UnityEngine.Object.Destroy(table);
                UnityEngine.Object.Destroy(ship);
                // Destroying the table and the ship removes their children too, so only the
                // unparented smelter needs its own call.
                UnityEngine.Object.Destroy(smelter);
            }
        }
    }
}
