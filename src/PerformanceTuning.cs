/*
 * Installs independent Harmony hooks on Solbero settler code, and a missing target only logs a
 * warning. Initialize binds config and resolves types by name. It reaches the static
 * RefreshedAt/Initialized fields of SceneObjectCache.Entry<T> for Pickable and ItemDrop through
 * reflection. The cache prefixes hand a CacheTimestampState to the shared CachePostfix through
 * Harmony's __state, and the route prefix hands a RouteAttemptState to its postfix the same way.
 * Every hook checks Active on each call, so turning either switch off takes effect without
 * repatching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    // NPC hot-path tuning.
    //
    //  1) Forage scans use Solbero's shared Pickable scene cache, which stock
    //     code refreshes after 1.0s. While the forage search runs, the cache
    //     timestamp is moved forward so it stays valid for a configurable
    //     longer window, then restored afterwards.
    //
    //  2) Caretaker loose-drop scans use the shared ItemDrop scene cache, which
    //     stock code refreshes after 0.5s. The same timestamp window is applied.
    //
    //  3) A failed SettlerAI.TryRouteTo search is memoized for a short time when
    //     both the settler and requested goal are still in the same place.
    //     Successes clear the memory, and changed goals or moved settlers run
    //     the original search again.
    //
    // While PlannerBudgetTuning's incremental planner is active, a false result
    // means "not decided yet", so it is neither reused nor recorded.
    internal static class PerformanceTuning
    {
        /// <summary>
        /// Goal and Origin are compared on XZ only. At holds Time.time. Valid is cleared by a
        /// successful search on the same slot.
        /// </summary>
        sealed class FailureStamp
        {
            internal Vector3 Goal;
            internal Vector3 Origin;
            internal float At;
            internal bool Valid;
        }

        /// <summary>
        /// Two slots per settler, so a failed "pulled back" search never suppresses the main route
        /// search, and the reverse.
        /// </summary>
        sealed class RecoveryFailureState
        {
            internal readonly FailureStamp Main = new FailureStamp();
            internal readonly FailureStamp PulledBack = new FailureStamp();
        }

        /// <summary>
        /// Keyed by the AI instance. The weak table does not keep a settler alive, and its failure
        /// state goes away with it.
        /// </summary>
        static readonly ConditionalWeakTable<object, RecoveryFailureState> RecoveryFailures =
            new ConditionalWeakTable<object, RecoveryFailureState>();
        /// <summary>
        /// Adjusted is true only when the prefix actually overwrote the timestamp, so the postfix
        /// restores nothing otherwise.
        /// </summary>
        struct CacheTimestampState
        {
            internal FieldInfo RefreshedAtField;
            internal float OriginalRefreshedAt;
            internal bool Adjusted;
        }

        /// <summary>
        /// RanOriginal stays false when the prefix answers from memory, which tells the postfix not
        /// to re-record that answer.
        /// </summary>
        struct RouteAttemptState
        {
            internal Vector3 Goal;
            internal Vector3 Origin;
            internal string Label;
            internal bool RanOriginal;
            internal bool SkipFailureReuse;
        }

        static ManualLogSource _log;
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _pickableCacheSeconds;
        static ConfigEntry<float> _itemDropCacheSeconds;
        static ConfigEntry<float> _failedRouteReuseSeconds;
        static ConfigEntry<float> _failedRouteGoalTolerance;
        static ConfigEntry<float> _failedRouteOriginTolerance;
        static FieldInfo _pickableRefreshedAt, _pickableInitialized;
        static FieldInfo _itemDropRefreshedAt, _itemDropInitialized;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Performance", "NpcHitchReduction", true,
                "Reduce measured Solbero main-thread hitches by reusing recent failed recovery-route results and keeping forage/litter scene caches warm a little longer.");
            _pickableCacheSeconds = config.Bind("Performance", "PickableSceneCacheSeconds", 2.5f,
                "Minimum lifetime of Solbero's shared Pickable scene cache while forage scans run. Stock forage asks for a 1.0s cache.");
            _itemDropCacheSeconds = config.Bind("Performance", "ItemDropSceneCacheSeconds", 2.0f,
                "Minimum lifetime of Solbero's shared ItemDrop scene cache while caretaker/forager loose-drop scans run. Stock loose-drop scanning asks for a 0.5s cache.");
            _failedRouteReuseSeconds = config.Bind("Performance", "FailedRecoveryReuseSeconds", 5.0f,
                "Fallback-only seconds to reuse a recent failed physical recovery search when both the settler and requested goal are still effectively in the same place. This memoization is automatically suspended while the resumable incremental planner is active because its temporary false return means pending, not failed.");
            _failedRouteGoalTolerance = config.Bind("Performance", "FailedRecoveryGoalTolerance", 2.0f,
                "XZ metres the recovery goal may move while a recent failed search is still considered the same problem.");
            _failedRouteOriginTolerance = config.Bind("Performance", "FailedRecoverySettlerTolerance", 1.0f,
                "XZ metres the settler may move while a recent failed recovery search is still considered reusable.");

            // The cache type is optional: BindSceneCache accepts null and simply leaves the cache
            // hooks unbound. Only the controller and AI types are required.
            var sc = AccessTools.TypeByName("Solbero.SettlerController");
            var ai = AccessTools.TypeByName("Solbero.SettlerAI");
            var cacheType = AccessTools.TypeByName("Solbero.SceneObjectCache");
            if (sc == null || ai == null)
            {
                _log.LogWarning("[PERF] Could not bind Solbero SettlerController/SettlerAI; NPC hitch reduction is incomplete.");
                return;
            }

            BindSceneCache(cacheType);
            var tryForage = AccessTools.Method(sc, "TryFindForageTarget",
                new[] { typeof(Pickable).MakeByRefType() });
            var tryLitter = AccessTools.Method(sc, "FindNearestCaretakerDrop", Type.EmptyTypes);
            var tryRouteTo = AccessTools.Method(ai, "TryRouteTo",
                new[] { typeof(Vector3), typeof(string), typeof(List<Vector3>).MakeByRefType() });
            // Both static fields must be bound, because the prefix reads Initialized before
            // touching RefreshedAt.
            if (tryForage != null && _pickableRefreshedAt != null && _pickableInitialized != null)
            {
                harmony.Patch(tryForage,
                    prefix: new HarmonyMethod(typeof(PerformanceTuning), nameof(ForageCachePrefix)),
                    postfix: new HarmonyMethod(typeof(PerformanceTuning), nameof(CachePostfix)));
            }
            else _log.LogWarning("[PERF] Pickable cache lifetime hook could not be bound.");

            if (tryLitter != null && _itemDropRefreshedAt != null && _itemDropInitialized != null)
            {
                harmony.Patch(tryLitter,
                    prefix: new HarmonyMethod(typeof(PerformanceTuning), nameof(LitterCachePrefix)),
                    postfix: new HarmonyMethod(typeof(PerformanceTuning), nameof(CachePostfix)));
            }
            else _log.LogWarning("[PERF] ItemDrop cache lifetime hook could not be bound.");

            if (tryRouteTo != null)
            {
                harmony.Patch(tryRouteTo,
                    prefix: new HarmonyMethod(typeof(PerformanceTuning), nameof(TryRouteToPrefix)),
                    postfix: new HarmonyMethod(typeof(PerformanceTuning), nameof(TryRouteToPostfix)));
            }
            else _log.LogWarning("[PERF] SettlerAI.TryRouteTo could not be bound; failed recovery searches will retain stock retry behavior.");

            VerboseLogBridge.LogVerbose(_log, string.Format(
                "[PERF] NPC hitch reduction enabled: forage Pickable cache >={0:0.0}s, loose ItemDrop cache >={1:0.0}s; failed recovery-search reuse remains a {2:0.0}s fallback only and is suspended while the resumable incremental planner is active so pending searches cannot be mistaken for failures.",
                _pickableCacheSeconds.Value,
                _itemDropCacheSeconds.Value,
                _failedRouteReuseSeconds.Value));
        }

        static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;
        /// <summary>
        /// Negative config values read as 0. Before Initialize has bound the entry, this falls back
        /// to 5 seconds.
        /// </summary>
        internal static float CurrentFailedRecoveryReuseSeconds =>
            _failedRouteReuseSeconds != null ? Mathf.Max(0f, _failedRouteReuseSeconds.Value) : 5f;


        static void BindSceneCache(Type cacheType)
        {
            if (cacheType == null) return;
            try
            {
                // Each closed Entry<T> type has its own static fields, so the Pickable and
                // ItemDrop caches keep separate timestamps.
                Type entry = cacheType.GetNestedType("Entry`1", BindingFlags.Public | BindingFlags.NonPublic);
                if (entry == null) return;
                Type pickableEntry = entry.MakeGenericType(typeof(Pickable));
                _pickableRefreshedAt = pickableEntry.GetField("RefreshedAt", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                _pickableInitialized = pickableEntry.GetField("Initialized", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                Type itemDropEntry = entry.MakeGenericType(typeof(ItemDrop));
                _itemDropRefreshedAt = itemDropEntry.GetField("RefreshedAt", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                _itemDropInitialized = itemDropEntry.GetField("Initialized", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch (Exception ex) { _log.LogWarning("[PERF] SceneObjectCache binding failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        static void ForageCachePrefix(out CacheTimestampState __state)
        {
            BeginCacheTimestampWindow(_pickableRefreshedAt, _pickableInitialized, 1f,
                _pickableCacheSeconds != null ? _pickableCacheSeconds.Value : 1f, out __state);
        }

        static void LitterCachePrefix(out CacheTimestampState __state)
        {
            BeginCacheTimestampWindow(_itemDropRefreshedAt, _itemDropInitialized, 0.5f,
                _itemDropCacheSeconds != null ? _itemDropCacheSeconds.Value : 0.5f, out __state);
        }

        /// <summary>
        /// Only an age in [stockMaxAge, max(stock, desired)) is stretched. For forage with stock 1s
        /// and desired 2.5s: an age of 0.4s is left alone, and an age of 1.7s has its timestamp set
        /// to now so the stock check sees a fresh cache. An age of 3s is left to refresh normally.
        /// If desired is at or below stock, the window is empty and nothing changes.
        /// </summary>
        static void BeginCacheTimestampWindow(FieldInfo refreshedAtField, FieldInfo initializedField,
            float stockMaxAge, float desiredMaxAge, out CacheTimestampState state)
        {
            state = default(CacheTimestampState);
            if (!Active || refreshedAtField == null || initializedField == null) return;
            try
            {
                // An uninitialized cache is never faked as fresh; the stock code must populate it
                // first.
                if (!(bool)initializedField.GetValue(null)) return;
                float refreshedAt = (float)refreshedAtField.GetValue(null);
                float age = Time.unscaledTime - refreshedAt;
                float windowMaxAge = Mathf.Max(stockMaxAge, desiredMaxAge);
                if (age >= stockMaxAge && age < windowMaxAge)
                {
                    state.RefreshedAtField = refreshedAtField;
                    state.OriginalRefreshedAt = refreshedAt;
                    state.Adjusted = true;
                    refreshedAtField.SetValue(null, Time.unscaledTime);
                }
            }
            catch { state = default(CacheTimestampState); }
        }

        /// <summary>
        /// Restores the real timestamp, so the extension lasts only for this one call and other
        /// cache users still see the true age.
        /// </summary>
        static void CachePostfix(CacheTimestampState __state)
        {
            if (!__state.Adjusted || __state.RefreshedAtField == null) return;
            try { __state.RefreshedAtField.SetValue(null, __state.OriginalRefreshedAt); }
            catch { }
        }

        /// <summary>
        /// __0 is the goal, __1 the label and __2 the route list. Returning false skips the search,
        /// and Harmony hands back __result as false. For example, after a failure at t=10 with the
        /// goal at (0,0) and the settler at (5,5), a call at t=13 with the goal at (1,1) (1.41m
        /// away) and the settler moved 0.5m is answered from memory. At t=16 the original runs
        /// again.
        /// </summary>
        static bool TryRouteToPrefix(object __instance, Vector3 __0, string __1, ref List<Vector3> __2, ref bool __result, out RouteAttemptState __state)
        {
            __state = default(RouteAttemptState);
            if (!Active || __instance == null) return true;
            var component = __instance as Component;
            if (component == null) return true;

            // SkipFailureReuse alone is what makes the postfix record nothing for this call.
            if (PlannerBudgetTuning.IncrementalPlannerActive)
            {
                // Do not serve stale failure memory and do not record whatever
                // incomplete sequence the planner pumped this frame.
                __state.SkipFailureReuse = true;
                __state.RanOriginal = true;
                return true;
            }
            var origin = component.transform.position;
            // The failure state is created lazily on a settler's first search.
            var state = RecoveryFailures.GetValue(__instance, _ => new RecoveryFailureState());
            var stamp = IsPulledBack(__1) ? state.PulledBack : state.Main;
            // Because Time.time does not advance within a frame, even a window of 0 still reuses a
            // failure recorded earlier in the same frame.
            float reuse = Mathf.Max(0f, _failedRouteReuseSeconds.Value);
            float goalTolerance = Mathf.Max(0f, _failedRouteGoalTolerance.Value);
            float originTolerance = Mathf.Max(0f, _failedRouteOriginTolerance.Value);
            if (stamp.Valid && Time.time - stamp.At <= reuse &&
                DistanceXZ(stamp.Goal, __0) <= goalTolerance &&
                DistanceXZ(stamp.Origin, origin) <= originTolerance)
            {
                // Clears the caller's route so that a skipped search returns no stale path.
                __2 = null;
                __result = false;
                return false;
            }
            __state.Goal = __0;
            __state.Origin = origin;
            __state.Label = __1;
            __state.RanOriginal = true;
            return true;
        }

        static void TryRouteToPostfix(object __instance, bool __result, RouteAttemptState __state)
        {
            // A call answered from memory leaves RanOriginal false, so At is not refreshed and the
            // reuse window cannot extend itself indefinitely.
            if (!Active || __instance == null || !__state.RanOriginal || __state.SkipFailureReuse) return;
            var state = RecoveryFailures.GetValue(__instance, _ => new RecoveryFailureState());
            var stamp = IsPulledBack(__state.Label) ? state.PulledBack : state.Main;
            // A success clears only the slot for this label kind.
            if (__result) { stamp.Valid = false; return; }
            stamp.Goal = __state.Goal;
            stamp.Origin = __state.Origin;
            stamp.At = Time.time;
            stamp.Valid = true;
        }

        /// <summary>
        /// A case-insensitive substring match. A null or empty label uses the Main slot.
        /// </summary>
        static bool IsPulledBack(string label)
        {
            return !string.IsNullOrEmpty(label) && label.IndexOf("pulled back", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Height is ignored, so a goal or settler that differs only in Y still counts as the same
        /// place.
        /// </summary>
        static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
