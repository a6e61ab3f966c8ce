/*
 * Tests the lumberjack job's chop aiming, its gathering of loose drops and how it gives up on
 * targets it can't reach. Box adds child box colliders that shape a trunk, a canopy or a log.
 * ChopTarget wraps the object so that both job._aim and its ClosestPoint can be checked. When the
 * target sits well above the ground the settler stands on, Chop and GatherLoose both drop it after
 * a wait and reset the scan timers.
 */
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class LumberjackFlowRepairTuningTests
    {
        static ItemDrop.ItemData Item(string name)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            return item;
        }

        /// <summary>
        /// Each part is a child of parent, so a ChopTarget built from parent sees every box; the
        /// position is in world space.
        /// </summary>
        static BoxCollider Box(GameObject parent, Vector3 center, Vector3 size)
        {
            var go = new GameObject("part");
            go.transform.SetParent(parent.transform);
            go.transform.position = center;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        [Fact]
        public void ChopAimsAtTrunkAtChestHeightAndMakesAxeCurrent()
        {
            var tree = new GameObject("Beech");
            tree.AddComponent<TreeBase>();
            // The trunk box spans x from -0.3 to 0.3 and y from 0 to 8. The canopy box below it
            // spans x from -0.5 to 4.5 and y from 4 to 8.
            Box(tree, new Vector3(0, 4, 0), new Vector3(0.6f, 8, 0.6f));
            Box(tree, new Vector3(2, 6, 0), new Vector3(5, 4, 5));
            var log = new GameObject("log");
            log.AddComponent<TreeLog>();
            Box(log, new Vector3(3, 5, 0), new Vector3(2, 1, 1));
            var go = new GameObject("settler");
            try
            {
                go.transform.position = new Vector3(6, 5, 0);
                var body = go.AddComponent<Humanoid>();
                var settler = go.AddComponent<SettlerController>();
                settler._body = body;
                var club = Item("club");
                body.EquipItem(club);
                var axe = Item("axe");
                var target = new ChopTarget(tree);
                var job = new LumberjackJob { _tree = target };

                job.Chop(settler, axe);

                // The aim lands on the trunk face toward the settler, at x 0.3 and 1.1 above the
                // tree's base. This holds even though the settler stands at y 5 and the canopy is
                // nearer.
                Assert.Equal(new Vector3(0.3f, 1.1f, 0), job._aim);
                Assert.Same(axe, body.GetCurrentWeapon());
                Assert.False(club.m_equipped);
                // ClosestPoint still uses every box: from (6,5,0) the nearest point is the canopy
                // edge at x 4.5.
                Assert.Equal(new Vector3(4.5f, 5, 0), target.ClosestPoint(go.transform.position));

                job._tree = new ChopTarget(log);
                job.Chop(settler, axe);
                // The log box spans x from 2 to 4 and y from 4.5 to 5.5, so for a log the aim is
                // simply the point closest to the settler.
                Assert.Equal(new Vector3(4, 5, 0), job._aim);
            }
            finally { Object.Destroy(go); Object.Destroy(tree); Object.Destroy(log); }
        }

        [Fact]
        public void GatherLoosePrimesFelledSiteAndTakesOwnDropInsideCollectionArea()
        {
            var felled = new GameObject("felled");
            felled.AddComponent<TreeBase>();
            // Deactivating the tree makes it count as felled for GatherLoose.
            felled.SetActive(false);
            var drop = new GameObject("wood").AddComponent<ItemDrop>();
            drop.transform.position = new Vector3(6, 0, 6);
            var other = new GameObject("wood2").AddComponent<ItemDrop>();
            var go = new GameObject("settler");
            try
            {
                go.transform.position = new Vector3(6, 0, 5);
                var settler = go.AddComponent<SettlerController>();
                var job = new LumberjackJob { _tree = new ChopTarget(felled), _treeLastSeenAt = new Vector3(5, 0, 5), _loose = drop };
                Assert.False(settler.Collectable(drop, false));

                job.GatherLoose(settler);

                Assert.True(job._sites.Covers(new Vector3(5, 0, 5)));
                Assert.Equal(0f, settler._nextDropScan);
                Assert.Null(job._loose);
                Assert.True(settler._inv.ContainsItem(drop.m_itemData));
                // The second drop sits at the origin, outside the area marked around (5,0,5), so
                // it stays out of reach.
                Assert.False(settler.Collectable(other, false));
            }
            finally { Object.Destroy(go); Object.Destroy(felled); Object.Destroy(drop.gameObject); Object.Destroy(other.gameObject); }
        }
            [Fact]
        public void ElevatedLogAndDropAreAbandonedAfterDwellAtLowerGround()
        {
            var high = new Vector3(0, 20, 0);
            var log = new GameObject("log");
            log.AddComponent<TreeLog>();
            log.transform.position = high;
            var drop = new GameObject("wood");
            drop.transform.position = high;
            drop.AddComponent<ZNetView>();
            var loose = drop.AddComponent<ItemDrop>();
            var go = new GameObject("settler");
            try
            {
                NavMesh.Ground.Add(new Vector3(1, 14, 0));
                go.transform.position = new Vector3(1, 14, 0);
                var settler = go.AddComponent<SettlerController>();
                var chopper = new LumberjackJob { _tree = new ChopTarget(log) };
                var gatherer = new LumberjackJob { _loose = loose };

                chopper.Chop(settler, Item("axe"));
                gatherer.GatherLoose(settler);
                Assert.NotNull(chopper._tree);
                Assert.Same(loose, gatherer._loose);
                Assert.False(settler._holding);

                // This advances time so that the wait at the lower ground runs out. The log and
                // the drop are 6 m above the ground point registered at y 14.
                Host.RunFrames(1, 3f);
                chopper.Chop(settler, Item("axe"));
                gatherer.GatherLoose(settler);

                Assert.Null(chopper._tree);
                Assert.Null(gatherer._loose);
                Assert.Contains(loose, settler._dropBlacklist);
                Assert.True(settler._holding);
                Assert.Equal(0f, settler._nextChopScan);
                // Both scan timers are reset to 0, as in the gathering test.
                Assert.Equal(0f, settler._nextDropScan);
            }
            finally { NavMesh.Ground.Clear(); Object.Destroy(go); Object.Destroy(log); Object.Destroy(drop); }
        }
    }
}
