/*
 * Tests the Stations tab of the frith panel. The constructor makes the local player, id 42, and a
 * frith owned by 42, both at the origin. Each test spawns station pieces and runs one host frame
 * so the scene registry lists them. It then opens the panel on Stock and picks tab 2. Tests cover
 * which stations become tiles and in what order, their distance labels, toggling a station's use,
 * and blocking players who cannot manage the frith. Every created object, the GUI root included,
 * is kept in _made and destroyed in Dispose, which also restores the previous local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solbero;
using Solbero.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>Player 42 is local at the origin, where it founded a frith; using the stone opens the
    /// panel for that frith.</summary>
    [Collection("Host")]
    public class FrithStationsTabTuningTests : IDisposable
    {
        /// <summary>
        /// Holds every object the tests create, including the GUI root added when the panel opens.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Captured before the constructor swaps in the test player, so Dispose can put it back.
        /// </summary>
        private readonly Player _oldLocal = Player.m_localPlayer;
        private readonly Player _player;
        private readonly Frithstone _frith;
        /// <summary>
        /// Set only by OpenPanelAtStock; Child, Tab and Tiles dereference it, so they must run
        /// after that call.
        /// </summary>
        private SolberoGui _gui;

        public FrithStationsTabTuningTests()
        {
            _player = Make("player", Vector3.zero, typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            _player.m_playerID = 42L;
            Player.m_localPlayer = _player;
            _frith = Make("frith", Vector3.zero, typeof(ZNetView), typeof(Frithstone)).GetComponent<Frithstone>();
            // The owner id matches the player's id, which is what lets the player manage the frith
            // until a test changes the id.
            _frith.OwnerId = 42L;
        }

        /// <summary>The player uses the stone, then picks the Stock tab.</summary>
        private void OpenPanelAtStock()
        {
            // Interact must return true here, meaning using the stone opened the panel.
            Assert.True(_frith.Interact(_player, false, false));
            _gui = SolberoGui.Instance;
            _made.Add(_gui.gameObject);
            // Tab index 1 is Stock and index 2 is Stations.
            Tab(1).onClick.Invoke();
        }

        public void Dispose()
        {
            Player.m_localPlayer = _oldLocal;
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
        }

        private GameObject Make(string name, Vector3 at, params Type[] components)
        {
            GameObject go = new GameObject(name, components);
            go.transform.position = at;
            _made.Add(go);
            return go;
        }

        /// <summary>
        /// The creator defaults to the local player's id, so the piece counts as player-built. The
        /// name is also the piece name shown on its tile.
        /// </summary>
        private T Station<T>(string name, Vector3 at, long creator = 42L) where T : Component
        {
            GameObject go = Make(name, at, typeof(ZNetView), typeof(Piece), typeof(T));
            go.GetComponent<Piece>().m_creator = creator;
            go.GetComponent<Piece>().m_name = name;
            return go.GetComponent<T>();
        }

        /// <summary>
        /// Follows the path one Find per segment from the GUI root; a missing segment yields null
        /// and the next Find throws.
        /// </summary>
        private Transform Child(string path) => path.Split('/').Aggregate(_gui.transform, (t, n) => t.Find(n));
        private Button Tab(int index) => Child("TabBar").GetChild(index).GetComponent<Button>();
        /// <summary>
        /// Every button under the stations body is treated as one station tile.
        /// </summary>
        private List<Button> Tiles() => Child("Body/inn_panel_tab_stations_body").GetComponentsInChildren<Button>().ToList();
        private static string Label(Button b) => b.GetComponentInChildren<Text>().text;

        [Fact]
        public void StationsTabAfterStockListsCoveredStationsAndTogglesTheirUse()
        {
            CookingStation cook = Station<CookingStation>("$piece_cookingstation", new Vector3(12f, 0f, 0f));
            GalmeRex.Example.Host.RunFrames(1); // the scene registry publishes new stations each frame
            OpenPanelAtStock();
            Assert.Equal("inn_panel_tab_stations", Tab(2).name); // stock: Residents, Stock, Jobs
            Assert.Equal("Stations", Label(Tab(2)));

            Tab(2).onClick.Invoke();
            Transform stationsBody = Child("Body/inn_panel_tab_stations_body");
            Assert.True(stationsBody.gameObject.activeSelf);
            Assert.False(Child("Body/inn_panel_tab_stock_body").gameObject.activeSelf);
            Button tile = Tiles().Single();
            // A tile shows the piece name on one line and the whole-metre distance from the player
            // on the next.
            Assert.Equal("Piece cookingstation\n12 m", Label(tile));
            _player.transform.position = new Vector3(6f, 0f, 0f);
            // The same tile object shows the new distance after Refresh, so tiles are updated in
            // place rather than rebuilt.
            _gui.Refresh();
            Assert.Equal("Piece cookingstation\n6 m", Label(tile));
            Assert.Equal(Color.white, Tab(1).GetComponentInChildren<Text>().color); // Stock no longer counts as open

            tile.onClick.Invoke();
            Assert.True(cook.GetComponent<ZNetView>().GetZDO().GetBool("inn_lagfix_ignore_station"));
            // The tile's red channel drops to 0.61, to two decimals, once the station is ignored.
            Assert.Equal(0.61f, tile.targetGraphic.color.r, 2); // grey = ignored

            // Switching back to Stock hides the stations body again.
            Tab(1).onClick.Invoke();
            Assert.False(stationsBody.gameObject.activeSelf);
            Assert.True(Child("Body/inn_panel_tab_stock_body").gameObject.activeSelf);
        }

        [Fact]
        public void GridHoldsPlayerBuiltRefillableStationsInTheFrithNearestFirst()
        {
            Station<Smelter>("Smelter", new Vector3(0f, 0f, 20f));
            // Placed at (5, 9, 0) yet labelled 5 m, so the listed distance ignores height: a
            // straight-line measure would give about 10.3 m. A fuel item makes this fireplace
            // refillable.
            Station<Fireplace>("Hearth", new Vector3(5f, 9f, 0f)).m_fuelItem = Make("Wood", Vector3.zero, typeof(ItemDrop)).GetComponent<ItemDrop>();
            // Infinite fuel leaves nothing to refill, so this brazier gets no tile.
            Station<Fireplace>("Brazier", new Vector3(3f, 0f, 0f)).m_infiniteFuel = true;
            // Creator 0 marks a piece nobody built, so it is left out despite being only 4 m away.
            Station<CookingStation>("Wild", new Vector3(4f, 0f, 0f), creator: 0L);
            // At 80 m this station falls outside the frith, so it is left out.
            Station<CookingStation>("Far", new Vector3(80f, 0f, 0f));
            GalmeRex.Example.Host.RunFrames(1); // the scene registry publishes new stations each frame
            OpenPanelAtStock();

            Tab(2).onClick.Invoke();

            // Only the two qualifying stations remain, nearest first: 5 m before 20 m.
            Assert.Equal(new[] { "Hearth\n5 m", "Smelter\n20 m" }, Tiles().Select(Label));
        }

        [Fact]
        public void PlayerWhoCannotManageTheFrithCannotOpenTheTab()
        {
            Station<Smelter>("Smelter", new Vector3(6f, 0f, 0f));
            // Changing the player's id after the frith was made for id 42 leaves this player
            // unable to manage it.
            _player.m_playerID = 7L;
            GalmeRex.Example.Host.RunFrames(1); // the scene registry publishes new stations each frame
            OpenPanelAtStock();

            Assert.False(Tab(2).interactable);
            // Even a forced click on the disabled tab leaves Stock showing.
            Tab(2).onClick.Invoke();
            Assert.False(Child("Body/inn_panel_tab_stations_body").gameObject.activeSelf);
            Assert.True(Child("Body/inn_panel_tab_stock_body").gameObject.activeSelf);
        }
    }
}
