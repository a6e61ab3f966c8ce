// Stand-in for Solbero's farm marker: a placed marker whose circle is a settlement's field.
using System.Collections.Generic;
using UnityEngine;

namespace Solbero
{
    public partial class FarmMarker : MonoBehaviour
    {
        public static readonly List<FarmMarker> Instances = new List<FarmMarker>();

        private void Awake() { Instances.Add(this); }

        private void OnDestroy() { Instances.Remove(this); }
    }
}
