/*
 * Stops the lumberjack job's local pickup sweeps while its Tick runs, leaving the same sweeps
 * untouched for other callers. A prefix and postfix on Tick set and restore a per-thread flag. A
 * shared prefix on CollectNearbyWood and the one-argument CollectNearbyWhere returns false to skip
 * the original when that flag and Active are both true. Active also needs the plugin toggle, this
 * file's config entry and LumberjackFlowRepairTuning.Ready.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace GalmeRex
{
    internal static class LumberjackPickupHotpathTuning
    {
        // Set while the lumberjack job's Tick runs on this thread.
        [ThreadStatic] private static bool _insideLumberjackTick;
        /// <summary>
        /// Bound in Initialize, default true. When Initialize returns early it stays bound but no
        /// patches are installed.
        /// </summary>
        private static ConfigEntry<bool> _enabled;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _enabled = config.Bind(
                "Performance",
                "LumberjackSharedDropSeekOnly",
                true,
                "Avoid Solbero's redundant 4m Physics.OverlapSphere pickup sweeps on every 0.3s lumberjack work tick. Lumberjacks still find, walk to and pick up wood/seeds/felling drops through Solbero's normal throttled shared ItemDrop search.");

            // Tries the namespaced name first, then the flat one.
            Type lumberjackType = AccessTools.TypeByName("Solbero.Jobs.LumberjackJob")
                ?? AccessTools.TypeByName("Solbero.LumberjackJob");
            Type settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            if (lumberjackType == null || settlerType == null)
            {
                log.LogWarning("[LUMBER-PERF] Could not bind LumberjackJob/SettlerController; local pickup sweep reduction is unavailable.");
                return;
            }

            MethodInfo tick = AccessTools.Method(lumberjackType, "Tick");
            // Only the parameterless overload is bound.
            MethodInfo collectWood = AccessTools.Method(settlerType, "CollectNearbyWood", Type.EmptyTypes);
            MethodInfo collectWoodOrSeeds = null;
            // Takes the first instance method of any visibility named CollectNearbyWhere with
            // exactly one parameter.
            foreach (MethodInfo method in settlerType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (method.Name == "CollectNearbyWhere" && method.GetParameters().Length == 1)
                {
                    collectWoodOrSeeds = method;
                    break;
                }
            }
            if (tick == null || collectWood == null || collectWoodOrSeeds == null)
            {
                log.LogWarning("[LUMBER-PERF] Could not bind Tick/CollectNearbyWood/CollectNearbyWhere; local pickup sweep reduction is unavailable.");
                return;
            }

            harmony.Patch(tick,
                prefix: new HarmonyMethod(typeof(LumberjackPickupHotpathTuning), "LumberjackTickPrefix"),
                postfix: new HarmonyMethod(typeof(LumberjackPickupHotpathTuning), "LumberjackTickPostfix"));
            harmony.Patch(collectWood,
                prefix: new HarmonyMethod(typeof(LumberjackPickupHotpathTuning), "LocalPickupSweepPrefix"));
            harmony.Patch(collectWoodOrSeeds,
                prefix: new HarmonyMethod(typeof(LumberjackPickupHotpathTuning), "LocalPickupSweepPrefix"));
            
            VerboseLogBridge.LogVerbose(log, "[LUMBER-PERF] Bound " + lumberjackType.FullName + "; lumberjack 0.3s local Physics.OverlapSphere pickup sweeps are disabled only while the r83 GatherLoose own-felling repair is ready; otherwise stock local pickup is retained.");
        }

        private static bool Active
        {
            get
            {
                return Plugin.Enabled != null && Plugin.Enabled.Value
                    && _enabled != null && _enabled.Value
                    && LumberjackFlowRepairTuning.Ready;
            }
        }

        /// <summary>
        /// Saves the previous flag so a nested Tick restores it on exit instead of clearing it for
        /// the outer call.
        /// </summary>
        private static void LumberjackTickPrefix(out bool __state)
        {
            __state = _insideLumberjackTick;
            _insideLumberjackTick = true;
        }

        private static void LumberjackTickPostfix(bool __state)
        {
            _insideLumberjackTick = __state;
        }

        /// <summary>
        /// Returning false makes Harmony skip the original sweep method.
        /// </summary>
        private static bool LocalPickupSweepPrefix()
        {
            // Keep the ordinary sweep when the call did not come from the lumberjack Tick.
            if (!Active || !_insideLumberjackTick)
                return true;

            return false;
        }
    }
}
