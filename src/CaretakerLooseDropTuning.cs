/*
 * Keeps resident settlers from walking to the same loose ground items by holding short in-memory
 * pickup leases on item piles. Initialize resolves the settler, job and meal members by
 * reflection, then installs Harmony patches on the drop searches, the job pickup routines, target
 * acceptance, DistanceTo3D and PickHarvest. The claiming paths all end in TryAcquire, which keeps
 * one Claim per pile in Claims and maps each settler to at most one pile in ClaimBySettler. Role
 * priority decides takeovers, and equal cleanup-priority claims wait out a short arbitration
 * window ranked by first-seen distance. A settler that loses sets the drop aside, forces a rescan
 * and holds. Thread-static fields carry re-entry and CollectLoose context between prefixes,
 * postfixes and the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Static patch host; all state lives in the static dictionaries at the end of the class and is
    /// shared by every settler.
    /// </summary>
    internal static class CaretakerLooseDropTuning
    {
        /// <summary>
        /// Lease length in unscaled seconds; each successful TryAcquire pushes Until to now plus 6,
        /// so a claim lives only while its owner keeps calling in.
        /// </summary>
        private const float LeaseSeconds = 6f;
        /// <summary>
        /// ShortenToSweepGrace caps a lease at about now plus 1.5 seconds once the owner's target
        /// is gone, so the pile frees up soon after pickup.
        /// </summary>
        private const float SweepGraceSeconds = 1.5f;
        /// <summary>
        /// New cleanup-priority (0) piles stay in arbitration this long (ReadyAt = now + 0.4);
        /// during it a closer equal-priority settler may take the pile over.
        /// </summary>
        private const float ArbitrationSeconds = 0.4f;
        /// <summary>
        /// Distance band in metres for ChallengerWins ties; it is also used as a minimum time
        /// offset in ShortenToSweepGrace and as the minimum set-aside time in SetAside.
        /// </summary>
        private const float TieDistance = 0.1f;
        /// <summary>
        /// How long a drop lost in a conflict is set aside for the losing settler.
        /// </summary>
        private const float ConflictSetAsideSeconds = 1.25f;
        /// <summary>
        /// A Forager's own pick site stays open to it for 10 seconds of Time.time after a
        /// successful PickHarvest.
        /// </summary>
        private const float ForagerOwnYieldSeconds = 10f;
        /// <summary>
        /// 3D radius around the Forager's pick site inside which reserved resource drops still
        /// count as its own yield.
        /// </summary>
        private const float ForagerOwnYieldRadius = 4f;
        /// <summary>
        /// Upper bound on how many times FindNearestDropPostfix re-runs a search after its pick is
        /// blocked, so a crowded area cannot loop forever.
        /// </summary>
        private const int MaxReselects = 48;
        /// <summary>
        /// Section-specific switch; it only has effect while the plugin-wide Plugin.Enabled is also
        /// on (see Active).
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _pileRadius;
        private static ManualLogSource _log;
        /// <summary>
        /// Reflection handles filled once by Initialize; a handle stays null when the member was
        /// not found, and the optional ones only disable their own patch path.
        /// </summary>
        private static Type _settlerType;
        private static Type _caretakerJobType;
        private static MethodInfo _findNearestCaretakerDropMethod;
        private static MethodInfo _collectLooseMethod;
        private static MethodInfo _forceDropScanMethod;
        private static MethodInfo _setAsideMethod;
        private static MethodInfo _holdMethod;
        private static MethodInfo _distanceTo3DMethod;
        private static MethodInfo _canInteractWithMethod;
        private static Type _settlerWorkType;
        private static MethodInfo _acceptTargetMethod;
        private static MethodInfo _inSettlementCollectionAreaMethod;
        private static PropertyInfo _persistentIdProperty;
        private static PropertyInfo _panelNameProperty;
        private static PropertyInfo _currentRoleProperty;
        private static FieldInfo _looseField;
        private static Type _harvestJobType;
        private static Type _lumberjackJobType;
        private static Type _farmerJobType;
        private static Type _cookJobType;
        private static Type _settlerMealsType;
        private static MethodInfo _harvestSeekDropMethod;
        private static MethodInfo _harvestSeekLooseDropMethod;
        private static MethodInfo _lumberGatherLooseMethod;
        private static MethodInfo _farmerCollectMethod;
        private static MethodInfo _farmerNearestFallenProduceMethod;
        private static MethodInfo _cookCollectLooseMethod;
        private static MethodInfo _mealFindNearestFoodDropMethod;
        private static MethodInfo _collectNearbyWhereMethod;
        private static MethodInfo _findNearestDropWhereMethod;
        private static MethodInfo _pickHarvestMethod;
        private static FieldInfo _lumberLooseField;
        private static FieldInfo _farmerLooseField;
        private static FieldInfo _farmerSearchAtField;
        private static FieldInfo _cookLooseDishField;
        private static FieldInfo _mealSettlerField;
        private static FieldInfo _woodNamesField;
        private static FieldInfo _oreNamesField;
        private static MethodInfo _treeCatalogIsSeedMethod;
        /// <summary>
        /// Set while FindNearestDropPostfix re-invokes a search, so the nested call's own postfix
        /// returns at once instead of claiming and recursing; per-thread because of ThreadStatic.
        /// </summary>
        [ThreadStatic] private static bool _reselecting;
        /// <summary>
        /// Nesting count of CollectLoose calls on this thread; DistanceTo3DPostfix acts only while
        /// it is above zero.
        /// </summary>
        [ThreadStatic] private static int _collectLooseDepth;
        /// <summary>
        /// Job and settler of the innermost running CollectLoose, set by the prefix and cleared by
        /// the finalizer when the depth returns to zero.
        /// </summary>
        [ThreadStatic] private static object _collectLooseJob;
        [ThreadStatic] private static object _collectLooseSettler;
        /// <summary>
        /// Only the first failure is written as an error; later ones are silent.
        /// </summary>
        private static bool _loggedFailure;

        /// <summary>
        /// Looks each full name up only in the assembly that defines knownSolberoType and returns
        /// the first that resolves, e.g. a type that may live under either of two namespaces;
        /// lookup exceptions are swallowed and a null known type, or no match, gives null.
        /// </summary>
        private static Type FindSolberoType(Type knownSolberoType, params string[] fullNames)
        {
            Assembly assembly = knownSolberoType != null ? knownSolberoType.Assembly : null;
            if (assembly == null || fullNames == null)
                return null;
            foreach (string fullName in fullNames)
                if (!string.IsNullOrEmpty(fullName))
                    try
                    {
                        Type type = assembly.GetType(fullName, throwOnError: false);
                        if (type != null)
                            return type;
                    }
                    catch
                    {
                    }
            return null;
        }

        /// <summary>
        /// Order matters: config is bound first, then core types are resolved (returning early if
        /// missing), then every member is resolved, the required set is checked, and only after
        /// that are patches installed, so a partial binding never leaves half the system patched.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Storage", "ReserveLooseCaretakerDrops", true, "Coordinate loose ground-item gathering between Solbero residents. Dedicated role pickups reserve and renew their target/pile while walking, specialists outrank generic cleanup, and hunter loose-loot collection leaves forestry/mining resources to their dedicated jobs. In-memory only; no ZDO claim or ownership change is made. Set false for stock Solbero behavior. (Legacy config key retained for compatibility.)");
            // The bound value is clamped again by PileRadius, so code reads a radius between 1 and
            // 8 even if the file holds something else.
            _pileRadius = config.Bind("Storage", "LooseCaretakerPileRadius", 3f, new ConfigDescription("Loose ItemDrops within this horizontal radius are treated as one shared resident pickup pile. Dedicated role searches claim immediately, active pickup errands renew the lease, and specialist work has priority over generic cleanup.", new AcceptableValueRange<float>(1f, 8f)));
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _caretakerJobType = AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
            if (_settlerType == null || _caretakerJobType == null)
            {
                _log?.LogWarning("[LOOSE-CLAIM] Solbero caretaker types not found; loose-pile reservation disabled.");
                return;
            }
            _findNearestCaretakerDropMethod = AccessTools.Method(_settlerType, "FindNearestCaretakerDrop", Type.EmptyTypes);
            _forceDropScanMethod = AccessTools.Method(_settlerType, "ForceDropScan", Type.EmptyTypes);
            _setAsideMethod = AccessTools.Method(_settlerType, "SetAside", new[] { typeof(int), typeof(float) });
            _holdMethod = AccessTools.Method(_settlerType, "Hold", Type.EmptyTypes);
            _distanceTo3DMethod = AccessTools.Method(_settlerType, "DistanceTo3D", new[] { typeof(Vector3) });
            _canInteractWithMethod = AccessTools.Method(_settlerType, "CanInteractWith", new[] { typeof(GameObject), typeof(float) });
            _settlerWorkType = AccessTools.TypeByName("Solbero.SettlerWork");
            _acceptTargetMethod = _settlerWorkType != null ? AccessTools.Method(_settlerWorkType, "AcceptTarget") : null;
            _inSettlementCollectionAreaMethod = AccessTools.Method(_settlerType, "InSettlementCollectionArea", new[] { typeof(Vector3) });
            _persistentIdProperty = AccessTools.Property(_settlerType, "PersistentId");
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            // Falls back to a property named Role; if neither exists RoleName returns empty and
            // every role check fails, so priorities fall to their defaults.
            _currentRoleProperty = AccessTools.Property(_settlerType, "CurrentRole") ?? AccessTools.Property(_settlerType, "Role");
            _collectLooseMethod = AccessTools.Method(_caretakerJobType, "CollectLoose", new[] { _settlerType });
            _looseField = AccessTools.Field(_caretakerJobType, "_loose");
            _harvestJobType = AccessTools.TypeByName("Solbero.Jobs.HarvestJob");
            _lumberjackJobType = AccessTools.TypeByName("Solbero.Jobs.LumberjackJob");
            _farmerJobType = AccessTools.TypeByName("Solbero.Jobs.FarmerJob");
            _cookJobType = AccessTools.TypeByName("Solbero.Jobs.CookJob");
            _settlerMealsType = AccessTools.TypeByName("Solbero.SettlerMeals");
            // Members of the optional job types resolve to null when their type is missing;
            // TryPatch then logs a warning and leaves that path unpatched.
            _harvestSeekDropMethod = _harvestJobType != null ? AccessTools.Method(_harvestJobType, "SeekDrop") : null;
            _harvestSeekLooseDropMethod = _harvestJobType != null ? AccessTools.Method(_harvestJobType, "SeekLooseDrop") : null;
            _lumberGatherLooseMethod = _lumberjackJobType != null ? AccessTools.Method(_lumberjackJobType, "GatherLoose") : null;
            _farmerCollectMethod = _farmerJobType != null ? AccessTools.Method(_farmerJobType, "Collect") : null;
            _farmerNearestFallenProduceMethod = _farmerJobType != null ? AccessTools.Method(_farmerJobType, "NearestFallenProduce") : null;
            _cookCollectLooseMethod = _cookJobType != null ? AccessTools.Method(_cookJobType, "CollectLoose") : null;
            _mealFindNearestFoodDropMethod = _settlerMealsType != null ? AccessTools.Method(_settlerMealsType, "FindNearestFoodDrop", Type.EmptyTypes) : null;
            _collectNearbyWhereMethod = AccessTools.Method(_settlerType, "CollectNearbyWhere", new[] { typeof(Func<ItemDrop, bool>) });
            _findNearestDropWhereMethod = AccessTools.Method(_settlerType, "FindNearestDropWhere", new[] { typeof(Func<ItemDrop, bool>), typeof(bool) });
            _pickHarvestMethod = AccessTools.Method(_settlerType, "PickHarvest", new[] { typeof(Pickable) });
            _lumberLooseField = _lumberjackJobType != null ? AccessTools.Field(_lumberjackJobType, "_loose") : null;
            _farmerLooseField = _farmerJobType != null ? AccessTools.Field(_farmerJobType, "_loose") : null;
            _farmerSearchAtField = _farmerJobType != null ? AccessTools.Field(_farmerJobType, "_searchAt") : null;
            _cookLooseDishField = _cookJobType != null ? AccessTools.Field(_cookJobType, "_looseDish") : null;
            _mealSettlerField = _settlerMealsType != null ? AccessTools.Field(_settlerMealsType, "_settler") : null;
            _woodNamesField = AccessTools.Field(_settlerType, "WoodNames");
            _oreNamesField = AccessTools.Field(_settlerType, "OreNames");
            // Two candidate namespaces are tried for the tree catalog; without it, tree seeds are
            // simply not treated as reserved resources.
            Type treeCatalogType = FindSolberoType(_settlerType, "Solbero.Jobs.TreeCatalog", "Solbero.TreeCatalog");
            _treeCatalogIsSeedMethod = treeCatalogType != null ? AccessTools.Method(treeCatalogType, "IsSeed") : null;
            // Required members for the core caretaker path; if any is missing nothing is patched.
            // Role, name and the optional job members are not in this list.
            if (_findNearestCaretakerDropMethod == null || _collectLooseMethod == null || _forceDropScanMethod == null || _setAsideMethod == null || _holdMethod == null || _distanceTo3DMethod == null || _canInteractWithMethod == null || _persistentIdProperty == null || _looseField == null || _acceptTargetMethod == null || _inSettlementCollectionAreaMethod == null)
            {
                _log?.LogWarning("[LOOSE-CLAIM] Loose-pile reservation bindings incomplete; stock duplicate-target behavior retained.");
                return;
            }
            // The list is rebuilt from scratch and afterwards holds only the searches whose patch
            // actually succeeded.
            DropSearchMethods.Clear();
            foreach (MethodInfo method in _settlerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Keeps only non-generic instance methods returning ItemDrop whose name starts
                // with FindNearest and contains Drop in any case, e.g. FindNearestCaretakerDrop or
                // FindNearestWoodDrop.
                if (method.IsStatic || method.ContainsGenericParameters || method.ReturnType != typeof(ItemDrop) ||
                    !method.Name.StartsWith("FindNearest", StringComparison.Ordinal) ||
                    method.Name.IndexOf("Drop", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                try
                {
                    // Each search is patched on its own; one failing patch is logged and the rest
                    // still get the claim postfix.
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(CaretakerLooseDropTuning), nameof(FindNearestDropPostfix)));
                    DropSearchMethods.Add(method);
                }
                catch (Exception ex)
                {
                    _log?.LogWarning("[LOOSE-CLAIM] Could not patch shared drop search " + method.Name + ": " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // The finalizer runs even when CollectLoose throws, which keeps _collectLooseDepth
            // balanced with the prefix's increment.
            harmony.Patch(_collectLooseMethod,
                          prefix: new HarmonyMethod(typeof(CaretakerLooseDropTuning), nameof(CollectLoosePrefix)),
                          postfix: new HarmonyMethod(typeof(CaretakerLooseDropTuning), nameof(CollectLoosePostfix)),
                          finalizer: new HarmonyMethod(typeof(CaretakerLooseDropTuning), nameof(CollectLooseFinalizer)));
            // AcceptTarget lets caretaker loose-item waypoints inside a collection area through
            // unchanged; DistanceTo3D adds the interaction check to the pickup gate.
            harmony.Patch(_acceptTargetMethod, prefix: new HarmonyMethod(typeof(CaretakerLooseDropTuning), nameof(AcceptTargetPrefix)));
            harmony.Patch(_distanceTo3DMethod, postfix: new HarmonyMethod(typeof(CaretakerLooseDropTuning), nameof(DistanceTo3DPostfix)));
            PatchActiveDropJobs(harmony);
            // PickHarvest is optional; without it Foragers never get the own-site exception for
            // reserved resources.
            if (_pickHarvestMethod != null)
                harmony.Patch(_pickHarvestMethod,
                              prefix: new HarmonyMethod(typeof(CaretakerLooseDropTuning), nameof(PickHarvestPrefix)),
                              postfix: new HarmonyMethod(typeof(CaretakerLooseDropTuning), nameof(PickHarvestPostfix)));
            else
                _log?.LogWarning("[LOOSE-CLAIM] SettlerController.PickHarvest was not found; Forager resource-yield grace is unavailable.");
            // Names of the searches that were actually patched, used only in the start-up log
            // line.
            string[] patchedSearches = DropSearchMethods.ConvertAll(m => m.Name).ToArray();
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, string.Format("[LOOSE-CLAIM] Shared resident loose-drop pile reservations active ({0:0.0}m radius); dedicated role searches outrank generic cleanup and active pickup errands renew their claim until pickup/give-up. Patched searches=[{1}]. Miner/hunter/forager eager 4m pickup sweeps are reservation-aware instead of suppressed; Hunter kill loot can still be collected while combat target state is winding down, and specialist pile claims are role-family scoped so nearby lumber/resin cannot reserve meat/hide. Lumberjack already uses the r83 shared-drop-only path. Hunter harvest scans exclude forestry/mining resources (including wood/resin/tree seeds); Foragers keep that exclusion except for fresh resource drops spawned at their own just-picked forage site, so branch wood remains their harvest. Farmer fallen produce and loose cooked food are also claimed at selection. Caretaker CollectLoose keeps Solbero collection-area targets instead of letting WorkTarget rejection redirect them to the Frithstone, and its final 2.5m pickup gate requires Solbero physical interaction/LOS.", PileRadius, string.Join(",", patchedSearches)));
            // Only a warning; the claim system still runs with whatever searches were patched.
            if (!DropSearchMethods.Exists(m => string.Equals(m.Name, "FindNearestWoodDrop", StringComparison.Ordinal)))
                _log?.LogWarning("[LOOSE-CLAIM] FindNearestWoodDrop was not found among patched searches; caretaker sharing is active, but lumberjack own-felling drop priority could not be installed on this Solbero build.");
        }

        /// <summary>
        /// True only when both the plugin-wide switch and this section's switch are on; every patch
        /// checks it first, so turning either off restores the original behaviour at once.
        /// </summary>
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;
        /// <summary>
        /// Default of 3 metres is used before Initialize binds the option.
        /// </summary>
        private static float PileRadius => _pileRadius == null ? 3f : Mathf.Clamp(_pileRadius.Value, 1f, 8f);

        /// <summary>
        /// Claims the drop a patched search returned. Owned keeps it; WaitingForArbitration returns
        /// null and makes the settler rescan and hold so it asks again next poll; Blocked sets the
        /// drop aside, forces a scan and re-runs the same search with the same arguments, up to
        /// MaxReselects times, before giving up with null.
        /// </summary>
        private static void FindNearestDropPostfix(object __instance, MethodBase __originalMethod, object[] __args, ref ItemDrop __result)
        {
            // Skips nested calls made by the reselect loop below and searches that found nothing.
            if (!Active || _reselecting || __instance == null || __result == null || __originalMethod == null)
                return;
            try
            {
                ZDOID claimant = SettlerId(__instance);
                if (claimant == ZDOID.None)
                    return;
                RememberName(claimant, __instance);
                Cleanup();
                // Priority comes from both the settler's role and which search produced the drop;
                // see SearchPriority.
                int priority = SearchPriority(__instance, __originalMethod);
                string source = __originalMethod.Name;
                MethodInfo searchMethod = __originalMethod as MethodInfo;
                ItemDrop chosen = __result;
                for (int attempt = 0; attempt < MaxReselects && chosen != null; attempt++)
                {
                    ZDOID heldBy;
                    bool changedWinner;
                    AcquireResult acquired = TryAcquire(chosen, __instance, claimant, priority, source, out heldBy, out changedWinner);
                    if (acquired == AcquireResult.Owned)
                    {
                        __result = chosen;
                        return;
                    }
                    if (acquired == AcquireResult.WaitingForArbitration)
                    {
                        // The claim is still inside its arbitration window;
                        // retry on the next caretaker poll.
                        __result = null;
                        // ForceDropScan and Hold are both called so the settler neither walks
                        // toward the pending pile nor waits for its normal scan interval.
                        _forceDropScanMethod.Invoke(__instance, null);
                        _holdMethod.Invoke(__instance, null);
                        return;
                    }
                    LogConflict(__instance, chosen, heldBy, changedWinner);
                    // Setting the blocked drop aside before re-running the search lets the next
                    // search pass over it.
                    SetAsideBriefly(__instance, chosen);
                    _forceDropScanMethod.Invoke(__instance, null);
                    if (searchMethod == null)
                        break;
                    // The flag makes the re-invoked search's own postfix return early, so only
                    // this loop claims its result.
                    _reselecting = true;
                    try { chosen = searchMethod.Invoke(__instance, __args) as ItemDrop; }
                    finally { _reselecting = false; }
                }
                // Reached when the loop hit MaxReselects or the search returned nothing more; the
                // settler gets no target this poll.
                __result = null;
            }
            catch (TargetInvocationException ex)
            {
                // The flag is cleared again on every failure path so later searches on this thread
                // are still claimed.
                _reselecting = false;
                LogFailure(ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                _reselecting = false;
                LogFailure(ex);
            }
        }

        /// <summary>
        /// Priority of a search result: 0 for any Caretaker and for FindNearestCaretakerDrop called
        /// by any role but Forager; 3 for Lumberjack, Miner, Farmer and Cook; 2 for Hunter and
        /// Forager; 1 otherwise. E.g. a Hunter in FindNearestCaretakerDrop gets 0, a Forager there
        /// gets 2.
        /// </summary>
        private static int SearchPriority(object settler, MethodBase method)
        {
            if (method == null)
                return 0;
            string name = method.Name ?? string.Empty;
            string role = RoleName(settler);
            if (string.Equals(role, "Caretaker", StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(name, "FindNearestCaretakerDrop", StringComparison.Ordinal) &&
                 !string.Equals(role, "Forager", StringComparison.OrdinalIgnoreCase)))
                return 0;
            if (string.Equals(role, "Lumberjack", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Miner", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Farmer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Cook", StringComparison.OrdinalIgnoreCase))
                return 3;
            if (string.Equals(role, "Hunter", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Forager", StringComparison.OrdinalIgnoreCase))
                return 2;
            return 1;
        }

        /// <summary>
        /// Same role ranking as SearchPriority but without the search-name rule; roles not listed
        /// get the caller's fallback, e.g. 2 for harvest seeks and nearby sweeps.
        /// </summary>
        private static int ActiveDropPriority(object settler, int fallback = 1)
        {
            string role = RoleName(settler);
            if (string.Equals(role, "Caretaker", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(role, "Lumberjack", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Miner", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Farmer", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Cook", StringComparison.OrdinalIgnoreCase))
                return 3;
            if (string.Equals(role, "Hunter", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Forager", StringComparison.OrdinalIgnoreCase))
                return 2;
            return fallback;
        }

        /// <summary>
        /// Each job path is patched independently, and null means that side of the pair is not
        /// installed.
        /// </summary>
        private static void PatchActiveDropJobs(Harmony harmony)
        {
            TryPatch(harmony, _harvestSeekDropMethod, "HarvestSeekPrefix", "HarvestSeekPostfix", "HarvestJob.SeekDrop");
            TryPatch(harmony, _harvestSeekLooseDropMethod, "HarvestSeekPrefix", "HarvestSeekPostfix", "HarvestJob.SeekLooseDrop");
            TryPatch(harmony, _lumberGatherLooseMethod, "LumberGatherLoosePrefix", "LumberGatherLoosePostfix", "LumberjackJob.GatherLoose");
            TryPatch(harmony, _farmerCollectMethod, "FarmerCollectPrefix", "FarmerCollectPostfix", "FarmerJob.Collect");
            TryPatch(harmony, _farmerNearestFallenProduceMethod, null, "FarmerNearestFallenProducePostfix", "FarmerJob.NearestFallenProduce");
            TryPatch(harmony, _cookCollectLooseMethod, "CookCollectLoosePrefix", "CookCollectLoosePostfix", "CookJob.CollectLoose");
            TryPatch(harmony, _mealFindNearestFoodDropMethod, null, "MealFindNearestFoodDropPostfix", "SettlerMeals.FindNearestFoodDrop");
            TryPatch(harmony, _collectNearbyWhereMethod, "CollectNearbyWherePrefix", null, "SettlerController.CollectNearbyWhere");
            TryPatch(harmony, _findNearestDropWhereMethod, "FindNearestDropWherePrefix", null, "SettlerController.FindNearestDropWhere");
        }

        /// <summary>
        /// A missing method or a failing patch only logs a warning; that job keeps its own
        /// unclaimed behaviour.
        /// </summary>
        private static void TryPatch(Harmony harmony, MethodInfo method, string prefix, string postfix, string label)
        {
            if (harmony == null || method == null)
            {
                _log?.LogWarning("[LOOSE-CLAIM] Could not bind " + label + "; that pickup path keeps stock reservation lifetime.");
                return;
            }
            try
            {
                harmony.Patch(method,
                              prefix: prefix == null ? null : new HarmonyMethod(typeof(CaretakerLooseDropTuning), prefix),
                              postfix: postfix == null ? null : new HarmonyMethod(typeof(CaretakerLooseDropTuning), postfix));
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[LOOSE-CLAIM] Could not patch " + label + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps the nearby-sweep predicate for Miners, Hunters and Foragers so a drop is collected
        /// only if the original filter accepts it, it passes the resource exclusion, and this
        /// settler owns its pile. Claiming happens inside the predicate, and because TryAcquire
        /// binds a settler to one pile, accepting a drop elsewhere moves the claim. Always returns
        /// true so the original sweep still runs.
        /// </summary>
        private static bool CollectNearbyWherePrefix(object __instance, ref Func<ItemDrop, bool> __0)
        {
            if (!Active || __instance == null || __0 == null)
                return true;
            string role = RoleName(__instance);
            if (!(string.Equals(role, "Miner", StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(role, "Hunter", StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(role, "Forager", StringComparison.OrdinalIgnoreCase)))
                return true;
            ZDOID claimant = SettlerId(__instance);
            if (claimant == ZDOID.None)
                return true;
            RememberName(claimant, __instance);
            // Fallback 2 only matters for roles not listed in ActiveDropPriority; Miner gets 3,
            // Hunter and Forager 2.
            int priority = ActiveDropPriority(__instance, 2);
            Func<ItemDrop, bool> original = __0;
            bool filterDedicatedResources = string.Equals(role, "Hunter", StringComparison.OrdinalIgnoreCase) ||
                                            string.Equals(role, "Forager", StringComparison.OrdinalIgnoreCase);
            __0 = delegate(ItemDrop drop)
            {
                if (!original(drop))
                    return false;
                if (filterDedicatedResources && ReservedForDedicatedResourceJob(drop))
                {
                    // A Forager may still take a fresh drop spawned at its own
                    // recent pick site; other reserved resources stay excluded.
                    if (!(string.Equals(role, "Forager", StringComparison.OrdinalIgnoreCase) &&
                          IsRecentForagerYield(__instance, drop)))
                        return false;
                }
                ZDOID heldBy;
                bool changedWinner;
                // The source label records the role and sweep for the takeover log line.
                AcquireResult acquired = TryAcquire(drop, __instance, claimant, priority, role + ".CollectNearbyWhere", out heldBy, out changedWinner);
                if (acquired == AcquireResult.Owned)
                    return true;
                // Only a real conflict is logged; any result other than Owned rejects the drop for
                // this sweep.
                if (acquired == AcquireResult.Blocked)
                    LogConflict(__instance, drop, heldBy, changedWinner);
                return false;
            };
            return true;
        }

        /// <summary>
        /// Filter-only change with no claiming: Hunters lose reserved resources, Foragers keep them
        /// only near their recent pick site, Lumberjacks also accept resin; other roles keep the
        /// original predicate.
        /// </summary>
        private static void FindNearestDropWherePrefix(object __instance, ref Func<ItemDrop, bool> __0)
        {
            if (!Active || __instance == null || __0 == null)
                return;
            string role = RoleName(__instance);
            Func<ItemDrop, bool> original = __0;
            if (string.Equals(role, "Hunter", StringComparison.OrdinalIgnoreCase))
            {
                // Wood, ore and resin belong to their dedicated
                // lumberjack/miner rather than the hunter.
                __0 = delegate(ItemDrop drop)
                {
                    return original(drop) && !ReservedForDedicatedResourceJob(drop);
                };
            }
            else if (string.Equals(role, "Forager", StringComparison.OrdinalIgnoreCase))
            {
                __0 = delegate(ItemDrop drop)
                {
                    return original(drop) && (!ReservedForDedicatedResourceJob(drop) || IsRecentForagerYield(__instance, drop));
                };
            }
            else if (string.Equals(role, "Lumberjack", StringComparison.OrdinalIgnoreCase))
            {
                // Additionally let the lumberjack's search accept resin drops.
                __0 = delegate(ItemDrop drop)
                {
                    return original(drop) || IsResin(drop);
                };
            }
        }

        // Record where a Forager just picked, so fresh resource drops
        // spawned there stay available to it for a short time.
        private static void PickHarvestPrefix(Pickable __0, out PickHarvestState __state)
        {
            // Valid stays false unless the position is captured, and the postfix ignores invalid
            // state.
            __state = default(PickHarvestState);
            if (!Active || __0 == null)
                return;
            try
            {
                // The pickable's position is read before the original pick runs; the postfix only
                // sees what is stored in __state.
                __state.Position = __0.transform.position;
                __state.Valid = true;
            }
            catch { __state.Valid = false; }
        }

        /// <summary>
        /// Records the pick site only when the pick succeeded and the picker is a Forager; a new
        /// pick replaces the settler's previous site.
        /// </summary>
        private static void PickHarvestPostfix(object __instance, bool __result, PickHarvestState __state)
        {
            if (!Active || !__result || !__state.Valid || __instance == null || !string.Equals(RoleName(__instance), "Forager", StringComparison.OrdinalIgnoreCase))
                return;
            ZDOID id = SettlerId(__instance);
            if (id == ZDOID.None)
                return;
            RecentForagerYield[id] = new ForagerYieldSite { Position = __state.Position, Until = Time.time + ForagerOwnYieldSeconds };
        }

        /// <summary>
        /// True when the drop lies within 4 metres (3D) of this settler's last recorded pick site
        /// and its window has not passed; e.g. a log 3 m away 5 s after the pick qualifies, but at
        /// 12 s the entry is removed and the answer is false.
        /// </summary>
        private static bool IsRecentForagerYield(object settler, ItemDrop drop)
        {
            if (settler == null || !ValidDrop(drop))
                return false;
            ZDOID id = SettlerId(settler);
            ForagerYieldSite site;
            if (id == ZDOID.None || !RecentForagerYield.TryGetValue(id, out site))
                return false;
            if (Time.time >= site.Until)
            {
                RecentForagerYield.Remove(id);
                return false;
            }
            return Vector3.Distance(drop.transform.position, site.Position) <= ForagerOwnYieldRadius;
        }

        /// <summary>
        /// Matches the shared item name token case-insensitively; invalid drops or missing shared
        /// data give false.
        /// </summary>
        private static bool IsResin(ItemDrop drop)
        {
            return ValidDrop(drop) && drop.m_itemData?.m_shared != null &&
                   string.Equals(drop.m_itemData.m_shared.m_name, "$item_resin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for resin, names in the settler's static WoodNames or OreNames sets, and items the
        /// tree catalog reports as seeds. A set that is missing or not a HashSet&lt;string&gt; is
        /// skipped, and any failure is logged and treated as not reserved.
        /// </summary>
        private static bool ReservedForDedicatedResourceJob(ItemDrop drop)
        {
            if (!ValidDrop(drop) || drop.m_itemData?.m_shared == null)
                return false;
            string name = drop.m_itemData.m_shared.m_name ?? string.Empty;
            // Resin is checked explicitly before the wood/ore name sets.
            if (IsResin(drop))
                return true;
            try
            {
                HashSet<string> wood = _woodNamesField?.GetValue(null) as HashSet<string>;
                if (wood != null && wood.Contains(name))
                    return true;
                HashSet<string> ore = _oreNamesField?.GetValue(null) as HashSet<string>;
                if (ore != null && ore.Contains(name))
                    return true;
                if (_treeCatalogIsSeedMethod != null)
                {
                    bool seed;
                    // Seed answers are cached by shared item name, so the catalog is asked once
                    // per name and that first answer serves every later drop with the same name.
                    if (!TreeSeedAnswers.TryGetValue(name, out seed))
                    {
                        object result = _treeCatalogIsSeedMethod.Invoke(null, new object[] { drop.m_itemData });
                        seed = result is bool && (bool)result;
                        TreeSeedAnswers[name] = seed;
                    }
                    if (seed)
                        return true;
                }
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
            return false;
        }

        /// <summary>
        /// Renews the claim on the harvest job's drop argument each time it runs; on a conflict the
        /// by-ref target is cleared, so the job sees no drop this call.
        /// </summary>
        private static void HarvestSeekPrefix(object __0, ref ItemDrop __1, MethodBase __originalMethod)
        {
            if (!Active || __0 == null || !ValidDrop(__1))
                return;
            int priority = ActiveDropPriority(__0, 2);
            // The patched method's own name is the claim source, which distinguishes SeekDrop from
            // SeekLooseDrop in the logs.
            string source = __originalMethod != null ? __originalMethod.Name : "HarvestJob.SeekDrop";
            if (!RefreshActiveDrop(__0, __1, priority, source))
                __1 = null;
        }

        /// <summary>
        /// After the seek, an invalid target means the item is gone, so the settler's lease is
        /// shortened to the sweep grace.
        /// </summary>
        private static void HarvestSeekPostfix(object __0, ref ItemDrop __1)
        {
            ShortenIfTargetGone(__0, __1);
        }

        /// <summary>
        /// Renews the lumberjack's stored loose target at priority 3; on conflict the field is
        /// cleared.
        /// </summary>
        private static void LumberGatherLoosePrefix(object __instance, object __0)
        {
            RefreshFieldTarget(__instance, __0, _lumberLooseField, 3, "Lumberjack.GatherLoose", null);
        }

        private static void LumberGatherLoosePostfix(object __instance, object __0)
        {
            ShortenFieldIfGone(__instance, __0, _lumberLooseField);
        }

        /// <summary>
        /// Like the lumberjack path, with a callback so a lost target makes the farmer search again
        /// instead of waiting out its search timer.
        /// </summary>
        private static void FarmerCollectPrefix(object __instance, object __0)
        {
            RefreshFieldTarget(__instance, __0, _farmerLooseField, 3, "Farmer.Collect", delegate
            {
                // The stored loose target was lost; make Farmer.Collect
                // search again right away.
                if (_farmerSearchAtField != null)
                    _farmerSearchAtField.SetValue(__instance, 0f);
            });
        }

        private static void FarmerCollectPostfix(object __instance, object __0)
        {
            ShortenFieldIfGone(__instance, __0, _farmerLooseField);
        }

        /// <summary>
        /// Claims fallen produce at the moment it is selected; a blocked result becomes null
        /// without setting the drop aside.
        /// </summary>
        private static void FarmerNearestFallenProducePostfix(object __0, ref ItemDrop __result)
        {
            if (!Active || __0 == null || !ValidDrop(__result))
                return;
            RefreshSelectedResult(__0, ref __result, 3, "Farmer.NearestFallenProduce", false);
        }

        /// <summary>
        /// Cook's stored loose dish is renewed at priority 3 and cleared on conflict.
        /// </summary>
        private static void CookCollectLoosePrefix(object __instance, object __0)
        {
            RefreshFieldTarget(__instance, __0, _cookLooseDishField, 3, "Cook.CollectLoose", null);
        }

        private static void CookCollectLoosePostfix(object __instance, object __0)
        {
            ShortenFieldIfGone(__instance, __0, _cookLooseDishField);
        }

        /// <summary>
        /// The meal search runs on a meals object, so the settler is read from its _settler field;
        /// Cooks claim at 3, everyone else at 1, and losers set the drop aside.
        /// </summary>
        private static void MealFindNearestFoodDropPostfix(object __instance, ref ItemDrop __result)
        {
            if (!Active || __instance == null || !ValidDrop(__result) || _mealSettlerField == null)
                return;
            try
            {
                object settler = _mealSettlerField.GetValue(__instance);
                if (settler == null)
                    return;
                int priority = string.Equals(RoleName(settler), "Cook", StringComparison.OrdinalIgnoreCase) ? 3 : 1;
                RefreshSelectedResult(settler, ref __result, priority, "Meals.FindNearestFoodDrop", true);
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// Returns false and nulls result only when TryAcquire reports Blocked;
        /// WaitingForArbitration keeps the result. Invalid input or an unidentifiable settler
        /// returns true, so the original choice stands.
        /// </summary>
        private static bool RefreshSelectedResult(object settler, ref ItemDrop result, int priority, string source, bool setAsideOnConflict)
        {
            if (!Active || settler == null || !ValidDrop(result))
                return true;
            ZDOID claimant = SettlerId(settler);
            if (claimant == ZDOID.None)
                return true;
            RememberName(claimant, settler);
            ZDOID heldBy;
            bool changedWinner;
            AcquireResult acquired = TryAcquire(result, settler, claimant, priority, source, out heldBy, out changedWinner);
            if (acquired != AcquireResult.Blocked)
                return true;
            LogConflict(settler, result, heldBy, changedWinner);
            if (setAsideOnConflict)
                SetAsideBriefly(settler, result);
            result = null;
            // Null-conditional because this path can run on roles whose bindings are checked only
            // by Initialize's required list.
            _forceDropScanMethod?.Invoke(settler, null);
            return false;
        }

        /// <summary>
        /// Reads the job's stored drop from field, renews its claim, and on conflict clears the
        /// field and runs onBlocked; an empty or invalid field is left alone.
        /// </summary>
        private static void RefreshFieldTarget(object job, object settler, FieldInfo field, int priority, string source, Action onBlocked)
        {
            if (!Active || job == null || settler == null || field == null)
                return;
            try
            {
                ItemDrop item = field.GetValue(job) as ItemDrop;
                if (!ValidDrop(item))
                    return;
                if (RefreshActiveDrop(settler, item, priority, source))
                    return;
                field.SetValue(job, null);
                if (onBlocked != null)
                    onBlocked();
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// Shared renewal for stored job targets; true means keep going (owned, waiting, or nothing
        /// to check), false means the target was lost to another settler.
        /// </summary>
        private static bool RefreshActiveDrop(object settler, ItemDrop target, int priority, string source)
        {
            if (!Active || settler == null || !ValidDrop(target))
                return true;
            ZDOID claimant = SettlerId(settler);
            if (claimant == ZDOID.None)
                return true;
            RememberName(claimant, settler);
            ZDOID heldBy;
            bool changedWinner;
            AcquireResult acquired = TryAcquire(target, settler, claimant, priority, source, out heldBy, out changedWinner);
            if (acquired != AcquireResult.Blocked)
                return true;
            LogConflict(settler, target, heldBy, changedWinner);
            // Set the contested drop aside and rescan now so the next
            // selection picks unclaimed work.
            SetAsideBriefly(settler, target);
            _forceDropScanMethod?.Invoke(settler, null);
            _holdMethod?.Invoke(settler, null);
            return false;
        }

        /// <summary>
        /// Acts only when the target is no longer a valid drop (null, inactive, or without a valid
        /// network view), cutting the settler's current lease short.
        /// </summary>
        private static void ShortenIfTargetGone(object settler, ItemDrop target)
        {
            if (!Active || settler == null || ValidDrop(target))
                return;
            ZDOID id = SettlerId(settler);
            if (id != ZDOID.None)
                ShortenToSweepGrace(id);
        }

        /// <summary>
        /// Reads the job's stored target after the original ran and shortens the lease if it
        /// vanished.
        /// </summary>
        private static void ShortenFieldIfGone(object job, object settler, FieldInfo field)
        {
            if (!Active || job == null || settler == null || field == null)
                return;
            try
            {
                ItemDrop item = field.GetValue(job) as ItemDrop;
                ShortenIfTargetGone(settler, item);
            }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// String form of the role property, or empty when unbound, null or failing; an empty role
        /// matches no role name, so priority falls to the caller's fallback and ClaimFamily returns
        /// resident.
        /// </summary>
        private static string RoleName(object settler)
        {
            if (settler == null || _currentRoleProperty == null)
                return string.Empty;
            try { return _currentRoleProperty.GetValue(settler, null)?.ToString() ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Context is recorded before the Active check so the finalizer's decrement always pairs
        /// with this increment, even when reservation is off.
        /// </summary>
        private static void CollectLoosePrefix(object __instance, object __0)
        {
            _collectLooseDepth++;
            _collectLooseJob = __instance;
            _collectLooseSettler = __0;

            if (!Active || __instance == null || __0 == null || _looseField == null)
                return;
            try
            {
                ItemDrop item = _looseField.GetValue(__instance) as ItemDrop;
                if (!ValidDrop(item))
                    return;
                ZDOID claimant = SettlerId(__0);
                if (claimant == ZDOID.None)
                    return;
                RememberName(claimant, __0);
                Cleanup();
                // Refresh a lease this settler already owns, or take a new
                // cleanup-priority lease on the current loose target.
                ZDOID heldBy;
                bool changedWinner;
                // Caretaker pickups claim at cleanup priority 0 under the FindNearestCaretakerDrop
                // source, so they arbitrate with claims made by that search.
                AcquireResult acquired = TryAcquire(item, __0, claimant, 0, "FindNearestCaretakerDrop", out heldBy, out changedWinner);
                if (acquired != AcquireResult.Blocked)
                    return;
                // Another settler owns this pile: drop the target and
                // rescan immediately.
                LogConflict(__0, item, heldBy, changedWinner);
                SetAsideBriefly(__0, item);
                // Clearing _loose before the original runs stops this call from walking toward
                // another settler's pile.
                _looseField.SetValue(__instance, null);
                _forceDropScanMethod.Invoke(__0, null);
                _holdMethod.Invoke(__0, null);
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// Runs after CollectLoose whether or not it threw; the context is cleared only when the
        /// outermost call ends, and returning __exception passes any error on unchanged.
        /// </summary>
        private static Exception CollectLooseFinalizer(Exception __exception)
        {
            if (_collectLooseDepth > 0)
                _collectLooseDepth--;
            if (_collectLooseDepth == 0)
            {
                _collectLooseJob = null;
                _collectLooseSettler = null;
            }
            return __exception;
        }

        // While CollectLoose runs, the 2.5m pickup distance check for its
        // current loose item also requires that the settler can physically
        // interact with it; otherwise the distance is reported just past 2.5m.
        private static void DistanceTo3DPostfix(object __instance, Vector3 __0, ref float __result)
        {
            // Distances above 2.5 already fail the pickup gate, so only calls that would pass it
            // are checked.
            if (!Active || _collectLooseDepth <= 0 || __instance == null || __result > 2.5f || _collectLooseJob == null ||
                _looseField == null || _canInteractWithMethod == null)
                return;
            try
            {
                ItemDrop item = _looseField.GetValue(_collectLooseJob) as ItemDrop;
                if (!ValidDrop(item))
                    return;
                Vector3 itemPosition = item.transform.position;
                // Only queries at the item's own position are affected.
                if (Vector3.Distance(__0, itemPosition) > 0.15f)
                    return;
                object member = _canInteractWithMethod.Invoke(__instance, new object[] { item.gameObject, 2.5f });
                // If CanInteractWith returns anything but a bool the distance stays as computed.
                if (member is bool && !(bool)member)
                    __result = 2.51f;
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// Re-checks the caretaker's loose target after CollectLoose ran: a vanished target
        /// shortens the lease, a target still owned or in arbitration is kept, and one held by
        /// another settler is cleared like in the prefix.
        /// </summary>
        private static void CollectLoosePostfix(object __instance, object __0)
        {
            if (!Active || __instance == null || __0 == null)
                return;
            try
            {
                ZDOID claimant = SettlerId(__0);
                if (claimant == ZDOID.None)
                    return;
                RememberName(claimant, __0);
                Cleanup();
                ItemDrop item = _looseField.GetValue(__instance) as ItemDrop;
                if (!ValidDrop(item))
                {
                    // The assigned pile is gone (collected, decayed, or a raw
                    // waypoint rather than an item); shorten the lease to the
                    // sweep grace period.
                    ShortenToSweepGrace(claimant);
                    return;
                }
                ZDOID heldBy;
                bool changedWinner;
                AcquireResult acquired = TryAcquire(item, __0, claimant, 0, "FindNearestCaretakerDrop", out heldBy, out changedWinner);
                if (acquired == AcquireResult.Owned || acquired == AcquireResult.WaitingForArbitration)
                    return;
                // Defensive stale-instance fallback: never carry another
                // resident's shared-pile assignment into the WorkTarget path.
                LogConflict(__0, item, heldBy, changedWinner);
                SetAsideBriefly(__0, item);
                _looseField.SetValue(__instance, null);
                _forceDropScanMethod.Invoke(__0, null);
                _holdMethod.Invoke(__0, null);
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// Central claim step. Finds the live pile claim near the drop (or an exact claim on it),
        /// then either opens a new pile, lets a stronger or closer challenger take it over, renews
        /// the caller's own pile, or reports Blocked with the holder in heldBy. changedWinner is
        /// true only on a takeover.
        /// </summary>
        private static AcquireResult TryAcquire(
            ItemDrop drop, object settler, ZDOID claimant, int priority, string source, out ZDOID heldBy, out bool changedWinner)
        {
            heldBy = ZDOID.None;
            changedWinner = false;
            if (!ValidDrop(drop) || settler == null || claimant == ZDOID.None)
                return AcquireResult.Blocked;
            ZDOID key;
            // Drops without a valid ZDO id cannot be keyed, so they are never claimable.
            if (!TryDropId(drop, out key))
                return AcquireResult.Blocked;

            // Claims run on unscaled time, while the Forager yield window uses Time.time.
            float now = Time.unscaledTime;
            Cleanup();
            Vector3 position = drop.transform.position;
            // Family is the lowercase role and limits which specialist piles may be shared; see
            // FindPileClaim.
            string family = ClaimFamily(settler);
            Claim pile = FindPileClaim(position, now, priority, family);
            // A live claim on this very drop always counts, whatever its family.
            Claim exact;
            if (pile == null && Claims.TryGetValue(key, out exact) && ClaimAlive(exact, now))
                pile = exact;
            // Horizontal distance from the settler to the pile anchor, or to the drop itself when
            // no pile exists yet.
            float distance = HorizontalDistance(((Component)settler).transform.position, pile != null ? pile.Anchor : position);

            if (pile == null)
            {
                // Opening a new pile first drops any other pile this settler holds.
                ReleaseClaimantExcept(claimant, key);
                pile = new Claim
                {
                    Key = key,
                    Claimant = claimant,
                    Anchor = position,
                    ReadyAt = priority > 0 ? now : now + ArbitrationSeconds,
                    Until = now + LeaseSeconds,
                    Priority = priority,
                    Source = source ?? string.Empty,
                    Family = family
                };
                // The opener's first-seen distance is what later equal-priority challengers are
                // compared against.
                pile.FirstSeenDistance[claimant] = distance;
                Claims[key] = pile;
                ClaimBySettler[claimant] = key;
                return priority > 0 ? AcquireResult.Owned : AcquireResult.WaitingForArbitration;
            }

            // Recorded once per settler; later calls never update it, so arbitration compares
            // where each settler was when it first reached this pile.
            if (!pile.FirstSeenDistance.ContainsKey(claimant))
                pile.FirstSeenDistance[claimant] = HorizontalDistance(((Component)settler).transform.position, pile.Anchor);

            // Only a higher priority, or an equal cleanup claim still inside its window with a
            // closer first-seen distance, takes over. Equal non-zero priorities never arbitrate: a
            // second Lumberjack on a Lumberjack pile is always Blocked.
            if (pile.Claimant != claimant)
            {
                bool strongerRole = priority > pile.Priority;
                bool olderEqualRoleStillArbitrating = priority == 0 && pile.Priority == 0 && now < pile.ReadyAt &&
                                                      ChallengerWins(pile, claimant);
                if (strongerRole || olderEqualRoleStillArbitrating)
                {
                    ZDOID previous = pile.Claimant;
                    int previousPriority = pile.Priority;
                    string previousSource = pile.Source;
                    ZDOID previousClaimedKey;
                    // The previous owner's mapping is removed only if it still points at this
                    // pile.
                    if (ClaimBySettler.TryGetValue(previous, out previousClaimedKey) && previousClaimedKey == pile.Key)
                        ClaimBySettler.Remove(previous);
                    // The new owner gives up any other pile it held before taking this one.
                    ReleaseClaimantExcept(claimant, pile.Key);

                    pile.Claimant = claimant;
                    pile.Priority = priority;
                    pile.Source = source ?? string.Empty;
                    pile.Family = family;
                    if (strongerRole)
                        pile.ReadyAt = now; // a decisive role outranks the cleanup staggerer.
                    pile.Until = now + LeaseSeconds;
                    ClaimBySettler[claimant] = pile.Key;
                    // Reports the new owner and marks the change so LogConflict stays quiet;
                    // LogWinner writes the takeover instead.
                    heldBy = claimant;
                    changedWinner = true;
                    LogWinner(claimant, previous, pile, strongerRole, previousPriority, previousSource);
                    // A priority takeover is immediate; an equal-priority
                    // takeover still waits out the arbitration window.
                    return strongerRole || now >= pile.ReadyAt ? AcquireResult.Owned : AcquireResult.WaitingForArbitration;
                }
                // Losers learn the current holder so the conflict log can name it.
                heldBy = pile.Claimant;
                return AcquireResult.Blocked;
            }

            // Keep each settler bound to only one pile claim.
            ReleaseClaimantExcept(claimant, pile.Key);
            ClaimBySettler[claimant] = pile.Key;
            // A settler renewing its own pile from a stronger search upgrades the claim and ends
            // any arbitration wait.
            if (priority > pile.Priority)
            {
                pile.Priority = priority;
                pile.Source = source ?? string.Empty;
                pile.Family = family;
                pile.ReadyAt = now; // a decisive caller never waits on a passive prior claim
            }
            // Each renewal extends the lease a full six seconds from now.
            pile.Until = now + LeaseSeconds;
            return now >= pile.ReadyAt ? AcquireResult.Owned : AcquireResult.WaitingForArbitration;
        }

        /// <summary>
        /// Compares first-seen distances: the challenger must be more than 0.1 m closer to win, the
        /// owner wins if more than 0.1 m closer, and within the band the lower id wins. E.g. owner
        /// 5.0 and challenger 4.85 gives a win; 4.95 is a tie decided by CompareIds. A missing
        /// owner distance counts as infinitely far.
        /// </summary>
        private static bool ChallengerWins(Claim claim, ZDOID challenger)
        {
            float challengerDistance;
            if (claim == null || !claim.FirstSeenDistance.TryGetValue(challenger, out challengerDistance))
                return false;
            float ownerDistance;
            if (!claim.FirstSeenDistance.TryGetValue(claim.Claimant, out ownerDistance))
                ownerDistance = float.MaxValue;
            if (challengerDistance + TieDistance < ownerDistance)
                return true;
            if (ownerDistance + TieDistance < challengerDistance)
                return false;
            return CompareIds(challenger, claim.Claimant) < 0;
        }

        /// <summary>
        /// Orders ids by hash code, then ordinal string form, giving every caller the same answer
        /// for the same pair.
        /// </summary>
        private static int CompareIds(ZDOID first, ZDOID second)
        {
            int firstHash = first.GetHashCode();
            int secondHash = second.GetHashCode();
            if (firstHash != secondHash)
                return firstHash < secondHash ? -1 : 1;
            return string.CompareOrdinal(first.ToString(), second.ToString());
        }

        /// <summary>
        /// Returns the nearest live claim whose anchor is within the pile radius on the horizontal
        /// plane. When both the caller and the claim are specialist (priority above 0) they must
        /// share a family; cleanup callers, or cleanup claims, match any family.
        /// </summary>
        private static Claim FindPileClaim(Vector3 position, float now, int priority, string family)
        {
            Claim best = null;
            float bestDistance = float.MaxValue;
            float radius = PileRadius;
            float radiusSquared = radius * radius;
            foreach (Claim claim in Claims.Values)
            {
                if (!ClaimAlive(claim, now))
                    continue;
                // Generic caretaker cleanup can still consolidate with
                // anything. Specialist role searches only share a pile with
                // their own family.
                if (priority > 0 && claim.Priority > 0 &&
                    !string.Equals(claim.Family ?? string.Empty, family ?? string.Empty,
                                   StringComparison.OrdinalIgnoreCase))
                    continue;
                float dx = claim.Anchor.x - position.x;
                float dz = claim.Anchor.z - position.z;
                // Squared distances are compared against the squared radius to avoid a square root
                // per claim.
                float distanceSquared = (dx * dx) + (dz * dz);
                if (distanceSquared <= radiusSquared && distanceSquared < bestDistance)
                {
                    best = claim;
                    bestDistance = distanceSquared;
                }
            }
            return best;
        }

        /// <summary>
        /// An unknown role yields resident, so all role-less settlers share one family.
        /// </summary>
        private static string ClaimFamily(object settler)
        {
            string role = RoleName(settler);
            if (string.IsNullOrEmpty(role))
                return "resident";
            return role.ToLowerInvariant();
        }

        /// <summary>
        /// A claim is alive while it has a claimant and its lease has not run out; expired claims
        /// are removed by Cleanup.
        /// </summary>
        private static bool ClaimAlive(Claim claim, float now)
        {
            return claim != null && claim.Claimant != ZDOID.None && now < claim.Until;
        }

        /// <summary>
        /// Expired keys are gathered first and removed afterwards because the dictionary cannot
        /// change while it is enumerated.
        /// </summary>
        private static void Cleanup()
        {
            if (Claims.Count == 0)
                return;
            float now = Time.unscaledTime;
            List<ZDOID> expired = null;
            foreach (KeyValuePair<ZDOID, Claim> pair in Claims)
                if (!ClaimAlive(pair.Value, now))
                {
                    if (expired == null)
                        expired = new List<ZDOID>();
                    expired.Add(pair.Key);
                }
            if (expired == null)
                return;
            foreach (ZDOID key in expired)
            {
                Claim claim;
                if (Claims.TryGetValue(key, out claim))
                    RemoveClaim(key, claim);
            }
        }

        /// <summary>
        /// Only shortens, and only when the settler still owns its mapped pile. Until becomes the
        /// smaller of its value and max(ReadyAt + 0.1, now + 1.5); e.g. now 20, ReadyAt 19, Until
        /// 25 gives 21.5. The ReadyAt bound keeps the claim alive past its own arbitration window.
        /// </summary>
        private static void ShortenToSweepGrace(ZDOID claimant)
        {
            ZDOID key;
            if (claimant == ZDOID.None || !ClaimBySettler.TryGetValue(claimant, out key))
                return;
            Claim claim;
            if (!Claims.TryGetValue(key, out claim) || claim == null || claim.Claimant != claimant)
                return;
            float now = Time.unscaledTime;
            float grace = Mathf.Max(claim.ReadyAt + TieDistance, now + SweepGraceSeconds);
            if (claim.Until > grace)
                claim.Until = grace;
        }

        /// <summary>
        /// Drops the settler's current pile unless it is keepClaim; the claim is removed only if
        /// the settler still owns it, but the settler's mapping is removed either way.
        /// </summary>
        private static void ReleaseClaimantExcept(ZDOID claimant, ZDOID keepClaim)
        {
            ZDOID key;
            if (!ClaimBySettler.TryGetValue(claimant, out key) || key == keepClaim)
                return;
            Claim claim;
            if (Claims.TryGetValue(key, out claim) && claim != null && claim.Claimant == claimant)
                Claims.Remove(key);
            ClaimBySettler.Remove(claimant);
        }

        /// <summary>
        /// Also clears the owner's mapping when it points at this key, keeping both dictionaries
        /// consistent.
        /// </summary>
        private static void RemoveClaim(ZDOID key, Claim claim)
        {
            Claims.Remove(key);
            ZDOID claimedKey;
            if (claim != null && claim.Claimant != ZDOID.None &&
                ClaimBySettler.TryGetValue(claim.Claimant, out claimedKey) && claimedKey == key)
                ClaimBySettler.Remove(claim.Claimant);
        }

        private static void SetAsideBriefly(object settler, ItemDrop drop)
        {
            SetAside(settler, drop, ConflictSetAsideSeconds);
        }

        /// <summary>
        /// Set-aside is keyed by the drop's GameObject instance id, and the time is never below 0.1
        /// seconds.
        /// </summary>
        private static void SetAside(object settler, ItemDrop drop, float seconds)
        {
            if (settler == null || drop == null)
                return;
            GameObject item = drop.gameObject;
            if (item == null)
                return;
            _setAsideMethod.Invoke(settler, new object[] { item.GetInstanceID(), Mathf.Max(TieDistance, seconds) });
        }

        /// <summary>
        /// Handles only CaretakerJob CollectLoose WorkTarget requests, read from positional
        /// arguments (settler, target, kind, member, reason). When the target lies inside a
        /// settlement collection area it is returned unchanged and the original validation is
        /// skipped; every other case runs the original.
        /// </summary>
        private static bool AcceptTargetPrefix(object[] __args, ref Vector3 __result)
        {
            if (!Active || __args == null || __args.Length < 5)
                return true;
            try
            {
                object settler = __args[0];
                Vector3 target;
                if (settler == null || !(__args[1] is Vector3))
                    return true;
                target = (Vector3)__args[1];
                string kind = __args[2] != null ? __args[2].ToString() : null;
                string member = __args[3] as string ?? string.Empty;
                string reason = __args[4] as string ?? string.Empty;
                bool workTargetCleanupWaypoint = string.Equals(kind, "WorkTarget", StringComparison.Ordinal) &&
                                                 string.Equals(reason, "CollectLoose", StringComparison.Ordinal) &&
                                                 member.IndexOf("CaretakerJob", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!workTargetCleanupWaypoint)
                    return true;
                object legacy = _inSettlementCollectionAreaMethod.Invoke(settler, new object[] { target });
                if (!(legacy is bool) || !(bool)legacy)
                    return true;
                // Accept caretaker loose-item targets inside a settlement
                // collection area as they are; other WorkTarget validation
                // stays intact.
                __result = target;
                return false;
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
            return true;
        }

        /// <summary>
        /// The settler's persistent id is the claimant key; anything unreadable maps to ZDOID.None,
        /// which callers treat as "do not claim".
        /// </summary>
        private static ZDOID SettlerId(object settler)
        {
            if (settler == null || _persistentIdProperty == null)
                return ZDOID.None;
            try
            {
                object id = _persistentIdProperty.GetValue(settler, null);
                return id is ZDOID ? (ZDOID)id : ZDOID.None;
            }
            catch { return ZDOID.None; }
        }

        /// <summary>
        /// The drop's ZDO uid keys its claim; drops without a valid view or ZDO give false.
        /// </summary>
        private static bool TryDropId(ItemDrop drop, out ZDOID id)
        {
            id = ZDOID.None;
            if (!ValidDrop(drop))
                return false;
            try
            {
                ZNetView view = DropView(drop);
                if (view == null || !view.IsValid())
                    return false;
                ZDO zdo = view.GetZDO();
                if (zdo == null || !zdo.IsValid())
                    return false;
                id = zdo.m_uid;
                return id != ZDOID.None;
            }
            catch { id = ZDOID.None; return false; }
        }

        /// <summary>
        /// A drop counts as valid only with a valid network view, item data and an active
        /// GameObject; exceptions count as invalid.
        /// </summary>
        private static bool ValidDrop(ItemDrop drop)
        {
            try
            {
                ZNetView view = DropView(drop);
                return drop != null && view != null && view.IsValid() && drop.m_itemData != null && drop.gameObject.activeInHierarchy;
            }
            catch { return false; }
        }

        /// <summary>
        /// The network view may sit on the drop itself or on a parent object.
        /// </summary>
        private static ZNetView DropView(ItemDrop drop)
        {
            if (drop == null)
                return null;
            Component component = drop;
            return component.GetComponent<ZNetView>() ?? component.GetComponentInParent<ZNetView>();
        }

        /// <summary>
        /// Height is ignored so piles on slopes or stacked items still group by ground position.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt((dx * dx) + (dz * dz));
        }

        /// <summary>
        /// Names are refreshed on every claim attempt so log lines use the current panel name.
        /// </summary>
        private static void RememberName(ZDOID id, object settler)
        {
            if (id == ZDOID.None)
                return;
            SettlerNames[id] = SettlerName(settler);
        }

        /// <summary>
        /// Falls back to the id's string form when no name was recorded.
        /// </summary>
        private static string NameOf(ZDOID id)
        {
            string name;
            return !SettlerNames.TryGetValue(id, out name) || string.IsNullOrEmpty(name) ? id.ToString() : name;
        }

        private static void LogWinner(ZDOID winner, ZDOID previous, Claim claim, bool priorityTakeover, int previousPriority, string previousSource)
        {
            if (_log == null || claim == null)
                return;
            float winnerDistance;
            // -1 stands for a distance never recorded for that settler.
            float winnerKnownDistance = claim.FirstSeenDistance.TryGetValue(winner, out winnerDistance) ? winnerDistance : -1f;
            float previousDistance;
            float previousKnownDistance = claim.FirstSeenDistance.TryGetValue(previous, out previousDistance) ? previousDistance : -1f;
            if (priorityTakeover)
                VerboseLogBridge.LogVerbose(_log, string.Format("[LOOSE-CLAIM] {0} ({1}) took priority on a loose pile at {2:0.0}m over {3} ({4}, priority {5}); the generic/older claimant will yield it.", NameOf(winner), claim.Source, winnerKnownDistance, NameOf(previous), previousSource, previousPriority));
            else
                VerboseLogBridge.LogVerbose(_log, string.Format("[LOOSE-CLAIM] {0} won an equal-priority loose pile at {1:0.0}m; {2} was {3:0.0}m away and will yield it.", NameOf(winner), winnerKnownDistance, NameOf(previous), previousKnownDistance));
        }

        /// <summary>
        /// Skipped after a takeover, and rate-limited to one line per settler and holder pair every
        /// 3 seconds.
        /// </summary>
        private static void LogConflict(object settler, ItemDrop drop, ZDOID heldBy, bool changedWinner)
        {
            if (_log == null || drop == null || changedWinner)
                return;
            string settlerName = SettlerName(settler);
            string item = drop.m_itemData?.m_shared?.m_name ?? drop.name;
            string pairKey = settlerName + "|" + heldBy.ToString();
            float now = Time.unscaledTime;
            float suppressUntil;
            if (ConflictLogUntil.TryGetValue(pairKey, out suppressUntil) && now < suppressUntil)
                return;
            ConflictLogUntil[pairKey] = now + 3f;
            VerboseLogBridge.LogVerbose(_log, "[LOOSE-CLAIM] " + settlerName + " skipped nearby " + item + "; " + NameOf(heldBy) + " owns that loose-item pile.");
        }

        /// <summary>
        /// resident is used when the name is unbound, empty or unreadable.
        /// </summary>
        private static string SettlerName(object settler)
        {
            if (settler == null || _panelNameProperty == null)
                return "resident";
            try
            {
                string name = _panelNameProperty.GetValue(settler, null) as string;
                return string.IsNullOrEmpty(name) ? "resident" : name;
            }
            catch { return "resident"; }
        }

        private static void LogFailure(Exception ex)
        {
            if (_loggedFailure)
                return;
            _loggedFailure = true;
            _log?.LogError("[LOOSE-CLAIM] Shared resident loose-pile reservation failed; stock duplicate-target behavior retained. " + ex);
        }

        private static readonly List<MethodInfo> DropSearchMethods = new List<MethodInfo>();
        /// <summary>
        /// Keyed by the ZDO id of the drop that opened the pile; other drops within the radius
        /// resolve to the same claim through FindPileClaim.
        /// </summary>
        private static readonly Dictionary<ZDOID, Claim> Claims = new Dictionary<ZDOID, Claim>();
        /// <summary>
        /// Settler id to the key of its single current pile claim.
        /// </summary>
        private static readonly Dictionary<ZDOID, ZDOID> ClaimBySettler = new Dictionary<ZDOID, ZDOID>();
        private static readonly Dictionary<ZDOID, string> SettlerNames = new Dictionary<ZDOID, string>();
        private static readonly Dictionary<string, float> ConflictLogUntil = new Dictionary<string, float>();
        /// <summary>
        /// Tree-seed answers per shared item name, so the catalog is invoked once per name.
        /// </summary>
        private static readonly Dictionary<string, bool> TreeSeedAnswers = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// One recent pick site per Forager; expired entries are removed when next checked.
        /// </summary>
        private static readonly Dictionary<ZDOID, ForagerYieldSite> RecentForagerYield = new Dictionary<ZDOID, ForagerYieldSite>();

        /// <summary>
        /// Carries the pick position from PickHarvestPrefix to PickHarvestPostfix through Harmony's
        /// __state.
        /// </summary>
        private struct PickHarvestState
        {
            internal Vector3 Position;
            internal bool Valid;
        }

        private struct ForagerYieldSite
        {
            internal Vector3 Position;
            internal float Until;
        }

        /// <summary>
        /// One pile lease: Key and Anchor come from the drop that opened it, Claimant and Priority
        /// may change on takeover, ReadyAt ends arbitration, Until ends the lease, and
        /// FirstSeenDistance holds each settler's first horizontal distance for ChallengerWins.
        /// </summary>
        private sealed class Claim
        {
            internal ZDOID Key;
            internal ZDOID Claimant;
            internal Vector3 Anchor;
            internal float ReadyAt;
            internal float Until;
            internal int Priority;
            internal string Source;
            internal string Family;
            internal readonly Dictionary<ZDOID, float> FirstSeenDistance = new Dictionary<ZDOID, float>();
        }

        /// <summary>
        /// Owned lets the caller proceed, WaitingForArbitration asks it to retry later, Blocked
        /// means another settler holds the pile or the drop cannot be claimed.
        /// </summary>
        private enum AcquireResult
        {
            Owned,
            WaitingForArbitration,
            Blocked
        }
    }
}
