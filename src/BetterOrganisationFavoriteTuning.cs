/*
 * Keeps favourite-marked item stacks out of automated sorting, and lets stacks whose only custom
 * data is the favourite key into matching drawers. Initialize first binds the ChestCategories
 * IsFavorite method by reflection, and only if that works does it patch three things:
 * Solbero.ChestSortRules.IsSortable, Solbero.ItemDrawerBridge.CanStore and
 * Inventory.AddItem(ItemData). The IsSortable postfix can only turn true into false, the CanStore
 * postfix can only turn false into true, and the AddItem prefix strips the favourite key from
 * sort-cargo stacks before they land. Reflection handles are cached in static fields shared by all
 * hooks, and each hook does nothing while Plugin.Enabled is off.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Compatibility for Better Organisation's product-facing favourite toggle.
    ///
    /// BO marks an item stack with the plain custom-data key
    /// "ChestCategories_Favorite". Only the compatibility assembly's known key
    /// is honoured here: no IL/game-code scanning and no assumption that another
    /// mod's unrelated metadata is disposable.
    /// </summary>
    internal static class BetterOrganisationFavoriteTuning
    {
        /// <summary>
        /// The only key SortingCargoAddPrefix removes, and the only key CanStorePostfix tolerates
        /// on a stack it admits.
        /// </summary>
        private const string FavoriteMetadataKey = "ChestCategories_Favorite";
        /// <summary>
        /// Marks committed sorting cargo; its presence gates both SortingCargoAddPrefix and the
        /// diagnostic in LogCommittedCargoMetadata.
        /// </summary>
        private const string SortCargoKey = "inn_sort_cargo";

        /// <summary>
        /// Set by Initialize; the logging helpers return quietly while it is null.
        /// </summary>
        private static ManualLogSource _log;

        /// <summary>
        /// Filled together by BindBetterOrganisation; a non-null _isFavoriteMethod is what counts
        /// as "bound".
        /// </summary>
        private static Type _favoriteType;
        private static MethodInfo _isFavoriteMethod;
        /// <summary>
        /// Caches Matches(string,int) for one target type; it is looked up again whenever its
        /// declaring type differs from the runtime type of the target passed in.
        /// </summary>
        private static MethodInfo _drawerTargetMatchesMethod;
        /// <summary>
        /// Holds "prefab|sorted keys" strings already logged, so each blocked prefab and key
        /// combination is reported once per process.
        /// </summary>
        private static readonly HashSet<string> LoggedBlockedMetadata =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps the bind-failure warning to a single line, since binding can be retried from
        /// RawIsFavorite.
        /// </summary>
        private static bool _loggedIncompatible;

        internal static void Initialize(ConfigFile config, ManualLogSource log,
            Harmony harmony)
        {
            // Stored before binding so the bind warning can be written.
            _log = log;

            // If the assembly is absent or IsFavorite can't be bound, none of the three patches is
            // installed, and nothing here retries later.
            if (!BindBetterOrganisation())
                return;

            // Each target is optional; a missing type or method skips only its own patch.
            Type rulesType = AccessTools.TypeByName("Solbero.ChestSortRules");
            MethodInfo isSortable = rulesType == null ? null :
                AccessTools.Method(rulesType, "IsSortable",
                    new[] { typeof(ItemDrop.ItemData) });
            if (isSortable != null)
            {
                harmony.Patch(isSortable, postfix: new HarmonyMethod(
                    typeof(BetterOrganisationFavoriteTuning),
                    nameof(IsSortablePostfix)));
            }

            Type bridgeType = AccessTools.TypeByName("Solbero.ItemDrawerBridge");
            MethodInfo canStore = bridgeType == null ? null :
                AccessTools.Method(bridgeType, "CanStore");
            if (canStore != null)
            {
                harmony.Patch(canStore, postfix: new HarmonyMethod(
                    typeof(BetterOrganisationFavoriteTuning),
                    nameof(CanStorePostfix)));
            }

            // Only the single-argument AddItem overload is prefixed; items added through other
            // overloads keep the favourite key.
            MethodInfo inventoryAdd = AccessTools.Method(
                typeof(Inventory), nameof(Inventory.AddItem), new[]
                {
                    typeof(ItemDrop.ItemData)
                });
            if (inventoryAdd != null)
            {
                harmony.Patch(inventoryAdd, prefix: new HarmonyMethod(
                    typeof(BetterOrganisationFavoriteTuning),
                    nameof(SortingCargoAddPrefix)));
            }
            else
            {
                _log?.LogWarning(
                    "[BO-FAVOURITE] Inventory.AddItem(ItemData) was not found; " +
                    "committed sorting cargo will keep BO favourite metadata " +
                    "until deposited.");
            }

            // The summary is written only when at least one of the three patches was applied.
            if (isSortable != null || canStore != null || inventoryAdd != null)
            {
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log,
                        "[BO-FAVOURITE] Better Organisation favourites use known " +
                        "key 'ChestCategories_Favorite': active favourites are " +
                        "excluded from caretaker sorting, and the key is stripped " +
                        "when committed inn_sort_cargo enters an inventory. No " +
                        "Better Organisation IL scanning is used.");
            }
        }

        private static bool Active
        {
            // Read on every hook call, so flipping the config entry takes effect without
            // re-patching.
            get { return Plugin.Enabled != null && Plugin.Enabled.Value; }
        }

        // Low priority runs this after BetterOrganisationRules' IsSortable postfix, which would
        // otherwise make a favourite sortable again.
        [HarmonyPriority(Priority.Low)]
        private static void IsSortablePostfix(ItemDrop.ItemData __0,
            ref bool __result)
        {
            // A false result is left alone; only a sortable item that IsFavorite reports as
            // favourite is flipped to false.
            if (!Active || !__result || __0 == null)
                return;

            // Favourite is the one place where "production sorter" and
            // "better organisation" deliberately disagree: the chest may win
            // by production, but a player-pinned stack stays put.
            if (RawIsFavorite(__0))
                __result = false;
        }

        /// <summary>
        /// Only widens the original answer. It acts when CanStore said false for a non-empty,
        /// unequipped stack with a drop prefab and non-empty custom data. Example: custom data
        /// holds just the favourite key, IsFavorite returns false, and the target's
        /// Matches(prefabName, quality) returns true, so the result becomes true. A stack with any
        /// other key, or one the target rejects, keeps false and is logged once.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void CanStorePostfix(ItemDrop.ItemData __0, object __1,
            ref bool __result)
        {
            if (!Active || __result || __0 == null || __1 == null ||
                __0.m_dropPrefab == null || __0.m_stack <= 0 || __0.m_equipped ||
                __0.m_customData == null || __0.m_customData.Count == 0)
                return;

            // A stack that is currently favourite keeps the original refusal.
            if (RawIsFavorite(__0))
                return;

            // allowSortCargo is false, so a stack that also carries inn_sort_cargo is not admitted
            // by this branch.
            if (MetadataContainsOnly(__0, FavoriteMetadataKey, false) &&
                TargetMatches(__1, __0.m_dropPrefab.name, __0.m_quality))
            {
                __result = true;
                return;
            }

            // Reached when extra keys are present or the target does not match.
            LogBlockedMetadataOnce(__0);
        }

        /// <summary>
        /// Runs before the item is added, so it enters the inventory already without the favourite
        /// key; stacks lacking inn_sort_cargo are untouched.
        /// </summary>
        private static void SortingCargoAddPrefix(ItemDrop.ItemData __0)
        {
            if (!Active || __0?.m_customData == null ||
                !__0.m_customData.ContainsKey(SortCargoKey))
                return;

            // Once committed sorting cargo is added to an inventory, strip
            // only the plain favourite key that BO showed beside
            // inn_sort_cargo. Any mod's unrelated metadata (and all of BO's
            // other fields) are left untouched for their own depositor.
            __0.m_customData.Remove(FavoriteMetadataKey);
        }

        /// <summary>
        /// True when the stack's custom data holds the allowed key and nothing
        /// else (optionally also the sorting cargo key). This observes raw
        /// metadata rather than copying/cancelling BO's product API.
        /// </summary>
        private static bool MetadataContainsOnly(ItemDrop.ItemData item,
            string allowedKey, bool allowSortCargo)
        {
            // Walks every key and fails on the first that is neither allowedKey nor, when allowed,
            // inn_sort_cargo, then also requires allowedKey itself. Example: {favourite,
            // inn_sort_cargo} gives true with allowSortCargo true and false without it; an empty
            // dictionary gives false.
            if (item?.m_customData == null || string.IsNullOrEmpty(allowedKey))
                return false;

            foreach (string key in item.m_customData.Keys)
            {
                if (string.Equals(key, allowedKey, StringComparison.Ordinal))
                    continue;
                if (allowSortCargo &&
                    string.Equals(key, SortCargoKey, StringComparison.Ordinal))
                    continue;
                return false;
            }
            return item.m_customData.ContainsKey(allowedKey);
        }

        /// <summary>
        /// Calls the target's Matches(prefab, quality) by reflection; a missing method, a non-bool
        /// return or any exception counts as no match.
        /// </summary>
        private static bool TargetMatches(object target, string prefab, int quality)
        {
            if (target == null || string.IsNullOrEmpty(prefab))
                return false;
            try
            {
                Type type = target.GetType();
                if (_drawerTargetMatchesMethod == null ||
                    _drawerTargetMatchesMethod.DeclaringType != type)
                {
                    _drawerTargetMatchesMethod = AccessTools.Method(
                        type, "Matches", new[]
                        {
                            typeof(string), typeof(int)
                        });
                }
                if (_drawerTargetMatchesMethod == null)
                    return false;
                object result = _drawerTargetMatchesMethod.Invoke(target, new
                    object[] { prefab, quality });
                return result is bool && (bool)result;
            }
            catch { return false; }
        }

        private static bool BindBetterOrganisation()
        {
            // Once bound, later calls return immediately without scanning assemblies.
            if (_favoriteType != null && _isFavoriteMethod != null)
                return true;

            // Late-load guard: BO may load after this plugin, so binding is
            // retried until it succeeds.
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(
                    a.GetName().Name, "ChestCategories",
                    StringComparison.OrdinalIgnoreCase));
            if (asm == null)
                return false;

            // throwOnError false makes a missing type come back as null rather than throwing.
            _favoriteType = asm.GetType(
                "ChestCategories.Features.ItemFavorites", false);
            if (_favoriteType != null)
            {
                _isFavoriteMethod = AccessTools.Method(
                    _favoriteType, "IsFavorite", new[]
                    {
                        typeof(ItemDrop.ItemData)
                    });
            }
            // Reached only when the assembly is loaded but the type or method was not found.
            if (_isFavoriteMethod == null && !_loggedIncompatible)
            {
                _loggedIncompatible = true;
                _log?.LogWarning(
                    "[BO-FAVOURITE] Better Organisation is installed, but its ItemFavorites " +
                    "API could not be bound; favourite-specific caretaker filtering is disabled.");
            }
            return _isFavoriteMethod != null;
        }

        /// <summary>
        /// Invokes the static IsFavorite(ItemData); an unbound method, a non-bool result or a
        /// thrown exception all read as "not favourite".
        /// </summary>
        private static bool RawIsFavorite(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;

            // Bind only when BO is actually present.
            if (_isFavoriteMethod == null && !BindBetterOrganisation())
                return false;

            try
            {
                object result = _isFavoriteMethod.Invoke(null, new object[] { item });
                return result is bool && (bool)result;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the settler's Inv property (public or not) by reflection and writes one diagnostic
        /// line for the first item carrying inn_sort_cargo. Every exception is swallowed, so a
        /// settler without Inv just produces no output.
        /// </summary>
        internal static void LogCommittedCargoMetadata(object settler,
            GameObject goal)
        {
            if (_log == null || settler == null)
                return;
            try
            {
                PropertyInfo invProp = settler.GetType().GetProperty("Inv",
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                Inventory inv = invProp?.GetValue(settler, null) as Inventory;
                if (inv == null)
                    return;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item?.m_customData == null ||
                        !item.m_customData.ContainsKey(SortCargoKey))
                        continue;
                    // Name falls back from drop prefab to shared name to a placeholder.
                    string prefab = item.m_dropPrefab != null ?
                        item.m_dropPrefab.name :
                        item.m_shared?.m_name ?? "<unknown>";
                    // Keys are sorted ordinally so the same set always produces the same text.
                    string keys = string.Join(",", item.m_customData.Keys
                        .OrderBy(k => k, StringComparer.Ordinal));
                    VerboseLogBridge.LogVerbose(_log,
                        "[BO-FAVOURITE] Committed drawer cargo diagnostic: prefab=" +
                        prefab + " favouriteNow=" + RawIsFavorite(item) +
                        " knownFavouriteKeyPresent=" +
                        item.m_customData.ContainsKey(FavoriteMetadataKey) +
                        " customData=[" + keys + "] target=" +
                        (goal != null ? goal.name : "<none>") + ".");
                    // Only the first sort-cargo item is reported.
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a dedup key such as "prefab|a,b" from the name and the sorted keys; HashSet.Add
        /// returns false for a repeat, which stops the log.
        /// </summary>
        private static void LogBlockedMetadataOnce(ItemDrop.ItemData item)
        {
            if (_log == null || item?.m_customData == null ||
                item.m_customData.Count == 0)
                return;

            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name :
                item.m_shared?.m_name ?? "<unknown>";
            string keys = string.Join(",", item.m_customData.Keys
                .OrderBy(k => k, StringComparer.Ordinal));
            string traceKey = prefab + "|" + keys;
            if (!LoggedBlockedMetadata.Add(traceKey))
                return;

            VerboseLogBridge.LogVerbose(_log,
                "[BO-FAVOURITE] Drawer sorting left " + prefab +
                " metadata intact because it contains custom data beyond the " +
                "known Better Organisation favourite key. customData keys=[" +
                keys + "].");
        }
    }
}
