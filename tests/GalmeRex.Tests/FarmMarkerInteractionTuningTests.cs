/*
 * Checks how a farm marker answers hover and use. The test registers two crops in the shared
 * catalog and reads the hover text before and after a crop and radius are set. It then drives
 * Interact with a player press, a held press and a non-player to see which calls open or close the
 * field panel and which change the crop. The catalog entries, the static panel reference and the
 * created objects are shared by the Host collection, so the finally block removes or resets each
 * of them.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FarmMarkerInteractionTuningTests
    {
        /// <summary>
        /// Prompt suffix appended to both expected hover texts; both sides go through
        /// Localization.Localize, so the tokens are compared in their localized form.
        /// </summary>
        private const string Prompt = "\n[<color=yellow><b>$KEY_Use</b></color>] $inn_field_settings";

        [Fact]
        public void UseOpensThePanelAndHoverShowsCropAndRadiusWhileHoldOrNpcUseStaysStock()
        {
            CropKind carrot = new CropKind { SeedlingPrefabName = "sapling_ixcarrot", Label = "$crop_ixcarrot" };
            CropKind turnip = new CropKind { SeedlingPrefabName = "sapling_ixturnip", Label = "$crop_ixturnip" };
            CropCatalog.Crops.AddRange(new[] { carrot, turnip });
            GameObject markerGo = new GameObject("farm_marker", typeof(ZNetView), typeof(FarmMarker));
            GameObject playerGo = new GameObject("player", typeof(Player)), npcGo = new GameObject("npc", typeof(Humanoid));
            FarmMarker marker = markerGo.GetComponent<FarmMarker>();
            try
            {
                Assert.Equal(Localization.instance.Localize("$inn_piece_farm_marker\n$inn_field_no_crops" + Prompt), marker.GetHoverText());
                marker.RPC_SetCrop(0L, 0L, "sapling_ixcarrot");
                // A radius of 7.6 is expected to show as "(8 m)" in the next hover text, so the
                // displayed radius is rounded to whole metres.
                marker.Radius = 7.6f;
                Assert.Equal(Localization.instance.Localize("$inn_piece_farm_marker\n$inn_field_crop: $crop_ixcarrot  (8 m)" + Prompt), marker.GetHoverText());

                // A single press by a player, with the second argument false, so it is not a held
                // repeat.
                Assert.True(marker.Interact(playerGo.GetComponent<Player>(), false, false));
                Assert.NotNull(FarmFieldPanel.Shown); // stock: no panel, the crop cycles
                // Opening the panel leaves the crop at carrot, the value set by RPC_SetCrop above.
                Assert.Same(carrot, marker.Crop);
                Assert.True(marker.Interact(playerGo.GetComponent<Player>(), false, false));
                Assert.Null(FarmFieldPanel.Shown); // a second press closes it

                Assert.False(marker.Interact(playerGo.GetComponent<Player>(), true, false)); // hold-repeat: stock, which ignores it
                Assert.Null(FarmFieldPanel.Shown);
                // The npc object has only a Humanoid and no Player, so its press is expected to
                // move the crop from carrot to turnip and leave the panel closed.
                Assert.True(marker.Interact(npcGo.GetComponent<Humanoid>(), false, false));
                Assert.Same(turnip, marker.Crop); // a non-player keeps the stock rotator
                Assert.Null(FarmFieldPanel.Shown);
            }
            finally
            {
                // Destroys a panel left open by a failed assertion, then clears the static so
                // later tests start with no panel shown.
                if (FarmFieldPanel.Shown != null) Object.Destroy(FarmFieldPanel.Shown.gameObject);
                FarmFieldPanel.Shown = null;
                CropCatalog.Crops.RemoveAll(c => c == carrot || c == turnip);
                Object.Destroy(markerGo);
                Object.Destroy(playerGo);
                Object.Destroy(npcGo);
            }
        }
    }
}
