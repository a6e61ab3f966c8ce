// Stand-in for Solbero's settler controller: the component on every settler.
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerController : MonoBehaviour
    {
        public static readonly List<SettlerController> Instances = new List<SettlerController>();

        /// <summary>The settler's network view (on the same GameObject).</summary>
        private ZNetView _nview;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Instances.Add(this);
        }

        private void OnDestroy() { Instances.Remove(this); }
    }
}
