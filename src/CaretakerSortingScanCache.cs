/*
 * Caches two source-chest lookups for the length of one outermost FindSortingOffer call on the
 * current thread: CountIn item counts, and BeingTakenFrom reservation totals for the settler doing
 * the survey. Initialize resolves the types by name and patches three methods. The
 * FindSortingOffer prefix opens a thread-static ScanContext when depth is 0, and the finalizer
 * discards it when depth returns to 0. While a scan is open, the prefixes on the two lookups
 * return a stored value and skip the original, and the postfixes store whatever the original
 * returned. Calls on any other container or claimant pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace GalmeRex {
    /// Memoizes invariant source-chest reads during caretaker sorting destination surveys.
    /// Only source item-name quantity and source reservation are cached; destination quantities,
    /// availability and priority are still read live for every candidate.
    internal static class CaretakerSortingScanCache {
        /// <summary>
        /// Read through Active on every call, so changing the entry at runtime takes effect on the
        /// next lookup.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static Type _settlerType, _caretakerType, _settlementChoresType;
        private static PropertyInfo _persistentIdProperty;
        /// <summary>
        /// Thread-static nesting depth, so each thread keeps its own scan and never sees another
        /// thread's cache. Nested FindSortingOffer calls only raise the depth and keep the outer
        /// context.
        /// </summary>
        [ThreadStatic] private static int _scanDepth;
        [ThreadStatic] private static ScanContext _scan;
        /// <summary>
        /// One-shot latch, so only the first failure is logged.
        /// </summary>
        private static bool _loggedFailure;
        /// <summary>
        /// Counts and Reservations are kept apart because a reservation total also depends on the
        /// claimant. Both dictionaries are keyed by item name with ordinal, case-sensitive
        /// comparison.
        /// </summary>
        private sealed class ScanContext {
            internal Container Source;
            internal ZDOID Claimant;
            internal readonly Dictionary<string, int> Counts
                = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, int> Reservations
                = new Dictionary<string, int>(StringComparer.Ordinal);
        }
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony) {
            _log = log;
            _enabled = config.Bind("Storage", "CacheCaretakerSortingSourceLookups", true,
                "During one caretaker sorting survey, cache source-chest item counts and source-item reservation totals so the same inventory/reservation lookup is not repeated once per possible destination. Sorting choices are unchanged.");
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _caretakerType = AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
            _settlementChoresType = AccessTools.TypeByName("Solbero.SettlementChores");
            // If any type is missing, nothing is patched and the lookups behave as stock.
            if (_settlerType == null || _caretakerType == null || _settlementChoresType == null) {
                _log?.LogWarning("[SORT-CACHE] Solbero sorting types not found; stock repeated source lookups retained.");
                return;
            }
            _persistentIdProperty = AccessTools.Property(_settlerType, "PersistentId");
            MethodInfo find = AccessTools.Method(_caretakerType, "FindSortingOffer");
            MethodInfo countIn = AccessTools.Method(_settlerType, "CountIn",
                new Type[] { typeof(Container), typeof(string) });
            MethodInfo beingTakenFrom = AccessTools.Method(_settlementChoresType, "BeingTakenFrom",
                new Type[] { typeof(Container), typeof(string), typeof(ZDOID) });
            // All four bindings must resolve before patching, so the three patches are installed
            // together or not at all.
            if (_persistentIdProperty == null || find == null || countIn == null || beingTakenFrom == null) {
                _log?.LogWarning("[SORT-CACHE] Sorting cache bindings incomplete; stock repeated source lookups retained.");
                return;
            }
            // A finalizer is used instead of a postfix so the depth unwinds even when
            // FindSortingOffer throws.
            harmony.Patch(find,
                prefix: new HarmonyMethod(typeof(CaretakerSortingScanCache),
                    nameof(FindSortingOfferPrefix)),
                finalizer: new HarmonyMethod(typeof(CaretakerSortingScanCache),
                    nameof(FindSortingOfferFinalizer)));
            // After a cache hit Harmony still runs the postfix, which just writes the same value
            // back.
            harmony.Patch(countIn,
                prefix: new HarmonyMethod(typeof(CaretakerSortingScanCache), nameof(CountInPrefix)),
                postfix: new HarmonyMethod(typeof(CaretakerSortingScanCache), nameof(CountInPostfix)));
            harmony.Patch(beingTakenFrom,
                prefix: new HarmonyMethod(typeof(CaretakerSortingScanCache), nameof(BeingTakenFromPrefix)),
                postfix: new HarmonyMethod(typeof(CaretakerSortingScanCache), nameof(BeingTakenFromPostfix)));
            if (_log == null) return;
            VerboseLogBridge.LogVerbose(_log, "[SORT-CACHE] Caretaker sorting source item counts/reservations are computed once per source item per survey and reused across destination candidates; sorting choices are unchanged.");
        }
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value
            && _enabled != null && _enabled.Value;

        /// <summary>
        /// Returns true only inside an open scan whose source is non-null and whose claimant is not
        /// None. The out values are reset first, so a false result always leaves null and None.
        /// </summary>
        internal static bool TryGetContext(out Container source, out ZDOID claimant) {
            source = null;
            claimant = ZDOID.None;
            if (!Active || _scanDepth <= 0 || _scan == null) return false;
            source = _scan.Source;
            claimant = _scan.Claimant;
            return source != null && claimant != ZDOID.None;
        }
        private static void FindSortingOfferPrefix(object __0, Container __1) {
            if (!Active) return;
            try {
                // Only the outermost call builds a context, so nested calls reuse the outer source
                // and claimant even if __1 differs.
                if (_scanDepth == 0) {
                    // __0 is the settler, __1 is the source chest.
                    _scan = new ScanContext { Source = __1, Claimant = SettlerId(__0) };
                }
                // If building the context throws, the depth is left as it was, and the finalizer's
                // greater-than-zero check keeps it from going negative.
                _scanDepth++;
            } catch (Exception ex) { LogFailure(ex); }
        }
        private static Exception FindSortingOfferFinalizer(Exception __exception) {
            // Clear when the offer scan is unwound by success or exception.
            // Keep cache lifetime exactly tied to this scan call tree.
            if (_scanDepth > 0) {
                _scanDepth--;
                if (_scanDepth == 0) _scan = null;
            }
            // Returning the exception unchanged rethrows it; the finalizer only observes it.
            return __exception;
        }
        /// <summary>
        /// Example: destination A calls CountIn(source, "x"). The original runs, returns 12 and the
        /// postfix stores 12. For destination B the prefix finds 12, sets it as the result and
        /// returns false, so the original is skipped.
        /// </summary>
        private static bool CountInPrefix(Container __0, string __1, ref int __result) {
            // Other containers, and null or empty item names, bypass the cache completely.
            if (!MatchesSource(__0) || string.IsNullOrEmpty(__1)) return true;
            if (_scan.Counts.TryGetValue(__1, out int cached)) {
                __result = cached;
                return false;
            }
            return true;
        }
        private static void CountInPostfix(Container __0, string __1, int __result) {
            if (!MatchesSource(__0) || string.IsNullOrEmpty(__1)) return;
            // The indexer overwrites an existing key, so storing the same name twice never throws.
            _scan.Counts[__1] = __result;
        }
        /// <summary>
        /// A cached reservation is reused only for the claimant captured at scan start. Any other
        /// claimant goes to the original.
        /// </summary>
        private static bool BeingTakenFromPrefix(Container __0, string __1, ZDOID __2, ref int __result) {
            if (!MatchesReservation(__0, __2) || string.IsNullOrEmpty(__1)) return true;
            if (_scan.Reservations.TryGetValue(__1, out int cached)) {
                __result = cached;
                return false;
            }
            return true;
        }
        private static void BeingTakenFromPostfix(Container __0, string __1, ZDOID __2, int __result) {
            if (!MatchesReservation(__0, __2) || string.IsNullOrEmpty(__1)) return;
            _scan.Reservations[__1] = __result;
        }
        private static bool MatchesSource(Container source) {
            // Compares object identity with ReferenceEquals, so only the exact source instance
            // matches.
            return Active && _scanDepth > 0 && _scan != null && source != null
                && ReferenceEquals(source, _scan.Source);
        }
        private static bool MatchesReservation(Container source, ZDOID claimant) {
            // A None claimant never matches, which matches the rule in TryGetContext.
            return MatchesSource(source) && claimant != ZDOID.None && claimant == _scan.Claimant;
        }
        private static ZDOID SettlerId(object settler) {
            // If the reflected value is null or not a ZDOID, the result is None. That turns off
            // reservation caching for the scan while count caching still works.
            if (settler == null || _persistentIdProperty == null) return ZDOID.None;
            object id = _persistentIdProperty.GetValue(settler, null);
            return id is ZDOID value ? value : ZDOID.None;
        }
        private static void LogFailure(Exception ex) {
            if (_loggedFailure || _log == null) return;
            _loggedFailure = true;
            _log.LogWarning("[SORT-CACHE] Sorting lookup cache failed; stock sorting will continue without cached lookups. " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
