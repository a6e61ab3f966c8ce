/*
 * Hooks SettlerController.FindAxe with a postfix that keeps the result when it is a usable,
 * non-ranged chop item with the Axes skill. Otherwise it rescans the resident's _inv inventory and
 * picks the highest-tier usable Axes item, then the highest-tier other non-ranged chop item, then
 * null. The postfix is registered with Priority.Last so it sees the result left by the original
 * method and by other postfixes. One timestamp throttles both replacement and error logs.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>Repairs the tool selection of Solbero's
    /// SettlerController.FindAxe. This postfix runs last and replaces the
    /// result when it is not a usable, non-ranged axe, so ranged weapons do
    /// not end up in the axe slot.</summary>
    internal static class LumberjackAxeSelectionTuning
    {
        private static ManualLogSource _log;
        private static Type _settlerType;
        private static MethodInfo _findAxeMethod;
        private static FieldInfo _inventoryField;
        /// <summary>
        /// Unscaled time of the next permitted log, set 5 seconds ahead whenever a replacement or
        /// error log is written.
        /// </summary>
        private static float _nextLog;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            if (_settlerType == null)
            {
                _log?.LogWarning("[LUMBER-AXE] SettlerController not found; real-axe selection repair disabled.");
                return;
            }
            _findAxeMethod = AccessTools.Method(_settlerType, "FindAxe", Type.EmptyTypes);
            _inventoryField = AccessTools.Field(_settlerType, "_inv");
            if (_findAxeMethod == null || _inventoryField == null)
            {
                _log?.LogWarning("[LUMBER-AXE] Bindings incomplete: FindAxe=" + Ok(_findAxeMethod) + ", Inventory=" + Ok(_inventoryField) + "; real-axe selection repair disabled.");
                return;
            }
            // Priority.Last orders this postfix after others on FindAxe, so its decision is the
            // last one applied to __result.
            harmony.Patch(_findAxeMethod, postfix: new HarmonyMethod(typeof(LumberjackAxeSelectionTuning), nameof(FindAxePostfix)) { priority = Priority.Last });
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, "[LUMBER-AXE] FindAxe now prefers usable Axes-skill items and excludes bows/crossbows from axe duty even when mods give them chop damage; a non-ranged chop-capable item remains a compatibility fallback.");
        }

        private static string Ok(object value) => value != null ? "OK" : "missing";

        private static void FindAxePostfix(object __instance, ref ItemDrop.ItemData __result)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null) return;
            try
            {
                // A result that already qualifies is left untouched, and the inventory is not
                // scanned.
                if (IsUsableTrueAxe(__result)) return;
                Inventory inventory = _inventoryField.GetValue(__instance) as Inventory;
                if (inventory == null) return;
                var items = inventory.GetAllItems();
                ItemDrop.ItemData bestAxe = null;
                ItemDrop.ItemData fallback = null;
                // Only a strictly higher tier replaces the current pick, so among equal tiers the
                // earliest item in inventory order wins. Example: chop items at tiers 1, 2, 2
                // select the first tier-2 item.
                int bestAxeTier = int.MinValue;
                int fallbackTier = int.MinValue;
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (!UsableChopItem(item) || IsRanged(item)) continue;
                    int tier = item.m_shared.m_toolTier;
                    if (IsAxeSkill(item))
                    {
                        if (bestAxe == null || tier > bestAxeTier) { bestAxe = item; bestAxeTier = tier; }
                    }
                    else if (fallback == null || tier > fallbackTier)
                    {
                        fallback = item; fallbackTier = tier;
                    }
                }
                // When nothing qualifies, __result becomes null, even if FindAxe returned an item.
                // For example, a bow returned with no other chop item in the inventory becomes
                // null.
                ItemDrop.ItemData selection = bestAxe ?? fallback;
                ItemDrop.ItemData original = __result;
                __result = selection;
                // Logs only when the result actually changed, and no more than once every 5
                // seconds.
                if (!ReferenceEquals(original, selection) && Time.unscaledTime >= _nextLog)
                {
                    _nextLog = Time.unscaledTime + 5f;
                    if (original != null && IsRanged(original))
                    {
                        if (_log != null)
                            VerboseLogBridge.LogVerbose(_log, "[LUMBER-AXE] Rejected ranged chop weapon " + Describe(original) + " as FindAxe result; selected " + Describe(selection) + ".");
                    }
                    else if (selection != null && _log != null)
                        VerboseLogBridge.LogVerbose(_log, "[LUMBER-AXE] Replaced non-axe FindAxe result " + Describe(original) + " with " + Describe(selection) + ".");
                }
            }
            catch (Exception ex)
            {
                // __result is assigned only after the loop, so an exception during the scan leaves
                // the original value in place.
                if (Time.unscaledTime >= _nextLog)
                {
                    _nextLog = Time.unscaledTime + 5f;
                    _log?.LogWarning("[LUMBER-AXE] Real-axe selection failed for one call; stock result retained. " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        private static bool IsUsableTrueAxe(ItemDrop.ItemData item)
        {
            return UsableChopItem(item) && IsAxeSkill(item) && !IsRanged(item);
        }

        private static bool UsableChopItem(ItemDrop.ItemData item)
        {
            // Items that do not use durability always pass the durability test; otherwise
            // durability must be above 0. Chop damage must be positive in both cases.
            return item != null && item.m_shared != null && item.m_shared.m_damages.m_chop > 0f &&
                (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }

        private static bool IsAxeSkill(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            // Compares the enum's name text rather than its value, matching either "Axes" or "Axe"
            // regardless of case.
            string skill = item.m_shared.m_skillType.ToString();
            return string.Equals(skill, "Axes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skill, "Axe", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRanged(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            string type = item.m_shared.m_itemType.ToString();
            string skill = item.m_shared.m_skillType.ToString();
            string normalizedType = type?.ToLowerInvariant() ?? string.Empty;
            string normalizedSkill = skill?.ToLowerInvariant() ?? string.Empty;
            // Matching is by substring on lowercased names; for example, a skill named "Bows"
            // becomes "bows", contains "bow", and counts as ranged.
            return normalizedType.Contains("bow") || normalizedType.Contains("crossbow") ||
                normalizedSkill.Contains("bow") || normalizedSkill.Contains("crossbow");
        }

        private static string Describe(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return "none";
            // Chop damage is formatted with at most one decimal, so 12.0 prints as "12" and 12.5
            // as "12.5".
            return (item.m_shared.m_name ?? "unnamed") + "(skill=" + item.m_shared.m_skillType +
                ", type=" + item.m_shared.m_itemType + ", chop=" + item.m_shared.m_damages.m_chop.ToString("0.#") +
                ", tier=" + item.m_shared.m_toolTier + ")";
        }
    }
}
