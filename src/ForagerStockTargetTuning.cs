/*
 * Filters a settler's forage candidate search against settlement stock targets by patching game
 * methods through Harmony. Initialize binds the settler's search, its per-candidate check and the
 * production stock query by reflection, and patches only if all three resolve. Prefix and postfix
 * on the search bracket a per-thread scan that records the searching settler and caches answers by
 * item name. The candidate check's postfix then rejects candidates whose harvest item the
 * settlement no longer wants. WantsMoreForSelection offers the same stock query to other callers
 * and falls back to true whenever it cannot answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Serialization;

namespace GalmeRex
{
    internal static class ForagerStockTargetTuning
    {
        private static ManualLogSource _log;
        private static MethodInfo _wantsMore;
        private static bool _available;
        private static float _nextRejectLog;

        /// <summary>
        /// Per-thread scan state: the settler whose search is running, cached stock answers keyed
        /// by item name, and a nesting depth so re-entrant searches share one scan.
        /// </summary>
        [ThreadStatic] private static object _scanSettler;
        [ThreadStatic] private static Dictionary<string, bool> _scanWantsMore;
        [ThreadStatic] private static int _scanDepth;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            var settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            var productionType = AccessTools.TypeByName("Solbero.SettlementProduction");
            if (settlerType == null || productionType == null)
            {
                _log.LogWarning("[FORAGE-STOCK] Solbero stock-target types were not found; Forager stock-target selection filter disabled.");
                return;
            }

            // The by-ref Pickable parameter type must match exactly to bind. If any bind fails,
            // nothing is patched and _available stays false, so every hook does nothing.
            var tryFind = AccessTools.Method(settlerType, "TryFindForageTarget", new[] { typeof(Pickable).MakeByRefType() });
            var isTarget = AccessTools.Method(settlerType, "IsForageTarget");
            _wantsMore = AccessTools.Method(productionType, "WantsMore", new[] { settlerType, typeof(string), typeof(bool).MakeByRefType() });
            if (tryFind == null || isTarget == null || _wantsMore == null)
            {
                _log.LogWarning("[FORAGE-STOCK] Could not bind TryFindForageTarget/IsForageTarget/SettlementProduction.WantsMore; Forager stock-target selection filter disabled.");
                return;
            }

            harmony.Patch(tryFind,
                prefix: new HarmonyMethod(typeof(ForagerStockTargetTuning), nameof(TryFindPrefix)),
                postfix: new HarmonyMethod(typeof(ForagerStockTargetTuning), nameof(TryFindPostfix)));
            harmony.Patch(isTarget,
                postfix: new HarmonyMethod(typeof(ForagerStockTargetTuning), nameof(IsForageTargetPostfix)));
            _available = true;
            VerboseLogBridge.LogVerbose(_log, "[FORAGE-STOCK] Forager candidate selection now respects Solbero settlement stock targets through SettlementProduction.WantsMore. Targets already selected and forage already carried are left alone to finish normally.");
        }

        /// <summary>
        /// Read on every call, so toggling the plugin's enabled setting takes effect at runtime
        /// without re-patching.
        /// </summary>
        private static bool Active => _available && Plugin.Enabled != null && Plugin.Enabled.Value;

        internal static bool WantsMoreForSelection(object settler, string sharedName)
        {
            // Every unanswerable case returns true, meaning "keep the candidate", which leaves the
            // game's own choice in place.
            if (!Active || settler == null || string.IsNullOrEmpty(sharedName) || _wantsMore == null) return true;
            try
            {
                // The third slot fills the by-ref bool parameter. Its value after the call is
                // never read.
                object[] args = { settler, sharedName, false };
                return (bool)_wantsMore.Invoke(null, args);
            }
            catch (Exception e)
            {
                _log?.LogWarning("[FORAGE-STOCK] Stock-target check failed for " + sharedName + "; leaving this forage candidate stock behavior unchanged. " + e.GetType().Name + ": " + e.Message);
                return true;
            }
        }

        private static void TryFindPrefix(object __instance)
        {
            if (!Active || __instance == null) return;
            // Only the outermost call sets the settler and resets the cache. Nested calls join the
            // scan already running.
            _scanDepth++;
            if (_scanDepth == 1)
            {
                _scanSettler = __instance;
                if (_scanWantsMore == null) _scanWantsMore = new Dictionary<string, bool>(StringComparer.Ordinal);
                else _scanWantsMore.Clear();
            }
        }

        private static void TryFindPostfix()
        {
            // The postfix runs even when the prefix returned early because the filter was
            // inactive. This guard keeps the depth from going below zero in that case.
            if (_scanDepth <= 0) return;
            _scanDepth--;
            if (_scanDepth == 0)
            {
                // Clearing the settler at depth zero stops candidate checks made outside a search
                // from matching a stale settler.
                _scanSettler = null;
                _scanWantsMore?.Clear();
            }
        }

        private static string HarvestSharedName(Pickable pickable)
        {
            if (pickable == null || pickable.m_itemPrefab == null) return null;
            // Returns null if any link in the chain is missing. The caller then leaves the
            // candidate unchanged.
            return pickable.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
        }

        private static void IsForageTargetPostfix(object __instance, Pickable __0, ref bool __result)
        {
            // Only narrows results: rejected candidates stay rejected, and checks outside this
            // settler's active search pass through. This means targets already selected are not
            // filtered again.
            if (!__result || !Active || __instance == null || _scanDepth <= 0 || !ReferenceEquals(_scanSettler, __instance)) return;
            string sharedName = HarvestSharedName(__0);
            if (string.IsNullOrEmpty(sharedName)) return;
            // Ten candidates of the same item in one scan cost a single WantsMore call. A failed
            // call is not cached, so the next candidate with that name retries it.
            if (!_scanWantsMore.TryGetValue(sharedName, out bool wants))
            {
                try
                {
                    object[] args = { __instance, sharedName, false };
                    wants = (bool)_wantsMore.Invoke(null, args);
                    _scanWantsMore[sharedName] = wants;
                }
                catch (Exception e)
                {
                    _log.LogWarning("[FORAGE-STOCK] Stock-target check failed for " + sharedName + "; leaving this forage candidate stock behavior unchanged. " + e.GetType().Name + ": " + e.Message);
                    return;
                }
            }

            if (wants) return;
            __result = false;
            // Rejection logging is throttled to once per 10 seconds of game time, with one timer
            // shared across all item names.
            if (Time.time >= _nextRejectLog)
            {
                _nextRejectLog = Time.time + 10f;
                VerboseLogBridge.LogVerbose(_log, "[FORAGE-STOCK] Skipping forage target " + sharedName + " because the settlement stock target is already met.");
            }
        }
    }
}
