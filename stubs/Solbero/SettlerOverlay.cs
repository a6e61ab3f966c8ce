// Stand-in for Solbero's settler overlay: labels loaded settlers near the local player and draws
// their route/errand lines, both cut off at 48 m.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public class SettlerOverlay : MonoBehaviour
    {
        /// <summary>Settlers labelled by the last Collect.</summary>
        public readonly List<SettlerController> Labels = new List<SettlerController>();
        /// <summary>Route lines drawn by the last OnRenderObject.</summary>
        public int LinesDrawn;

        private void Update() { Collect(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Collect()
        {
            Labels.Clear();
            Player player = Player.m_localPlayer;
            if (player == null) return;
            foreach (SettlerController settler in SettlerController.Instances)
                if (settler != null && Vector3.Distance(player.transform.position, settler.transform.position) <= 48f) Labels.Add(settler);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRenderObject()
        {
            LinesDrawn = 0;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            foreach (SettlerController settler in SettlerController.Instances)
                if (settler != null && Vector3.Distance(player.transform.position, settler.transform.position) <= 48f) LinesDrawn++;
        }
    }
}
