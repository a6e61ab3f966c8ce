// Stand-in for Solbero's FarmFieldPanel.Describe, which FarmFieldStatusTuning patches: the
// panel's planted/ready status line for its field.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class FarmFieldPanel
    {
        /// <summary>"$inn_field_state" filled with the plants inside the field's radius (XZ) and
        /// the pickables there that can be picked now.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Describe()
        {
            if (_field == null) return "";
            Vector3 center = _field.transform.position;
            float radius = _field.Radius;
            int planted = Jobs.FarmerJob.CropsInGround(center, radius), ready = 0;
            foreach (Pickable pickable in FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                if (Utils.DistanceXZ(pickable.transform.position, center) <= radius && pickable.CanBePicked()) ready++;
            return string.Format(Localization.instance.Localize("$inn_field_state"), planted, ready);
        }
    }
}
