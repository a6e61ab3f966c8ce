/*
 * Speeds up repeated spatial queries made by a fisherman job and a ship helm by patching their
 * methods with Harmony at runtime. Initialize looks up the target methods and static fields by
 * name, and installs patches only if every required binding is found. A ground pick or mooring
 * search opens a per-thread probe scope, which the finalizer closes. Inside that scope,
 * water-depth and obstacle results are memoized by position, and crowd positions are captured once
 * so the crowd check becomes a loop over points. Failed ground picks are throttled per job
 * instance, and hull and piece collider lookups are cached in weak tables keyed by the Unity
 * objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Fisherman hull/ground probes get repeated during idle boat scans and runtime patches using
    /// reflection-resolved targets. This layer removes spatial-query fan-out without changing
    /// Solbero's job selection, helm ownership, mooring predicates or fishing behavior.
    /// </summary>
    internal static class FishermanHotpathTuning
    {
        /// <summary>
        /// After a failed ground pick, the same job skips further picks for this many seconds.
        /// </summary>
        private const float FailedGroundRetrySeconds = 2f;
        /// <summary>
        /// A hull that has moved at least this far horizontally since the failure ends the skip
        /// window early.
        /// </summary>
        private const float FailedGroundMoveRetry = 4f;
        /// <summary>
        /// Used in place of the mooring search's 1s scene Piece cache age while the tuning is
        /// active.
        /// </summary>
        private const float MoorPieceCacheSeconds = 5f;
        /// <summary>
        /// Horizontal radius around a claimed point or helmed ship within which a spot counts as
        /// crowded.
        /// </summary>
        private const float CrowdDistance = 20f;

        private static ManualLogSource _log;
        private static FieldInfo _shipField, _claimedField, _helmsField;
        private static PropertyInfo _validSettlerProperty;
        /// <summary>
        /// Keyed by job instance, so an entry goes away with its job and is never removed
        /// explicitly.
        /// </summary>
        private static readonly ConditionalWeakTable<object, GroundSearchState> GroundStates = new ConditionalWeakTable<object, GroundSearchState>();
        private static readonly ConditionalWeakTable<Ship, HullState> HullStates = new ConditionalWeakTable<Ship, HullState>();
        private static readonly ConditionalWeakTable<Piece, PieceTopState> PieceTopStates = new ConditionalWeakTable<Piece, PieceTopState>();

        /// <summary>
        /// Nesting depth of probe scopes on this thread; the caches below are consulted only while
        /// it is above zero. Each thread starts with these fields at zero or null, and BeginProbe
        /// creates the collections.
        /// </summary>
        [ThreadStatic] private static int _probeDepth;
        [ThreadStatic] private static Dictionary<WaterKey, float> _waterCache;
        [ThreadStatic] private static Dictionary<ObstacleKey, bool> _obstacleCache;
        [ThreadStatic] private static List<Vector3> _crowdPoints;
        /// <summary>
        /// The settler the crowd snapshot was built for; CrowdedPrefix answers from the snapshot
        /// only for calls with this same object.
        /// </summary>
        [ThreadStatic] private static object _crowdForSettler;
        /// <summary>
        /// Set only after every patch is installed, so any early return leaves Active false.
        /// </summary>
        private static bool _available;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            var job = AccessTools.TypeByName("Solbero.Jobs.FisherJob");
            var helm = AccessTools.TypeByName("Solbero.ShipHelm");
            var settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            if (job == null || helm == null || settlerType == null)
            {
                _log.LogWarning("[FISH-PERF] FisherJob/ShipHelm/SettlerController was not found; fisherman hotpath tuning disabled.");
                return;
            }
            var pick = AccessTools.Method(job, "PickFishingGround");
            var moor = AccessTools.Method(job, "TryFindMooring");
            var crowded = AccessTools.Method(job, "CrowdedBySomeoneElse");
            var closest = AccessTools.Method(helm, "ClosestHull");
            // The overloads are chosen by parameter type so the intended signature is the one
            // patched.
            var topOf = AccessTools.Method(job, "TopOf", new[] { typeof(Piece) });
            var beamOf = AccessTools.Method(job, "BeamOf", new[] { typeof(Ship) });
            var waterDepth = AccessTools.Method(helm, "WaterDepth", new[] { typeof(Vector3) });
            var clearObstacles = AccessTools.Method(helm, "ClearOfObstacles", new[] { typeof(Vector3), typeof(float) });
            _shipField = AccessTools.Field(job, "_ship");
            _claimedField = AccessTools.Field(job, "Claimed");
            _helmsField = AccessTools.Field(helm, "Helms");
            _validSettlerProperty = AccessTools.Property(settlerType, "IsValidSettler");
            // The settler-validity property is left out of this check; IsValidSettler treats its
            // absence as valid.
            if (pick == null || moor == null || crowded == null || closest == null || topOf == null || beamOf == null ||
                waterDepth == null || clearObstacles == null || _shipField == null || _claimedField == null || _helmsField == null)
            {
                _log.LogWarning("[FISH-PERF] One or more fisherman hotpath bindings changed; stock fisherman scans retained.");
                return;
            }
            // Prefixes run at VeryHigh priority so the throttle and caches act before other
            // prefixes, and postfixes run Last so they record the final result. The finalizer runs
            // even when the original throws, so the probe depth cannot be left raised.
            harmony.Patch(pick,
                prefix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(PickGroundPrefix)) { priority = Priority.VeryHigh },
                postfix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(PickGroundPostfix)) { priority = Priority.Last },
                finalizer: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(ProbeFinalizer)) { priority = Priority.Last });
            // Mooring opens a probe without a crowd snapshot, and its transpiler lengthens the
            // scene Piece cache age.
            harmony.Patch(moor,
                prefix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(MoorProbePrefix)) { priority = Priority.VeryHigh },
                transpiler: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(TryFindMooringTranspiler)) { priority = Priority.VeryHigh },
                finalizer: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(ProbeFinalizer)) { priority = Priority.Last });
            harmony.Patch(crowded,
                prefix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(CrowdedPrefix)) { priority = Priority.VeryHigh });
            harmony.Patch(closest, prefix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(ClosestHullPrefix)) { priority = Priority.VeryHigh });
            harmony.Patch(topOf, prefix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(TopOfPrefix)) { priority = Priority.VeryHigh });
            harmony.Patch(beamOf, prefix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(BeamOfPrefix)) { priority = Priority.VeryHigh });
            harmony.Patch(waterDepth,
                prefix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(WaterDepthPrefix)) { priority = Priority.VeryHigh },
                postfix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(WaterDepthPostfix)) { priority = Priority.Last });
            harmony.Patch(clearObstacles,
                prefix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(ClearObstaclesPrefix)) { priority = Priority.VeryHigh },
                postfix: new HarmonyMethod(typeof(FishermanHotpathTuning), nameof(ClearObstaclesPostfix)) { priority = Priority.Last });
            _available = true;
            VerboseLogBridge.LogVerbose(_log, "[FISH-PERF] Fisherman hotpaths: failed ground searches retry at most every 2s unless the hull moves 4m; exact depth/obstacle probes are memoized per scan; crowd/helmed-ship positions are snapshotted once per ground scan; boat/piece collider hierarchy lookups are cached; mooring Piece scene cache TTL is 5s.");
        }

        /// <summary>
        /// Checked on every call, so turning the plugin off at runtime makes each prefix fall
        /// through to the original method.
        /// </summary>
        private static bool Active => _available && Plugin.Enabled != null && Plugin.Enabled.Value;

        /// <summary>
        /// Ignores height. For example, (0,5,0) to (3,-2,4) gives 5.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Returning false skips the original and reports no ground found. __state tells the
        /// postfix and finalizer whether a probe was opened, and __0 is the settler passed on to
        /// the crowd snapshot.
        /// </summary>
        private static bool PickGroundPrefix(object __instance, object __0, ref bool __result, out bool __state)
        {
            __state = false;
            if (!Active || __instance == null) return true;
            Ship ship = null;
            // If the ship field can't be read, the job is treated as shipless, which disables the
            // throttle.
            try { ship = _shipField.GetValue(__instance) as Ship; }
            catch { }
            GroundSearchState state = GroundStates.GetValue(__instance, _ => new GroundSearchState());
            // Example: a pick fails at t=10 with the hull at (0,0,0). At t=11 with the hull at
            // (3,0,0) the pick is skipped, because 11 < 12 and 3 < 4. At (5,0,0) it runs. A
            // different ship instance also ends the throttle.
            if (ship != null && state.ShipId == ship.GetInstanceID() && Time.time < state.NextAt && DistanceXZ(ship.transform.position, state.BoatAt) < FailedGroundMoveRetry)
            {
                __result = false;
                return false;
            }
            BeginProbe(__0, true);
            __state = true;
            return true;
        }

        /// <summary>
        /// Throttled calls leave __state false, so they neither extend the window nor touch the
        /// probe depth.
        /// </summary>
        private static void PickGroundPostfix(object __instance, bool __result, bool __state)
        {
            if (!__state || __instance == null) return;
            GroundSearchState state = GroundStates.GetValue(__instance, _ => new GroundSearchState());
            if (__result)
            {
                // A success clears the window, so the next pick always runs the original.
                state.NextAt = 0f;
                return;
            }
            // The window starts when the failed search ends, and the hull position is recorded so
            // later movement can end it.
            state.NextAt = Time.time + FailedGroundRetrySeconds;
            try
            {
                if (_shipField.GetValue(__instance) is Ship ship && ship != null)
                {
                    state.BoatAt = ship.transform.position;
                    state.ShipId = ship.GetInstanceID();
                }
            }
            catch { /* best effort */ }
        }

        private static void MoorProbePrefix(out bool __state)
        {
            __state = false;
            if (!Active) return;
            BeginProbe(null, false);
            __state = true;
        }

        /// <summary>
        /// Harmony rethrows whatever a finalizer returns, so passing __exception through keeps the
        /// original outcome, including null when nothing was thrown.
        /// </summary>
        private static Exception ProbeFinalizer(Exception __exception, bool __state)
        {
            if (__state) EndProbe();
            return __exception;
        }

        /// <summary>
        /// Only the outermost call resets the caches and the snapshot. A nested probe, such as a
        /// mooring search inside a ground pick, reuses the outer caches and keeps the outer
        /// settler.
        /// </summary>
        private static void BeginProbe(object settler, bool includeCrowdSnapshot)
        {
            _probeDepth++;
            if (_probeDepth != 1) return;
            // The collections are reused across scans rather than allocated for each scan.
            if (_waterCache == null) _waterCache = new Dictionary<WaterKey, float>(256); else _waterCache.Clear();
            if (_obstacleCache == null) _obstacleCache = new Dictionary<ObstacleKey, bool>(128); else _obstacleCache.Clear();
            _crowdForSettler = settler;
            if (_crowdPoints == null) _crowdPoints = new List<Vector3>(16); else _crowdPoints.Clear();
            // A mooring probe passes a null settler, so no snapshot is built and CrowdedPrefix
            // falls through to the original.
            if (includeCrowdSnapshot && settler != null) BuildCrowdSnapshot(settler);
        }

        private static void EndProbe()
        {
            // Ignores an unmatched end instead of letting the depth go negative.
            if (_probeDepth <= 0) return;
            _probeDepth--;
            if (_probeDepth == 0)
            {
                _crowdForSettler = null;
                _crowdPoints?.Clear();
                _waterCache?.Clear();
                _obstacleCache?.Clear();
            }
        }

        private static bool IsValidSettler(object settler)
        {
            if (settler == null) return false;
            // The implicit bool conversion catches Unity objects that have been destroyed but are
            // still referenced.
            if (settler is Component component && !component) return false;
            if (_validSettlerProperty == null) return true;
            try
            {
                object value = _validSettlerProperty.GetValue(settler, null);
                // A missing property, a non-bool value or a throwing getter all count as valid.
                return !(value is bool valid) || valid;
            }
            catch { return true; }
        }

        /// <summary>
        /// Matches the exclusion/distance predicate used by FisherJob.CrowdedBySomeoneElse.
        /// </summary>
        private static void BuildCrowdSnapshot(object settler)
        {
            try
            {
                // Both fields are static, hence the null target. Claimed maps settlers to claimed
                // points. Each dictionary is read in its own try, so a failure in one keeps the
                // points already gathered from the other.
                if (_claimedField.GetValue(null) is IDictionary claimed)
                {
                    foreach (DictionaryEntry entry in claimed)
                    {
                        if (ReferenceEquals(entry.Key, settler) || !IsValidSettler(entry.Key)) continue;
                        if (entry.Value is Vector3 point) _crowdPoints.Add(point);
                    }
                }
            }
            catch { }
            try
            {
                if (_helmsField.GetValue(null) is IDictionary helms)
                {
                    foreach (DictionaryEntry entry in helms)
                    {
                        // Helms maps ships to their settlers, so this check excludes on the value
                        // rather than the key.
                        if (ReferenceEquals(entry.Value, settler) || !IsValidSettler(entry.Value)) continue;
                        // The position is taken at snapshot time, so ship movement during the scan
                        // is not seen.
                        if (entry.Key is Ship ship && ship != null) _crowdPoints.Add(ship.transform.position);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Once inside the scope for the matching settler, the original is never run. For example,
        /// a claimed point at (10,0,10) and a query at (20,0,20) are about 14.1 apart, which is
        /// under 20, so the spot is crowded.
        /// </summary>
        private static bool CrowdedPrefix(object __0, Vector3 __1, ref bool __result)
        {
            if (!Active || _probeDepth <= 0 || _crowdForSettler == null || !ReferenceEquals(__0, _crowdForSettler) || _crowdPoints == null) return true;
            for (int i = 0; i < _crowdPoints.Count; i++)
            {
                if (DistanceXZ(__1, _crowdPoints[i]) < CrowdDistance)
                {
                    __result = true;
                    return false;
                }
            }
            __result = false;
            return false;
        }

        /// <summary>
        /// The key ignores height, and floats must match exactly to hit. On a hit the original is
        /// skipped. On a miss the key goes to the postfix, while a default key (Valid false) tells
        /// the postfix not to store anything.
        /// </summary>
        private static bool WaterDepthPrefix(Vector3 __0, ref float __result, out WaterKey __state)
        {
            __state = default;
            if (!Active || _probeDepth <= 0 || _waterCache == null) return true;
            var key = new WaterKey(__0);
            if (_waterCache.TryGetValue(key, out float depth)) { __result = depth; return false; }
            __state = key;
            return true;
        }

        private static void WaterDepthPostfix(float __result, WaterKey __state)
        {
            if (!__state.Valid || _probeDepth <= 0 || _waterCache == null) return;
            // Stores the result seen at Last priority, after other postfixes have run.
            _waterCache[__state] = __result;
        }

        private static bool ClearObstaclesPrefix(Vector3 __0, float __1, ref bool __result, out ObstacleKey __state)
        {
            __state = default;
            if (!Active || _probeDepth <= 0 || _obstacleCache == null) return true;
            // The radius is part of the key, so the same point tested with a different radius is
            // probed again.
            var key = new ObstacleKey(__0, __1);
            if (_obstacleCache.TryGetValue(key, out bool clear)) { __result = clear; return false; }
            __state = key;
            return true;
        }

        private static void ClearObstaclesPostfix(bool __result, ObstacleKey __state)
        {
            if (!__state.Valid || _probeDepth <= 0 || _obstacleCache == null) return;
            _obstacleCache[__state] = __result;
        }

        /// <summary>
        /// Returns the piece position raised to the top of the first child collider's bounds. The
        /// lookup is redone only when the cached collider has been destroyed. If no collider was
        /// ever found, the null is kept and the plain transform position is returned.
        /// </summary>
        private static bool TopOfPrefix(Piece __0, ref Vector3 __result)
        {
            if (!Active || __0 == null) return true;
            PieceTopState state = PieceTopStates.GetValue(__0, _ => new PieceTopState());
            if (!state.Initialized || (!ReferenceEquals(state.Collider, null) && !state.Collider))
            {
                state.Collider = __0.GetComponentInChildren<Collider>();
                state.Initialized = true;
            }
            Vector3 top = __0.transform.position;
            Collider col = state.Collider;
            if (col) top.y = col.bounds.max.y;
            __result = top;
            return false;
        }

        /// <summary>
        /// Returns the horizontal half-diagonal of the first live collider's bounds. For example,
        /// extents x=3 and z=4 give 5. The array is re-fetched only when it is null or empty. If
        /// every cached collider is destroyed, the result is 0 without re-fetching.
        /// </summary>
        private static bool BeamOfPrefix(Ship __0, ref float __result)
        {
            if (!Active || __0 == null) return true;
            HullState state = HullStates.GetValue(__0, _ => new HullState());
            if (state.Colliders == null || state.Colliders.Length == 0)
                state.Colliders = __0.GetComponentsInChildren<Collider>();
            Collider col = null;
            for (int i = 0; i < state.Colliders.Length; i++)
            {
                if (state.Colliders[i]) { col = state.Colliders[i]; break; }
            }
            if (col == null) { __result = 0f; return false; }
            Bounds b = col.bounds;
            var ext = new Vector2(b.extents.x, b.extents.z);
            __result = ext.magnitude;
            return false;
        }

        private static bool ClosestHullPrefix(Ship __0, Vector3 __1, ref Vector3 __result)
        {
            if (!Active || __0 == null) return true;
            __result = ClosestHullPointCached(__0, __1);
            return false;
        }

        /// <summary>
        /// Triggers and disabled colliders are skipped. If none of the cached colliders are usable,
        /// the list is fetched once more and searched again. If that also finds nothing, the ship's
        /// position is returned.
        /// </summary>
        internal static Vector3 ClosestHullPointCached(Ship ship, Vector3 from)
        {
            if (ship == null) return from;
            HullState state = HullStates.GetValue(ship, _ => new HullState());
            if (state.Colliders == null || state.Colliders.Length == 0)
                state.Colliders = ship.GetComponentsInChildren<Collider>();
            Vector3 best = ship.transform.position;
            float bestD = float.MaxValue;
            bool any = false;
            foreach (var c in state.Colliders)
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                any = true;
                Vector3 p = c.ClosestPoint(from);
                float d = Vector3.Distance(from, p);
                if (d < bestD) { bestD = d; best = p; }
            }
            if (any) return best;
            // Preserve observable stock behavior if callers toggle colliders after our cache.
            state.Colliders = ship.GetComponentsInChildren<Collider>();
            foreach (var c in state.Colliders)
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                Vector3 p = c.ClosestPoint(from);
                float d = Vector3.Distance(from, p);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Called from rewritten IL in place of the constant 1f. Returning 1 when inactive restores
        /// the 1s age without removing the patch.
        /// </summary>
        private static float MoorPieceCacheAge() => Active ? MoorPieceCacheSeconds : 1f;

        /// <summary>
        /// Finds the first call to a method named Get, declared on a type named SceneObjectCache,
        /// that directly follows an ldc.r4 of 1. That load is replaced with a call that pushes a
        /// float, so the stack shape is unchanged. The loop starts at 1 so that i-1 is always
        /// valid.
        /// </summary>
        private static IEnumerable<CodeInstruction> TryFindMooringTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo replacement = AccessTools.Method(typeof(FishermanHotpathTuning), nameof(MoorPieceCacheAge));
            bool patched = false;
            for (int i = 1; i < code.Count; i++)
            {
                if (!(code[i].operand is MethodInfo method) || method.Name != "Get") continue;
                Type target = method.DeclaringType;
                if (target == null || !string.Equals(target.Name, "SceneObjectCache", StringComparison.Ordinal)) continue;
                if (code[i - 1].opcode != OpCodes.Ldc_R4 || !(code[i - 1].operand is float age) || !(Math.Abs(age - 1f) < 0.0001f)) continue;
                // The existing instruction is modified in place, so any labels or exception blocks
                // attached to it stay in place.
                code[i - 1].opcode = OpCodes.Call;
                code[i - 1].operand = replacement;
                patched = true;
                break;
            }
            if (!patched)
                _log?.LogWarning("[FISH-PERF] TryFindMooring SceneObjectCache.Get<Piece>(1s) pattern was not found in " + (__originalMethod?.Name ?? "?") + "; stock 1s Piece cache retained.");
            return code;
        }

        /// <summary>
        /// A NextAt of 0 means no throttle is in effect.
        /// </summary>
        private sealed class GroundSearchState { internal float NextAt; internal Vector3 BoatAt; internal int ShipId; }
        private sealed class HullState { internal Collider[] Colliders; }
        private sealed class PieceTopState { internal Collider Collider; internal bool Initialized; }

        /// <summary>
        /// Valid is false only in the default value, which marks a __state that carries no key.
        /// </summary>
        private readonly struct WaterKey : IEquatable<WaterKey>
        {
            internal readonly float X, Z;
            internal readonly bool Valid;
            internal WaterKey(Vector3 point) { X = point.x; Z = point.z; Valid = true; }
            public bool Equals(WaterKey other) { return X.Equals(other.X) && Z.Equals(other.Z); }
            public override bool Equals(object obj) { return obj is WaterKey key && Equals(key); }
            public override int GetHashCode() { unchecked { return (X.GetHashCode() * 397) ^ Z.GetHashCode(); } }
        }

        private readonly struct ObstacleKey : IEquatable<ObstacleKey>
        {
            internal readonly float X, Z, Radius;
            internal readonly bool Valid;
            internal ObstacleKey(Vector3 point, float radius) { X = point.x; Z = point.z; Radius = radius; Valid = true; }
            public bool Equals(ObstacleKey other) { return X.Equals(other.X) && Z.Equals(other.Z) && Radius.Equals(other.Radius); }
            public override bool Equals(object obj) { return obj is ObstacleKey key && Equals(key); }
            public override int GetHashCode() { unchecked { return ((X.GetHashCode() * 397) ^ Z.GetHashCode()) * 397 ^ Radius.GetHashCode(); } }
        }
    }
}
