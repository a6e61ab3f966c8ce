/*
 * Checks two caretaker rules: barley and oat flour count as settlement litter while bread does
 * not, and a windmill can be reached from farther away than a kiln standing at the same spot. The
 * mill and the kiln both carry a Smelter and differ only in their object names.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class CaretakerWindmillFlourTuningTests
    {
        [Fact]
        public void FlourIsLitterAndWindmillReachIsWidened()
        {
            SettlerController settler = CaretakerKit.Settler();
            GameObject mill = new GameObject("piece_windmill"), kiln = new GameObject("charcoal_kiln");
            try
            {
                Assert.True(settler.IsSettlementLitter(CaretakerKit.Item("$item_barleyflour", 1))); // stock: false
                Assert.True(settler.IsSettlementLitter(CaretakerKit.Item("$item_oatflour", 1)));
                Assert.False(settler.IsSettlementLitter(CaretakerKit.Item("$item_bread", 1)));

                mill.AddComponent<Smelter>();
                kiln.AddComponent<Smelter>();
                // Both buildings stand 4 m from the settler.
                mill.transform.position = kiln.transform.position = settler.transform.position + new Vector3(4f, 0f, 0f);
                Assert.True(settler.CanInteractWith(mill, 2.8f)); // stock: 4 m > 2.8 m
                Assert.False(settler.CanInteractWith(mill, 2.5f));
                // The windmill counts as reachable at 2.8 m but not at 2.5 m, while the kiln at
                // the same 2.8 m does not, so the wider reach belongs to the windmill alone.
                Assert.False(settler.CanInteractWith(kiln, 2.8f));
            }
            finally { CaretakerKit.Destroy(settler, mill.transform, kiln.transform); }
        }
    }
}
