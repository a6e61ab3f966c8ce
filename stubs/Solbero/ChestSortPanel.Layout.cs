// Stand-in for Solbero's chest-rules panel layout: a column holding a header with help text,
// the material picker (a grid of material rows) and a footer with the "by hand" button. Open
// and Refresh read the chest's rule and lay out the picker with every material it could hold.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Solbero
{
    public partial class ChestSortPanel : MonoBehaviour
    {
        private Container _container;
        private RectTransform _column;
        private RectTransform _picking;
        private RectTransform _grid;
        private List<string> _choices = new List<string>();
        private Text _mineHelp;
        private Button _byHand;
        private LayoutElement _slack;
        private bool _remeasure;
        /// <summary>The rule read when the panel last opened or refreshed.</summary>
        public HashSet<string> Selected { get; private set; } = new HashSet<string>();
        public int Layouts { get; private set; }

        public RectTransform Column { get { return _column; } }
        public RectTransform Picking { get { return _picking; } }
        public RectTransform Grid { get { return _grid; } }

        private void Awake()
        {
            _column = Child<RectTransform>("Column", transform);
            RectTransform header = Child<RectTransform>("Header", _column);
            _mineHelp = Child<Text>("Help", header);
            _mineHelp.text = "Pick the materials this chest holds.";
            _picking = Child<RectTransform>("Picking", _column);
            _grid = Child<RectTransform>("Grid", _picking);
            RectTransform footer = Child<RectTransform>("Footer", _column);
            _slack = footer.gameObject.AddComponent<LayoutElement>();
            _byHand = Child<Button>("ByHand", footer);
            Child<Text>("Label", _byHand.transform).text = "By hand";
        }

        private static T Child<T>(string name, Transform parent) where T : Component
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return typeof(T) == typeof(RectTransform) ? (T)(Component)go.transform : go.AddComponent<T>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(Container chest)
        {
            _container = chest;
            gameObject.SetActive(true);
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            Selected = ChestSortRules.ReadItems(_container);
            Populate(BuildChoices(_container, Selected));
            _remeasure = true;
            Remeasure();
        }

        /// <summary>Every material in the game, the chosen ones first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> BuildChoices(Container chest, HashSet<string> selected)
        {
            return ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>())
                .Where(d => d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
                .Select(d => d.m_itemData.m_shared.m_name).OrderBy(n => !selected.Contains(n)).ToList();
        }

        /// <summary>The picker shown, with one row per choice in its grid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Populate(List<string> choices)
        {
            _picking.gameObject.SetActive(true);
            for (int i = _grid.childCount - 1; i >= 0; i--) Destroy(_grid.GetChild(i).gameObject);
            _choices = choices ?? new List<string>();
            foreach (string choice in _choices) Child<Text>(choice, _grid).text = choice;
        }

        private void Remeasure()
        {
            if (!_remeasure) return;
            _remeasure = false;
            Layouts++;
        }

        private void Resize() { Layouts++; }

        public void Close() { gameObject.SetActive(false); }
    }
}
