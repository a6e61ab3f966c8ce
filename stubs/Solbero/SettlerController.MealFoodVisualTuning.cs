// Stand-in for Solbero's SettlerController: the settler's body, its combat state and its hand visuals.
using System.Runtime.CompilerServices;

namespace Solbero
{
    public partial class SettlerController
    {
        /// <summary>Shows the body's real right-hand item on the visual equipment.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MatchVisualHandsToRealHands()
        {
            VisEquipment vis = GetComponent<VisEquipment>();
            if (vis == null || _body == null) return;
            ItemDrop.ItemData weapon = _body.GetCurrentWeapon();
            vis.SetRightItem(weapon != null && weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "");
        }
    }
}
