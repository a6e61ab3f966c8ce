/*
 * Shortens fresh NavMesh paths of Solbero settlers by dropping intermediate corners that a clear
 * straight segment can skip. FindPathPostfix runs after every successful BaseAI.FindPath and
 * filters to SettlerAI instances with no active door or recovery route. It keeps a per-AI record
 * of the last path's timestamp and target, so each computed path is processed once. SmoothPath
 * then string-pulls a copy of the corner list, asking PersistentGatewayLinksTuning for door
 * protection and PlannerBudgetTuning for body clearance. The live list is overwritten in place
 * only when the result has fewer corners.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GalmeRex;

/// <summary>
/// Smooths NavMesh polygon-noise for ordinary Solbero AI movement.
///
/// Unity stores the shortest polygon path as many small zig-zagging corners along a straight
/// route. Solbero then walks every one after the body has reached it. These corners are
/// valid for the path but unnecessary when the next one is already directly clear; removing
/// only those intermediate points converts the route to one straight segment without touching
/// persistent doors.
///
/// Scope is deliberately narrow: normal non-door BaseAI FindPath results only. Door routes,
/// Solbero recovery routes, and every terminal/job point are untouched.
/// </summary>
internal static class NormalNavPathSmoothingTuning
{
    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Window size for one smoothing step; SmoothPath clamps it again to 2–24.
    /// </summary>
    private static ConfigEntry<int> _lookAheadCorners;
    private static ManualLogSource _log;
    private static Type _settlerAiType;
    private static FieldInfo _pathField;
    private static FieldInfo _lastFindPathTimeField;
    private static FieldInfo _lastFindPathTargetField;
    private static FieldInfo _doorRouteField;
    private static FieldInfo _recoveryRouteField;
    /// <summary>
    /// Set once the patch is applied; a second Initialize call then returns at once, so the postfix
    /// is not installed twice.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Limits the first-reduction verbose message to a single output.
    /// </summary>
    private static bool _loggedReduction;

    // Keyed by the BaseAI instance. This lets us detect a freshly rewritten path by its
    // timestamp/target pair and prevents re-smoothing the same list.
    private static readonly ConditionalWeakTable<BaseAI, SmoothState> States = new ConditionalWeakTable<BaseAI, SmoothState>();

    /// <summary>
    /// Timestamp and target of the last FindPath result already handled for one BaseAI; a NaN time
    /// means none yet.
    /// </summary>
    private sealed class SmoothState
    {
        internal float LastFindPathTime = float.NaN;
        internal Vector3 LastFindPathTarget;
        internal bool HasTarget;
    }

    /// <summary>
    /// Missing config, log or harmony skips installation silently, without a warning.
    /// </summary>
    internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
    {
        if (_installed || config == null || log == null || harmony == null)
        {
            return;
        }

        _log = log;
        _enabled = config.Bind(
            "Movement",
            "SmoothNormalNavMeshPaths",
            true,
            "Remove unnecessary zig-zag intermediate corners from fresh Solbero normal NavMesh paths when the same body-aware physical segment check used by recovery routing says a farther corner is directly clear. Persistent doorway entry/exit corridors are never shortcut.");
        _lookAheadCorners = config.Bind(
            "Movement",
            "NormalNavMeshSmoothLookAheadCorners",
            12,
            new ConfigDescription(
                "Maximum number of normal NavMesh corners considered by one string-pull smoothing step. Higher values can remove longer flat-area zig-zags; physical body clearance and persistent-door protection remain mandatory.",
                new AcceptableValueRange<int>(2, 24)));

        _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
        // FindPath(Vector3) is patched on BaseAI itself, so the postfix fires for every AI type
        // and filters to SettlerAI at run time.
        MethodInfo findPath = AccessTools.Method(typeof(BaseAI), "FindPath", new[] { typeof(Vector3) });
        _pathField = AccessTools.Field(typeof(BaseAI), "m_path");
        _lastFindPathTimeField = AccessTools.Field(typeof(BaseAI), "m_lastFindPathTime");
        _lastFindPathTargetField = AccessTools.Field(typeof(BaseAI), "m_lastFindPathTarget");
        // The door and recovery route fields are optional; when they are missing, those exclusions
        // are not checked.
        if (_settlerAiType != null)
        {
            _doorRouteField = AccessTools.Field(_settlerAiType, "_doorRoute");
            _recoveryRouteField = AccessTools.Field(_settlerAiType, "_recoveryRoute");
        }

        if (_settlerAiType == null || findPath == null || _pathField == null || _lastFindPathTimeField == null || _lastFindPathTargetField == null)
        {
            _log.LogWarning("[NAV-SMOOTH] BaseAI/SettlerAI path bindings incomplete; normal NavMesh string-pull smoothing disabled.");
            return;
        }

        harmony.Patch(
            findPath,
            postfix: new HarmonyMethod(typeof(NormalNavPathSmoothingTuning), nameof(FindPathPostfix)) { priority = Priority.Last });

        _installed = true;
        VerboseLogBridge.LogVerbose(
            _log,
            "[NAV-SMOOTH] Normal Solbero NavMesh path string-pull enabled: fresh BaseAI paths may skip physically clear polygon-noise corners using the physical planner's body-aware SegmentClear; active persistent-door corridors are protected so r114 straight doorway runways remain intact.");
    }

    private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;

    private static void FindPathPostfix(BaseAI __instance, bool __result)
    {
        // A false __result means FindPath produced no path, so there is nothing to smooth.
        if (!Active || !__result || __instance == null || _settlerAiType == null || !_settlerAiType.IsInstanceOfType(__instance))
        {
            return;
        }

        try
        {
            // Persistent door routes and Solbero's own body-repair/relocation routes are
            // deliberately separate contracts and bypass this job-route optimization.
            if (_doorRouteField != null && _doorRouteField.GetValue(__instance) != null ||
                _recoveryRouteField != null && _recoveryRouteField.GetValue(__instance) != null)
            {
                return;
            }

            float timeStamp = (float)_lastFindPathTimeField.GetValue(__instance);
            Vector3 target = (Vector3)_lastFindPathTargetField.GetValue(__instance);
            SmoothState state = States.GetValue(__instance, _ => new SmoothState());
            // The same timestamp (within 0.0001 s) and target (within 0.01 m, since 0.0001 is a
            // squared distance) as the last handled call mean m_path was not recomputed, so the
            // already-smoothed list is left alone.
            if (!float.IsNaN(state.LastFindPathTime) &&
                Mathf.Abs(state.LastFindPathTime - timeStamp) < 0.0001f &&
                state.HasTarget &&
                (state.LastFindPathTarget - target).sqrMagnitude < 0.0001f)
            {
                return;
            }

            // State is recorded before the count check, so a short path is also marked as handled.
            state.LastFindPathTime = timeStamp;
            state.LastFindPathTarget = target;
            state.HasTarget = true;

            List<Vector3> path = _pathField.GetValue(__instance) as List<Vector3>;
            // With fewer than three corners there is no intermediate corner worth removing.
            if (path == null || path.Count < 3)
            {
                return;
            }

            int before = path.Count;
            // Smoothing works on a copy, so a failure midway leaves m_path intact; the live list
            // is changed only for a strictly shorter result.
            List<Vector3> smoothed = SmoothPath(__instance.transform.position, new List<Vector3>(path), __instance.transform);
            if (smoothed == null || smoothed.Count == 0 || smoothed.Count >= before)
            {
                return;
            }

            // Refilling the existing list instead of assigning a new one means every holder of the
            // m_path reference sees the smoothed corners.
            path.Clear();
            path.AddRange(smoothed);
            if (!_loggedReduction)
            {
                _loggedReduction = true;
                if (_log != null)
                {
                    VerboseLogBridge.LogVerbose(_log, "[NAV-SMOOTH] First normal NavMesh path reduction: " + before.ToString() + " -> " + smoothed.Count.ToString() + " corner(s). Persistent doorway corridors remain mandatory.");
                }
            }
        }
        catch (Exception exception)
        {
            // Exceptions are swallowed and logged only when diagnostics are on.
            if (Plugin.Diagnostics != null && Plugin.Diagnostics.Value)
            {
                _log?.LogDebug("[NAV-SMOOTH] Path smoothing skipped after exception: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Greedy string-pull: from the current anchor, which is first the mover's position, try the
    /// farthest corner in the window and step back toward the next one. The first corner that
    /// avoids persistent doors and has a clear segment is taken, or the next corner is kept if none
    /// qualifies. The final corner is always kept, because the loop ends only after selecting index
    /// Count-1.
    /// </summary>
    private static List<Vector3> SmoothPath(Vector3 start, List<Vector3> original, Transform mover)
    {
        if (original == null || original.Count == 0 || mover == null)
        {
            return original;
        }

        int lookAhead = _lookAheadCorners != null ? Mathf.Clamp(_lookAheadCorners.Value, 2, 24) : 12;
        List<Vector3> result = new List<Vector3>(original.Count);
        Vector3 anchor = start;
        int index = 0;
        while (index < original.Count)
        {
            int selected = index;
            // Example: with 10 corners and a look-ahead of 12, the window from index 0 ends at 9,
            // so corners 9 down to 1 are tried. With a look-ahead of 2, only index+1 is tried,
            // which can drop corner index at most.
            int maxTarget = Math.Min(original.Count - 1, index + lookAhead - 1);
            for (int target = maxTarget; target > index; target--)
            {
                Vector3 candidate = original[target];
                if (PersistentGatewayLinksTuning.NormalPathSmoothingTouchesPersistentDoor(anchor, candidate, original, index, target))
                {
                    continue;
                }

                if (!PlannerBudgetTuning.NormalPathSegmentClear(anchor, candidate, mover))
                {
                    continue;
                }

                selected = target;
                break;
            }

            Vector3 chosen = original[selected];
            result.Add(chosen);
            anchor = chosen;
            // The next search starts after the chosen corner, so each pass adds one corner and the
            // loop ends within Count passes.
            index = selected + 1;
        }

        return result;
    }
}
