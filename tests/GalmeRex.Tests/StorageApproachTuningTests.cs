/*
 * Tests how settlers pick and use a standing post next to storage and machines. SearchStoragePost
 * replaces a stock post the settler cannot reach, caches failures, and places chest posts on the
 * settler's floor at half reach, while drawers keep Solbero's own geometry.
 * ItemDrawerBridge.CanReach checks horizontal and vertical reach separately. Approach sets the AI
 * target and stop distance, and DriveAI walks the last leg to a chest post before invalidating it.
 * Objects are tracked in _made and destroyed in finally.
 */
using System.Collections.Generic;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class StorageApproachTuningTests
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        private GameObject Make(string name, Vector3 at, params System.Type[] components)
        {
            GameObject go = new GameObject(name, components);
            go.transform.position = at;
            _made.Add(go);
            return go;
        }

        /// <summary>
        /// Character is added before the AI and controller, and the AI's _controller link is set by
        /// hand.
        /// </summary>
        internal static SettlerController Settler(GameObject go)
        {
            go.AddComponent<Character>();
            SettlerAI ai = go.AddComponent<SettlerAI>();
            SettlerController settler = go.AddComponent<SettlerController>();
            ai._controller = settler;
            return settler;
        }

        private void Clean() { foreach (GameObject go in _made) Object.Destroy(go); }

        /// <summary>
        /// Positions count as equal within 0.01 m.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) { Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + " got " + actual); }

        [Fact]
        public void ChestSearchReplacesUnroutableStockPostWithReachableSide()
        {
            try
            {
                GameObject chest = Make("chest", Vector3.zero, typeof(Container), typeof(BoxCollider));
                SettlerController settler = Settler(Make("settler", new Vector3(-5, 0, 0)));
                // Stock takes the +X post behind the chest; the chest itself blocks the way there.
                Assert.True(settler.SearchStoragePost(chest, out Vector3 post));
                // The chest is at the origin and the settler at x -5. The reachable post is on the
                // settler's side, 1.6 m from the chest.
                Near(new Vector3(-1.6f, 0, 0), post);
            }
            finally { Clean(); }
        }

        [Fact]
        public void FailedChestSearchIsServedFromCacheWhileNothingMoves()
        {
            try
            {
                GameObject chest = Make("chest", Vector3.zero, typeof(Container));
                // A thin wall at x -3, 20 m long in Z, stands between settler and chest so that no
                // post can be routed to.
                Make("wall", new Vector3(-3, 0, 0), typeof(BoxCollider)).transform.localScale = new Vector3(0.2f, 4f, 20f);
                SettlerController settler = Settler(Make("settler", new Vector3(-5, 0, 0)));
                Assert.False(settler.SearchStoragePost(chest, out Vector3 post));
                // The failed search still outputs the stock post at +1.6 on X.
                Near(new Vector3(1.6f, 0, 0), post); // the stock (rejected) post
                Assert.False(settler.SearchStoragePost(chest, out post));
                Assert.Equal(Vector3.zero, post); // cached failure: the stock search did not run
            }
            finally { Clean(); }
        }

        [Fact]
        public void StockCandidatesUseSettlerFloorAndHalfReachButNotForDrawers()
        {
            try
            {
                // The chest is raised to y 2 and the settler stands at y 0. The post must lie at
                // the settler's floor height, 1.6 m toward the settler.
                GameObject chest = Make("chest", new Vector3(0, 2, 0), typeof(Container));
                SettlerController settler = Settler(Make("settler", new Vector3(3, 0, 0)));
                Assert.True(settler.SearchStoragePost(chest, out Vector3 post));
                Near(new Vector3(1.6f, 0, 0), post);
                GameObject drawer = Make("drawer", new Vector3(0, 2, 10), typeof(kg_ItemDrawers.DrawerComponent));
                settler.transform.position = new Vector3(3, 0, 10);
                Assert.True(settler.SearchStoragePost(drawer, out post));
                // Under the same layout, the drawer post keeps the drawer's height of 2 and lies 2
                // m toward the settler.
                Near(new Vector3(2, 2, 10), post); // drawers keep Solbero's own post geometry
            }
            finally { Clean(); }
        }

        [Fact]
        public void DrawerReachMeasuresHorizontalAndVerticalReachApart()
        {
            try
            {
                SettlerController settler = Settler(Make("settler", Vector3.zero));
                GameObject drawer = Make("drawer", new Vector3(3.1f, 2.5f, 0), typeof(kg_ItemDrawers.DrawerComponent));
                ItemDrawerBridge.Target target = new ItemDrawerBridge.Target { Drawer = drawer.GetComponent<kg_ItemDrawers.DrawerComponent>() };
                // The drawer is 3.1 m away horizontally and 2.5 m up. The straight-line distance
                // is about 3.98, beyond 3.2, yet it is reachable because the two directions are
                // measured apart. At 5 m up it is not.
                Assert.True(ItemDrawerBridge.CanReach(settler, target, 3.2f));
                drawer.transform.position = new Vector3(3.1f, 5f, 0);
                Assert.False(ItemDrawerBridge.CanReach(settler, target, 3.2f));
            }
            finally { Clean(); }
        }

        [Fact]
        public void ApproachGoesStraightToDrawersToChestPostsAndToMachineSides()
        {
            try
            {
                SettlerController settler = Settler(Make("settler", Vector3.zero));
                SettlerAI ai = settler.Ai;
                settler.Approach(Make("drawer", new Vector3(4, 2, 6), typeof(kg_ItemDrawers.DrawerComponent)), 1.5f, true);
                // The target is the drawer's position dropped to y 0, and the stop distance is
                // 0.45 rather than the 1.5 that was passed in.
                Assert.Equal(new Vector3(4, 0, 6), ai._requestedTarget);
                Assert.Equal(0.45f, ai._stopDistance);

                GameObject chest = Make("chest", new Vector3(0, 0, 5), typeof(Container));
                settler.Approach(chest, 1f, false);
                Assert.True(settler._storagePostValid);
                Assert.Same(chest, settler._storagePostTarget);
                // Approaching the chest stores a valid post for that chest, and the AI heads to
                // that stored post.
                Assert.Equal(settler._storagePost, ai._requestedTarget);

                settler.transform.position = new Vector3(5, 0, 0);
                settler.Approach(Make("smelter", Vector3.zero, typeof(Smelter)), 1f, true);
                // The smelter is at the origin and the settler at x 5, so the target is 1.4 m out
                // on the settler's side.
                Near(new Vector3(1.4f, 0, 0), ai._requestedTarget);
                Assert.Equal(0.45f, ai._stopDistance);
            }
            finally { Clean(); }
        }

        [Fact]
        public void FinalLegStepsStraightToChestPostThenInvalidatesIt()
        {
            try
            {
                GameObject go = Make("settler", Vector3.zero);
                SettlerController settler = Settler(go);
                SettlerAI ai = settler.Ai;
                GameObject chest = Make("chest", new Vector3(4.5f, 0, 0), typeof(Container));
                // A valid chest post is set by hand, with the requested target on it and running
                // on.
                settler._storagePostValid = true;
                settler._storagePostTarget = chest;
                settler._storagePost = new Vector3(1, 0, 0);
                ai._requestedTarget = new Vector3(1, 0, 0);
                ai._run = true;
                // On the final leg, DriveAI reports true and walks rather than runs, moving along
                // +X toward the post.
                Assert.True(ai.DriveAI(0.1f));
                Assert.True(go.GetComponent<Character>().GetWalk()); // MoveAndAvoid(.., 0.25, run: false)
                Near(new Vector3(1, 0, 0), go.GetComponent<Character>().GetMoveDir());

                // The settler is now 0.1 m from the post but 3.6 m from the chest.
                go.transform.position = new Vector3(0.9f, 0, 0); // at the post, chest still out of reach
                settler._storagePostExpires = 99f;
                ai.DriveAI(0.1f);
                // Standing at the post without reaching the chest clears the post and resets its
                // expiry to 0.
                Assert.False(settler._storagePostValid);
                Assert.Equal(0f, settler._storagePostExpires);
            }
            finally { Clean(); }
        }
    }
}
