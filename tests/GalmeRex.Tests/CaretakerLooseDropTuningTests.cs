/*
 * Exercises how settlers share out loose ItemDrops: cleanup claims and their wait, role priority
 * over a claimed drop, reach blocked by a collider, and leases that keep a spot claimed after
 * pickup. Every object a test builds goes through Make, which records it in _made so Dispose
 * destroys it. xUnit creates a new instance for each test, so the list never spans tests. Resident
 * gives one object a ZNetView, SettlerAI and SettlerController and sets its role and home. Loose
 * builds a one-item drop whose type defaults to Material.
 */
using System;
using System.Collections.Generic;
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>Each test works at its own spot (claims outlive a test by their 6 s lease) in a
    /// settlement whose residents live at that spot.</summary>
    [Collection("Host")]
    public class CaretakerLooseDropTuningTests : IDisposable
    {
        /// <summary>
        /// Everything Make created for the current test, destroyed together in Dispose.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public void Dispose() { foreach (GameObject go in _made) UnityEngine.Object.Destroy(go); }

        private GameObject Make(string name, Vector3 at)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            _made.Add(go);
            return go;
        }

        private SettlerController Resident(Vector3 at, SettlerRole role, Vector3 home)
        {
            GameObject go = Make(role.ToString(), at);
            go.AddComponent<ZNetView>();
            go.AddComponent<SettlerAI>();
            SettlerController settler = go.AddComponent<SettlerController>();
            settler.CurrentRole = role;
            settler.HomePosition = home;
            return settler;
        }

        /// <summary>
        /// CaretakerKit.Item always sets Material, so the type is written over afterwards; the cook
        /// test passes Consumable for its dishes.
        /// </summary>
        private ItemDrop Loose(string name, Vector3 at, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            GameObject go = Make(name, at);
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData = CaretakerKit.Item(name, 1);
            drop.m_itemData.m_shared.m_itemType = type;
            return drop;
        }

        [Fact]
        public void ResidentsShareOutLoosePilesBetweenThem()
        {
            // Distances: a stands 1 m from the pile and b 6 m; the next drop lies 8 m on the far
            // side, 14 m from b.
            Vector3 o = new Vector3(700f, 0f, -700f);
            SettlerController a = Resident(o + new Vector3(1f, 0f, 0f), SettlerRole.Caretaker, o);
            SettlerController b = Resident(o + new Vector3(6f, 0f, 0f), SettlerRole.Caretaker, o);
            ItemDrop pile = Loose("$item_wood", o);
            ItemDrop next = Loose("$item_stone", o + new Vector3(-8f, 0f, 0f));
            Host.RunFrames(1); // the scene cache sees the new drops from the next frame
            // A far target set beforehand, so the next check can show that the caretaker's target
            // was pulled back to where it stands.
            a.Ai._requestedTarget = o + new Vector3(20f, 0f, 0f);

            Assert.Null(a.FindNearestCaretakerDrop()); // stock: the pile; a new cleanup claim waits 0.4 s
            Assert.Equal(a.transform.position, a.Ai._requestedTarget); // held meanwhile
            Assert.Null(b.FindNearestCaretakerDrop()); // a stood nearer: b sets the pile aside, claims the next
            // One frame of 0.5 s passes the 0.4 s wait, so a's claim on the pile is now granted.
            Host.RunFrames(1, 0.5f);
            Assert.Same(pile, a.FindNearestCaretakerDrop());
            Assert.Same(next, b.FindNearestCaretakerDrop()); // stock: the pile (nearer)

            // The lumberjack stands 2 m from the pile and gets it on its first call, with no wait.
            SettlerController lumberjack = Resident(o + new Vector3(2f, 0f, 0f), SettlerRole.Lumberjack, o);
            Assert.Same(pile, lumberjack.FindNearestWoodDrop()); // a specialist takes the pile at once
            Assert.Null(a.FindNearestCaretakerDrop()); // the pile is the lumberjack's, the next one b's
        }

        [Fact]
        public void CaretakerPicksUpOnlyWhatItCanReachAndKeepsCollectionAreaTargets()
        {
            // The caretaker stands 2 m from the drop, and its home is 10 m away.
            Vector3 o = new Vector3(700f, 0f, -600f);
            SettlerController caretaker = Resident(o + new Vector3(2f, 0f, 0f), SettlerRole.Caretaker, o + new Vector3(10f, 0f, 0f));
            ItemDrop drop = Loose("$item_stone", o);
            // A box 0.2 m thick centred at x = 1 cuts the straight line between the caretaker at x
            // = 2 and the drop at x = 0.
            Make("wall", o + new Vector3(1f, 0f, 0f)).AddComponent<BoxCollider>().size = new Vector3(0.2f, 2f, 2f);
            CaretakerJob job = new CaretakerJob { _loose = drop };

            Assert.Equal(2f, caretaker.DistanceTo3D(drop.transform.position));
            job.CollectLoose(caretaker);
            Assert.True(drop != null); // stock: picked up through the wall (2 m <= 2.5 m)
            // Instead of picking the drop up, the caretaker is sent to walk to it.
            Assert.Equal(drop.transform.position, caretaker.Goal); // stock: sent home (10 m away)
        }

        [Fact]
        public void SweepsAndSearchesLeaveResourcesToTheirRoles()
        {
            // All four drops lie within 1 m of the hunter; only the meat should be swept up.
            Vector3 o = new Vector3(700f, 0f, -500f);
            SettlerController hunter = Resident(o, SettlerRole.Hunter, o);
            ItemDrop wood = Loose("$item_wood", o + new Vector3(1f, 0f, 0f));
            ItemDrop resin = Loose("$item_resin", o + new Vector3(0f, 0f, 0.5f));
            ItemDrop cone = Loose("$item_pinecone", o + new Vector3(0f, 0f, -1f));
            ItemDrop meat = Loose("$item_deer_meat", o + new Vector3(-1f, 0f, 0f));
            Assert.Equal(1, hunter.CollectNearbyWhere(d => true)); // stock: 4
            Assert.True(meat == null && wood != null && resin != null && cone != null);

            SettlerController lumberjack = Resident(o + new Vector3(0f, 0f, 3f), SettlerRole.Lumberjack, o);
            // From the lumberjack at z = 3 the resin is 2.5 m away, the wood about 3.16 m and the
            // cone 4 m. The lookup returns the resin even though it fails the name test, so with
            // the flag set the lumberjack's own role items count as well.
            Assert.Same(resin, lumberjack.FindNearestDropWhere(d => d.m_itemData.m_shared.m_name == "$item_wood", true)); // stock: wood

            Vector3 p = o + new Vector3(0f, 0f, 30f);
            SettlerController forager = Resident(p, SettlerRole.Forager, o);
            // Kept inactive, the branch only serves as the bush's prefab and is not a loose drop
            // itself.
            GameObject branch = Make("branch", p);
            branch.AddComponent<ItemDrop>().m_itemData = CaretakerKit.Item("$item_wood", 1);
            branch.SetActive(false);
            Pickable bush = Make("bush", p + new Vector3(2f, 0f, 0f)).AddComponent<Pickable>();
            bush.m_itemPrefab = branch;
            Assert.True(forager.PickHarvest(bush));
            // This drop lies 1 m from the harvested bush, and the other one 5 m from it on the far
            // side.
            ItemDrop ownYield = Loose("$item_wood", p + new Vector3(3f, 0f, 0f));
            ItemDrop elsewhere = Loose("$item_wood", p + new Vector3(-3f, 0f, 0f));
            // Only the drop next to the forager's own harvest is collected, although both are 3 m
            // from the forager.
            Assert.Equal(1, forager.CollectNearbyWhere(d => true)); // stock: 2
            Assert.True(ownYield == null && elsewhere != null);
        }

        [Fact]
        public void ASpecialistOfAnotherRoleLeavesAClaimedDropAlone()
        {
            Vector3 o = new Vector3(700f, 0f, -300f);
            ItemDrop wood = Loose("$item_wood", o);
            SettlerController lumberjack = Resident(o + new Vector3(5f, 0f, 0f), SettlerRole.Lumberjack, o);
            // The miner stands nearer (1 m against 5 m), so distance alone would favour it.
            SettlerController miner = Resident(o + new Vector3(-1f, 0f, 0f), SettlerRole.Miner, o);
            Assert.Same(wood, lumberjack.FindNearestWoodDrop()); // the lumberjack claims the wood (priority 3)
            Assert.Equal(0, miner.CollectNearbyWhere(d => true)); // same priority, other role: stock 1, it pockets the wood
            Assert.True(wood != null);
            Assert.Same(wood, lumberjack.FindNearestWoodDrop()); // still the lumberjack's
        }

        [Fact]
        public void TwoResidentsOfOneRoleDoNotChaseTheSameDrop()
        {
            Vector3 o = new Vector3(700f, 0f, -400f);
            CropKind carrots = new CropKind();
            carrots.DropNames.Add("$item_carrot");
            // CropCatalog.Crops is static and shared, so the added crop is removed in finally.
            CropCatalog.Crops.Add(carrots);
            try
            {
                Loose("$item_carrot", o);
                SettlerController first = Resident(o + new Vector3(5f, 0f, 0f), SettlerRole.Farmer, o);
                SettlerController second = Resident(o + new Vector3(-5f, 0f, 0f), SettlerRole.Farmer, o);
                // The farmers are 5 m either side of the carrot; the first to call claims it.
                new FarmerJob().Collect(first);
                new FarmerJob().Collect(second);
                Assert.Equal(o, first.Goal);
                // The second farmer is given no goal at all, not even a different one.
                Assert.Null(second.Goal); // stock: both walk to the carrot
            }
            finally { CropCatalog.Crops.Remove(carrots); }

            ItemDrop dish = Loose("$item_cookedmeat", o + new Vector3(0f, 0f, 20f), ItemDrop.ItemData.ItemType.Consumable);
            SettlerController cook = Resident(o + new Vector3(5f, 0f, 20f), SettlerRole.Cook, o);
            SettlerController rival = Resident(o + new Vector3(-5f, 0f, 20f), SettlerRole.Cook, o);
            // Both jobs start with the same dish already chosen.
            CookJob cookJob = new CookJob { _looseDish = dish }, rivalJob = new CookJob { _looseDish = dish };
            cookJob.CollectLoose(cook);
            rivalJob.CollectLoose(rival);
            Assert.Same(dish, cookJob._looseDish);
            Assert.Null(rivalJob._looseDish); // stock: kept, and the rival walks there too
            Assert.Null(rival.Goal);

            // Moves the cook to 1 m from the dish so that the next call picks it up rather than
            // walking.
            cook.transform.position = dish.transform.position + Vector3.right;
            cookJob.CollectLoose(cook); // picked up: the cook's lease on the pile ends 1.5 s later
            Assert.True(dish == null);
            ItemDrop next = Loose("$item_cookedmeat", o + new Vector3(1f, 0f, 20f), ItemDrop.ItemData.ItemType.Consumable);
            // Advancing 2 s is what lets the rival have a new drop only 1 m from the cook's pickup
            // spot.
            Host.RunFrames(1, 2f);
            rivalJob._looseDish = next;
            rivalJob.CollectLoose(rival);
            Assert.Same(next, rivalJob._looseDish); // stock lease (6 s): still the cook's pile
            Assert.Equal(next.transform.position, rival.Goal);
        }
    }
}
