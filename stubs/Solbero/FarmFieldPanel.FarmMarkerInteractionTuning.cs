// Stand-in for Solbero's FarmFieldPanel.Toggle: opens the settings panel of a farm field, or
// closes it when it is already shown for that field.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class FarmFieldPanel
    {
        /// <summary>The panel on screen, or null.</summary>
        public static FarmFieldPanel Shown;

        /// <summary>The field the panel edits.</summary>
        private FarmMarker _field;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Toggle(FarmMarker field)
        {
            if (Shown != null && Shown._field == field)
            {
                Destroy(Shown.gameObject);
                Shown = null;
                return;
            }
            if (Shown == null) Shown = new GameObject("FarmFieldPanel").AddComponent<FarmFieldPanel>();
            Shown._field = field;
            Shown.FillCrops(Player.m_localPlayer);
        }
    }
}
