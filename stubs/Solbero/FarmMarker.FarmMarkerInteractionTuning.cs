// Stand-in for Solbero's FarmMarker field state (Instances, _nview, Crop, SelectionDisplayName,
// Radius, RPC_SetCrop) and its Use/hover (Interact, GetHoverText), which
// FarmMarkerInteractionTuning patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public partial class FarmMarker
    {
        /// <summary>The crop selected for this field (kept in the ZDO as its seedling name), or null.</summary>
        public CropKind Crop
        {
            get
            {
                string name = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString("inn_farm_crop", "") : "";
                return name.Length == 0 ? null : CropCatalog.Find(name);
            }
        }

        /// <summary>The selected crop's display name (its label, else its planting item), localized.</summary>
        public string SelectionDisplayName
        {
            get
            {
                CropKind crop = Crop;
                if (crop == null) return "";
                return Localization.instance.Localize(string.IsNullOrEmpty(crop.Label) ? crop.SeedName : crop.Label);
            }
        }

        /// <summary>The owner stores the requested crop if the catalogue knows it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_SetCrop(long sender, long playerID, string crop)
        {
            if (_nview == null || !_nview.IsOwner() || string.IsNullOrEmpty(crop) || CropCatalog.Find(crop) == null) return;
            _nview.GetZDO().Set("inn_farm_crop", crop);
        }

        /// <summary>Use cycles the field to the next crop the user may choose.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || _nview == null || !_nview.IsValid()) return false;
            List<CropKind> crops = CropCatalog.AvailableTo(user as Player);
            if (crops.Count == 0) return false;
            CropKind next = crops[(crops.IndexOf(Crop) + 1) % crops.Count];
            Player player = user as Player;
            _nview.InvokeRPC("RPC_SetCrop", player != null ? player.GetPlayerID() : 0L, next.SeedlingPrefabName);
            return true;
        }

        /// <summary>The marker's name, its crop and the Use prompt that cycles it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText()
        {
            string crop = Crop != null ? SelectionDisplayName : "$inn_field_no_crops";
            return Localization.instance.Localize("$inn_piece_farm_marker\n" + crop + "\n[<color=yellow><b>$KEY_Use</b></color>] $inn_field_cycle_crop");
        }
    }
}
