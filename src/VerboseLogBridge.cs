using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace GalmeRex
{
    /// <summary>
    /// Central low-volume diagnostics gate. Returning early before BepInEx message
    /// formatting also protects string concatenation arguments in methods.
    ///
    /// Verbose output is bound on-demand to the parent mod's InnConfig.DebugLog,
    /// and is also enabled by this mod's own diagnostics switch.
    /// </summary>
    internal static class VerboseLogBridge
    {
        /// <summary>
        /// Set before the lookup is tried, so a failed lookup is never retried.
        /// </summary>
        private static bool _bound;
        private static ConfigEntry<bool> _solberoVerboseLog;
        internal static bool Enabled
        {
            get
            {
                EnsureBound();
                // Verbose output is on if either the parent mod's DebugLog or this mod's
                // Diagnostics switch is on.
                return (_solberoVerboseLog != null && _solberoVerboseLog.Value) ||
                       (Plugin.Diagnostics != null && Plugin.Diagnostics.Value);
            }
        }
        internal static void LogVerbose(this ManualLogSource log, object data)
        {
            // Checks Enabled before logging. Callers still build their message string first.
            if (log != null && Enabled)
            {
                log.LogInfo(data);
            }
        }

        private static void EnsureBound()
        {
            if (_bound)
            {
                return;
            }
            _bound = true;
            try
            {
                // The type is looked up by assembly-qualified name without throwing, so the parent
                // mod is optional and a null result simply leaves only Diagnostics.
                Type inn = Type.GetType("Solbero.InnConfig, Solbero", false);
                FieldInfo field = inn == null ? null : inn.GetField("DebugLog", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _solberoVerboseLog = field == null ? null : field.GetValue(null) as ConfigEntry<bool>;
            }
            catch
            {
                _solberoVerboseLog = null;
            }
        }
    }
}
