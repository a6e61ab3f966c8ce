/*
 * Replaces a grid A* path planner's single-call search with one that can be paused and resumed,
 * spending a bounded slice of main-thread time each frame. If the required private members cannot
 * be bound, or incremental mode is off, it instead caps each stock search and the total planner
 * time per frame. A Harmony prefix on TryBuildPath starts at most one SearchContext and returns
 * false at once. Each Tick call then moves that context through gathering, grid clearing, A*
 * expansion and smoothing, and publishes a CompletedResult. A later TryBuildPath call with the
 * same mover, actor, prey token, start and goal takes that result if it arrives within four
 * seconds. The search reads and writes the planner's own static buffers through reflection, so
 * only one search uses them at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;

/// <summary>
/// All state is static and unsynchronized: one active search, a short list of finished results, and
/// telemetry counters shared by the prefix, the postfix and Tick.
/// </summary>
internal static class PlannerBudgetTuning
{
    // Keep CivilPathPlanner's tested 0.82m walking grid and route quality.  Solbero's
    // own private constants are copied here on purpose so this controller can pause after
    // an identical node instead of wrapping another complete search in a transpiler.
    private const float BaseCellSize = 0.82f;
    /// <summary>
    /// Square root of two to six places, so a diagonal step costs its true length in cells.
    /// </summary>
    private const float DiagonalCost = 1.414214f;
    /// <summary>
    /// Used twice: as the cost multiplier per metre of height change, and, times the cell size, as
    /// the goal-reach radius (1.23 m at 0.82 m cells).
    /// </summary>
    private const float ClimbCost = 1.5f;
    /// <summary>
    /// Multiplies the planar step cost when the neighbour's height is below the zone water level,
    /// so a wading step costs five extra planar lengths.
    /// </summary>
    private const float WadeCost = 5f;
    /// <summary>
    /// Flat cost added to any step that enters a cell flagged in DoorCell.
    /// </summary>
    private const float DoorCrossingCost = 4f;
    /// <summary>
    /// Grid cell count above which PrepareBounds enlarges the cell size.
    /// </summary>
    private const int MaxCells = 11000;
    /// <summary>
    /// Hard cap on closed nodes per search attempt; reaching it ends the attempt through
    /// FinishSearchLimit.
    /// </summary>
    private const int MaxExpandedNodes = 12000;

    /// <summary>
    /// The first four entries are orthogonal and the last four diagonal; StepSearch detects a
    /// diagonal from both components being non-zero, not from the index.
    /// </summary>
    private static readonly Vector2Int[] EightWays =
    {
        new(1, 0), new(-1, 0), new(0, 1), new(0, -1),
        new(1, 1), new(1, -1), new(-1, 1), new(-1, -1)
    };

    /// <summary>
    /// Binary min-heap stored in a list and ordered by Score only. The same node may be pushed
    /// several times with different scores; StepSearch discards the stale copies when it pops a
    /// node that is already closed.
    /// </summary>
    private sealed class MinHeap
    {
        private readonly List<HeapEntry> _items = new List<HeapEntry>(256);
        internal int Count => _items.Count;
        internal void Clear() => _items.Clear();
        /// <summary>
        /// Sift-up that holds the new entry aside, moves larger parents down, and writes the entry
        /// once. Example: scores [2,5,3] plus a push of 1 at index 3 moves 5 to index 3 and 2 to
        /// index 1, giving [1,2,3,5].
        /// </summary>
        internal void Push(HeapEntry entry)
        {
            _items.Add(entry);
            int index = _items.Count - 1;
            while (index > 0)
            {
                int parent = (index - 1) >> 1;
                if (_items[parent].Score <= entry.Score) break;
                _items[index] = _items[parent];
                index = parent;
            }
            _items[index] = entry;
        }
        /// <summary>
        /// Requires Count &gt; 0; an empty list throws on index 0. It moves the last entry to the
        /// root and sifts it down toward the smaller child.
        /// </summary>
        internal HeapEntry Pop()
        {
            HeapEntry result = _items[0];
            HeapEntry moved = _items[_items.Count - 1];
            _items.RemoveAt(_items.Count - 1);
            if (_items.Count == 0) return result;
            int index = 0;
            while (true)
            {
                int child = index * 2 + 1;
                if (child >= _items.Count) break;
                int right = child + 1;
                if (right < _items.Count && _items[right].Score < _items[child].Score) child = right;
                if (_items[child].Score >= moved.Score) break;
                _items[index] = _items[child];
                index = child;
            }
            _items[index] = moved;
            return result;
        }
    }
    /// <summary>
    /// Node is the flat index z * Width + x. Score is the cost so far plus the straight XZ distance
    /// to the goal.
    /// </summary>
    private struct HeapEntry
    {
        internal int Node;
        internal float Score;
        internal HeapEntry(int node, float score) { Node = node; Score = score; }
    }

    /// <summary>
    /// Harmony passes this from the prefix to the postfix as __state. The postfix records timing
    /// only when RanOriginal is set.
    /// </summary>
    private struct PlannerCallState
    {
        internal long StartedAt;
        internal bool RanOriginal;
        internal bool DeferredByFallbackFrameBudget;
    }

    /// <summary>
    /// GatherBodies, GatherHazards and PrepareGrid each finish in a single Tick. InitializeGrid,
    /// Search and Smooth are time-sliced and may span many frames.
    /// </summary>
    private enum SearchPhase { GatherBodies, GatherHazards, PrepareGrid, InitializeGrid, Search, Smooth }

    /// <summary>
    /// Holds everything needed to resume a search on a later frame. The array fields are references
    /// to the planner's static buffers, so the search writes directly into the planner's own state.
    /// </summary>
    private sealed class SearchContext
    {
        internal Vector3 Start;
        internal Vector3 Goal;
        internal Transform Mover;
        internal int MoverId;
        internal int HunterPreyId;
        internal string Actor;
        internal bool AllowPartial;
        internal bool Strict;
        internal bool StandingRetry;
        internal SearchPhase Phase;
        internal float RequestedAt;
        /// <summary>
        /// Zero until grid clearing finishes; the latency cap measures from this moment, not from
        /// the request.
        /// </summary>
        internal float SearchBeganAt;
        internal float DirectDistance;
        internal float MinX, MaxX, MinZ, MaxZ, CellSize;
        /// <summary>
        /// EndNode stays -1 until a route end is chosen. BestNode is the expanded node closest to
        /// the goal, used for partial routes.
        /// </summary>
        internal int Width, Height, Total, StartNode, EndNode = -1, BestNode = -1;
        internal bool[] Evaluated, Walkable, Closed, DoorCell;
        internal Vector3[] Nudge;
        internal float[] Heights, Costs;
        internal int[] Parents;
        /// <summary>
        /// Next buffer index to clear, so grid clearing can stop after any 256-element chunk and
        /// continue on the next Tick.
        /// </summary>
        internal int GridInitIndex;
        internal readonly MinHeap Heap = new();
        internal int Expanded;
        internal float BestDistance = float.MaxValue;
        internal bool TotalBudgetExpired;
        internal List<Vector3> RawPath;
        internal List<Vector3> SmoothedPath;
        /// <summary>
        /// SmoothAnchor is the raw-path index the smoother is extending from. SmoothCandidate is -1
        /// when no scan is in progress, otherwise the next index to test. SmoothChosen is the
        /// fallback or accepted index.
        /// </summary>
        internal int SmoothAnchor;
        internal int SmoothCandidate = -1;
        internal int SmoothChosen = -1;
    }
    /// <summary>
    /// A finished search kept for a later matching TryBuildPath call. It is single-use and dropped
    /// four seconds after it is published.
    /// </summary>
    private sealed class CompletedResult
    {
        internal int MoverId;
        internal int HunterPreyId;
        internal Vector3 Start;
        internal Vector3 Goal;
        internal string Actor;
        internal bool Success;
        internal List<Vector3> Waypoints;
        internal float ExpiresAt;
    }

    private static ManualLogSource _log;
    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Values are clamped to their accepted ranges again at each use, so an out-of-range edit to
    /// the config file cannot widen them.
    /// </summary>
    private static ConfigEntry<float> _budgetMs, _frameBudgetMs, _sliceMs, _maxLatencyMs, _strictMaxLatencyMs;
    private static ConfigEntry<bool> _telemetry, _incremental;

    private static Type _plannerType;
    /// <summary>
    /// Open static delegates over the planner's private methods, bound once in
    /// BindIncrementalInternals; each is null if its exact signature was not found.
    /// </summary>
    private static GatherStandingBodiesDelegate _gatherStandingBodies;
    private static CollectHazardsDelegate _collectHazards;
    private static CollectDoorwaysDelegate _collectDoorways;
    private static EvaluateNodeDelegate _evaluateNode;
    private static SegmentClearDelegate _segmentClear;
    private static NodePointDelegate _nodePoint;
    private delegate void GatherStandingBodiesDelegate(Vector3 start, Vector3 goal, Transform mover);
    private delegate void CollectHazardsDelegate(float minX, float maxX, float minZ, float maxZ, Vector3 start, Vector3 goal);
    private delegate void CollectDoorwaysDelegate(float minX, float maxX, float minZ, float maxZ, float aboutHeight);
    private delegate bool EvaluateNodeDelegate(int node, int x, int z, float minX, float minZ, float cellSize, float expectedHeight, Transform mover, bool[] evaluated, bool[] walkable, float[] heights);
    private delegate bool SegmentClearDelegate(Vector3 from, Vector3 to, Transform mover, float cellSize);
    private delegate Vector3 NodePointDelegate(int node, int x, int z, float minX, float minZ, float cellSize, float y);
    /// <summary>
    /// Static fields of the planner, read and written with a null target because they are static.
    /// </summary>
    private static FieldInfo _evaluatedField, _walkableField, _closedField, _doorCellField, _nudgeField, _heightsField, _costsField, _parentsField;
    private static FieldInfo _standingBodiesField, _standingBodyMatteredField, _cellsAtDoorwaysField, _doorwayNoGroundField;
    private static FieldInfo _doorwayBlockedField, _doorwayBlockedAtField, _refusedNoGroundField, _refusedStepField, _refusedFireField;
    private static FieldInfo _refusedBodyField, _refusedWaterField, _refusedRoofField, _refusedBodyByField;
    /// <summary>
    /// True only when all six delegates and the ten buffer or standing-body fields resolved. The
    /// doorway and refusal diagnostic fields are optional.
    /// </summary>
    private static bool _incrementalBindingsReady;

    /// <summary>
    /// At most one search is active at a time; a newer request is deferred unless it pre-empts this
    /// one.
    /// </summary>
    private static SearchContext _active;
    private static readonly List<CompletedResult> Completed = new(8);
    /// <summary>
    /// Used only by the fallback path. Per-frame planner time resets whenever Time.frameCount
    /// differs from _frameStamp.
    /// </summary>
    private static double _frameSpentMs;
    private static int _frameStamp = -1;
    /// <summary>
    /// Counters for the current telemetry window; MaybeReport zeroes them after each summary.
    /// </summary>
    private static long _started, _finished, _succeeded, _failed, _pendingReturns, _otherActorDeferrals, _preemptions;
    private static long _targetReplacements, _standingRetries, _slices, _expanded;
    private static double _sliceCpuMs, _worstSliceMs;
    private static string _worstSliceActor, _worstSlicePhase;
    private static float _nextSummary, _nextHunterMovingGoalReport;
    private static long _fallbackCalls, _fallbackClamped, _fallbackDeferred, _fallbackFailed;
    private static double _fallbackTotalMs, _fallbackWorstMs;
    private static string _fallbackWorstActor;

    /// <summary>
    /// Binds every config entry before looking up the planner, so the settings exist even when the
    /// planner is absent. The patch is applied whenever the exact TryBuildPath is found, including
    /// when incremental bindings fail; in that case only the fallback limiter in the same prefix
    /// and postfix does any work.
    /// </summary>
    internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
    {
        _log = log;
        PlannerSceneRegistryTuning.Initialize(log, harmony);
        _enabled = config.Bind("Performance", "PhysicalPlannerBudgetEnabled", true,
            "Enable the Solbero physical-planner hitch controls.");
        _incremental = config.Bind("Performance", "PhysicalPlannerIncrementalEnabled", true,
            "Pause and resume Solbero's expensive physical A* search across frames instead of allowing one grid search to monopolize a frame. Unity physics remains on the main thread.");
        _sliceMs = config.Bind("Performance", "PhysicalPlannerIncrementalSliceMs", 1.0f,
            new ConfigDescription("Target main-thread CPU milliseconds given to the active physical A* search each frame. The planner finishes the node it is already evaluating before yielding, so a single unusually expensive node may exceed this slightly.",
                new AcceptableValueRange<float>(0.25f, 4.0f)));
        _maxLatencyMs = config.Bind("Performance", "PhysicalPlannerIncrementalMaxLatencyMs", 450f,
            new ConfigDescription("Maximum real time an ordinary resumable search may remain active before Solbero receives a partial route (when allowed) or a failure and can retry. This is latency, not CPU time.",
                new AcceptableValueRange<float>(100f, 2000f)));
        _strictMaxLatencyMs = config.Bind("Performance", "PhysicalPlannerIncrementalStrictMaxLatencyMs", 900f,
            new ConfigDescription("Maximum real time for strict guard patrol searches, which require a complete physical route and therefore get longer than ordinary jobs before giving up.",
                new AcceptableValueRange<float>(200f, 3000f)));
        _budgetMs = config.Bind("Performance", "PhysicalPlannerSearchBudgetMs", 6.0f,
            new ConfigDescription("Fallback maximum milliseconds allowed to one stock Solbero physical grid search when incremental mode is unavailable/disabled.",
                new AcceptableValueRange<float>(2.0f, 30.0f)));
        _frameBudgetMs = config.Bind("Performance", "PhysicalPlannerFrameBudgetMs", 8.0f,
            new ConfigDescription("Fallback whole-frame planner ceiling used only when incremental mode is unavailable/disabled.",
                new AcceptableValueRange<float>(4.0f, 30.0f)));
        _telemetry = config.Bind("Performance", "PhysicalPlannerTelemetry", true,
            "Write one compact [PATH-INCREMENTAL] / fallback [PATH-BUDGET] summary about every 10 seconds while physical route searches are active.");

        // Looking the type up by name avoids a compile-time reference. If it is missing, nothing
        // is patched and the planner runs unchanged.
        _plannerType = AccessTools.TypeByName("Solbero.CivilPathPlanner");
        if (_plannerType == null)
        {
            _log.LogWarning("[PATH-INCREMENTAL] Solbero.CivilPathPlanner not found; planner patch disabled.");
            return;
        }
        MethodInfo target = FindTryBuildPath(_plannerType);
        if (target == null)
        {
            _log.LogWarning("[PATH-INCREMENTAL] Exact CivilPathPlanner.TryBuildPath signature not found; stock planner retained.");
            return;
        }
        // Binding happens before patching, so the first patched call already sees the final
        // readiness flag.
        BindIncrementalInternals();
        // VeryHigh priority puts this prefix ahead of other prefixes so it can skip the original.
        // Last priority makes the postfix see the final result.
        harmony.Patch(target,
            prefix: new HarmonyMethod(typeof(PlannerBudgetTuning), nameof(TryBuildPathPrefix)) { priority = Priority.VeryHigh },
            postfix: new HarmonyMethod(typeof(PlannerBudgetTuning), nameof(TryBuildPathPostfix)) { priority = Priority.Last });
        if (_incrementalBindingsReady)
            VerboseLogBridge.LogVerbose(_log, "[PATH-INCREMENTAL] Resumable physical planner enabled: one Solbero grid search is expanded across frames at ~" + Mathf.Clamp(_sliceMs.Value, 0.25f, 4f).ToString("0.00") + "ms/frame; ordinary max latency=" + Mathf.Clamp(_maxLatencyMs.Value, 100f, 2000f).ToString("0") + "ms, strict patrol=" + Mathf.Clamp(_strictMaxLatencyMs.Value, 200f, 3000f).ToString("0") + "ms. Grid initialization and route smoothing are also resumable; hot SceneObjectCache component discovery is fed from live registries so planner/job setup does not trigger those global scene scans; Unity collision/ground probes remain on the main thread; strict patrol requests may pre-empt an ordinary search.");
        else
            log.LogWarning("[PATH-INCREMENTAL] One or more Solbero private planner bindings were unavailable; falling back to the prior per-search/per-frame limiter (" + Mathf.Clamp(_budgetMs.Value, 2f, 30f).ToString("0.0") + "ms / " + Mathf.Clamp(_frameBudgetMs.Value, 4f, 30f).ToString("0.0") + "ms).");
    }

    /// <summary>
    /// Each call drops expired results and advances the active search by one phase step. Nothing
    /// else moves a search forward.
    /// </summary>
    internal static void Tick()
    {
        PlannerSceneRegistryTuning.Tick();
        PruneCompleted();
        if (!IncrementalActive || _active == null) return;
        // Unity's overloaded null check also reports a destroyed Transform as null, so a search
        // for a removed mover is dropped without publishing any result.
        if (_active.Mover == null) { CancelActive(); return; }

        SearchContext s = _active;
        // Measures the whole step for telemetry. The phase methods keep their own stopwatches for
        // the slice limit.
        Stopwatch sw = Stopwatch.StartNew();
        int before = s.Expanded;
        string actor = string.IsNullOrEmpty(s.Actor) ? "<unnamed>" : s.Actor;
        string phase = s.Phase.ToString();
        float slice = Mathf.Clamp(_sliceMs.Value, 0.25f, 4f);
        try
        {
            switch (s.Phase)
            {
                case SearchPhase.GatherBodies:
                    _gatherStandingBodies(s.Start, s.Goal, s.Mover);
                    s.Phase = SearchPhase.GatherHazards;
                    break;
                case SearchPhase.GatherHazards:
                    // Bounds are computed here because hazard collection needs the padded search
                    // rectangle.
                    PrepareBounds(s);
                    _collectHazards(s.MinX, s.MaxX, s.MinZ, s.MaxZ, s.Start, s.Goal);
                    s.Phase = SearchPhase.PrepareGrid;
                    break;
                case SearchPhase.PrepareGrid:
                    _collectDoorways(s.MinX, s.MaxX, s.MinZ, s.MaxZ, s.Start.y);
                    BeginGridInitialization(s);
                    s.Phase = SearchPhase.InitializeGrid;
                    break;
                case SearchPhase.InitializeGrid:
                    StepGridInitialization(s, slice);
                    break;
                case SearchPhase.Search:
                    StepSearch(s, slice);
                    break;
                case SearchPhase.Smooth:
                    StepSmoothing(s, slice);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning("[PATH-INCREMENTAL] Search failed internally for \"" + actor + "\"; discarding it so Solbero can retry. " + ex.GetType().Name + ": " + ex.Message);
            PublishCompleted(s, false, null);
            ClearPlannerStandingBodies();
            if (ReferenceEquals(_active, s)) _active = null;
        }
        finally
        {
            sw.Stop();
            double elapsed = sw.Elapsed.TotalMilliseconds;
            _slices++;
            _sliceCpuMs += elapsed;
            // Math.Max keeps this from going negative when a standing-body retry reset Expanded to
            // zero during this step.
            _expanded += Math.Max(0, s.Expanded - before);
            if (elapsed > _worstSliceMs) { _worstSliceMs = elapsed; _worstSliceActor = actor; _worstSlicePhase = phase; }
            MaybeReport();
        }
    }

    /// <summary>
    /// Both properties are evaluated on every use, so changing either config switch takes effect on
    /// the next call.
    /// </summary>
    private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;
    private static bool IncrementalActive => Active && _incrementalBindingsReady && _incremental != null && _incremental.Value;
    internal static bool IncrementalPlannerActive => IncrementalActive;

    /// <summary>
    /// Harmony maps __0 to __6 by position: start, goal, mover, actor, the waypoint list, an
    /// allow-partial flag and a float budget. Returning false skips the original and hands __4 and
    /// __result to the caller. In incremental mode it always returns false.
    /// </summary>
    private static bool TryBuildPathPrefix(Vector3 __0, Vector3 __1, Transform __2, string __3, ref List<Vector3> __4, ref bool __5, ref float __6, ref bool __result, out PlannerCallState __state)
    {
        __state = new PlannerCallState { StartedAt = Stopwatch.GetTimestamp(), RanOriginal = false, DeferredByFallbackFrameBudget = false };
        bool strictPatrol = GuardPatrolRoutingTuning.StrictPatrolPlannerScope;
        // Strict patrol requests never accept partial routes, so they get a complete physical
        // route or nothing.
        if (strictPatrol) __5 = false;
        if (IncrementalActive)
        {
            // 1.5625 is 1.25 squared: a goal within 1.25 m on XZ becomes a single-waypoint route
            // with no search, unless DoorRoutingTuning rejects it.
            if (DistanceXZSquared(__0, __1) < 1.5625f)
            {
                __4 = new List<Vector3> { __1 };
                __result = true;
                if (DoorRoutingTuning.RejectImmediateRecoveryBacktrack(__2, __3, __0, __4))
                {
                    __4 = null;
                    __result = false;
                }
                return false;
            }
            int preyToken = 0;
            // The prey token is part of the match key; zero means the request has no prey and gets
            // the tight goal tolerance.
            HunterCombatRoutingTuning.TryGetPlannerPreyToken(__2, __3, out preyToken);
            // A finished result for this request is consumed before anything else, so a caller
            // repeating the same call receives it.
            if (TryTakeCompleted(__0, __1, __2, __3, preyToken, ref __4, ref __result)) return false;
            int moverId = __2 != null ? __2.GetInstanceID() : 0;
            if (_active != null)
            {
                // The same request is still running, so the caller is told there is no route yet
                // without disturbing the search.
                if (Matches(_active, __0, __1, moverId, __3, preyToken)) { _pendingReturns++; __4 = null; __result = false; return false; }
                // Only a strict request can displace a non-strict search. Every other mismatch is
                // refused, because the search shares the planner's single set of buffers.
                if (strictPatrol && !_active.Strict) { _preemptions++; CancelActive(); }
                else
                {
                    _otherActorDeferrals++; __4 = null; __result = false; return false;
                }
            }
            // No work happens in this call; Tick does it over later frames while callers keep
            // receiving false until the result is taken.
            _active = new SearchContext
            {
                Start = __0, Goal = __1, Mover = __2, MoverId = moverId, HunterPreyId = preyToken,
                Actor = __3, AllowPartial = __5, Strict = strictPatrol,
                StandingRetry = false, Phase = SearchPhase.GatherBodies, RequestedAt = Time.unscaledTime,
                DirectDistance = DistanceXZ(__0, __1)
            };
            _started++;
            __4 = null; __result = false; return false;
        }
        // Fallback path: when the controller is disabled, the original runs with no limits and no
        // timing.
        if (!Active) { __state.RanOriginal = true; return true; }
        float dx = __0.x - __1.x, dz = __0.z - __1.z;
        // Short trips skip both the frame check and the budget clamp, but the postfix still adds
        // their time to this frame's spend.
        if (dx * dx + dz * dz < 1.5625f) { __state.RanOriginal = true; return true; }
        if (Time.frameCount != _frameStamp) { _frameStamp = Time.frameCount; _frameSpentMs = 0; }
        float frameBudget = Mathf.Clamp(_frameBudgetMs != null ? _frameBudgetMs.Value : 8f, 4f, 30f);
        // Once this frame's planner time reaches the ceiling, later calls in the same frame fail
        // without running the original. RanOriginal stays false, so the postfix ignores them.
        if (_frameSpentMs >= frameBudget)
        {
            __4 = null; __result = false; __state.DeferredByFallbackFrameBudget = true; _fallbackDeferred++;
            return false;
        }
        float budget = Mathf.Clamp(_budgetMs != null ? _budgetMs.Value : 6f, 2f, 30f);
        // Only lowers the caller's budget argument, never raises it: a request of 10 with a budget
        // of 6 becomes 6.
        if (__6 > budget) { __6 = budget; _fallbackClamped++; }
        __state.RanOriginal = true;
        return true;
    }

    /// <summary>
    /// Runs after every call, but only times calls where the original actually ran.
    /// </summary>
    private static void TryBuildPathPostfix(Vector3 __0, Transform __2, string __3, ref List<Vector3> __4, ref bool __result, PlannerCallState __state)
    {
        if (!__state.RanOriginal || __state.StartedAt == 0L) return;
        // Converts Stopwatch ticks to milliseconds using the ticks-per-second Frequency.
        double elapsed = (Stopwatch.GetTimestamp() - __state.StartedAt) * 1000.0 / Stopwatch.Frequency;
        // The original's successful routes pass through the same backtrack rejection that
        // incremental results get in TryTakeCompleted.
        if (__result && __4 != null && DoorRoutingTuning.RejectImmediateRecoveryBacktrack(__2, __3, __0, __4))
        {
            __4 = null; __result = false;
        }
        if (Time.frameCount != _frameStamp) { _frameStamp = Time.frameCount; _frameSpentMs = 0; }
        _frameSpentMs += elapsed; _fallbackCalls++; _fallbackTotalMs += elapsed;
        if (!__result) _fallbackFailed++;
        if (elapsed > _fallbackWorstMs) { _fallbackWorstMs = elapsed; _fallbackWorstActor = string.IsNullOrEmpty(__3) ? "<unnamed>" : __3; }
        MaybeReport();
    }

    /// <summary>
    /// Matches only a static bool TryBuildPath whose seven parameters have exactly these types,
    /// with the list passed by reference, and returns the first such method.
    /// </summary>
    private static MethodInfo FindTryBuildPath(Type plannerType)
    {
        foreach (MethodInfo candidate in plannerType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!string.Equals(candidate.Name, "TryBuildPath", StringComparison.Ordinal) || candidate.ReturnType != typeof(bool)) continue;
            ParameterInfo[] parameters = candidate.GetParameters();
            if (parameters.Length != 7
                || parameters[0].ParameterType != typeof(Vector3)
                || parameters[1].ParameterType != typeof(Vector3)
                || parameters[2].ParameterType != typeof(Transform)
                || parameters[3].ParameterType != typeof(string)
                || parameters[4].ParameterType != typeof(List<Vector3>).MakeByRefType()
                || parameters[5].ParameterType != typeof(bool)
                || parameters[6].ParameterType != typeof(float))
                continue;
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Any exception while binding leaves the readiness flag false, which sends every call to the
    /// fallback limiter.
    /// </summary>
    private static void BindIncrementalInternals()
    {
        try
        {
            _gatherStandingBodies = Bind<GatherStandingBodiesDelegate>("GatherStandingBodies", new[] { typeof(Vector3), typeof(Vector3), typeof(Transform) });
            _collectHazards = Bind<CollectHazardsDelegate>("CollectHazards", new[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(Vector3), typeof(Vector3) });
            _collectDoorways = Bind<CollectDoorwaysDelegate>("CollectDoorways", new[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) });
            _evaluateNode = Bind<EvaluateNodeDelegate>("EvaluateNode", new[] { typeof(int), typeof(int), typeof(int), typeof(float), typeof(float), typeof(float), typeof(float), typeof(Transform), typeof(bool[]), typeof(bool[]), typeof(float[]) });
            _segmentClear = Bind<SegmentClearDelegate>("SegmentClear", new[] { typeof(Vector3), typeof(Vector3), typeof(Transform), typeof(float) });
            _nodePoint = Bind<NodePointDelegate>("NodePoint", new[] { typeof(int), typeof(int), typeof(int), typeof(float), typeof(float), typeof(float), typeof(float) });
            _evaluatedField = Field("_evaluated"); _walkableField = Field("_walkable"); _closedField = Field("_closed"); _doorCellField = Field("_doorCell");
            _nudgeField = Field("_nudge"); _heightsField = Field("_heights"); _costsField = Field("_costs"); _parentsField = Field("_parents");
            _standingBodiesField = Field("StandingBodies"); _standingBodyMatteredField = Field("_standingBodyMattered"); _cellsAtDoorwaysField = Field("_cellsAtDoorways");
            _doorwayNoGroundField = Field("_doorwayNoGround"); _doorwayBlockedField = Field("_doorwayBlocked"); _doorwayBlockedAtField = Field("_doorwayBlockedAt");
            _refusedNoGroundField = Field("_refusedNoGround"); _refusedStepField = Field("_refusedStep"); _refusedFireField = Field("_refusedFire");
            _refusedBodyField = Field("_refusedBody"); _refusedWaterField = Field("_refusedWater"); _refusedRoofField = Field("_refusedRoof"); _refusedBodyByField = Field("_refusedBodyBy");
            _incrementalBindingsReady = _gatherStandingBodies != null && _collectHazards != null && _collectDoorways != null && _evaluateNode != null
                && _segmentClear != null && _nodePoint != null && _evaluatedField != null && _walkableField != null && _closedField != null
                && _doorCellField != null && _nudgeField != null && _heightsField != null && _costsField != null && _parentsField != null
                && _standingBodiesField != null && _standingBodyMatteredField != null;
        }
        catch (Exception ex)
        {
            _incrementalBindingsReady = false;
            _log?.LogWarning("[PATH-INCREMENTAL] Binding error: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null when no method with these parameter types exists. CreateDelegate throws if the
    /// return type does not fit the delegate, and BindIncrementalInternals catches that.
    /// </summary>
    private static T Bind<T>(string name, Type[] parameters) where T : Delegate
    {
        MethodInfo method = AccessTools.Method(_plannerType, name, parameters);
        return method == null ? null : (T)Delegate.CreateDelegate(typeof(T), method);
    }
    /// <summary>
    /// Looks up static fields only, public or private; returns null if the field is absent.
    /// </summary>
    private static FieldInfo Field(string name) => _plannerType.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Pads the start-to-goal rectangle by 58% of the direct distance, clamped to 8..24 m, then
    /// aligns the grid so Start falls exactly on a cell. Example: start (0,0) and goal (10,0) give
    /// padding 8, X -8..18 and Z -8..8. Alignment moves MinX and MinZ to -8.2 (ten cells), giving
    /// 33 x 21 = 693 cells.
    /// </summary>
    private static void PrepareBounds(SearchContext s)
    {
        float padding = Mathf.Clamp(s.DirectDistance * .58f, 8f, 24f);
        s.MinX = Mathf.Min(s.Start.x, s.Goal.x) - padding;
        s.MaxX = Mathf.Max(s.Start.x, s.Goal.x) + padding;
        s.MinZ = Mathf.Min(s.Start.z, s.Goal.z) - padding;
        s.MaxZ = Mathf.Max(s.Start.z, s.Goal.z) + padding;
        s.CellSize = BaseCellSize;
        int width = Mathf.CeilToInt((s.MaxX - s.MinX) / s.CellSize) + 1;
        int height = Mathf.CeilToInt((s.MaxZ - s.MinZ) / s.CellSize) + 1;
        int total = width * height;
        if (total > MaxCells)
        {
            // Scaling by the square root of the overshoot brings the cell count back to about
            // MaxCells: 22000 cells scale by 1.414, so cells become about 1.16 m.
            s.CellSize *= Mathf.Sqrt(total / (float)MaxCells);
            width = Mathf.CeilToInt((s.MaxX - s.MinX) / s.CellSize);
            height = Mathf.CeilToInt((s.MaxZ - s.MinZ) / s.CellSize) + 1;
        }
        // Preserve the stock algorithm's lattice absolutely: use 0.82m Solbero cells wherever the authored route bounds
        // need no more than 11000 of them.  Only exceptionally large route rectangles are coarsened, avoiding cell-boundary changes
        // on ordinary routes so other-actor construction cannot be interrupted by a bounds/re-alignment hitch.
        s.MinX = s.Start.x - Mathf.Ceil((s.Start.x - s.MinX) / s.CellSize) * s.CellSize;
        s.MinZ = s.Start.z - Mathf.Ceil((s.Start.z - s.MinZ) / s.CellSize) * s.CellSize;
        s.Width = Mathf.CeilToInt((s.MaxX - s.MinX) / s.CellSize) + 1;
        s.Height = Mathf.CeilToInt((s.MaxZ - s.MinZ) / s.CellSize) + 1;
        s.Total = s.Width * s.Height;
    }

    /// <summary>
    /// Grows only when the evaluated buffer is shorter than the grid, and then replaces all eight
    /// buffers together at the next power of two (693 cells become 1024). Old contents are
    /// discarded and the buffers never shrink.
    /// </summary>
    private static void EnsurePlannerBufferCapacity(int total)
    {
        if (_evaluatedField.GetValue(null) is bool[] current && current.Length >= total) return;
        int capacity = Mathf.NextPowerOfTwo(Mathf.Max(1, total));
        _evaluatedField.SetValue(null, new bool[capacity]);
        _walkableField.SetValue(null, new bool[capacity]);
        _doorCellField.SetValue(null, new bool[capacity]);
        _nudgeField.SetValue(null, new Vector3[capacity]);
        _closedField.SetValue(null, new bool[capacity]);
        _heightsField.SetValue(null, new float[capacity]);
        _costsField.SetValue(null, new float[capacity]);
        _parentsField.SetValue(null, new int[capacity]);
    }

    /// <summary>
    /// Prepares a fresh attempt, both for the first search and for the standing-body retry. It
    /// resets the planner's diagnostic counters, resets the mattered flag, and resets all
    /// per-attempt search and smoothing state.
    /// </summary>
    private static void BeginGridInitialization(SearchContext s)
    {
        ResetStockDiagnostics();
        // TryRestartWithoutStandingBodies retries only if this flag is true afterwards, so it must
        // start each attempt false.
        _standingBodyMatteredField.SetValue(null, false);
        EnsurePlannerBufferCapacity(s.Total);
        // References are cached after the capacity check, because that check may have replaced the
        // arrays.
        s.Evaluated = (bool[])_evaluatedField.GetValue(null);
        s.Walkable = (bool[])_walkableField.GetValue(null);
        s.Closed = (bool[])_closedField.GetValue(null);
        s.DoorCell = (bool[])_doorCellField.GetValue(null);
        s.Nudge = (Vector3[])_nudgeField.GetValue(null);
        s.Heights = (float[])_heightsField.GetValue(null);
        s.Costs = (float[])_costsField.GetValue(null);
        s.Parents = (int[])_parentsField.GetValue(null);
        s.GridInitIndex = 0;
        s.Heap.Clear();
        s.Expanded = 0;
        s.EndNode = -1;
        s.BestNode = -1;
        s.BestDistance = float.MaxValue;
        s.TotalBudgetExpired = false;
        s.RawPath = null;
        s.SmoothedPath = null;
        s.SmoothAnchor = 0;
        s.SmoothCandidate = -1;
        s.SmoothChosen = -1;
    }

    /// <summary>
    /// Clears only the first Total entries, in chunks of 256, and checks the slice after each
    /// chunk. MaxValue costs let any real path cost win, and -1 parents end the BuildRawPath walk.
    /// </summary>
    private static void StepGridInitialization(SearchContext s, float sliceMs)
    {
        Stopwatch slice = Stopwatch.StartNew();
        while (s.GridInitIndex < s.Total)
        {
            int count = Math.Min(256, s.Total - s.GridInitIndex);
            int start = s.GridInitIndex;
            Array.Clear(s.Evaluated, start, count);
            Array.Clear(s.Walkable, start, count);
            Array.Clear(s.DoorCell, start, count);
            Array.Clear(s.Nudge, start, count);
            Array.Clear(s.Closed, start, count);
            Array.Clear(s.Heights, start, count);
            int end = start + count;
            for (int index = start; index < end; index++)
            {
                s.Costs[index] = float.MaxValue;
                s.Parents[index] = -1;
            }
            s.GridInitIndex = end;
            if (slice.Elapsed.TotalMilliseconds >= sliceMs) return;
        }
        // Start is rounded to the nearest cell and clamped into the grid, then seeded as walkable
        // at its own height with zero cost.
        int x = Mathf.Clamp(Mathf.RoundToInt((s.Start.x - s.MinX) / s.CellSize), 0, s.Width - 1);
        int z = Mathf.Clamp(Mathf.RoundToInt((s.Start.z - s.MinZ) / s.CellSize), 0, s.Height - 1);
        s.StartNode = z * s.Width + x;
        s.Evaluated[s.StartNode] = true;
        s.Walkable[s.StartNode] = true;
        s.Heights[s.StartNode] = s.Start.y;
        s.Costs[s.StartNode] = 0f;
        // The first score is zero cost plus the straight distance to the goal.
        s.Heap.Push(new HeapEntry(s.StartNode, s.DirectDistance));
        s.Phase = SearchPhase.Search;
        // Set here so the latency cap excludes gathering and grid clearing, and so a retry gets a
        // fresh latency window.
        s.SearchBeganAt = Time.unscaledTime;
    }

    /// <summary>
    /// A* over the grid. Slice time and latency are checked only after a node is fully expanded, so
    /// one node with up to 16 EvaluateNode calls always completes.
    /// </summary>
    private static void StepSearch(SearchContext s, float sliceMs)
    {
        Stopwatch slice = Stopwatch.StartNew();
        float maxLatencyMs = s.Strict ? Mathf.Clamp(_strictMaxLatencyMs.Value, 200f, 3000f) : Mathf.Clamp(_maxLatencyMs.Value, 100f, 2000f);
        while (s.Heap.Count > 0 && s.Expanded < MaxExpandedNodes)
        {
            int node = s.Heap.Pop().Node;
            // Skips stale duplicate heap entries left behind when a cheaper cost was later pushed
            // for the same node.
            if (s.Closed[node]) continue;
            s.Closed[node] = true;
            s.Expanded++;
            int x = node % s.Width, z = node / s.Width;
            Vector3 point = _nodePoint(node, x, z, s.MinX, s.MinZ, s.CellSize, s.Heights[node]);
            float distance = DistanceXZ(point, s.Goal);
            if (distance < s.BestDistance) { s.BestDistance = distance; s.BestNode = node; }
            // The goal counts as reached within 1.23 m at 0.82 m cells, and only if the straight
            // segment is clear. Smoothing then starts on the next Tick.
            if (distance <= s.CellSize * ClimbCost && _segmentClear(point, s.Goal, s.Mover, s.CellSize))
            {
                s.EndNode = node;
                BuildRawPath(s, false);
                BeginSmoothing(s);
                s.Phase = SearchPhase.Smooth;
                return;
            }
            for (int direction = 0; direction < EightWays.Length; direction++)
            {
                Vector2Int step = EightWays[direction];
                int neighbourX = x + step.x, neighbourZ = z + step.y;
                if (neighbourX < 0 || neighbourX >= s.Width || neighbourZ < 0 || neighbourZ >= s.Height) continue;
                int neighbour = neighbourZ * s.Width + neighbourX;
                if (s.Closed[neighbour]) continue;
                // Neighbours are evaluated against the height of the node being stepped from;
                // EvaluateNode fills Heights for the neighbour it checks.
                float expectedHeight = s.Heights[node];
                if (!_evaluateNode(neighbour, neighbourX, neighbourZ, s.MinX, s.MinZ, s.CellSize, expectedHeight, s.Mover, s.Evaluated, s.Walkable, s.Heights)) continue;
                bool diagonal = step.x != 0 && step.y != 0;
                // A diagonal step also requires both orthogonal cells to pass, so the route cannot
                // cut a corner past a blocked cell.
                if (diagonal)
                {
                    int orthA = z * s.Width + neighbourX, orthB = neighbourZ * s.Width + x;
                    if (!_evaluateNode(orthA, neighbourX, z, s.MinX, s.MinZ, s.CellSize, expectedHeight, s.Mover, s.Evaluated, s.Walkable, s.Heights)
                        || !_evaluateNode(orthB, x, neighbourZ, s.MinX, s.MinZ, s.CellSize, expectedHeight, s.Mover, s.Evaluated, s.Walkable, s.Heights)) continue;
                }
                // Example with 0.82 m cells: a diagonal step rising 0.2 m on dry ground with no
                // door costs 1.16 + 0.3 = 1.46.
                float planarCost = diagonal ? s.CellSize * DiagonalCost : s.CellSize;
                float climbCost = Mathf.Abs(s.Heights[neighbour] - s.Heights[node]) * ClimbCost;
                float wadeCost = ZoneSystem.instance != null && s.Heights[neighbour] < ZoneSystem.instance.m_waterLevel ? planarCost * WadeCost : 0f;
                float tentative = s.Costs[node] + planarCost + climbCost + wadeCost + (s.DoorCell[neighbour] ? DoorCrossingCost : 0f);
                // Ties keep the existing parent. The older heap entry for the neighbour stays
                // queued and is skipped once the node closes.
                if (tentative >= s.Costs[neighbour]) continue;
                s.Costs[neighbour] = tentative;
                s.Parents[neighbour] = node;
                Vector3 neighbourPoint = _nodePoint(neighbour, neighbourX, neighbourZ, s.MinX, s.MinZ, s.CellSize, s.Heights[neighbour]);
                s.Heap.Push(new HeapEntry(neighbour, tentative + DistanceXZ(neighbourPoint, s.Goal)));
            }
            if (s.SearchBeganAt > 0f && (Time.unscaledTime - s.SearchBeganAt) * 1000f >= maxLatencyMs)
            {
                s.TotalBudgetExpired = true;
                FinishSearchLimit(s);
                return;
            }
            if (slice.Elapsed.TotalMilliseconds >= sliceMs) return;
        }
        // Reached only when the loop ran out rather than when the slice ended: an empty heap means
        // no route exists, otherwise the node cap was hit.
        if (s.Heap.Count == 0)
        {
            if (TryRestartWithoutStandingBodies(s)) return;
            PublishFailure(s, "unreachable");
        }
        else if (s.Expanded >= MaxExpandedNodes)
        {
            s.TotalBudgetExpired = true;
            FinishSearchLimit(s);
        }
    }

    /// <summary>
    /// A partial route must bring the mover at least max(3 m, 25% of the direct distance) closer.
    /// With 20 m direct the best node must be within 15 m; with 8 m direct it needs 3 m of
    /// progress.
    /// </summary>
    private static void FinishSearchLimit(SearchContext s)
    {
        bool usefulPartial = s.BestNode >= 0 && s.BestNode != s.StartNode && s.DirectDistance - s.BestDistance >= Mathf.Max(3f, s.DirectDistance * .25f);
        if (s.AllowPartial && usefulPartial)
        {
            s.EndNode = s.BestNode;
            BuildRawPath(s, true);
            BeginSmoothing(s);
            s.Phase = SearchPhase.Smooth;
            return;
        }
        if (TryRestartWithoutStandingBodies(s)) return;
        PublishFailure(s, s.Expanded >= MaxExpandedNodes ? "node cap" : "latency cap");
    }

    private static bool TryRestartWithoutStandingBodies(SearchContext s)
    {
        // Preserve original stock semantics: an unreachable route that had a standing body is re-tried once
        // without bodies so weak guards are not permanently frozen because a sleeping enemy blocked one grid.
        if (s.StandingRetry || !StandingBodyMattered()) return false;
        if (_standingBodiesField.GetValue(null) is IList list) list.Clear();
        s.StandingRetry = true;
        _standingRetries++;
        BeginGridInitialization(s);
        s.Phase = SearchPhase.InitializeGrid;
        return true;
    }

    private static bool StandingBodyMattered() => _standingBodyMatteredField.GetValue(null) is bool matters && matters;

    /// <summary>
    /// Walks parents from EndNode back to the start node, then reverses, giving [Start, cells...,
    /// Goal]. The Goal is appended only for a complete route; a partial route ends at its best
    /// cell.
    /// </summary>
    private static void BuildRawPath(SearchContext s, bool partial)
    {
        List<Vector3> raw = new();
        if (!partial) raw.Add(s.Goal);
        int node = s.EndNode;
        while (node >= 0 && node != s.StartNode)
        {
            int x = node % s.Width, z = node / s.Width;
            raw.Add(_nodePoint(node, x, z, s.MinX, s.MinZ, s.CellSize, s.Heights[node]));
            node = s.Parents[node];
        }
        raw.Add(s.Start);
        raw.Reverse();
        s.RawPath = raw;
    }

    /// <summary>
    /// Seeds the smoothed path with RawPath[0], which is always Start.
    /// </summary>
    private static void BeginSmoothing(SearchContext s)
    {
        if (s.RawPath == null || s.RawPath.Count == 0)
        {
            s.SmoothedPath = new List<Vector3>();
            s.SmoothAnchor = 0;
            s.SmoothCandidate = -1;
            s.SmoothChosen = -1;
            return;
        }
        s.SmoothedPath = new List<Vector3> { s.RawPath[0] };
        s.SmoothAnchor = 0;
        s.SmoothCandidate = -1;
        s.SmoothChosen = -1;
    }

    /// <summary>
    /// Greedy line-of-sight thinning: from the anchor it tests up to 12 points ahead, farthest
    /// first, and keeps the first clear one. If none is clear, the next raw point is taken without
    /// a probe. Example: with 20 points and anchor 0, it tests 12 down to 2, then falls back to 1.
    /// </summary>
    private static void StepSmoothing(SearchContext s, float sliceMs)
    {
        if (s.RawPath == null || s.RawPath.Count == 0) { CompleteSmoothing(s); return; }
        Stopwatch slice = Stopwatch.StartNew();
        while (s.SmoothAnchor < s.RawPath.Count - 1)
        {
            if (s.SmoothCandidate < 0)
            {
                s.SmoothChosen = s.SmoothAnchor + 1;
                s.SmoothCandidate = Math.Min(s.RawPath.Count - 1, s.SmoothAnchor + 12);
            }
            bool found = false;
            while (s.SmoothCandidate > s.SmoothAnchor + 1)
            {
                // The index is decremented before probing, so resuming after a slice return
                // continues with the next untested point.
                int candidate = s.SmoothCandidate--;
                if (_segmentClear(s.RawPath[s.SmoothAnchor], s.RawPath[candidate], s.Mover, s.CellSize))
                {
                    s.SmoothChosen = candidate;
                    found = true;
                    break;
                }
                if (slice.Elapsed.TotalMilliseconds >= sliceMs) return;
            }
            if (found || s.SmoothCandidate <= s.SmoothAnchor + 1)
            {
                s.SmoothedPath.Add(s.RawPath[s.SmoothChosen]);
                s.SmoothAnchor = s.SmoothChosen;
                s.SmoothCandidate = -1;
                s.SmoothChosen = -1;
            }
            if (slice.Elapsed.TotalMilliseconds >= sliceMs) return;
        }
        CompleteSmoothing(s);
    }

    /// <summary>
    /// The first point is Start (distance 0), so it is always removed; success needs at least one
    /// waypoint after it.
    /// </summary>
    private static void CompleteSmoothing(SearchContext s)
    {
        List<Vector3> result = s.SmoothedPath ?? new List<Vector3>();
        if (result.Count > 0 && DistanceXZ(result[0], s.Start) < 0.65f) result.RemoveAt(0);
        bool success = result.Count > 0;
        if (success) _log?.LogDebug("[PATH-INCREMENTAL] " + s.Actor + (s.TotalBudgetExpired ? " partial" : " complete") + " route ready after " + s.Expanded + " expanded node(s).");
        PublishCompleted(s, success, success ? result : null);
        ClearPlannerStandingBodies();
        if (ReferenceEquals(_active, s)) _active = null;
    }
    /// <summary>
    /// Publishes a failure result, logs the reason only when the diagnostics setting is on, and
    /// releases the active slot.
    /// </summary>
    private static void PublishFailure(SearchContext s, string why)
    {
        PublishCompleted(s, false, null);
        ClearPlannerStandingBodies();
        if (Plugin.Diagnostics != null && Plugin.Diagnostics.Value) _log?.LogDebug("[PATH-INCREMENTAL] " + s.Actor + " found no physical route (" + why + ", expanded=" + s.Expanded + ").");
        _active = null;
    }
    /// <summary>
    /// Keeps at most 12 results, dropping the oldest. Each result expires four seconds after it is
    /// published.
    /// </summary>
    private static void PublishCompleted(SearchContext s, bool success, List<Vector3> waypoints)
    {
        Completed.Add(new CompletedResult { MoverId = s.MoverId, HunterPreyId = s.HunterPreyId, Start = s.Start, Goal = s.Goal, Actor = s.Actor, Success = success, Waypoints = waypoints, ExpiresAt = Time.unscaledTime + 4f });
        if (Completed.Count > 12) Completed.RemoveAt(0);
        _finished++; if (success) _succeeded++; else _failed++;
    }

    /// <summary>
    /// Exposes the planner's segment probe at the base cell size; it returns false when the probe
    /// is unbound, the mover is null, or the probe throws.
    /// </summary>
    internal static bool NormalPathSegmentClear(Vector3 from, Vector3 to, Transform mover)
    {
        if (_segmentClear == null || mover == null) return false;
        try { return _segmentClear(from, to, mover, BaseCellSize); } catch { return false; }
    }

    /// <summary>
    /// Scans newest first and removes expired entries along the way. A matching entry is removed
    /// and returned once. Hunters accept a goal up to 6 m away (a prey that moved 4 m still
    /// matches); others accept 0.75 m, and the start must be within 2 m.
    /// </summary>
    private static bool TryTakeCompleted(Vector3 start, Vector3 goal, Transform mover, string actor, int hunterPreyId, ref List<Vector3> waypoints, ref bool result)
    {
        int moverId = mover != null ? mover.GetInstanceID() : 0;
        float maxGoalMove = hunterPreyId != 0 ? 6f : 0.75f;
        for (int i = Completed.Count - 1; i >= 0; i--)
        {
            CompletedResult entry = Completed[i];
            if (Time.unscaledTime >= entry.ExpiresAt) { Completed.RemoveAt(i); continue; }
            float goalMove = DistanceXZSquared(entry.Goal, goal);
            if (entry.MoverId != moverId || entry.HunterPreyId != hunterPreyId || !string.Equals(entry.Actor ?? string.Empty, actor ?? string.Empty, StringComparison.Ordinal)
                || goalMove > maxGoalMove * maxGoalMove || DistanceXZSquared(entry.Start, start) > 4f) continue;
            // The hunter report is throttled to once per five seconds and fires only when the goal
            // moved beyond the ordinary 0.75 m tolerance.
            if (hunterPreyId != 0 && goalMove > 0.75f * 0.75f && Time.unscaledTime >= _nextHunterMovingGoalReport)
            {
                _nextHunterMovingGoalReport = Time.unscaledTime + 5f;
                if (_log != null) VerboseLogBridge.LogVerbose(_log, "[HUNTER-PLAN] " + actor + " accepted its completed physical recovery route after the same prey moved " + Mathf.Sqrt(goalMove).ToString("0.0") + "m while the incremental planner was running.");
            }
            Completed.RemoveAt(i);
            result = entry.Success;
            waypoints = entry.Waypoints;
            if (result && waypoints != null && DoorRoutingTuning.RejectImmediateRecoveryBacktrack(mover, actor, start, waypoints))
            {
                result = false; waypoints = null;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same tolerances as TryTakeCompleted, so a request that would consume a result also
    /// counts as the running search.
    /// </summary>
    private static bool Matches(SearchContext s, Vector3 start, Vector3 goal, int moverId, string actor, int hunterPreyId)
    {
        float maxGoalMove = hunterPreyId != 0 ? 6f : 0.75f;
        return s.MoverId == moverId && s.HunterPreyId == hunterPreyId
            && string.Equals(s.Actor ?? string.Empty, actor ?? string.Empty, StringComparison.Ordinal)
            && DistanceXZSquared(s.Goal, goal) <= maxGoalMove * maxGoalMove
            && DistanceXZSquared(s.Start, start) <= 4f;
    }
    /// <summary>
    /// Publishes no result, so the cancelled caller's next call finds nothing and starts a new
    /// search.
    /// </summary>
    private static void CancelActive() { if (_active != null) { ClearPlannerStandingBodies(); _active = null; } }

    private static void ClearPlannerStandingBodies()
    {
        // Empties the planner's shared body list that GatherStandingBodies filled for this search;
        // any exception is ignored.
        try { if (_standingBodiesField?.GetValue(null) is IList list) list.Clear(); } catch { }
    }

    private static void PruneCompleted()
    {
        float now = Time.unscaledTime;
        for (int i = Completed.Count - 1; i >= 0; i--) if (now >= Completed[i].ExpiresAt) Completed.RemoveAt(i);
    }

    /// <summary>
    /// Zeroes the planner's doorway and refusal counters before each attempt. Set skips any field
    /// that was not bound.
    /// </summary>
    private static void ResetStockDiagnostics()
    {
        Set(_cellsAtDoorwaysField, 0); Set(_doorwayNoGroundField, 0); Set(_doorwayBlockedField, 0); Set(_doorwayBlockedAtField, null);
        Set(_refusedNoGroundField, 0); Set(_refusedStepField, 0); Set(_refusedFireField, 0); Set(_refusedBodyField, 0);
        Set(_refusedWaterField, 0); Set(_refusedRoofField, 0); Set(_refusedBodyByField, null);
    }
    private static void Set(FieldInfo field, object value) { if (field != null) field.SetValue(null, value); }
    /// <summary>
    /// Both distances ignore height and measure only on the XZ plane.
    /// </summary>
    private static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    private static float DistanceXZSquared(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }

    /// <summary>
    /// Logs at most once per ten seconds of unscaled time, skips empty windows, and resets the
    /// counters of the reported mode afterwards.
    /// </summary>
    private static void MaybeReport()
    {
        if (_telemetry == null || !_telemetry.Value || Time.unscaledTime < _nextSummary) return;
        _nextSummary = Time.unscaledTime + 10f;
        if (IncrementalActive)
        {
            // A window with no starts, slices, pending calls or deferrals is skipped and its
            // counters are kept for the next window.
            if (_started == 0 && _slices == 0 && _pendingReturns == 0 && _otherActorDeferrals == 0) return;
            if (_log != null) VerboseLogBridge.LogVerbose(_log, "[PATH-INCREMENTAL] 10s started=" + _started + " finished=" + _finished + " success=" + _succeeded + " failed=" + _failed + " pendingCalls=" + _pendingReturns + " otherDeferred=" + _otherActorDeferrals + " preempted=" + _preemptions + " targetChanged=" + _targetReplacements + " standingRetry=" + _standingRetries + " slices=" + _slices + " expanded=" + _expanded + " cpu=" + _sliceCpuMs.ToString("0.0") + "ms worstSlice=" + _worstSliceMs.ToString("0.00") + "ms phase=" + (_worstSlicePhase ?? "<none>") + " actor=\"" + (_worstSliceActor ?? "<none>") + "\" active=\"" + (_active?.Actor ?? "<none>") + "\".");
            _started = _finished = _succeeded = _failed = _pendingReturns = _otherActorDeferrals = _preemptions = _targetReplacements = _standingRetries = _slices = _expanded = 0;
            _sliceCpuMs = _worstSliceMs = 0; _worstSliceActor = _worstSlicePhase = null;
            return;
        }
        if (_fallbackCalls == 0 && _fallbackDeferred == 0) return;
        if (_log != null) VerboseLogBridge.LogVerbose(_log, "[PATH-BUDGET] 10s calls=" + _fallbackCalls + " clamped=" + _fallbackClamped + " deferred=" + _fallbackDeferred + " failed=" + _fallbackFailed + " total=" + _fallbackTotalMs.ToString("0.0") + "ms avg=" + (_fallbackCalls > 0 ? (_fallbackTotalMs / _fallbackCalls).ToString("0.00") : "0.00") + "ms worst=" + _fallbackWorstMs.ToString("0.00") + "ms actor=\"" + (_fallbackWorstActor ?? "<none>") + "\".");
        _fallbackCalls = _fallbackClamped = _fallbackDeferred = _fallbackFailed = 0; _fallbackTotalMs = _fallbackWorstMs = 0; _fallbackWorstActor = null;
    }
}
