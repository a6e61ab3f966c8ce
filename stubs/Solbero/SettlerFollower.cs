// Stand-in for Solbero's SettlerFollower: a settler that follows a player and can leave for good.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class SettlerFollower : MonoBehaviour
    {
        /// <summary>The follower's settler (on the same GameObject).</summary>
        private SettlerController _settler;

        private void Awake() { _settler = GetComponent<SettlerController>(); }

        /// <summary>The follower leaves: its owner removes the settler from the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Vanish()
        {
            ZNetView view = _settler != null ? _settler.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.IsOwner()) view.Destroy();
        }
    }
}
