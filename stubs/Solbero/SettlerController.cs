// Stand-in for Solbero's settler controller: the component on every settler.
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController : MonoBehaviour
    {
        public static readonly List<SettlerController> Instances = new List<SettlerController>();

        /// <summary>The settler's network view (on the same GameObject).</summary>
        public ZNetView _nview;

        /// <summary>What the settler carries.</summary>
        public Inventory _inv = new Inventory("Settler", null, 8, 4);

        public Inventory Inv { get { return _inv; } set { _inv = value; } }

        public SettlerRole CurrentRole { get; set; }

        private string _panelName;

        /// <summary>The name the settler panel shows: the one given, else the object's name.</summary>
        public string PanelName
        {
            get { return string.IsNullOrEmpty(_panelName) ? gameObject.name : _panelName; }
            set { _panelName = value; }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Instances.Add(this);
        }

        private void OnDestroy() { Instances.Remove(this); }
    }
}
