// Stand-in for Solbero's settlement panel (Solbero.UI.SolberoGui): a tab bar over one body per tab
// for the panel's Frithstone (opened by using the stone), the open tab, and the static helpers it
// builds lists, grids, notes and buttons with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Solbero.UI
{
    public class SolberoGui : MonoBehaviour
    {
        /// <summary>A tab the panel shows, named by its localisation key.</summary>
        public sealed class TabDef
        {
            public TabDef(string labelKey) { LabelKey = labelKey; }
            public string LabelKey { get; }
        }

        public static readonly TabDef[] Tabs = { new TabDef("$inn_panel_tab_residents"), new TabDef("$inn_panel_tab_stock"), new TabDef("$inn_panel_tab_jobs") };
        public static readonly Color ChosenColor = new Color(1f, 0.8f, 0.3f, 1f);

        private Transform _tabBar;
        private Transform _body;
        private readonly List<Button> _tabButtons = new List<Button>();
        private readonly List<Transform> _tabBodies = new List<Transform>();
        private readonly List<TabDef> _shown = new List<TabDef>();
        /// <summary>Full-panel screens (a resident's page) shown instead of a tab body.</summary>
        private readonly List<Transform> _screenBodies = new List<Transform>();
        private int _open = -1;
        /// <summary>The button under the pointer, whose tooltip shows.</summary>
        private Button _over;
        private Frithstone _frithstone;

        /// <summary>The panel, made the first time a stone opens it.</summary>
        public static SolberoGui Instance { get; private set; }

        /// <summary>Shows the panel for the stone: its tabs built afresh, the first one open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SolberoGui Open(Frithstone stone)
        {
            if (Instance == null) Instance = new GameObject("SolberoGui").AddComponent<SolberoGui>();
            Instance._frithstone = stone;
            Instance.gameObject.SetActive(true);
            Instance.BuildTabs();
            Instance.OpenTab(0);
            return Instance;
        }

        private void Awake()
        {
            _tabBar = Rect("TabBar", transform);
            _body = Rect("Body", transform);
        }

        /// <summary>Makes one button and one (hidden) body per tab.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildTabs()
        {
            foreach (Transform child in _tabBar.Cast<Transform>().Concat(_body.Cast<Transform>()).ToList()) Destroy(child.gameObject);
            _tabButtons.Clear();
            _tabBodies.Clear();
            _shown.Clear();
            foreach (TabDef tab in Tabs)
            {
                int index = _shown.Count;
                _shown.Add(tab);
                _tabButtons.Add(Press(_tabBar, Localization.instance.Localize(tab.LabelKey), 120f, 32f, () => OpenTab(index)));
                Transform body = Rect(tab.LabelKey.TrimStart('$') + "_body", _body);
                body.gameObject.SetActive(false);
                _tabBodies.Add(body);
            }
        }

        /// <summary>Shows the tab's body and marks its button; screens close.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenTab(int index)
        {
            foreach (Transform screen in _screenBodies) screen.gameObject.SetActive(false);
            for (int i = 0; i < _tabBodies.Count; i++) _tabBodies[i].gameObject.SetActive(i == index);
            _open = index;
            _over = null;
            Refresh();
        }

        /// <summary>Brings the panel up to date: the open tab's button is marked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            for (int i = 0; i < _tabButtons.Count; i++) Chosen(_tabButtons[i], i == _open);
        }

        private static RectTransform Rect(string name, Transform parent, params Type[] components)
        {
            GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>A scrolling list under parent, rows spacing apart; returns its content.</summary>
        public static Transform Scroller(Transform parent, float spacing)
        {
            return Rect("Content", Rect("Scroll", parent));
        }

        /// <summary>A grid of columns cells of width by height under parent.</summary>
        public static Transform Grid(Transform parent, int columns, float cellWidth, float cellHeight)
        {
            return Rect("Grid", parent);
        }

        /// <summary>A line of text under parent.</summary>
        public static Text Note(Transform parent, string text)
        {
            Text note = Rect("Note", parent, typeof(Text)).GetComponent<Text>();
            note.text = text;
            return note;
        }

        /// <summary>A labelled button of width by height under parent that runs onClick.</summary>
        public static Button Press(Transform parent, string label, float width, float height, Action onClick)
        {
            RectTransform rect = Rect("Button", parent, typeof(Image), typeof(Button), typeof(LayoutElement));
            rect.sizeDelta = new Vector2(width, height);
            LayoutElement layout = rect.GetComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.preferredHeight = height;
            Button button = rect.GetComponent<Button>();
            button.targetGraphic = rect.GetComponent<Image>();
            Rect("Label", rect, typeof(Text));
            Say(button, label);
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>Marks the button as the chosen one (its label in the highlight colour) or not.</summary>
        public static void Chosen(Button button, bool chosen)
        {
            Text label = button != null ? button.GetComponentInChildren<Text>() : null;
            if (label != null) label.color = chosen ? ChosenColor : Color.white;
        }

        /// <summary>Writes the button's label.</summary>
        public static void Say(Button button, string text)
        {
            Text label = button != null ? button.GetComponentInChildren<Text>() : null;
            if (label != null) label.text = text;
        }
    }
}
