/*
 * Hooks SettlerController.TryPickup with a prefix that, before the pickup runs, deletes three
 * fixed transaction keys from the dropped item's customData and keeps every other key. Initialize
 * finds the method by name and exact parameter list and patches only when it is found. The cleanup
 * runs on every pickup attempt, but the warning for it is written once per prefab name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GalmeRex;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>Removes Solbero's transaction markers from a loose ItemDrop
    /// immediately before Solbero attempts to pick that exact resource up.
    /// Any other metadata is left in place.</summary>
    internal static class LooseTransientMetadataTuning
    {
        private static ManualLogSource _log;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            Type controller = AccessTools.TypeByName("Solbero.SettlerController");
            MethodInfo tryPickup = controller == null ? null :
                AccessTools.Method(controller, "TryPickup", new[] { typeof(ItemDrop), typeof(bool) });
            if (tryPickup == null)
            {
                _log?.LogWarning("[CARGO-META] Could not bind SettlerController.TryPickup(ItemDrop,bool); loose transient-metadata cleanup is unavailable.");
                return;
            }
            harmony.Patch(tryPickup, prefix: new HarmonyMethod(typeof(LooseTransientMetadataTuning), nameof(TryPickupPrefix)));
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, "[CARGO-META] Loose ItemDrops shed stale Solbero transaction markers (inn_sort_cargo/inn_landed/inn_farm_cargo) before settler pickup; third-party metadata is preserved.");
        }

        /// <summary>
        /// Reads the plugin's master switch on each call; it counts as off until Plugin has bound
        /// the entry.
        /// </summary>
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value;

        /// <summary>
        /// __0 is Harmony's positional name for TryPickup's first argument, the ItemDrop being
        /// picked up.
        /// </summary>
        private static void TryPickupPrefix(ItemDrop __0)
        {
            if (!Active || __0 == null || __0.m_itemData == null ||
                __0.m_itemData.m_customData == null || __0.m_itemData.m_customData.Count == 0) return;
            var data = __0.m_itemData.m_customData;
            List<string> removed = null;
            for (int i = 0; i < TransientKeys.Length; i++)
            {
                string key = TransientKeys[i];
                // Remove returns false for an absent key, so the list is only allocated once a key
                // has actually been removed.
                if (!data.Remove(key)) continue;
                if (removed == null) removed = new List<string>(TransientKeys.Length);
                removed.Add(key);
            }
            if (removed == null || removed.Count == 0) return;

            // Uses the drop prefab name, then the shared item name, then a fixed placeholder, so
            // the log key is never null.
            string name = __0.m_itemData.m_dropPrefab != null ? __0.m_itemData.m_dropPrefab.name :
                (__0.m_itemData.m_shared != null ? __0.m_itemData.m_shared.m_name : "unknown item");
            // Add returns false for a name already seen, so each prefab logs once while the keys
            // are still removed on every pickup.
            if (!LoggedPrefabs.Add(name)) return;
            string preserved = data.Count == 0 ? "none" : string.Join(",", new List<string>(data.Keys).ToArray());
            _log?.LogWarning("[CARGO-META] Repaired loose " + name + " before pickup; removed stale [" +
                string.Join(",", removed.ToArray()) + "] and preserved remaining customData=[" + preserved + "].");
        }

        private static readonly string[] TransientKeys = { "inn_sort_cargo", "inn_landed", "inn_farm_cargo" };
        private static readonly HashSet<string> LoggedPrefabs = new HashSet<string>(StringComparer.Ordinal);
    }
}
