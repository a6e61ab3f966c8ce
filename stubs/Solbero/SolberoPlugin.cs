// Stand-in for the settler mod Solbero 0.1.9 (plug-in GUID com.yololo.solbero): the plug-in
// class and the settler controller that GalmeRex's version check finds. Later parts of the
// stand-in hold the members each GalmeRex module binds.
using BepInEx;

namespace Solbero
{
    [BepInPlugin("com.yololo.solbero", "Solbero", "0.1.9")]
    public class SolberoPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            InnConfig.DebugLog = Config.Bind("Debug", "DebugLog", false, "Write Solbero's verbose log lines.");
            InnConfig.WorkRadius = Config.Bind("Work", "WorkRadius", 30f, "Radius of the work grounds around a settler's home.");
            Logger.LogInfo("Solbero stand-in loaded.");
        }
    }
}
