// Stand-in for Solbero's FarmFieldPanel crop list (FillCrops, _crops), which
// FarmerMenuVisualTuning postfixes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Solbero
{
    public partial class FarmFieldPanel
    {
        /// <summary>The crop buttons shown, each with the seedling prefab name it selects.</summary>
        private readonly List<KeyValuePair<Button, string>> _crops = new List<KeyValuePair<Button, string>>();

        /// <summary>Rebuilds the crop buttons: one per crop available to player, labelled with
        /// its planting item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FillCrops(Player player)
        {
            foreach (KeyValuePair<Button, string> entry in _crops)
                if (entry.Key != null) Destroy(entry.Key.gameObject);
            _crops.Clear();
            foreach (CropKind crop in CropCatalog.AvailableTo(player))
            {
                GameObject button = new GameObject("crop_" + crop.SeedlingPrefabName, typeof(RectTransform), typeof(Button));
                button.transform.SetParent(transform, false);
                GameObject label = new GameObject("Text", typeof(RectTransform), typeof(Text));
                label.transform.SetParent(button.transform, false);
                label.GetComponent<Text>().text = Localization.instance.Localize(crop.SeedName);
                _crops.Add(new KeyValuePair<Button, string>(button.GetComponent<Button>(), crop.SeedlingPrefabName));
            }
        }
    }
}
