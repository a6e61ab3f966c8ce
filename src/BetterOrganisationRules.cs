/*
 * Lets Solbero's chest sorting take each chest's rules from the ChestCategories assembly (called
 * BO here) instead of Solbero's own ZDO keys. Bind resolves BO's config, category and link members
 * by reflection and must succeed before Install, which patches Solbero.ChestSortRules with Harmony
 * prefixes, an optional IsSortable postfix and a Container.Awake postfix. Every patch goes through
 * TryGetAccepted, which registers the container and builds or reuses a RuleCache, keyed by
 * instance ID, holding the item shared names the chest's BO config accepts. Chests without any BO
 * rule fall through to Solbero's original methods. Refresh and RefreshIncremental keep those
 * caches current over LiveContainers, and Restore writes backed-up Solbero keys back into ZDOs
 * that carry the mirror key.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GalmeRex
{
    internal static class BetterOrganisationRules
    {
        /// <summary>
        /// Reflection handles filled by Bind; anything here may stay null if the member was not
        /// found, and every reader checks for that or relies on Bind having required it.
        /// </summary>
        private static Assembly _assembly;
        private static Type _storeType, _configType, _categoryServiceType, _categoryType, _groupType;
        private static MethodInfo _getConfig, _getCategory;
        private static PropertyInfo _hasLinks, _links, _includeItems, _excludeItems, _acceptsEverything, _acceptsStash, _priority;
        private static MethodInfo _isLinkedCategory, _isLinkedGroup;
        private static PropertyInfo _categoryGroup, _categoryId, _groupId;
        private static MethodInfo _serializeConfig;
        /// <summary>
        /// Reflects only Bind's result, not whether Install has patched Solbero.
        /// </summary>
        internal static bool IsAvailable { get { return _bound; } }

        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// ZDO keys that only Restore reads: the mirror flag and the four backups of Solbero's
        /// native sorting keys.
        /// </summary>
        private const string MirrorKey = "pho_bo_inn_mirror", BackupConfiguredKey = "pho_bo_inn_b_cfg", BackupKindsKey = "pho_bo_inn_b_kinds", BackupItemsKey = "pho_bo_inn_b_items", BackupLegacyKindKey = "pho_bo_inn_b_legacy";
        /// <summary>
        /// Per-chest result of RefreshCache. Signature is what lets an unchanged config reuse the
        /// entry, and Accepted holds item shared names compared ordinally.
        /// </summary>
        private sealed class RuleCache { internal string Signature; internal bool HasAnyRule; internal HashSet<string> Accepted; internal int Priority = 5; }
        private sealed class RuleSnapshot
        {
            /// <summary>
            /// Include and Exclude hold GameObject (prefab) names compared without regard to case,
            /// unlike the shared names in RuleCache.Accepted.
            /// </summary>
            internal readonly HashSet<string> Include = new HashSet<string>(StringComparer.OrdinalIgnoreCase), Exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal bool HasLinks, AcceptsEverything, AcceptsStash = true;
            internal int Priority = 5;
            /// <summary>
            /// AcceptsStash defaults to true, so a config that turns it off counts as a rule even
            /// when every other field is empty.
            /// </summary>
            internal bool HasAnyRule { get { return HasLinks || AcceptsEverything || !AcceptsStash || Include.Count > 0 || Exclude.Count > 0; } }
        }
        /// <summary>
        /// Keyed by Container.GetInstanceID; entries are dropped only by RemoveRegisteredAt or
        /// RestoreAll.
        /// </summary>
        private static readonly Dictionary<int, RuleCache> RuleCaches = new Dictionary<int, RuleCache>();
        /// <summary>
        /// LiveContainers and LiveContainerIds are kept in step: the set rejects duplicate
        /// registrations, and the list gives RefreshIncremental a stable order to walk with
        /// _refreshCursor.
        /// </summary>
        private static readonly List<Container> LiveContainers = new List<Container>();
        private static readonly HashSet<int> LiveContainerIds = new HashSet<int>();
        /// <summary>
        /// _lastActive starts at -1 so the first completed cycle, whose active count is at least 0,
        /// always writes its summary line.
        /// </summary>
        private static int _refreshCursor, _cycleActive, _cycleRestored, _lastActive = -1;
        private static bool _bound, _installed, _reportedMissing;

        internal static bool Install(Harmony harmony)
        {
            // Bind must have run and succeeded first; repeated calls after a successful install
            // return true without patching twice.
            if (!_bound) return false;
            if (_installed) return true;
            Assembly g = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "Solbero", StringComparison.OrdinalIgnoreCase));
            Type chestRules = g == null ? null : g.GetType("Solbero.ChestSortRules", false);
            if (chestRules == null) return false;

            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            Type[] containerArg = new[] { typeof(Container) };
            Type[] containerAndItem = new[] { typeof(Container), typeof(string) };
            MethodInfo configured = chestRules.GetMethod("IsConfigured", flags, null, containerArg, null);
            MethodInfo kinds = chestRules.GetMethod("KindsOf", flags, null, containerArg, null);
            MethodInfo items = chestRules.GetMethod("ReadItems", flags, null, containerArg, null);
            MethodInfo accepts = chestRules.GetMethod("Accepts", flags, null, containerAndItem, null);
            MethodInfo precision = chestRules.GetMethod("Precision", flags, null, containerAndItem, null);
            MethodInfo sortable = chestRules.GetMethod("IsSortable", flags, null, new[] { typeof(ItemDrop.ItemData) }, null);
            // Every method except IsSortable is required with its exact return type, because each
            // prefix writes __result with that type; a mismatch installs nothing at all.
            if (configured == null || configured.ReturnType != typeof(bool) ||
                kinds == null || kinds.ReturnType != typeof(int) ||
                items == null || items.ReturnType != typeof(HashSet<string>) ||
                accepts == null || accepts.ReturnType != typeof(bool) ||
                precision == null || precision.ReturnType != typeof(int))
            {
                // _reportedMissing keeps a repeated failing Install from logging the error more
                // than once.
                if (!_reportedMissing) { _reportedMissing = true; BetterOrganisationIntegration.Log.LogError("[BO] Solbero chest rule methods changed; local BO matching is unavailable."); }
                return false;
            }

            harmony.Patch(configured, prefix: new HarmonyMethod(typeof(BetterOrganisationRules), nameof(ConfiguredPrefix)));
            harmony.Patch(kinds, prefix: new HarmonyMethod(typeof(BetterOrganisationRules), nameof(KindsPrefix)));
            harmony.Patch(items, prefix: new HarmonyMethod(typeof(BetterOrganisationRules), nameof(ItemsPrefix)));
            harmony.Patch(accepts, prefix: new HarmonyMethod(typeof(BetterOrganisationRules), nameof(AcceptsPrefix)));
            harmony.Patch(precision, prefix: new HarmonyMethod(typeof(BetterOrganisationRules), nameof(PrecisionPrefix)));
            // IsSortable is optional: without it, managed chests still work but items outside
            // Solbero's sortable types stay excluded from sorting.
            if (sortable != null && sortable.ReturnType == typeof(bool))
            {
                harmony.Patch(sortable, postfix: new HarmonyMethod(typeof(BetterOrganisationRules), nameof(SortablePostfix)));
                VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log, "[BO] BO-explicit destination items are eligible for caretaker chest sorting even when Solbero's native item-type whitelist excludes them; loose-ground pickup remains unchanged.");
            }
            else BetterOrganisationIntegration.Log.LogWarning("[BO] Solbero ChestSortRules.IsSortable(ItemData) was not found; BO-explicit nonstandard item types will keep Solbero's native sorting restriction.");
            // Without the Awake hook, containers are still registered lazily the first time
            // TryGetAccepted sees them.
            MethodInfo awake = HarmonyLib.AccessTools.Method(typeof(Container), "Awake");
            if (awake != null)
            {
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(BetterOrganisationRules), nameof(ContainerAwakePostfix)));
                VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log, "[BO-PERF] Live containers register from Container.Awake; BO cache maintenance is rolling (4 containers/frame), not a whole-scene periodic scan.");
            }

            _installed = true;
            VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log, "[BO] Solbero now reads BO category/item rules locally; no extra rule list is written to chests.");
            return true;
        }

        private static void ContainerAwakePostfix(Container __instance) { RegisterContainer(__instance); }
        /// <summary>
        /// Duplicate registrations are ignored by instance ID; a container whose GetInstanceID
        /// throws is not registered.
        /// </summary>
        private static void RegisterContainer(Container container)
        {
            if (container == null) return;
            int id; try { id = container.GetInstanceID(); } catch { return; }
            if (!LiveContainerIds.Add(id)) return;
            LiveContainers.Add(container);
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips Solbero's method and keeps __result, so a
        /// managed chest always reports itself as configured.
        /// </summary>
        private static bool ConfiguredPrefix(Container __0, ref bool __result)
        {
            if (!TryGetAccepted(__0, out _)) return true;
            __result = true; return false;
        }
        /// <summary>
        /// A managed chest reports no native kinds, so its accepted items alone decide the
        /// destination.
        /// </summary>
        private static bool KindsPrefix(Container __0, ref int __result)
        {
            if (!TryGetAccepted(__0, out _)) return true;
            __result = 0; return false;
        }
        /// <summary>
        /// While the panel is reading, a single marker name is returned in place of the real list;
        /// otherwise a copy is returned so Solbero cannot change the cached set.
        /// </summary>
        private static bool ItemsPrefix(Container __0, ref HashSet<string> __result)
        {
            if (!TryGetAccepted(__0, out HashSet<string> accepted)) return true;
            if (BetterOrganisationChestPanelCompat.InPanelRead)
                __result = new HashSet<string>(StringComparer.Ordinal) { "__pho_bo_managed__" };
            else
                __result = new HashSet<string>(accepted, StringComparer.Ordinal);
            return false;
        }
        private static bool AcceptsPrefix(Container __0, string __1, ref bool __result)
        {
            // A managed chest accepts an item only when its shared name is in the cached set; a
            // null or empty name is refused.
            if (TryGetAccepted(__0, out HashSet<string> accepted)) { __result = !string.IsNullOrEmpty(__1) && accepted.Contains(__1); return false; }
            // An unmanaged chest with no native Solbero rule is refused any item that some
            // BO-managed chest accepts, so those items are steered to the BO chest instead of a
            // catch-all.
            if (!HasNativeExplicitRule(__0) && AnyManagedChestAccepts(__1)) { __result = false; return false; }
            return true;
        }
        /// <summary>
        /// Returns int.MaxValue whenever the chest must not take the item, and otherwise the
        /// chest's BO priority, so the managed path never leaves the value to Solbero.
        /// </summary>
        private static bool PrecisionPrefix(Container __0, string __1, ref int __result)
        {
            if (!TryGetAccepted(__0, out HashSet<string> accepted))
            {
                // Same steering as AcceptsPrefix: an unmanaged chest without a native rule gets
                // int.MaxValue for items a managed chest accepts.
                if (!HasNativeExplicitRule(__0) && AnyManagedChestAccepts(__1)) { __result = int.MaxValue; return false; }
                return true;
            }
            if (string.IsNullOrEmpty(__1) || !accepted.Contains(__1)) { __result = int.MaxValue; return false; }
            // A missing cache entry falls back to 5; the clamp then maps, for example, 0 to 1 and
            // 150 to 99.
            if (!TryGetManagedPriority(__0, out int priority)) priority = 5;
            priority = Mathf.Clamp(priority, 1, 99);
            // Only priorities of 2 and above give way to a matching drawer; priority 1 always
            // keeps the item for this chest.
            if (priority >= 2 && BetterOrganisationDrawerPriority.MatchingDrawerBeforeBo(__0, __1)) { __result = int.MaxValue; return false; }
            __result = priority;
            return false;
        }
        /// <summary>
        /// True only when the chest is managed and accepts this shared name; priority is 5 unless
        /// TryGetManagedPriority can read the cached value.
        /// </summary>
        internal static bool TryGetManagedMatch(Container container, string sharedName, out int priority)
        {
            priority = 5;
            if (string.IsNullOrEmpty(sharedName) || !TryGetAccepted(container, out HashSet<string> accepted) || accepted == null || !accepted.Contains(sharedName)) return false;
            TryGetManagedPriority(container, out priority);
            return true;
        }
        /// <summary>
        /// Needs both a managed chest and a valid network view; priority stays 5 whenever false is
        /// returned.
        /// </summary>
        internal static bool TryGetManagedPriority(Container container, out int priority)
        {
            priority = 5;
            if (!TryGetAccepted(container, out _)) return false;
            try
            {
                ZNetView view = GetContainerView(container);
                if (view == null || !view.IsValid()) return false;
                // The cache is keyed by the Container's instance ID, so the same key must be used
                // here as in RefreshCache and RemoveRegisteredAt.
                if (!RuleCaches.TryGetValue(container.GetInstanceID(), out RuleCache cache) || cache == null) return false;
                priority = cache.Priority;
                return true;
            }
            catch { return false; }
        }
        private static void SortablePostfix(ItemDrop.ItemData __0, ref bool __result)
        {
            // Only widens eligibility: an item already sortable, a quest item, or an equipped item
            // is left as Solbero decided.
            if (__result || !BetterOrganisationIntegration.Active || __0?.m_shared == null || __0.m_shared.m_questItem || __0.m_equipped) return;
            string wanted = __0.m_shared.m_name;
            if (string.IsNullOrEmpty(wanted)) return;
            if (AnyManagedChestAccepts(wanted)) __result = true;
        }
        /// <summary>
        /// Scans every cached chest linearly, so its cost grows with the number of containers seen
        /// so far; chests whose cache has no rule are skipped.
        /// </summary>
        private static bool AnyManagedChestAccepts(string sharedName)
        {
            if (!BetterOrganisationIntegration.Active || !_installed || !_bound || string.IsNullOrEmpty(sharedName)) return false;
            foreach (RuleCache cache in RuleCaches.Values)
                if (cache != null && cache.HasAnyRule && cache.Accepted != null && cache.Accepted.Contains(sharedName)) return true;
            return false;
        }
        /// <summary>
        /// Reads Solbero's own keys straight from the ZDO, so a managed chest's BO rules play no
        /// part here.
        /// </summary>
        private static bool HasNativeExplicitRule(Container container)
        {
            try
            {
                ZNetView view = GetContainerView(container);
                if (view == null || !view.IsValid()) return false;
                ZDO z = view.GetZDO(); if (z == null) return false;
                // Any of the three native Solbero keys being set counts as an explicit rule;
                // when the ZDO cannot be read this reports no rule.
                return z.GetBool("inn_sort_configured", false) || z.GetInt("inn_sort_kinds", 0) != 0 || z.GetInt("inn_chest_sort_kind", 0) != 0;
            }
            catch { return false; }
        }
        internal static bool IsManaged(Container container) { return TryGetAccepted(container, out _); }

        /// <summary>
        /// Returns false without touching the cache when integration is inactive, not yet installed
        /// or unbound, before ObjectDB exists, or when the container has no valid ZDO; callers then
        /// fall through to Solbero's native behaviour.
        /// </summary>
        private static bool TryGetAccepted(Container container, out HashSet<string> accepted)
        {
            accepted = null;
            // Registering here covers containers that never passed through the Awake postfix.
            if (!BetterOrganisationIntegration.Active || !_installed || !_bound || ObjectDB.instance == null || container == null) return false;
            RegisterContainer(container);
            ZNetView view = GetContainerView(container);
            if (view == null || !view.IsValid() || view.GetZDO() == null) return false;
            int key = container.GetInstanceID();
            // An existing entry is used as is; changes to a BO config are picked up only by the
            // rolling refresh or a full Refresh.
            if (!RuleCaches.TryGetValue(key, out RuleCache cache)) cache = RefreshCache(container, view);
            // A BO config with no rule at all counts as unmanaged, so Solbero's own settings
            // stay in force for that chest.
            if (cache == null || !cache.HasAnyRule) return false;
            accepted = cache.Accepted;
            return true;
        }

        /// <summary>
        /// Finds the ChestCategories assembly by name and resolves each type first by full name,
        /// then by a simple-name scan of whatever types load.
        /// </summary>
        internal static void Bind()
        {
            _assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "ChestCategories", StringComparison.OrdinalIgnoreCase));
            if (_assembly == null) return;
            _storeType = _assembly.GetType("ChestCategories.Chests.ChestConfigStore", false); if (_storeType == null) _storeType = SafeTypes(_assembly).FirstOrDefault(t => t.Name == "ChestConfigStore");
            _configType = _assembly.GetType("ChestCategories.Chests.ChestConfig", false); if (_configType == null) _configType = SafeTypes(_assembly).FirstOrDefault(t => t.Name == "ChestConfig");
            _categoryServiceType = _assembly.GetType("ChestCategories.Categories.CategoryService", false); if (_categoryServiceType == null) _categoryServiceType = SafeTypes(_assembly).FirstOrDefault(t => t.Name == "CategoryService");
            _categoryType = _assembly.GetType("ChestCategories.Categories.Category", false); if (_categoryType == null) _categoryType = SafeTypes(_assembly).FirstOrDefault(t => t.Name == "Category");
            _groupType = _assembly.GetType("ChestCategories.Categories.CategoryGroup", false); if (_groupType == null) _groupType = SafeTypes(_assembly).FirstOrDefault(t => t.Name == "CategoryGroup");
            // Matches by name, static-ness and a single parameter assignable from Container or
            // ItemData, rather than by exact signature.
            _getConfig = _storeType?.GetMethods(Any).FirstOrDefault(m => m.Name == "Get" && m.IsStatic && m.GetParameters().Length == 1 && typeof(Container).IsAssignableFrom(m.GetParameters()[0].ParameterType));
            _getCategory = _categoryServiceType?.GetMethods(Any).FirstOrDefault(m => m.Name == "GetCategory" && m.IsStatic && m.GetParameters().Length == 1 && typeof(ItemDrop.ItemData).IsAssignableFrom(m.GetParameters()[0].ParameterType));
            // Every member read in this block is optional except IncludeItems and ExcludeItems;
            // ReadRules, ConfigSignature and MatchesLinkedCategory each have fallbacks for the
            // others.
            if (_configType != null)
            {
                _hasLinks = _configType.GetProperty("HasLinks", Any);
                _links = _configType.GetProperty("Links", Any);
                _includeItems = _configType.GetProperty("IncludeItems", Any);
                _excludeItems = _configType.GetProperty("ExcludeItems", Any);
                _acceptsEverything = _configType.GetProperty("AcceptsEverything", Any);
                _acceptsStash = _configType.GetProperty("AcceptsStash", Any);
                _priority = _configType.GetProperty("Priority", Any);
                _serializeConfig = _configType.GetMethod("Serialize", Any, null, Type.EmptyTypes, null);
                if (_categoryType != null) _isLinkedCategory = _configType.GetMethod("IsLinked", Any, null, new[] { _categoryType }, null);
                if (_groupType != null) _isLinkedGroup = _configType.GetMethod("IsLinked", Any, null, new[] { _groupType }, null);
            }
            _categoryGroup = _categoryType?.GetProperty("Group", Any);
            _categoryId = _categoryType?.GetProperty("Id", Any);
            _groupId = _groupType?.GetProperty("Id", Any);
            // Only these five are needed to read a config and classify items; Links, IsLinked,
            // Priority and Serialize may be absent.
            _bound = _getConfig != null && _getCategory != null && _configType != null && _includeItems != null && _excludeItems != null;
            if (!_bound) BetterOrganisationIntegration.Log.LogWarning("[BO] Better Organisation 1.0.0 was found but its chest-rule API could not be bound; Solbero chest rules are untouched.");
            else { VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log, "[BO] Bound Better Organisation ChestConfigStore.Get(Container), ChestConfig.Priority and CategoryService.GetCategory(ItemData)."); VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log, "[BO] BO categories and per-item include/exclude rules override Solbero chest destinations whenever that BO chest has rules."); }
        }

        internal static void Refresh(bool forceSummary)
        {
            // Unlike RefreshIncremental, this pass neither removes dead entries nor stops at a
            // budget; inactive or invalid containers are simply skipped.
            if (!_installed || !_bound || ObjectDB.instance == null) return;
            // Refresh every live chest synchronously.
            for (int i = 0; i < LiveContainers.Count; i++) RefreshOneRegisteredContainer(i);
            // Resetting the cursor makes the next incremental pass start a fresh cycle instead of
            // finishing one that this full pass already covered.
            _refreshCursor = 0;
            CompleteRefreshCycle(forceSummary);
        }

        // Keeps full coverage while spreading the per-chest refresh across many frames.
        internal static void RefreshIncremental(int budget)
        {
            if (!_installed || !_bound || ObjectDB.instance == null || budget <= 0) return;
            int done = 0;
            // A call can wrap past the end of the list: with 10 live containers, the cursor at 8
            // and a budget of 4, it refreshes 8 and 9, completes the cycle, then refreshes 0 and
            // 1.
            while (done < budget && LiveContainers.Count > 0)
            {
                if (_refreshCursor >= LiveContainers.Count)
                {
                    _refreshCursor = 0;
                    CompleteRefreshCycle(false);
                    if (LiveContainers.Count == 0) break;
                }
                Container c = LiveContainers[_refreshCursor];
                if (c == null || c.gameObject == null || !c.gameObject.scene.IsValid())
                {
                    // RemoveAt shifts the next entry into this slot and the cursor is not
                    // advanced; for example, [A, B, C] with B dead at cursor 1 becomes [A, C] with
                    // the cursor still on C.
                    RemoveRegisteredAt(_refreshCursor);
                    continue; // a dead slot consumes no expensive refresh budget
                }
                RefreshOneRegisteredContainer(_refreshCursor);
                _refreshCursor++;
                done++;
            }
        }

        /// <summary>
        /// Refreshes one chest's cache and adds to the current cycle's counters; mirror restoring
        /// is left to the ZDO owner so only one peer writes the keys.
        /// </summary>
        private static void RefreshOneRegisteredContainer(int index)
        {
            if (index < 0 || index >= LiveContainers.Count) return;
            Container container = LiveContainers[index];
            if (container == null || container.gameObject == null || !container.gameObject.scene.IsValid() || !container.gameObject.activeInHierarchy) return;
            ZNetView view = GetContainerView(container);
            if (view == null || !view.IsValid() || view.GetZDO() == null) return;

            RuleCache cache = RefreshCache(container, view);
            if (cache != null && cache.HasAnyRule) _cycleActive++;
            if (view.IsOwner() && Restore(view.GetZDO())) _cycleRestored++;
        }

        private static void RemoveRegisteredAt(int index)
        {
            if (index < 0 || index >= LiveContainers.Count) return;
            Container c = LiveContainers[index];
            // A destroyed container compares equal to null but still has its instance ID, which
            // keys both LiveContainerIds and RuleCaches.
            if ((object)c != null) { try { int id = c.GetInstanceID(); LiveContainerIds.Remove(id); RuleCaches.Remove(id); } catch { } }
            LiveContainers.RemoveAt(index);
            // Entries before the cursor moving down one keep the cursor on the same container; an
            // entry removed at or after it leaves the cursor alone.
            if (_refreshCursor > index) _refreshCursor--;
            if (_refreshCursor < 0) _refreshCursor = 0;
        }

        /// <summary>
        /// Counters are reset before logging so each cycle counts from zero. A cycle with the same
        /// active count as the last and no restores writes nothing, for example 3 then 3.
        /// </summary>
        private static void CompleteRefreshCycle(bool forceSummary)
        {
            int active = _cycleActive, restored = _cycleRestored;
            _cycleActive = 0; _cycleRestored = 0;
            if (forceSummary || active != _lastActive || restored > 0)
            {
                _lastActive = active;
                VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log, "[BO] localRuleChests=" + active + " oldMirrorsRestored=" + restored + " registeredContainers=" + LiveContainers.Count);
            }
        }

        /// <summary>
        /// Returns null when the config cannot be fetched, and null is not stored, so the next
        /// TryGetAccepted tries again.
        /// </summary>
        private static RuleCache RefreshCache(Container container, ZNetView view)
        {
            object config;
            try { config = _getConfig.Invoke(null, new object[] { container }); }
            catch { return null; }
            if (config == null) return null;
            RuleSnapshot rules = ReadRules(config);
            string signature = ConfigSignature(config, rules);
            int key = container.GetInstanceID();
            // The old entry is kept when both signature and HasAnyRule match, which skips
            // rebuilding the accepted set by walking every item in ObjectDB.
            if (RuleCaches.TryGetValue(key, out RuleCache old) && old.Signature == signature && old.HasAnyRule == rules.HasAnyRule) return old;
            // An unmanaged config still gets an entry with an empty set, so TryGetAccepted stops
            // calling RefreshCache for it on every lookup.
            RuleCache fresh = new RuleCache { Signature = signature, HasAnyRule = rules.HasAnyRule, Accepted = rules.HasAnyRule ? BuildAcceptedSharedNames(config, rules) : new HashSet<string>(StringComparer.Ordinal), Priority = rules.Priority };
            RuleCaches[key] = fresh; return fresh;
        }

        /// <summary>
        /// Needs neither Bind nor Install and does not use the registered list, so it can clear
        /// mirror flags even when BO is absent; only owned ZDOs are written.
        /// </summary>
        internal static int RestoreLoadedMirrorsNoBinding()
        {
            int restored = 0;
            try
            {
                // Does not use BO's API; only restores mirrored sorting keys on loaded containers.
                Container[] loaded = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
                if (loaded == null) return 0;
                for (int i = 0; i < loaded.Length; i++)
                {
                    Container c = loaded[i]; if (c == null) continue;
                    ZNetView view = GetContainerView(c);
                    if (view != null && view.IsValid() && view.IsOwner() && Restore(view.GetZDO())) restored++;
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[020-RESTORE] Loaded-container sorting restore scan failed: " + e.GetType().Name + ": " + e.Message); }
            return restored;
        }

        /// <summary>
        /// The loop's exceptions are swallowed, so the state below is cleared even when a restore
        /// fails, and caches are rebuilt from scratch on next use.
        /// </summary>
        internal static void RestoreAll()
        {
            if (!_bound) return;
            try
            {
                for (int i = 0; i < LiveContainers.Count; i++)
                {
                    Container c = LiveContainers[i];
                    if (c == null) continue;
                    ZNetView view = GetContainerView(c);
                    ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
                    if (z != null && view.IsOwner()) Restore(z);
                }
            }
            catch { }
            RuleCaches.Clear(); LiveContainers.Clear(); LiveContainerIds.Clear();
            _refreshCursor = 0; _cycleActive = 0; _cycleRestored = 0;
        }

        private static ZNetView GetContainerView(Container container)
        {
            return container != null ? container.GetComponent<ZNetView>() : null;
        }

        /// <summary>
        /// Each property read falls back on its own, and an exception leaves the fields set so far
        /// with their values and the rest at their defaults.
        /// </summary>
        private static RuleSnapshot ReadRules(object config)
        {
            RuleSnapshot s = new RuleSnapshot();
            try
            {
                // Either the HasLinks flag or a non-empty Links collection marks the config as
                // linked.
                s.HasLinks = ReadBool(_hasLinks, config) || CollectionHasAny(_links?.GetValue(config, null));
                s.AcceptsEverything = ReadBool(_acceptsEverything, config);
                s.AcceptsStash = ReadBool(_acceptsStash, config, fallback: true);
                s.Priority = ReadInt(_priority, config, 5);
                CopyStrings(_includeItems?.GetValue(config, null), s.Include);
                CopyStrings(_excludeItems?.GetValue(config, null), s.Exclude);
            }
            catch (Exception e) { BetterOrganisationIntegration.Log.LogWarning("[BO] rule read failed: " + BetterOrganisationIntegration.Root(e)); }
            return s;
        }

        /// <summary>
        /// The ObjectDB item count is appended in both forms, so items added to or removed from
        /// ObjectDB change the signature and force the accepted set to be rebuilt.
        /// </summary>
        private static string ConfigSignature(object config, RuleSnapshot rules)
        {
            // Prefer BO's own Serialize output; fall back to an explicit
            // rule-relevant snapshot if it is unavailable.
            try
            {
                if (_serializeConfig != null)
                {
                    object bytes = _serializeConfig.Invoke(config, null);
                    if (bytes != null) return bytes + "#odb=" + (ObjectDB.instance?.m_items?.Count ?? 0);
                }
            }
            catch { }
            // Include and Exclude are sorted before joining, so the same rules give the same
            // signature whatever order the sets hold them in.
            return (rules.HasLinks ? "L1" : "L0") + ";" + (rules.AcceptsEverything ? "A1" : "A0") + ";" + (rules.AcceptsStash ? "S1" : "S0") + ";P=" + rules.Priority + ";I=" + string.Join(",", rules.Include.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) + ";E=" + string.Join(",", rules.Exclude.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) + ";ODB=" + (ObjectDB.instance?.m_items?.Count ?? 0);
        }

        private static HashSet<string> BuildAcceptedSharedNames(object config, RuleSnapshot rules)
        {
            HashSet<string> accepted = new HashSet<string>(StringComparer.Ordinal);
            // Turning stash off yields an empty set while HasAnyRule stays true, so the chest
            // counts as managed yet accepts no item.
            if (!rules.AcceptsStash) return accepted;
            foreach (GameObject gameObject in ObjectDB.instance.m_items)
            {
                if (gameObject == null) continue;
                ItemDrop drop = gameObject.GetComponent<ItemDrop>(); ItemDrop.ItemData item = drop?.m_itemData;
                if (item?.m_shared == null) continue;
                string gameObjectName = gameObject.name, sharedName = item.m_shared.m_name;
                // Exclude is checked first, so a prefab named in both Include and Exclude is left
                // out.
                if (string.IsNullOrEmpty(sharedName) || rules.Exclude.Contains(gameObjectName)) continue;

                // BO's own GameObject-name item list always overrides categories.
                if (rules.Include.Contains(gameObjectName)) { accepted.Add(sharedName); continue; }
                // Items from several prefabs that share one shared name are merged, since the set
                // is keyed by shared name.
                if (rules.AcceptsEverything || MatchesLinkedCategory(config, item)) accepted.Add(sharedName);
            }
            return accepted;
        }

        /// <summary>
        /// Tries, in order, BO's IsLinked for the category, IsLinked for its group, then the raw
        /// Links collection holding "*", the category Id or the group Id, compared without regard
        /// to case.
        /// </summary>
        private static bool MatchesLinkedCategory(object config, ItemDrop.ItemData item)
        {
            if (config == null || item == null || _getCategory == null) return false;
            object category;
            try { category = _getCategory.Invoke(null, new object[] { item }); }
            catch { return false; }
            if (category == null) return false;
            try
            {
                if (_isLinkedCategory != null && Convert.ToBoolean(_isLinkedCategory.Invoke(config, new object[] { category }))) return true;
                object group = _categoryGroup?.GetValue(category, null);
                if (group != null && _isLinkedGroup != null && Convert.ToBoolean(_isLinkedGroup.Invoke(config, new object[] { group }))) return true;
                object links = _links?.GetValue(config, null);
                if (links != null)
                {
                    string id = _categoryId?.GetValue(category, null) as string, groupKey = group != null ? _groupId?.GetValue(group, null) as string : null;
                    // ContainsString ignores null or empty ids, so a category without an Id can
                    // still match through "*" or its group.
                    if (ContainsString(links, "*") || ContainsString(links, id) || ContainsString(links, groupKey)) return true;
                }
            }
            catch { }
            return false;
        }

        private static bool Restore(ZDO zdo)
        {
            // Only chests flagged with the mirror key are touched; each backup is copied back into
            // the live Solbero key and the flag is then cleared, so a chest is restored once.
            if (zdo == null || !zdo.GetBool(MirrorKey, false)) return false;
            SetBoolIfDifferent(zdo, "inn_sort_configured", zdo.GetBool(BackupConfiguredKey, false));
            SetIntIfDifferent(zdo, "inn_sort_kinds", zdo.GetInt(BackupKindsKey, 0));
            SetStringIfDifferent(zdo, "inn_sort_items", zdo.GetString(BackupItemsKey, string.Empty));
            // Missing backup keys read as false, 0 or an empty string, and those defaults are
            // written back.
            SetIntIfDifferent(zdo, "inn_chest_sort_kind", zdo.GetInt(BackupLegacyKindKey, 0));
            SetBoolIfDifferent(zdo, MirrorKey, false);
            return true;
        }
        /// <summary>
        /// Each getter reads a default that differs from the new value, so a missing key is always
        /// written: for example, setting false on an absent key reads true and then writes false.
        /// </summary>
        private static void SetBoolIfDifferent(ZDO zdo, string key, bool value) { if (zdo.GetBool(key, !value) != value) zdo.Set(key, value); }
        /// <summary>
        /// A missing int key reads int.MinValue, so it is written for any value except int.MinValue
        /// itself.
        /// </summary>
        private static void SetIntIfDifferent(ZDO zdo, string key, int value) { if (zdo.GetInt(key, int.MinValue) != value) zdo.Set(key, value); }
        /// <summary>
        /// A missing string key reads null, so even an empty-string value gets written.
        /// </summary>
        private static void SetStringIfDifferent(ZDO zdo, string key, string value) { if (zdo.GetString(key, null) != value) zdo.Set(key, value); }
        /// <summary>
        /// A null property handle, a null value or a failed conversion all return the fallback;
        /// ReadRules passes true for AcceptsStash so an absent property leaves stash accepted.
        /// </summary>
        private static bool ReadBool(PropertyInfo p, object instance, bool fallback = false) { try { object v = p?.GetValue(instance, null); return v == null ? fallback : Convert.ToBoolean(v); } catch { return fallback; } }
        private static int ReadInt(PropertyInfo p, object instance, int fallback = 0) { try { object v = p?.GetValue(instance, null); return v == null ? fallback : Convert.ToInt32(v); } catch { return fallback; } }
        /// <summary>
        /// Non-string entries and empty strings are skipped, and a value that is not enumerable
        /// adds nothing.
        /// </summary>
        private static void CopyStrings(object collection, HashSet<string> into) { System.Collections.IEnumerable items = collection as System.Collections.IEnumerable; if (items == null) return; foreach (object value in items) if (value is string s && s.Length > 0) into.Add(s); }
        /// <summary>
        /// Only the first element is requested and the enumerator is then disposed, so a long
        /// collection is never walked.
        /// </summary>
        private static bool CollectionHasAny(object collection) { System.Collections.IEnumerable items = collection as System.Collections.IEnumerable; if (items == null) return false; System.Collections.IEnumerator e = items.GetEnumerator(); try { return e.MoveNext(); } finally { (e as IDisposable)?.Dispose(); } }
        /// <summary>
        /// Case-insensitive search that never matches a null or empty wanted value or a non-string
        /// entry.
        /// </summary>
        private static bool ContainsString(object collection, string wanted)
        {
            if (collection == null || string.IsNullOrEmpty(wanted)) return false;
            System.Collections.IEnumerable items = collection as System.Collections.IEnumerable;
            if (items == null) return false;
            foreach (object value in items) if (string.Equals(value as string, wanted, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// When some types fail to load, the ones that did load are still returned, so the name
        /// scans in Bind can still find them.
        /// </summary>
        private static Type[] SafeTypes(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } catch { return Array.Empty<Type>(); } }
    }
}
