// Stand-in for the ItemDrawers mod's drawer component (kg_ItemDrawers): the behaviour on a placed
// drawer; what it holds lives in the drawer's ZDO.
using UnityEngine;

namespace kg_ItemDrawers
{
    public class DrawerComponent : MonoBehaviour { }
}
