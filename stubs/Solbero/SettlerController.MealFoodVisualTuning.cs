// Stand-in for Solbero's SettlerController: the settler's body, its combat state and its hand visuals.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>The settler's character body.</summary>
        public Humanoid _body;

        /// <summary>True while combat steers the settler.</summary>
        public bool CombatOwnsMovement { get; set; }

        /// <summary>Shows the body's real right-hand item on the visual equipment.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MatchVisualHandsToRealHands()
        {
            VisEquipment vis = GetComponent<VisEquipment>();
            if (vis == null || _body == null) return;
            ItemDrop.ItemData weapon = _body.GetCurrentWeapon();
            vis.SetRightItem(weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "");
        }

        /// <summary>The settler's frame tick (its AI is driven by SettlerAI).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }
    }
}
