/*
 * These tests check the caretaker's crafting loop. With a settlement target of 50 arrows, an idle
 * caretaker fetches the 8 wood of one recipe from the chest, crafts at the bench for 3 s and
 * carries the 20 arrows as sorting cargo. They also check that a full pack abandons the craft and
 * returns the wood, that reserves, output in flight or another caretaker's claim keep a caretaker
 * idle, and that Exit returns fetched wood. The constructor swaps in a fresh ObjectDB; Dispose
 * exits every job to release its claims, removes the targets and puts back the previous ObjectDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>A settlement at Home with a fresh ObjectDB (one recipe: 20 arrows from 8 wood at a
    /// workbench), a workbench 6 m east, a chest of 30 wood 5 m west and a stock target of 50 arrows.</summary>
    [Collection("Host")]
    public class CaretakerCraftingTuningTests : IDisposable
    {
        private static readonly Vector3 Home = new Vector3(-700f, 0f, 700f);
        private const string Arrow = "$item_arrowwood", Wood = "$item_wood";
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Pairs each job with its settler so Dispose can call Exit on both, releasing claims that
        /// would otherwise outlive the test.
        /// </summary>
        private readonly List<KeyValuePair<CaretakerJob, SettlerController>> _jobs = new List<KeyValuePair<CaretakerJob, SettlerController>>();
        /// <summary>
        /// Field initialisers run before the constructor body, so this holds the ObjectDB that was
        /// current before this test made its own.
        /// </summary>
        private readonly ObjectDB _oldDb = ObjectDB.instance;
        private readonly CraftingStation _bench;
        private readonly Container _chest;

        public CaretakerCraftingTuningTests()
        {
            ObjectDB db = Make("ObjectDB", Home).AddComponent<ObjectDB>();
            _bench = Make("piece_workbench", Home + new Vector3(6f, 0f, 0f)).AddComponent<CraftingStation>();
            _bench.m_name = "$piece_workbench";
            db.m_recipes.Add(new Recipe
            {
                m_item = Drop(Arrow), m_amount = 20, m_craftingStation = _bench,
                m_resources = new[] { new Piece.Requirement { m_resItem = Drop(Wood), m_amount = 8 } }
            });
            _chest = Make("piece_chest", Home + new Vector3(-5f, 0f, 0f)).AddComponent<Container>();
            _chest.GetInventory().AddItem(CaretakerKit.Item(Wood, 30));
            // A stock target of 50 arrows gives the caretaker a reason to craft.
            SettlementProduction.Targets[Arrow] = 50;
        }

        public void Dispose()
        {
            // Jobs exit first, while the targets and the ObjectDB they refer to are still in
            // place.
            foreach (var pair in _jobs) pair.Key.Exit(pair.Value);
            SettlementProduction.Targets.Remove(Arrow);
            SettlementProduction.Targets.Remove(Wood);
            ObjectDB.instance = _oldDb;
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
        }

        private GameObject Make(string name, Vector3 at)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            _made.Add(go);
            return go;
        }

        private ItemDrop Drop(string name)
        {
            ItemDrop drop = Make(name, Vector3.zero).AddComponent<ItemDrop>();
            drop.m_itemData = CaretakerKit.Item(name, 1);
            // A stack limit of 100 lets a craft's 20 arrows form one stack.
            drop.m_itemData.m_shared.m_maxStackSize = 100;
            return drop;
        }

        /// <summary>
        /// Settlers with the same owner id see each other's claims and cargo, as the later tests
        /// show with shared ids.
        /// </summary>
        private CaretakerJob Caretaker(long owner, out SettlerController settler)
        {
            GameObject go = Make("Caretaker", Home);
            go.AddComponent<SettlerAI>();
            settler = go.AddComponent<SettlerController>();
            settler.CurrentRole = SettlerRole.Caretaker;
            settler.HomePosition = Home;
            // Tests use different owner ids, so claims from one test never reach another.
            settler.OwnerId = owner;
            CaretakerJob job = new CaretakerJob();
            _jobs.Add(new KeyValuePair<CaretakerJob, SettlerController>(job, settler));
            return job;
        }

        [Fact]
        public void IdleCaretakerFetchesCraftsAtTheBenchAndPacksTaggedOutput()
        {
            CaretakerJob job = Caretaker(1L, out SettlerController settler);
            job.Tick(settler);
            Assert.Equal("$inn_doing_caretaker_idle", settler.CurrentStatusText); // the stock Tick ran first
            job.Tick(settler);
            Assert.Equal("Fetching materials for $item_arrowwood", settler.CurrentStatusText); // stock: idle again
            Assert.Equal(Wood, job._wantedItem);
            // 8 is the wood needed by one recipe.
            Assert.Equal(8, job._remaining);

            settler.transform.position = _chest.transform.position + Vector3.right;
            job.Tick(settler);
            // Standing 1 m from the chest, the caretaker takes its 8 wood, leaving 30 - 8 = 22.
            Assert.Equal(22, _chest.GetInventory().CountItems(Wood));
            Assert.Equal("Going to craft $item_arrowwood", settler.CurrentStatusText);

            settler.transform.position = _bench.transform.position + Vector3.right;
            job.Tick(settler);
            Assert.Equal("Crafting $item_arrowwood", settler.CurrentStatusText);
            // 2.9 s is short of the 3 s craft, so the wood is still held.
            Host.RunFrames(1, 2.9f);
            job.Tick(settler);
            Assert.Equal(8, settler.Inv.CountItems(Wood)); // still at work: 3 s at the bench
            // A further 0.2 s brings the total to 3.1 s, which finishes the craft.
            Host.RunFrames(1, 0.2f);
            job.Tick(settler);
            Assert.Equal(0, settler.Inv.CountItems(Wood));
            ItemDrop.ItemData arrows = settler.Inv.GetAllItems().Single();
            Assert.Equal(Arrow, arrows.m_shared.m_name);
            Assert.Equal(20, arrows.m_stack);
            // The output is tagged as sorting cargo, so it gets carried to storage.
            Assert.Equal("1", arrows.m_customData["inn_sort_cargo"]);
        }

        [Fact]
        public void FullPackAtTheBenchAbandonsTheCraftAndReturnsTheIngredients()
        {
            CaretakerJob job = Caretaker(7L, out SettlerController settler);
            // A single slot, filled by the 8 wood, leaves no room for the arrows.
            settler.Inv = new Inventory("Settler", null, 1, 1); // the 8 wood fill it: no slot for the arrows
            settler.transform.position = _chest.transform.position + Vector3.right;
            job.Tick(settler);
            job.Tick(settler);
            Assert.Equal(8, settler.Inv.CountItems(Wood));
            settler.transform.position = _bench.transform.position + Vector3.right;
            job.Tick(settler);
            Host.RunFrames(1, 3.1f);
            job.Tick(settler);
            job.Tick(settler);
            Assert.Equal("$inn_doing_caretaker_idle", settler.CurrentStatusText); // not held at the bench: the stock Tick runs
            ItemDrop.ItemData wood = settler.Inv.GetAllItems().Single();
            Assert.Equal(8, wood.m_stack);
            // The wood comes back tagged as cargo, so sorting returns it to storage.
            Assert.Equal("1", wood.m_customData["inn_sort_cargo"]); // handed back to storage

            CaretakerJob other = Caretaker(7L, out SettlerController otherSettler);
            other.Tick(otherSettler);
            other.Tick(otherSettler);
            // A caretaker with the same owner can start the craft again, so the claim is gone.
            Assert.Equal(Wood, other._wantedItem); // the claim on the arrows was released
        }

        [Fact]
        public void ReservedIngredientsInFlightOutputAndAnotherCaretakersClaimKeepItIdle()
        {
            // With 25 wood reserved, only 30 - 25 = 5 can be used, fewer than the 8 a craft needs.
            SettlementProduction.Targets[Wood] = 25; // only 5 of the 30 wood above the reserve
            CaretakerJob job = Caretaker(2L, out SettlerController settler);
            job.Tick(settler);
            job.Tick(settler);
            Assert.Null(job._wantedItem);
            SettlementProduction.Targets.Remove(Wood);

            CaretakerJob carrier = Caretaker(3L, out SettlerController withCargo);
            // These 50 arrows already meet the target of 50, so there is nothing to craft.
            withCargo.Inv.AddItem(CaretakerKit.Item(Arrow, 50, sortCargo: true)); // on its way to storage
            job = Caretaker(3L, out settler);
            job.Tick(settler);
            job.Tick(settler);
            Assert.Null(job._wantedItem);

            CaretakerJob first = Caretaker(4L, out SettlerController firstSettler);
            // The first caretaker of owner 4 claims the craft, which keeps the second idle.
            first.Tick(firstSettler);
            job = Caretaker(4L, out settler);
            job.Tick(settler);
            job.Tick(settler);
            Assert.Null(job._wantedItem);
            first.Exit(firstSettler); // releases the claim
            // 2.1 s pass before the second caretaker tries again.
            Host.RunFrames(1, 2.1f);
            job.Tick(settler);
            job.Tick(settler);
            Assert.Equal(Wood, job._wantedItem);
        }

        [Fact]
        public void ExitReturnsFetchedIngredientsAndLeavesASortersReservationToStock()
        {
            CaretakerJob job = Caretaker(5L, out SettlerController settler);
            settler.transform.position = _chest.transform.position + Vector3.right;
            job.Tick(settler);
            job.Tick(settler);
            Assert.Equal(8, settler.Inv.CountItems(Wood));
            job.Exit(settler);
            // Exit tags the fetched wood as cargo so it gets put back.
            Assert.Equal("1", settler.Inv.GetAllItems().Single().m_customData["inn_sort_cargo"]);

            // The reservation is read as seen by some other settler, so it is counted in the
            // result.
            ZDOID other = new ZDOID(88L, 1u);
            CaretakerJob sorter = Caretaker(6L, out SettlerController sorterSettler);
            sorter._chore = CaretakerJob.Chore.SortToChest;
            sorter._sourceChest = _chest;
            sorter._target = _bench.gameObject;
            sorter._wantedItem = Wood;
            sorter._remaining = 7;
            Assert.True(sorter.Begin(sorterSettler));
            // Begin for a sorting chore reserves the 7 wood it will take from the chest.
            Assert.Equal(7, SettlementChores.BeingTakenFrom(_chest, Wood, other));
            sorter.Exit(sorterSettler);
            // Exit clears the sorter's reservation, bringing it back to 0.
            Assert.Equal(0, SettlementChores.BeingTakenFrom(_chest, Wood, other));
        }
    }
}
