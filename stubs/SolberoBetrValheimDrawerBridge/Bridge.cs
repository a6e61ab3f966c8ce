// Stand-in for the optional drawer bridge mod (assembly SolberoBetrValheimDrawerBridge): it
// resolves a drawer's network view to the drawers mod's own drawer and tells how many more
// items that drawer takes.
using BepInEx;
using kg_ItemDrawers;

namespace SolberoBetrValheimDrawerBridge
{
    [BepInPlugin("com.solbero.betrvalheimdrawerbridge", "Solbero drawer bridge", "1.0.0")]
    public class BridgePlugin : BaseUnityPlugin
    {
        private void Awake() { Logger.LogInfo("Drawer bridge stand-in loaded."); }
    }

    public static class Bridge
    {
        /// <summary>The drawers mod's drawer behind the view, if the view is one.</summary>
        public static bool TryGetReal(ZNetView view, out DrawerComponent drawer)
        {
            drawer = view != null ? view.GetComponent<DrawerComponent>() : null;
            return drawer != null;
        }

        /// <summary>How many more items the drawer takes: its capacity less what its record holds.</summary>
        public static int GetFreeSpace(DrawerComponent drawer)
        {
            ZNetView view = drawer != null ? drawer.GetComponent<ZNetView>() : null;
            int stored = view != null && view.IsValid() ? view.GetZDO().GetInt(DrawerComponent.AmountKey) : 0;
            return drawer == null ? 0 : drawer.MaxAmount - stored;
        }
    }
}
