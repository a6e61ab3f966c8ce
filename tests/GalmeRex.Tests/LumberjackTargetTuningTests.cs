/*
 * Covers how LumberjackJob.FindTree chooses and keeps a target for a lumberjack whose 100 m work
 * anchor sits at the origin. A standing tree at 15 m beats a log at 80 m, but a log at 22 m is
 * chosen over that tree. A tree whose ZDO carries the inn_lagfix_never_cut flag fails Choppable,
 * is not picked, and is dropped by HoldingUsableTree when it is already held. A tree with a built
 * piece on it stays in the scan only while the General Enabled setting is true.
 */
using GalmeRex.Example;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class LumberjackTargetTuningTests
    {
        static SettlerController Lumberjack()
        {
            var settler = new GameObject("lumberjack").AddComponent<SettlerController>();
            settler.CurrentRole = SettlerRole.Lumberjack;
            settler._workAnchors.Add(new WorkAnchor { Position = Vector3.zero, Radius = 100f });
            return settler;
        }

        static GameObject At<T>(string name, float x) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0, 0);
            // Each object gets a ZNetView so that its ZDO can carry flags such as the never-cut
            // one.
            go.AddComponent<ZNetView>();
            go.AddComponent<T>();
            return go;
        }

        [Fact]
        public void NearerStandingTreeBeatsDistantLogButNotANearOne()
        {
            var settler = Lumberjack();
            var tree = At<TreeBase>("tree", 15f);
            var log = At<TreeLog>("log", 80f);
            try
            {
                var job = new LumberjackJob();
                job.FindTree(settler, 2);
                Assert.Same(tree, job._tree.GameObject);

                log.transform.position = new Vector3(22, 0, 0);
                job.FindTree(settler, 2);
                Assert.Same(log, job._tree.GameObject);
            }
            finally { Object.Destroy(settler.gameObject); Object.Destroy(tree); Object.Destroy(log); }
        }

        [Fact]
        public void NeverCutTreeIsNeitherChosenNorKept()
        {
            var settler = Lumberjack();
            var tree = At<TreeBase>("tree", 15f);
            try
            {
                tree.GetComponent<ZNetView>().GetZDO().Set("inn_lagfix_never_cut", true);
                var job = new LumberjackJob();
                Assert.False(settler.Choppable(tree, 2, 0));
                job.FindTree(settler, 2);
                Assert.Null(job._tree);

                job._tree = new ChopTarget(tree);
                job._treeLastSeenAt = new Vector3(15, 0, 0);
                Assert.False(job.HoldingUsableTree());
                Assert.Null(job._tree);
                // Dropping the tree also resets its last-seen position to zero.
                Assert.Equal(Vector3.zero, job._treeLastSeenAt);
            }
            finally { Object.Destroy(settler.gameObject); Object.Destroy(tree); }
        }

        [Fact]
        public void PieceBuiltOnTreeStaysInLumberjackScanWhilePluginEnabled()
        {
            var enabled = Host.GalmeRex.Config.Bind("General", "Enabled", true, "");
            var settler = Lumberjack();
            var tree = At<TreeBase>("tree", 15f);
            var piece = new GameObject("platform").AddComponent<Piece>();
            try
            {
                // The piece has a creator id and sits 2 m above and 1 m beside the tree at
                // (15,0,0), so CarriesSomethingBuilt reports it.
                piece.m_creator = 7L;
                piece.transform.position = new Vector3(15, 2, 1);
                Assert.True(ChopTarget.CarriesSomethingBuilt(tree.GetComponent<TreeBase>()));
                var job = new LumberjackJob();
                job.FindTree(settler, 2);
                Assert.Same(tree, job._tree.GameObject);

                // Turning the plugin off removes the tree from the scan; finally restores the
                // setting to true for later tests in the collection.
                enabled.Value = false;
                job.FindTree(settler, 2);
                Assert.Null(job._tree);
            }
            finally { enabled.Value = true; Object.Destroy(settler.gameObject); Object.Destroy(tree); Object.Destroy(piece.gameObject); }
        }
    }
}
