/*
 * Tests for marking trees "Never Cut" with Ctrl+E. A Scene fixture builds a frithstone owned by
 * player 7, a Beech tree with its network view, and player 7 hovering that tree as the local
 * player. Each test drives input through the player's private Update method or the Hud's private
 * UpdateCrosshair method. It then reads the tree ZDO flag, player messages, log lines or impact
 * hits. The flag key is shared with the falling-log check, so marking a tree also spares it from
 * log damage.
 */
using System;
using System.Linq;
using System.Reflection;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class TreeNeverCutTuningTests
    {
        /// <summary>
        /// The ZDO bool key that holds the mark.
        /// </summary>
        const string Key = "inn_lagfix_never_cut";

        sealed class Scene : IDisposable
        {
            public readonly Player Player;
            public readonly GameObject Tree, Frith;

            public Scene()
            {
                Frith = new GameObject("frith");
                // The frithstone owner ID matches the player ID, so the tree at (5,0,5) counts as
                // inside the player's frith.
                Frith.AddComponent<Frithstone>().OwnerId = 7L;
                Tree = new GameObject("Beech");
                Tree.transform.position = new Vector3(5, 0, 5);
                Tree.AddComponent<ZNetView>();
                Tree.AddComponent<TreeBase>();
                var go = new GameObject("player");
                go.AddComponent<ZNetView>();
                Player = go.AddComponent<Player>();
                Player.m_playerID = 7L;
                Player.m_hovering = Tree;
                Player.m_localPlayer = Player;
            }

            public ZDO TreeZdo => Tree.GetComponent<ZNetView>().GetZDO();

            public void PressCtrlE()
            {
                // Releases E first so that the following press registers as a fresh key-down, even
                // if a previous press left E held.
                Input.SetKey(KeyCode.E, false);
                Input.SetKey(KeyCode.LeftControl, true);
                Input.SetKey(KeyCode.E, true);
                typeof(Player).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Player, null);
            }

            public void Dispose()
            {
                // Releases both keys so later tests in the collection do not see them held.
                Input.SetKey(KeyCode.E, false);
                Input.SetKey(KeyCode.LeftControl, false);
                UnityEngine.Object.Destroy(Player.gameObject); UnityEngine.Object.Destroy(Tree); UnityEngine.Object.Destroy(Frith);
            }
        }

        [Fact]
        public void CtrlEOnTreeTogglesNeverCutThroughOwnerRpc()
        {
            using (var scene = new Scene())
            {
                // A lumberjack job that is already targeting the tree; marking must clear that
                // target.
                var job = new LumberjackJob { _tree = new ChopTarget(scene.Tree) };

                scene.PressCtrlE();
                Assert.True(scene.TreeZdo.GetBool(Key));
                Assert.Equal("Never Cut", scene.Player.Messages.Last());
                Assert.Null(job._tree);

                // A second press clears the flag again, which shows the key acts as a toggle.
                scene.PressCtrlE();
                Assert.False(scene.TreeZdo.GetBool(Key));
                Assert.Equal("Lumberjacks may cut this tree again", scene.Player.Messages.Last());
            }
        }

        [Fact]
        public void TreeOutsideFrithIsManagedInsideAllowedLumberjackWorkArea()
        {
            using (var scene = new Scene())
            {
                var settler = new GameObject("lumberjack").AddComponent<SettlerController>();
                try
                {
                    // Moves the tree 60 units from the frithstone at the origin. Only the
                    // lumberjack's work area of radius 10, centred on the tree, covers it.
                    scene.Tree.transform.position = new Vector3(60, 0, 0);
                    settler.transform.position = new Vector3(10, 0, 0);
                    settler.CurrentRole = SettlerRole.Lumberjack;
                    var area = new WorkAnchor { Position = new Vector3(60, 0, 0), Radius = 10f };
                    settler._workAnchors.Add(area);

                    scene.PressCtrlE();
                    Assert.True(scene.TreeZdo.GetBool(Key));

                    // Once the area is forbidden and a host frame of 0.5 s has run, the toggle is
                    // refused and the flag stays set rather than flipping off.
                    area.Forbidden = true;
                    GalmeRex.Example.Host.RunFrames(1, 0.5f);
                    scene.PressCtrlE();
                    Assert.True(scene.TreeZdo.GetBool(Key));
                }
                finally { UnityEngine.Object.Destroy(settler.gameObject); }
            }
        }

        [Fact]
        public void OwnerRejectsToggleFromPeerThatDoesNotOwnTheRequester()
        {
            using (var scene = new Scene())
            {
                // The requester's ZDO is now owned by peer 99, not by player 7, so the toggle is
                // rejected and logged.
                scene.Player.GetComponent<ZNetView>().GetZDO().SetOwner(99L);
                scene.PressCtrlE();
                Assert.False(scene.TreeZdo.GetBool(Key));
                Assert.True(HostFixture.Logged("[NEVER-CUT] Rejected unmanaged tree toggle for requester=7."));
            }
        }

        [Fact]
        public void HoverTextShowsHintOnceAndStateOfMarkedTree()
        {
            using (var scene = new Scene())
            {
                var hud = new GameObject("hud").AddComponent<Hud>();
                hud.m_hoverName = hud.gameObject.AddComponent<UnityEngine.UI.Text>();
                try
                {
                    var update = typeof(Hud).GetMethod("UpdateCrosshair", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The text is not reset between calls, so each call must rebuild the hint
                    // rather than append to what is already there.
                    hud.m_hoverName.text = "Beech";
                    update.Invoke(hud, new object[] { scene.Player, 0f });
                    Assert.Equal("Beech\n[<color=yellow><b>Ctrl+E</b></color>] Never Cut", hud.m_hoverName.text);

                    scene.TreeZdo.Set(Key, true);
                    update.Invoke(hud, new object[] { scene.Player, 0f });
                    // Calling twice after marking proves that the hint appears only once. The
                    // state line appears alongside an "Allow Cutting" hint.
                    update.Invoke(hud, new object[] { scene.Player, 0f });
                    Assert.Equal("Beech\n[<color=yellow><b>Ctrl+E</b></color>] Allow Cutting\n<color=#d99a76>Never Cut by Solbero lumberjacks</color>", hud.m_hoverName.text);
                }
                finally { UnityEngine.Object.Destroy(hud.gameObject); }
            }
        }

        [Fact]
        public void FallingLogDoesNotDamageNeverCutTree()
        {
            var log = new GameObject("log");
            log.AddComponent<TreeLog>();
            var impact = log.AddComponent<ImpactEffect>();
            var tree = new GameObject("Beech");
            tree.AddComponent<ZNetView>();
            tree.AddComponent<TreeBase>();
            tree.AddComponent<Destructible>();
            var hit = new Collision { collider = tree.AddComponent<BoxCollider>() };
            try
            {
                // An unmarked tree takes the first hit. Once marked, a second collision adds
                // nothing, so Hits stays at one.
                impact.OnCollisionEnter(hit);
                Assert.Single(impact.Hits);

                tree.GetComponent<ZNetView>().GetZDO().Set(Key, true);
                impact.OnCollisionEnter(hit);
                Assert.Single(impact.Hits);
            }
            finally { UnityEngine.Object.Destroy(log); UnityEngine.Object.Destroy(tree); }
        }
    }
}
