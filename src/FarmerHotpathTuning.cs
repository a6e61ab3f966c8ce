/*
 * Speeds up the farmer's ripest-crop search and changes which crops the farm menu offers, by
 * patching game methods found by name at startup. Initialize binds the farmer, crop-catalog and
 * farm-marker members through reflection, builds small delegates over them, and installs Harmony
 * patches only if every binding succeeds; otherwise it logs a warning and leaves the game
 * unchanged. Inside FindRipest, a prefix opens a per-thread scope, transpiled calls read and fill
 * caches within that scope, and the postfix or finalizer clears them. Separate patches drop
 * fiddlehead crops from catalog lookups and choice lists, and make the sowable check treat every
 * crop's seed as held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Memoizes FarmerJob.FindRipest pickability checks and crop-family resolution within
    /// one synchronous FindRipest search. Cache thread-statics and state do not cross
    /// thread or call lifetimes.
    /// </summary>
    internal static class FarmerHotpathTuning
    {
        private static ManualLogSource _log;
        private static MethodInfo _findRipest;
        private static MethodInfo _stockSameCropFamily;
        private static MethodInfo _canBePicked;
        private static MethodInfo _cachedCanBePicked;
        private static MethodInfo _fastSameCropFamily;
        private static MethodInfo _seedHeld;
        private static MethodInfo _sowablePredicate;
        private static MethodInfo _menuSeedAvailabilityOverride;
        private static CropAllGetter _allCrops;
        private static CropPartnerGetter _cyclePartner;
        private static CropNameGetter _seedlingPrefabName;
        private static PickableCropCheck _isSameCrop;
        private static PickableCropCheck _stockSameCropFamilyCall;
        private static CropMarkerCount _stockSeedHeld;
        private static Type _cropType;
        private static MethodInfo _filterCropFindResult;
        private static FieldInfo _cropSeedlingPrefabNameField;
        private static FieldInfo _cropSeedNameField;
        private static FieldInfo _cropSeedPrefabField;
        private static FieldInfo _cropLabelField;
        private static FieldInfo _cropRipeFormsField;
        /// <summary>
        /// Nesting depth of FindRipest on this thread; only the outermost entry (depth 1) resets
        /// caches and counters, and the caches are consulted only while this is above zero.
        /// </summary>
        [ThreadStatic] private static int _findRipestDepth;
        /// <summary>
        /// CanBePicked results keyed by pickable, valid only for the current outermost search.
        /// </summary>
        [ThreadStatic] private static Dictionary<Pickable, bool> _pickableState;
        /// <summary>
        /// Family candidate arrays keyed by the configured crop object, so each configured crop is
        /// resolved at most once per search.
        /// </summary>
        [ThreadStatic] private static Dictionary<object, object[]> _familyCandidates;
        /// <summary>
        /// Stopwatch timestamp of the outermost search start; zero means no scope is open, and the
        /// postfix then reports 0 ms.
        /// </summary>
        [ThreadStatic] private static long _started;
        [ThreadStatic] private static int _pickableRequests;
        [ThreadStatic] private static int _pickableUnique;
        [ThreadStatic] private static int _pickableReady;
        [ThreadStatic] private static long _pickableTicks;
        [ThreadStatic] private static int _familyCalls;
        [ThreadStatic] private static long _familyTicks;
        [ThreadStatic] private static int _familyResolutions;
        [ThreadStatic] private static int _familyCandidateCount;
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 ticks per
        /// second, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;
        /// <summary>
        /// Shared across threads; throttles audit lines to at most one every two seconds of
        /// unscaled time.
        /// </summary>
        private static float _lastAuditLog;
        private static bool _installed;
        /// <summary>
        /// These three counters are incremented by the transpilers while harmony.Patch runs, then
        /// checked once to decide whether the optimization counts as installed.
        /// </summary>
        private static int _transpiledPickabilityCalls;
        private static int _transpiledFamilyCalls;
        private static int _transpiledMenuSeedGates;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                // The three game types are resolved by full name; if any is missing, no patch is
                // applied.
                Type farmer = AccessTools.TypeByName("Solbero.Jobs.FarmerJob");
                Type catalog = AccessTools.TypeByName("Solbero.CropCatalog");
                Type farmMarker = AccessTools.TypeByName("Solbero.FarmMarker");
                if (farmer == null || catalog == null || farmMarker == null)
                {
                    _log?.LogWarning("[FARM-PERF] FarmerJob/CropCatalog/FarmMarker unavailable; stock farmer behavior retained.");
                    return;
                }

                _findRipest = AccessTools.Method(farmer, "FindRipest");
                _stockSameCropFamily = AccessTools.Method(farmer, "IsSameCropFamily");
                _canBePicked = AccessTools.Method(typeof(Pickable), "CanBePicked", Type.EmptyTypes);
                if (_findRipest == null || _stockSameCropFamily == null || _canBePicked == null)
                {
                    _log?.LogWarning("[FARM-PERF] FindRipest/IsSameCropFamily/Pickable.CanBePicked binding failed; stock FindRipest behavior retained.");
                    return;
                }

                // The crop type is never named directly; it is taken from the second parameter of
                // IsSameCropFamily, so this shape check must pass before any crop-typed lookup
                // below.
                ParameterInfo[] familyParameters = _stockSameCropFamily.GetParameters();
                if (familyParameters.Length != 2 || familyParameters[0].ParameterType != typeof(Pickable))
                {
                    _log?.LogWarning("[FARM-PERF] IsSameCropFamily signature changed; stock FindRipest behavior retained.");
                    return;
                }
                Type cropType = familyParameters[1].ParameterType;
                _cropType = cropType;
                MethodInfo all = AccessTools.Method(catalog, "All", Type.EmptyTypes);
                MethodInfo find = AccessTools.Method(catalog, "Find", new[] { typeof(string) });
                MethodInfo available = AccessTools.Method(catalog, "AvailableTo");
                MethodInfo partner = AccessTools.Method(catalog, "CyclePartner", new[] { cropType });
                MethodInfo sameCrop = AccessTools.Method(farmer, "IsSameCrop", new[] { typeof(Pickable), cropType });
                MethodInfo seedHeld = AccessTools.Method(farmMarker, "SeedHeld", new[] { cropType });
                _seedHeld = seedHeld;
                MethodInfo sowable = AccessTools.Method(farmMarker, "Sowable", new[] { typeof(Player) });
                // The sowable predicate is located by scanning FarmMarker's methods, since its
                // SeedHeld call is the one to redirect.
                _sowablePredicate = FindSowablePredicate(farmMarker, cropType);
                _cropSeedlingPrefabNameField = AccessTools.Field(cropType, "SeedlingPrefabName");
                _cropSeedNameField = AccessTools.Field(cropType, "SeedName");
                _cropSeedPrefabField = AccessTools.Field(cropType, "SeedPrefab");
                _cropLabelField = AccessTools.Field(cropType, "Label");
                _cropRipeFormsField = AccessTools.Field(cropType, "RipeForms");
                // SeedName, SeedPrefab and Label may be null here; IsFiddleheadCrop skips any
                // field that is missing.
                if (all == null || find == null || available == null || partner == null || sameCrop == null || sowable == null || _seedHeld == null || _sowablePredicate == null || _cropSeedlingPrefabNameField == null || _cropRipeFormsField == null)
                {
                    _log?.LogWarning("[FARM-PERF] Crop/farm-menu helper bindings changed; stock farmer behavior retained.");
                    return;
                }

                // Delegates are built before any patch, so a failure here still leaves every game
                // method untouched.
                _allCrops = BuildAllGetter(all);
                _cyclePartner = BuildCropPartnerGetter(partner, cropType);
                _seedlingPrefabName = BuildCropNameGetter(_cropSeedlingPrefabNameField, cropType);
                _isSameCrop = BuildPickableCropCheck(sameCrop, cropType);
                _stockSameCropFamilyCall = BuildPickableCropCheck(_stockSameCropFamily, cropType);
                _stockSeedHeld = BuildCropMarkerCount(seedHeld, farmMarker, cropType);
                if (_allCrops == null || _cyclePartner == null || _seedlingPrefabName == null || _isSameCrop == null || _stockSameCropFamilyCall == null || _stockSeedHeld == null)
                {
                    _log?.LogWarning("[FARM-PERF] Could not build farmer crop/menu helpers; stock farmer behavior retained.");
                    return;
                }

                _filterCropFindResult = AccessTools.Method(typeof(FarmerHotpathTuning), nameof(FilterCropFindResult));
                // Catalog patches run last so they filter whatever other patches have already
                // produced.
                harmony.Patch(find, transpiler: new HarmonyMethod(typeof(FarmerHotpathTuning), nameof(CropFindTranspiler)) { priority = Priority.Last });
                harmony.Patch(available, postfix: new HarmonyMethod(typeof(FarmerHotpathTuning), nameof(CropChoicesPostfix)) { priority = Priority.Last });
                _menuSeedAvailabilityOverride = AccessTools.Method(typeof(FarmerHotpathTuning), nameof(MenuSeedAvailabilityOverride));
                // The sowable transpiler increments _transpiledMenuSeedGates as Harmony applies
                // it, which must happen before _installed is computed.
                harmony.Patch(_sowablePredicate, transpiler: new HarmonyMethod(typeof(FarmerHotpathTuning), nameof(SowablePredicateTranspiler)) { priority = Priority.First });
                _cachedCanBePicked = AccessTools.Method(typeof(FarmerHotpathTuning), nameof(CachedCanBePicked));
                _fastSameCropFamily = AccessTools.Method(typeof(FarmerHotpathTuning), nameof(FastSameCropFamily));
                HarmonyMethod baseline = new HarmonyMethod(typeof(FarmerHotpathTuning), nameof(FindRipestPrefix)) { priority = Priority.First };
                HarmonyMethod instrument = new HarmonyMethod(typeof(FarmerHotpathTuning), nameof(FindRipestPostfix)) { priority = Priority.Last };
                HarmonyMethod filter = new HarmonyMethod(typeof(FarmerHotpathTuning), nameof(FindRipestTranspiler)) { priority = Priority.First };
                HarmonyMethod end = new HarmonyMethod(typeof(FarmerHotpathTuning), nameof(FindRipestFinalizer)) { priority = Priority.Last };
                // Prefix and transpiler run first, postfix and finalizer last, so the cache scope
                // wraps other mods' patches on FindRipest.
                harmony.Patch(_findRipest, baseline, instrument, filter, end);
                // Requires exactly one replacement of each kind; with zero or several,
                // OptimizationActive stays false, so CachedCanBePicked and FastSameCropFamily fall
                // through to the stock calls. The catalog filter and seed override still apply,
                // because they check only Plugin.Enabled.
                _installed = _transpiledPickabilityCalls == 1 && _transpiledFamilyCalls == 1 && _transpiledMenuSeedGates == 1;
                if (!_installed)
                {
                    _log?.LogWarning($"[FARM-PERF] FindRipest IL changed: expected one CanBePicked and one IsSameCropFamily call, replaced {_transpiledPickabilityCalls}/{_transpiledFamilyCalls}, menu seed gates={_transpiledMenuSeedGates}. Harmony left any unmatched stock calls intact.");
                }
                else if (_log != null)
                {
                    VerboseLogBridge.LogVerbose(_log, "[FARM-PERF] Farmer FindRipest optimized: repeated CanBePicked checks are memoized only within one synchronous search; each configured crop resolves its CropCatalog cycle partner and exact accepted family candidates once per FindRipest. Normal matching-crop ordering is unchanged; ripe mismatched wild renewables inside a field are additionally eligible for one cleanup harvest. Range, forbidden-area, distance and tie-breaking checks remain stock.");
                }
            }
            catch (Exception ex)
            {
                // Any patches applied before the exception stay in place, but clearing _installed
                // keeps the FindRipest caches inactive.
                _installed = false;
                _log?.LogWarning($"[FARM-PERF] Setup failed; stock farmer behavior continues. {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs only while the optimization is active; nested entries just raise the depth, so
        /// inner calls share the outer search's caches.
        /// </summary>
        private static void FindRipestPrefix()
        {
            if (!OptimizationActive) return;
            _findRipestDepth++;
            if (_findRipestDepth != 1) return;
            if (_pickableState == null) _pickableState = new Dictionary<Pickable, bool>();
            else _pickableState.Clear();
            if (_familyCandidates == null) _familyCandidates = new Dictionary<object, object[]>();
            else _familyCandidates.Clear();
            _pickableRequests = 0;
            _pickableUnique = 0;
            _pickableReady = 0;
            _pickableTicks = 0L;
            _familyCalls = 0;
            _familyTicks = 0L;
            _familyResolutions = 0;
            _familyCandidateCount = 0;
            _started = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Has no active check of its own: if the prefix did not raise the depth, it is zero here
        /// and nothing happens. Harmony skips postfixes when FindRipest throws, which is why the
        /// finalizer exists.
        /// </summary>
        private static void FindRipestPostfix()
        {
            if (_findRipestDepth <= 0) return;
            if (_findRipestDepth == 1)
            {
                long now = Stopwatch.GetTimestamp();
                double ms = _started == 0L ? 0.0 : (now - _started) * TicksToMs;
                float unscaled = Time.unscaledTime;
                // An audit line needs the role audit flag, an outermost search of at least 2 ms,
                // and at least 2 s since the previous line.
                if (HotpathAuditTuning.RoleAuditActive && ms >= 2.0 && unscaled - _lastAuditLog >= 2f)
                {
                    _lastAuditLog = unscaled;
                    // Requests answered from the cache; for example, 50 requests with 12 unique
                    // pickables gives 38 reused.
                    int reused = Math.Max(0, _pickableRequests - _pickableUnique);
                    if (_log != null)
                        VerboseLogBridge.LogVerbose(_log, $"[FARM-AUDIT] FindRipest {ms:0.00}ms; CanBePicked requests={_pickableRequests} unique={_pickableUnique} reused={reused} pickable={_pickableReady} originalTime={_pickableTicks * TicksToMs:0.00}ms; cropFamily={_familyCalls} calls/{_familyTicks * TicksToMs:0.00}ms; families={_familyResolutions} candidates={_familyCandidateCount}.");
                }
            }
            EndScope();
        }

        /// <summary>
        /// Only acts on an exception, and then drops the whole scope at once, even when nested, so
        /// the next search starts clean. Returning the exception lets it propagate unchanged.
        /// </summary>
        private static Exception FindRipestFinalizer(Exception __exception)
        {
            if (__exception != null && _findRipestDepth > 0)
            {
                _findRipestDepth = 0;
                _started = 0L;
                _pickableState?.Clear();
                _familyCandidates?.Clear();
            }
            return __exception;
        }

        /// <summary>
        /// Depth is clamped at zero so an unbalanced call cannot leave it negative; caches are
        /// cleared when the outermost scope ends.
        /// </summary>
        private static void EndScope()
        {
            _findRipestDepth--;
            if (_findRipestDepth <= 0)
            {
                _findRipestDepth = 0;
                _started = 0L;
                _pickableState?.Clear();
                _familyCandidates?.Clear();
            }
        }

        /// <summary>
        /// Stands in for each transpiled CanBePicked call. Outside a search scope it calls straight
        /// through; inside one, every pickable is evaluated once and later calls return the stored
        /// result, so a state change during the same search is not seen.
        /// </summary>
        private static bool CachedCanBePicked(Pickable pickable)
        {
            if (_findRipestDepth <= 0 || _pickableState == null)
                return pickable != null && pickable.CanBePicked();

            _pickableRequests++;
            if (_pickableState.TryGetValue(pickable, out bool ready))
                return ready;

            // Only first-time evaluations are timed, so originalTime in the audit reflects actual
            // CanBePicked work.
            long start = Stopwatch.GetTimestamp();
            ready = pickable != null && pickable.CanBePicked();
            _pickableTicks += Stopwatch.GetTimestamp() - start;
            _pickableUnique++;
            if (ready) _pickableReady++;
            _pickableState[pickable] = ready;
            return ready;
        }

        /// <summary>
        /// Stands in for the transpiled IsSameCropFamily call and falls back to the stock method
        /// when inactive, outside a search, given a null crop, or when candidate resolution fails.
        /// </summary>
        private static bool FastSameCropFamily(Pickable pickable, object configured)
        {
            if (!OptimizationActive || _findRipestDepth <= 0 || configured == null)
                return _stockSameCropFamilyCall(pickable, configured);

            long start = Stopwatch.GetTimestamp();
            try
            {
                if (_familyCandidates == null || !_familyCandidates.TryGetValue(configured, out object[] candidates))
                {
                    candidates = ResolveFamilyCandidates(configured);
                    if (candidates == null)
                        return _stockSameCropFamilyCall(pickable, configured);
                    if (_familyCandidates != null)
                        _familyCandidates[configured] = candidates;
                    _familyResolutions++;
                    _familyCandidateCount += candidates.Length;
                }
                // A pickable belongs to the family if IsSameCrop accepts it for any candidate,
                // either the configured crop or its cycle partner.
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (_isSameCrop(pickable, candidates[i]))
                        return true;
                }
                // Failing every candidate, it defers to
                // FarmStaleRenewableHarvestTuning.IsVisibleWildRenewable, so a pickable outside
                // the family can still be accepted.
                return FarmStaleRenewableHarvestTuning.IsVisibleWildRenewable(pickable);
            }
            finally
            {
                // Counted in finally so that every return path, including the stock fallbacks, is
                // timed.
                _familyCalls++;
                _familyTicks += Stopwatch.GetTimestamp() - start;
            }
        }

        /// <summary>
        /// True once the three delegates that MatchesConfiguredFamily and MatchesConfiguredPlant
        /// rely on have been built.
        /// </summary>
        internal static bool CropMatchingReady =>
            _isSameCrop != null && _cyclePartner != null && _seedlingPrefabName != null;

        /// <summary>
        /// Public variant of the family test that does not cache, does not use the wild-renewable
        /// fallback, and returns false on any error.
        /// </summary>
        internal static bool MatchesConfiguredFamily(Pickable pickable, object configured)
        {
            if (pickable == null || configured == null || !CropMatchingReady) return false;
            try
            {
                object[] candidates = ResolveFamilyCandidates(configured);
                if (candidates == null) return false;
                for (int i = 0; i < candidates.Length; i++)
                {
                    if (_isSameCrop(pickable, candidates[i]))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Matches a planted Plant by its root object's name with "(Clone)" removed and case
        /// ignored, against the configured crop's seedling prefab or its cycle partner's. For
        /// example, a root named "Foo(Clone)" matches a configured prefab "foo".
        /// </summary>
        internal static bool MatchesConfiguredPlant(Plant plant, object configured)
        {
            if (plant == null || configured == null || !CropMatchingReady) return false;
            try
            {
                string actual = CleanPrefabName(
                    plant.transform.root != null ? plant.transform.root.name : plant.name);
                if (string.IsNullOrEmpty(actual)) return false;
                string configuredPrefab = CleanPrefabName(_seedlingPrefabName(configured));
                if (string.Equals(actual, configuredPrefab, StringComparison.OrdinalIgnoreCase))
                    return true;
                object partner = _cyclePartner(configured);
                // A missing partner yields an empty name, which the next check rejects, so a
                // partner never matches an empty plant name.
                string partnerPrefab = partner == null ? string.Empty : CleanPrefabName(_seedlingPrefabName(partner));
                return !string.IsNullOrEmpty(partnerPrefab) &&
                       string.Equals(actual, partnerPrefab, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes every "(Clone)" occurrence and surrounding whitespace; null becomes an empty
        /// string.
        /// </summary>
        private static string CleanPrefabName(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// Collects every catalog crop whose seedling prefab equals the configured crop's or its
        /// cycle partner's, comparing case-sensitively. For example, with prefabs A (configured), B
        /// (partner) and C, it returns the A and B entries. Several entries that share a prefab are
        /// all included, and any exception yields null, which callers treat as failure.
        /// </summary>
        private static object[] ResolveFamilyCandidates(object configured)
        {
            try
            {
                if (!(_allCrops() is IEnumerable all)) return null;
                object partner = _cyclePartner(configured);
                string configuredPrefab = _seedlingPrefabName(configured);
                string partnerPrefab = partner == null ? null : _seedlingPrefabName(partner);
                List<object> set = new List<object>(2);
                foreach (object crop in all)
                {
                    if (crop == null) continue;
                    string prefab = _seedlingPrefabName(crop);
                    if (string.Equals(configuredPrefab, prefab, StringComparison.Ordinal) ||
                        (partner != null && string.Equals(partnerPrefab, prefab, StringComparison.Ordinal)))
                        set.Add(crop);
                }
                return set.ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first bool instance method whose name starts with "&lt;Sowable&gt;b__" and
        /// whose single parameter is the crop type; null when none matches.
        /// </summary>
        private static MethodInfo FindSowablePredicate(Type farmMarkerType, Type cropType)
        {
            MethodInfo[] methods = farmMarkerType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            foreach (MethodInfo method in methods)
            {
                if (method == null || !method.Name.StartsWith("<Sowable>b__", StringComparison.Ordinal)) continue;
                if (method.ReturnType != typeof(bool)) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 1 || parameters[0].ParameterType != cropType) continue;
                return method;
            }
            return null;
        }

        /// <summary>
        /// Replaces SeedHeld inside the sowable predicate, with the marker and crop in the same
        /// stack order as the instance call. While the plugin is enabled it reports one seed for
        /// every crop; when disabled it returns the stock count, or 0 if that delegate is missing.
        /// </summary>
        private static int MenuSeedAvailabilityOverride(object marker, object crop)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
                return _stockSeedHeld == null ? 0 : _stockSeedHeld(marker, crop);
            return 1;
        }

        /// <summary>
        /// Every SeedHeld call in the predicate is redirected, and each one raises the counter that
        /// Initialize checks.
        /// </summary>
        private static IEnumerable<CodeInstruction> SowablePredicateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (_seedHeld != null && instruction.Calls(_seedHeld))
                {
                    // The redirect target is static, so the opcode becomes Call in place of the
                    // instance call.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = _menuSeedAvailabilityOverride;
                    _transpiledMenuSeedGates++;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Removes fiddlehead crops from the AvailableTo result while enabled; results that are not
        /// IList, or are read-only, are left as they are.
        /// </summary>
        private static void CropChoicesPostfix(object __result)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __result == null) return;
            if (!(__result is IList list) || list.IsReadOnly) return;
            // Walks backwards so removals do not shift entries still to be visited: for [A,
            // Fiddlehead, B], index 2 is kept, 1 is removed, 0 is kept.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (IsFiddleheadCrop(list[i])) list.RemoveAt(i);
            }
        }

        /// <summary>
        /// A crop counts as fiddlehead if any of its four name fields contains the word, ignoring
        /// case; fields absent on the crop type are skipped.
        /// </summary>
        private static bool IsFiddleheadCrop(object crop)
        {
            if (crop == null) return false;
            return ContainsFiddlehead(_cropSeedlingPrefabNameField?.GetValue(crop) as string)
                || ContainsFiddlehead(_cropSeedNameField?.GetValue(crop) as string)
                || ContainsFiddlehead(_cropSeedPrefabField?.GetValue(crop) as string)
                || ContainsFiddlehead(_cropLabelField?.GetValue(crop) as string);
        }

        private static bool ContainsFiddlehead(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                   value.IndexOf("fiddlehead", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rewrites FindRipest's CanBePicked and IsSameCropFamily calls to the cached versions; the
        /// target methods take the same arguments in the same order, so only the operand and the
        /// opcode change.
        /// </summary>
        private static IEnumerable<CodeInstruction> FindRipestTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (_canBePicked != null && instruction.Calls(_canBePicked))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = _cachedCanBePicked;
                    _transpiledPickabilityCalls++;
                }
                else if (_stockSameCropFamily != null && instruction.Calls(_stockSameCropFamily))
                {
                    instruction.opcode = OpCodes.Call;
                    // Stock stack order: Pickable then configured crop. No argument reorder.
                    instruction.operand = _fastSameCropFamily;
                    _transpiledFamilyCalls++;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// The FindRipest caches run only when every rewrite matched and the plugin is enabled; the
        /// Enabled setting is read on each call, so toggling it takes effect immediately.
        /// </summary>
        private static bool OptimizationActive =>
            _installed && Plugin.Enabled != null && Plugin.Enabled.Value;

        /// <summary>
        /// Before each ret in CropCatalog.Find, the return value goes through FilterCropFindResult
        /// and is cast back to the crop type, because the filter returns object.
        /// </summary>
        private static IEnumerable<CodeInstruction> CropFindTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ret && _cropType != null && _filterCropFindResult != null)
                {
                    CodeInstruction filterCall = new CodeInstruction(OpCodes.Call, _filterCropFindResult);
                    // Labels move from the ret to the new call, so branches that jumped to the
                    // return now go through the filter as well.
                    filterCall.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return filterCall;
                    yield return new CodeInstruction(OpCodes.Castclass, _cropType);
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// While enabled, a fiddlehead crop found by Find is reported as null; anything else passes
        /// through unchanged.
        /// </summary>
        private static object FilterCropFindResult(object result)
        {
            return Plugin.Enabled != null && Plugin.Enabled.Value && IsFiddleheadCrop(result) ? null : result;
        }

        /// <summary>
        /// The catalog's All method is called through reflection on each use, and its result is not
        /// cached.
        /// </summary>
        private static CropAllGetter BuildAllGetter(MethodInfo method)
        {
            if (method == null) return null;
            return () => method.Invoke(null, null);
        }

        private static CropPartnerGetter BuildCropPartnerGetter(MethodInfo method, Type cropType)
        {
            if (method == null) return null;
            return (object crop) => method.Invoke(null, new object[] { crop });
        }

        /// <summary>
        /// Returns null for a null crop or a field value that is not a string.
        /// </summary>
        private static CropNameGetter BuildCropNameGetter(FieldInfo field, Type cropType)
        {
            if (field == null) return null;
            return (object crop) =>
            {
                if (crop == null) return null;
                return field.GetValue(crop) as string;
            };
        }

        /// <summary>
        /// Replacement for the stock IsSameCrop: a pickable matches if its own object's cleaned
        /// name, or else its root object's cleaned name, appears in the crop's RipeForms set. For
        /// example, "Bar(Clone)" matches a set holding "Bar". A missing set or an unreadable field
        /// type gives false.
        /// </summary>
        private static bool FastIsSameCrop(Pickable pickable, object crop)
        {
            if (pickable == null || crop == null || _cropRipeFormsField == null) return false;
            HashSet<string> forms = _cropRipeFormsField.GetValue(crop) as HashSet<string>;
            if (forms == null) return false;
            string nested = CleanPrefabName(pickable.gameObject != null ? pickable.gameObject.name : null);
            if (forms.Contains(nested)) return true;
            Transform structural = pickable.transform != null ? pickable.transform.root : null;
            string root = CleanPrefabName(structural != null ? structural.name : null);
            return forms.Contains(root);
        }

        /// <summary>
        /// IsSameCrop is given the native FastIsSameCrop, while any other method is invoked by
        /// reflection, with a non-bool result read as false.
        /// </summary>
        private static PickableCropCheck BuildPickableCropCheck(MethodInfo method, Type cropType)
        {
            if (method == null) return null;
            if (method.Name == "IsSameCrop")
                return FastIsSameCrop;
            return (Pickable pickable, object crop) =>
            {
                object result = method.Invoke(null, new object[] { pickable, crop });
                return result is bool && (bool)result;
            };
        }

        /// <summary>
        /// Calls the marker's instance method with the crop; a null marker or crop, or a non-int
        /// result, counts as zero.
        /// </summary>
        private static CropMarkerCount BuildCropMarkerCount(MethodInfo method, Type markerType, Type cropType)
        {
            if (method == null) return null;
            return (object marker, object crop) =>
            {
                if (marker == null || crop == null) return 0;
                object result = method.Invoke(marker, new object[] { crop });
                return result is int ? (int)result : 0;
            };
        }

        /// <summary>
        /// Delegates take crops as object because the crop type is known only at run time.
        /// </summary>
        private delegate object CropAllGetter();
        private delegate object CropPartnerGetter(object crop);
        private delegate string CropNameGetter(object crop);
        private delegate bool PickableCropCheck(Pickable pickable, object crop);
        private delegate int CropMarkerCount(object marker, object crop);
    }
}
