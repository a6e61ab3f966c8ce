// Stand-in for the ItemDrawers mod's drawer component (kg_ItemDrawers): the behaviour on a placed
// drawer; what it holds lives in the drawer's ZDO ("Amount" items), up to MaxAmount.
using UnityEngine;

namespace kg_ItemDrawers
{
    public class DrawerComponent : MonoBehaviour
    {
        public const string AmountKey = "Amount";

        /// <summary>How many items the drawer holds at most.</summary>
        public int MaxAmount = 100;
    }
}
