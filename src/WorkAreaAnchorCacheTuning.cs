/*
 * Caches the list returned by a static Solbero WorkArea.Anchors(Vector3, long, SettlerRole)
 * method, which it finds by reflection, for a configurable number of seconds. Initialize binds the
 * config, finds the method and installs a Harmony prefix and postfix that are closed over its
 * return type. On each call the prefix builds a key from the exact home position, the owner id and
 * the numeric role. On a live entry it returns a fresh shallow copy and skips the original;
 * otherwise the original runs and the postfix stores a copy of its result. A thread-static flag
 * tells the postfix whether the prefix already served the call, and one lock guards the shared
 * dictionary and its pruning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Shares Solbero's server-side work-area anchor calculations.
    /// Residents with the same home, owner and role use the same filtered
    /// anchor set instead of rebuilding Area/Hazard exclusions every resident
    /// update. A short TTL keeps normal work-area edits responsive.
    /// </summary>
    internal static class WorkAreaAnchorCacheTuning
    {
        /// <summary>
        /// One cached result. The list inside is already filtered for the
        /// requested role, so manual work areas and automatic depots keep their
        /// role-specific Area/Hazard exclusions.
        /// </summary>
        private sealed class CacheEntry
        {
            /// <summary>
            /// Private copy of the computed list. It is never handed out directly, only cloned
            /// again on each hit, so callers that mutate their list cannot change it.
            /// </summary>
            internal object Snapshot;
            /// <summary>
            /// Time.unscaledTime at which the entry stops being served; a hit requires the current
            /// time to be strictly below it.
            /// </summary>
            internal float ExpiresAt;
        }

        /// <summary>
        /// Value key for a home + owner + role.
        /// </summary>
        private readonly struct CacheKey : IEquatable<CacheKey>
        {
            /// <summary>
            /// Home is stored as its three raw components and compared with float.Equals, so two
            /// homes match only when every component is exactly equal, with no tolerance for nearby
            /// positions.
            /// </summary>
            private readonly float _x;
            private readonly float _y;
            private readonly float _z;
            private readonly long _ownerId;
            private readonly int _role;

            internal CacheKey(Vector3 home, long ownerId, int role)
            {
                _x = home.x;
                _y = home.y;
                _z = home.z;
                _ownerId = ownerId;
                _role = role;
            }

            public bool Equals(CacheKey other)
            {
                return _x.Equals(other._x) && _y.Equals(other._y) && _z.Equals(other._z) && _ownerId == other._ownerId && _role == other._role;
            }

            public override bool Equals(object obj)
            {
                return obj is CacheKey key && Equals(key);
            }

            /// <summary>
            /// Combines the five fields with a multiply-by-31 scheme; unchecked lets the int wrap
            /// instead of throwing when overflow checking is on.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = 17;
                    hash = hash * 31 + _x.GetHashCode();
                    hash = hash * 31 + _y.GetHashCode();
                    hash = hash * 31 + _z.GetHashCode();
                    hash = hash * 31 + _ownerId.GetHashCode();
                    return hash * 31 + _role;
                }
            }
        }
        /// <summary>
        /// Lock object for Cache, Expired and _nextPruneAt, which are shared by all calling
        /// threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<CacheKey, CacheEntry> Cache = new Dictionary<CacheKey, CacheEntry>();
        /// <summary>
        /// Reused scratch list of keys to drop during a prune, needed because the dictionary cannot
        /// be changed while it is being enumerated; it is only touched while holding Gate.
        /// </summary>
        private static readonly List<CacheKey> Expired = new List<CacheKey>();
        private static ConfigEntry<float> _seconds;
        private static ManualLogSource _log;
        private static Type _roleType;
        private static MethodInfo _anchorsMethod;
        /// <summary>
        /// Earliest time an unforced prune may run; each prune pushes it 30 seconds ahead.
        /// </summary>
        private static float _nextPruneAt;
        private static bool _initialized;

        // Flag between the generated prefix and postfix. A cache
        // HIT must not be written back as though Solbero computed it again.
        [ThreadStatic]
        private static bool _servedFromCache;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            // The flag is set before anything can fail, so a second call returns at once even when
            // the first call left caching disabled.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _log = log;
            _seconds = config.Bind(
                "Performance",
                "WorkAreaAnchorCacheSeconds",
                5f,
                "Cache Solbero's role-specific WorkArea.Anchors(home, ownerId, role) result for this many seconds. Residents with the same settlement/home, owner and role reuse the same already-filtered anchor set. 0 disables this cache. A short value keeps work-area edits responsive while avoiding repeated area/hazard rebuilding.");

            if (Mathf.Abs(_seconds.Value - 1f) < 0.0001f)
            {
                // Newly added key would otherwise inherit the immediately-superseded 1s config snapshot.
                _seconds.Value = 5f;
            }

            // A non-positive TTL skips reflection and patching entirely, so raising the value
            // later in the same process cannot install the patches.
            if (_seconds.Value <= 0f)
            {
                if (_log != null)
                {
                    VerboseLogBridge.LogVerbose(_log, "[WORKAREA-CACHE] Disabled because Performance.WorkAreaAnchorCacheSeconds <= 0.");
                }

                return;
            }

            var workAreaType = AccessTools.TypeByName("Solbero.WorkArea");
            _roleType = AccessTools.TypeByName("Solbero.SettlerRole");
            if (workAreaType == null || _roleType == null)
            {
                _log?.LogWarning("[WORKAREA-CACHE] Solbero WorkArea/SettlerRole types were not found; shared work-area caching is disabled.");
                return;
            }

            // Takes the first static Anchors overload whose parameters are exactly (Vector3, long,
            // SettlerRole) and whose return type is an IList; other overloads are ignored.
            foreach (var method in workAreaType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!string.Equals(method.Name, "Anchors", StringComparison.Ordinal))
                {
                    continue;
                }

                var parameters = method.GetParameters();
                if (parameters.Length == 3 &&
                    parameters[0].ParameterType == typeof(Vector3) &&
                    parameters[1].ParameterType == typeof(long) &&
                    parameters[2].ParameterType == _roleType &&
                    typeof(IList).IsAssignableFrom(method.ReturnType))
                {
                    _anchorsMethod = method;
                    break;
                }
            }

            if (_anchorsMethod == null)
            {
                _log?.LogWarning("[WORKAREA-CACHE] Could not bind WorkArea.Anchors(Vector3,long,SettlerRole); shared work-area caching is disabled.");
                return;
            }

            // A patch failure is logged as a warning rather than rethrown, so plugin loading
            // continues.
            try
            {
                BuildExactPatches(_anchorsMethod, harmony);
                if (_log != null)
                {
                    VerboseLogBridge.LogVerbose(
                        _log,
                        "[WORKAREA-CACHE] Shared role-specific WorkArea.Anchors cache enabled: ttl=" + Mathf.Max(0f, _seconds.Value).ToString("0.00") +
                        "s; key=exact home + ownerId + SettlerRole. Each role keeps only Solbero's own role-filtered work areas/exclusions; cache hits return an isolated shallow list copy.");
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[WORKAREA-CACHE] Could not install exact WorkArea.Anchors cache patches; stock Solbero behavior continues. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void BuildExactPatches(MethodInfo original, Harmony harmony)
        {
            var returnType = original.ReturnType;
            // The generic patch methods are constrained to class, so a value-type return would
            // make MakeGenericMethod fail; this check reports that case by name first.
            if (!returnType.IsClass)
            {
                throw new InvalidOperationException("WorkArea.Anchors result must be a reference type");
            }

            var prefix = typeof(WorkAreaAnchorCacheTuning).GetMethod(nameof(CachePrefix), BindingFlags.Static | BindingFlags.NonPublic);
            var postfix = typeof(WorkAreaAnchorCacheTuning).GetMethod(nameof(CachePostfix), BindingFlags.Static | BindingFlags.NonPublic);
            if (prefix == null || postfix == null)
            {
                throw new MissingMethodException("WorkArea cache patch methods");
            }

            // Closing over the real return type lets Harmony bind the __result parameter with the
            // exact type it expects. Priority.First puts the cache lookup ahead of other prefixes,
            // and Priority.Last lets the postfix store the result after other postfixes have run.
            var closedPrefix = prefix.MakeGenericMethod(returnType);
            var closedPostfix = postfix.MakeGenericMethod(returnType);
            harmony.Patch(original, prefix: new HarmonyMethod(closedPrefix) { priority = Priority.First }, postfix: new HarmonyMethod(closedPostfix) { priority = Priority.Last });
        }

        /// <summary>
        /// Returns false only after TTL-checked cache copy. Any key/type surprise
        /// leaves Solbero authoritative for that call.
        /// </summary>
        private static bool CachePrefix<T>(object[] __args, ref T __result) where T : class
        {
            // Any argument shape that does not match the bound signature returns true, so the
            // original method runs uncached.
            if (__args == null || __args.Length < 3 || !(__args[0] is Vector3))
            {
                return true;
            }

            long ownerId;
            try
            {
                ownerId = Convert.ToInt64(__args[1]);
            }
            catch
            {
                return true;
            }

            // The pattern match against T also rejects a cached copy whose runtime type is not T;
            // any miss, including a null role or a disabled TTL, lets Solbero compute the result
            // itself.
            if (!(TryGetCached((Vector3)__args[0], ownerId, __args[2]) is T cached))
            {
                return true;
            }

            // Returning false skips the original. Harmony still runs the postfix, which sees the
            // flag set by TryGetCached and does not store the copy.
            __result = cached;
            return false;
        }

        /// <summary>
        /// Runs after every call, including cache hits. Its guards mirror the prefix, so both build
        /// the same key from the same arguments.
        /// </summary>
        private static void CachePostfix<T>(object[] __args, T __result) where T : class
        {
            if (__args == null || __args.Length < 3 || !(__args[0] is Vector3))
            {
                return;
            }

            long ownerId;
            try
            {
                ownerId = Convert.ToInt64(__args[1]);
            }
            catch
            {
                return;
            }

            StoreComputed((Vector3)__args[0], ownerId, __args[2], __result);
        }

        private static object TryGetCached(Vector3 home, long ownerId, object role)
        {
            // Cleared first so that a flag left over from an earlier call on this thread cannot
            // make StoreComputed drop a freshly computed result.
            _servedFromCache = false;
            // The TTL is reread on every call, so setting it to 0 at runtime turns lookups and
            // stores off without unpatching.
            var seconds = _seconds != null ? Mathf.Max(0f, _seconds.Value) : 0f;
            if (seconds <= 0f || role == null)
            {
                return null;
            }

            int roleId;
            try
            {
                // Avoid enum .ToString() on the server hot path. Exact home keying
                // is intentional: same settlement/home remains a cache hit,
                // while neighboring settlements stay independent.
                roleId = Convert.ToInt32(role);
            }
            catch
            {
                return null;
            }

            // The role is keyed by its numeric value, so role value 2 for owner 7 at home (10, 0,
            // 5) maps to the same entry on every call within the TTL.
            var key = new CacheKey(home, ownerId, roleId);
            // Unscaled time keeps expiry in real seconds regardless of Time.timeScale. Example:
            // for an entry stored at 100.0 with a 5s TTL, lookups hit until the time reaches 105.0
            // and miss from then on.
            var now = Time.unscaledTime;

            lock (Gate)
            {
                if (Cache.TryGetValue(key, out var entry))
                {
                    if (entry != null && entry.Snapshot != null && now < entry.ExpiresAt)
                    {
                        // Each hit gets a fresh copy, so every caller owns its list and cannot
                        // alter the snapshot or another caller's copy.
                        var copy = CloneList(entry.Snapshot);
                        if (copy != null)
                        {
                            _servedFromCache = true;
                            return copy;
                        }
                    }

                    // Reached for expired, empty or uncloneable entries, so a bad entry is dropped
                    // immediately instead of waiting for the next prune.
                    Cache.Remove(key);
                }

                // Pruning happens only on the miss path and here at most once every 30 seconds,
                // which keeps hits cheap.
                PruneExpiredLocked(now);
            }

            return null;
        }

        private static void StoreComputed(Vector3 home, long ownerId, object role, object result)
        {
            // This call was already served from the cache, so writing it back would only push its
            // expiry forward without Solbero having recomputed it.
            if (_servedFromCache)
            {
                _servedFromCache = false;
                return;
            }

            var seconds = _seconds != null ? Mathf.Max(0f, _seconds.Value) : 0f;
            if (seconds <= 0f || role == null || result == null)
            {
                return;
            }

            int roleId;
            try
            {
                roleId = Convert.ToInt32(role);
            }
            catch
            {
                return;
            }

            // Storing a copy rather than the returned list keeps later mutations by the caller out
            // of the cache.
            var snapshot = CloneList(result);
            if (snapshot == null)
            {
                return;
            }

            var now = Time.unscaledTime;
            var key = new CacheKey(home, ownerId, roleId);

            lock (Gate)
            {
                // Overwrites any existing entry for the key and resets its expiry to the current
                // time plus the current TTL.
                Cache[key] = new CacheEntry
                {
                    Snapshot = snapshot,
                    ExpiresAt = now + seconds
                };

                // Example: inserting the 257th live entry forces a prune. If all 257 entries are
                // still unexpired, the whole dictionary is cleared, including the new entry.
                if (Cache.Count > 256)
                {
                    PruneExpiredLocked(now, force: true);
                    if (Cache.Count > 256)
                    {
                        // Tiny bounded guard for pathological settlement scans.
                        // The cache is disposable and will refill from Solbero itself.
                        Cache.Clear();
                    }
                }
            }
        }

        private static object CloneList(object value)
        {
            // Non-list values return null, which callers treat as a miss or as a result not to
            // cache.
            if (!(value is IList source))
            {
                return null;
            }

            IList copy;
            try
            {
                // This needs a public parameterless constructor on the concrete list type. When
                // creation or copying fails, the call is not cached and Solbero stays in charge.
                copy = Activator.CreateInstance(value.GetType()) as IList;
            }
            catch
            {
                return null;
            }

            if (copy == null)
            {
                return null;
            }

            try
            {
                // Copies element references only, so the anchor objects themselves are shared
                // between the snapshot and every copy.
                for (var i = 0; i < source.Count; i++)
                {
                    copy.Add(source[i]);
                }
            }
            catch
            {
                // If the indexer or Add throws, for example on a fixed-size or read-only list
                // type, the copy is abandoned.
                return null;
            }

            return copy;
        }

        private static void PruneExpiredLocked(float now, bool force = false)
        {
            // Unforced calls are throttled to one scan per 30 seconds. Forced calls from
            // StoreComputed scan immediately and also reset the throttle.
            if (!force && now < _nextPruneAt)
            {
                return;
            }

            _nextPruneAt = now + 30f;
            Expired.Clear();
            foreach (var item in Cache)
            {
                var entry = item.Value;
                // Removes expired entries as well as null or empty ones, using the same expiry
                // test as the lookup.
                if (entry == null || entry.Snapshot == null || now >= entry.ExpiresAt)
                {
                    Expired.Add(item.Key);
                }
            }

            for (var i = 0; i < Expired.Count; i++)
            {
                Cache.Remove(Expired[i]);
            }

            Expired.Clear();
        }
    }
}
