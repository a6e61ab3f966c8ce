// Stand-in for Solbero's InnConfig: the settings Solbero binds in its plug-in's Awake.
using BepInEx.Configuration;

namespace Solbero
{
    public static partial class InnConfig
    {
        /// <summary>Solbero's own switch for verbose log output.</summary>
        public static ConfigEntry<bool> DebugLog;
    }
}
