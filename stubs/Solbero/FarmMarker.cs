// Stand-in for Solbero's farm marker: a placed marker whose circle is a settlement's field.
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public partial class FarmMarker : MonoBehaviour
    {
        /// <summary>Every live farm marker.</summary>
        public static readonly List<FarmMarker> Instances = new List<FarmMarker>();

        private ZNetView _nview;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Instances.Add(this);
            if (_nview != null && _nview.IsValid()) _nview.Register<long, string>("RPC_SetCrop", RPC_SetCrop);
        }

        private void OnDestroy() { Instances.Remove(this); }
    }
}
