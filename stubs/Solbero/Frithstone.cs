// Stand-in for Solbero's Frithstone: the settlement stone; it keeps a list of the live stones, and
// using it opens the settlement panel for it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class Frithstone : MonoBehaviour
    {
        public static readonly List<Frithstone> Instances = new List<Frithstone>();

        /// <summary>The stone's network view (on the same GameObject).</summary>
        public ZNetView Net { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            Net = GetComponent<ZNetView>();
            Instances.Add(this);
        }

        private void OnDestroy() { Instances.Remove(this); }

        /// <summary>Using the stone opens the settlement panel for it (holding the key does not).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            UI.SolberoGui.Open(this);
            return true;
        }
    }
}
