/*
 * Delays Solbero's route replacement for ordinary settler work until the body has really stopped
 * moving, then lets recovery go ahead or forces a physical unwedge. Initialize resolves private
 * SettlerAI and SettlerController members by reflection and installs the Harmony patches only when
 * every required binding exists. Three prefixes answer false from the route-age and recovery
 * checks while ShouldDelayRecovery says the body moved recently. The PathBlocked postfix holds
 * back a job abandon for a longer grace, and the TryStepOutOfWedge prefix calls FreeTheBody once
 * the body has been still for the stuck grace. All of these read one per-AI displacement tracker
 * through SecondsSinceRealBodyMovement, and PauseWatchdog resets both that tracker and Solbero's
 * own progress fields after a successful free.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GalmeRex;

/// <summary>
/// Physical-progress job recovery for ordinary Solbero settlers.
///
/// A long but still-working farm/log/task route could look "suspect" long before the body
/// actually stopped. This patch removes route age as a reason to replace a route for normal
/// non-combat work. Instead, a body-progress detector decides whether a column is actually
/// wedged; then, and only then, the existing recovery route is allowed.
///
/// Scope is deliberately narrow:
/// * normal jobs only; strict guard patrol planning remains owned by GuardPatrolRoutingTuning;
/// * combat/hostile targets are not delayed;
/// * explicit errand refusals use the client's immediate recovery path.
/// </summary>
internal static class NormalJobRecoveryTuning
{
    /// <summary>
    /// Feature switch; Active also requires the plugin-wide Plugin.Enabled entry.
    /// </summary>
    private static ConfigEntry<bool> _enabled;
    /// <summary>
    /// Stillness window in seconds, limited to 1.5–8 by the config range; readers also raise it to
    /// at least 1.5.
    /// </summary>
    private static ConfigEntry<float> _stuckSeconds;
    private static ManualLogSource _log;

    /// <summary>
    /// Reflection handles resolved once in Initialize; if a required one is missing, no patch is
    /// installed.
    /// </summary>
    private static Type _settlerAiType;
    private static FieldInfo _requestedTargetField;
    private static FieldInfo _holdPositionField;
    private static FieldInfo _controllerField;
    private static FieldInfo _bodyMovedAtField;
    private static FieldInfo _lastBodyPositionField;
    private static FieldInfo _progressTimeField;
    private static MethodInfo _hasHostileTargetMethod;
    private static MethodInfo _freeTheBodyMethod;
    private static PropertyInfo _lastErrandRefusedProperty;
    // Track the physical body independently. Solbero's private _bodyMovedAt is also rewritten by
    // its route/command/combat housekeeping, so it can say "the settler has been pathing" even when
    // the hull is still. The normal-job hard give-up must use actual Unity body displacement.
    private static readonly ConditionalWeakTable<object, RealBodyProgressState> RealBodyProgress = new ConditionalWeakTable<object, RealBodyProgressState>();

    /// <summary>
    /// Per-AI tracker: Tracked stays false until the first reading, LastPosition is where movement
    /// was last counted, and LastMovedAt is the Time.time of that count.
    /// </summary>
    private sealed class RealBodyProgressState
    {
        internal bool Tracked;
        internal Vector3 LastPosition;
        internal float LastMovedAt;
    }


    /// <summary>
    /// Both config entries are bound first, so the grace properties work even when a reflection
    /// lookup later fails and the method returns early.
    /// </summary>
    internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
    {
        _log = log;
        _enabled = config.Bind(
            "Movement",
            "ProgressBasedJobRecovery",
            true,
            "For normal non-combat jobs, do not replace a valid route merely because it is old/long. Physical recovery is allowed after the settler has made no meaningful body movement for NormalJobStuckSeconds. Guard patrol strict routing and combat stay immediate.");
        _stuckSeconds = config.Bind(
            "Movement",
            "NormalJobStuckSeconds",
            3.0f,
            new ConfigDescription(
                "Seconds an ordinary working settler may make no meaningful body movement before Solbero may start a physical recovery/repath. This patch's independent tracker counts roughly 0.30m of real displacement as movement.",
                new AcceptableValueRange<float>(1.5f, 8.0f)));

        _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
        if (_settlerAiType == null)
        {
            _log.LogWarning("[REPATH] Could not find Solbero.SettlerAI; progress-based job recovery disabled.");
            return;
        }

        _requestedTargetField = AccessTools.Field(_settlerAiType, "_requestedTarget");
        _holdPositionField = AccessTools.Field(_settlerAiType, "_holdPosition");
        _controllerField = AccessTools.Field(_settlerAiType, "_controller");
        _bodyMovedAtField = AccessTools.Field(_settlerAiType, "_bodyMovedAt");
        _lastBodyPositionField = AccessTools.Field(_settlerAiType, "_lastBodyPosition");
        _progressTimeField = AccessTools.Field(_settlerAiType, "_progressTime");
        _hasHostileTargetMethod = AccessTools.Method(_settlerAiType, "HasHostileTarget", Type.EmptyTypes);
        Type controllerType = AccessTools.TypeByName("Solbero.SettlerController");
        // The errand-refused property and FreeTheBody live on the controller type, so both stay
        // null if that type cannot be found.
        _lastErrandRefusedProperty = controllerType != null ? AccessTools.Property(controllerType, "LastErrandRefused") : null;
        _freeTheBodyMethod = controllerType != null ? AccessTools.Method(controllerType, "FreeTheBody", new[] { typeof(Character) }) : null;

        MethodInfo wantsOwnRoute = AccessTools.Method(
            _settlerAiType,
            "WantsOwnRoute",
            new[] { typeof(Vector3), typeof(float) });
        MethodInfo goingNowhere = AccessTools.Method(
            _settlerAiType,
            "GoingNowhere",
            new[] { typeof(Vector3) });
        MethodInfo tryBeginRecoveryRoute = AccessTools.Method(
            _settlerAiType,
            "TryBeginRecoveryRoute",
            new[] { typeof(bool) });
        MethodInfo pathBlocked = AccessTools.PropertyGetter(_settlerAiType, "PathBlocked");
        MethodInfo tryStepOutOfWedge = AccessTools.Method(
            _settlerAiType,
            "TryStepOutOfWedge",
            Type.EmptyTypes);

        // _lastBodyPositionField, TryStepOutOfWedge and FreeTheBody are not required; without
        // them, only the watchdog position reset and the hard escape are lost.
        if (_requestedTargetField == null || _holdPositionField == null || _controllerField == null ||
            _lastErrandRefusedProperty == null || _bodyMovedAtField == null || _progressTimeField == null ||
            _hasHostileTargetMethod == null || wantsOwnRoute == null || goingNowhere == null ||
            tryBeginRecoveryRoute == null || pathBlocked == null)
        {
            _log.LogWarning("[REPATH] Exact Solbero movement-progress bindings incomplete; progress-based job recovery disabled.");
            return;
        }

        // VeryHigh places these prefixes early in Harmony's prefix order on each patched method.
        harmony.Patch(
            wantsOwnRoute,
            prefix: new HarmonyMethod(typeof(NormalJobRecoveryTuning), nameof(WantsOwnRoutePrefix)) { priority = Priority.VeryHigh });
        harmony.Patch(
            goingNowhere,
            prefix: new HarmonyMethod(typeof(NormalJobRecoveryTuning), nameof(GoingNowherePrefix)) { priority = Priority.VeryHigh });
        harmony.Patch(
            tryBeginRecoveryRoute,
            prefix: new HarmonyMethod(typeof(NormalJobRecoveryTuning), nameof(TryBeginRecoveryRoutePrefix)) { priority = Priority.VeryHigh });
        // Priority.Last orders this postfix after the other postfixes on the getter, so its change
        // to the result is the value the caller finally sees.
        harmony.Patch(
            pathBlocked,
            postfix: new HarmonyMethod(typeof(NormalJobRecoveryTuning), nameof(PathBlockedPostfix)) { priority = Priority.Last });
        if (tryStepOutOfWedge != null && _freeTheBodyMethod != null)
        {
            // Solbero's stuck column reaches TryStepOutOfWedge only after its own detector has
            // accepted a real wedge. For ordinary jobs with no combat, instantly perform the
            // hard physical free once the body has been still long enough.
            harmony.Patch(
                tryStepOutOfWedge,
                prefix: new HarmonyMethod(typeof(NormalJobRecoveryTuning), nameof(TryStepOutOfWedgePrefix)) { priority = Priority.VeryHigh });
        }
        else
        {
            _log.LogWarning("[REPATH-UNWEDGE] Could not bind Solbero TryStepOutOfWedge/FreeTheBody; standing physical-wedge hard escape is unavailable.");
        }

        VerboseLogBridge.LogVerbose(_log,
            "[REPATH] Progress-based normal-job recovery enabled: ordinary physical replanning waits for "
            + _stuckSeconds.Value.ToString("0.0") + "s without meaningful body movement; long routes are left alone while the settler is moving. PathBlocked job-abandon is held until about "
            + CurrentJobGiveUpGraceSeconds.ToString("0.0") + "s of real stillness so recovery gets a full retry window. Combat, explicit errand refusals and strict guard patrol planning are unchanged.");
    }

    /// <summary>
    /// Null entries before Initialize count as off.
    /// </summary>
    private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;
    /// <summary>
    /// Falls back to 3 s before Initialize has bound the entry.
    /// </summary>
    internal static float CurrentStuckGraceSeconds => _stuckSeconds == null ? 3.0f : Mathf.Max(1.5f, _stuckSeconds.Value);
    /// <summary>
    /// Give-up window is the stuck window plus the failed-recovery reuse time plus one second,
    /// never under 6 s. For example, a 3 s stuck window with 4 s reuse gives 8 s, while 3 s with 1
    /// s reuse gives 5 s, which is raised to 6 s.
    /// </summary>
    internal static float CurrentJobGiveUpGraceSeconds => Mathf.Max(6.0f, CurrentStuckGraceSeconds + PerformanceTuning.CurrentFailedRecoveryReuseSeconds + 1.0f);

    /// <summary>
    /// Returning false skips the original, so while the body is still moving the settler keeps its
    /// current route and the caller sees false.
    /// </summary>
    private static bool WantsOwnRoutePrefix(object __instance, ref bool __result)
    {
        if (!ShouldDelayRecovery(__instance))
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// Same rule as WantsOwnRoutePrefix: a moving body is not reported as going nowhere, however
    /// old its route is.
    /// </summary>
    private static bool GoingNowherePrefix(object __instance, ref bool __result)
    {
        if (!ShouldDelayRecovery(__instance))
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// Refuses to start a recovery route while the body moves; after the stuck window of stillness,
    /// ShouldDelayRecovery turns false and Solbero's original runs.
    /// </summary>
    private static bool TryBeginRecoveryRoutePrefix(object __instance, ref bool __result)
    {
        if (!ShouldDelayRecovery(__instance))
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// Replaces Solbero's step-out with a hard FreeTheBody for ordinary work. Returning true at any
    /// guard hands control to the original method.
    /// </summary>
    private static bool TryStepOutOfWedgePrefix(object __instance, ref bool __result)
    {
        if (!Active || __instance == null || _freeTheBodyMethod == null)
        {
            return true;
        }

        if (GuardPatrolRoutingTuning.StrictPatrolPlannerScope || HasHostileTarget(__instance))
        {
            return true;
        }

        // Preserve normal work while it is physically moving. Once the body has been still for
        // the grace period, free it immediately.
        if (SecondsSinceRealBodyMovement(__instance) < CurrentStuckGraceSeconds)
        {
            return true;
        }

        try
        {
            // Controllers whose recovery must stay immediate, per CivilianPaceTuning, keep
            // Solbero's own step-out.
            object controller = _controllerField != null ? _controllerField.GetValue(__instance) : null;
            if (controller == null || CivilianPaceTuning.RecoveryMustStayImmediate(controller))
            {
                return true;
            }

            Component controllerComponent = controller as Component;
            if (controllerComponent == null)
            {
                return true;
            }

            // Sitting or attached characters are left to the original, so the hard free never
            // pulls such a body.
            Character character = controllerComponent.GetComponent<Character>();
            if (character == null || character.IsSitting() || character.IsAttached())
            {
                return true;
            }

            // Position is sampled before and after the invoke to measure whether FreeTheBody
            // actually moved the body.
            Vector3 before = controllerComponent.transform.position;
            _freeTheBodyMethod.Invoke(controller, new object[] { character });
            // The squared distance is compared with 0.25 * 0.25 = 0.0625, so at least 0.25 m of
            // travel counts as leaving the wedge.
            float displaced = (controllerComponent.transform.position - before).sqrMagnitude;
            if (displaced < 0.25f * 0.25f)
            {
                // Do not pause Solbero's own detector when the body did not actually leave
                // the wedge pocket.
                return true;
            }

            // A successful free is still progress. Reopen Solbero's normal detect/replan loop
            // instead of leaving stillness detection armed immediately after a kick.
            PauseWatchdog(__instance);
            // Setting the result to true and skipping the original reports a successful step-out
            // to the caller.
            __result = true;
            return false;
        }
        catch
        {
            // Any reflection or invoke failure falls back to the original step-out.
            return true;
        }
    }

    /// <summary>
    /// Only turns a true PathBlocked into false; a false result is never changed. The blocked
    /// answer is withheld until the body has been really still for CurrentJobGiveUpGraceSeconds,
    /// which is longer than the stuck window, so a recovery route gets its retry time first.
    /// </summary>
    private static void PathBlockedPostfix(object __instance, ref bool __result)
    {
        if (!__result || !Active || __instance == null)
        {
            return;
        }

        object controller;
        try
        {
            controller = _controllerField != null ? _controllerField.GetValue(__instance) : null;
            if (controller == null)
            {
                return;
            }

            // An explicit errand refusal keeps the blocked answer, so the client's immediate
            // recovery path runs.
            if (_lastErrandRefusedProperty != null)
            {
                object refused = _lastErrandRefusedProperty.GetValue(controller, null);
                if (refused is bool && (bool)refused)
                {
                    return;
                }
            }

            if (CivilianPaceTuning.RecoveryMustStayImmediate(controller))
            {
                return;
            }
        }
        catch
        {
            // A failure while reading the controller leaves the original result.
            return;
        }

        if (GuardPatrolRoutingTuning.StrictPatrolPlannerScope || HasHostileTarget(__instance))
        {
            return;
        }

        try
        {
            object target = _requestedTargetField.GetValue(__instance);
            // Without a requested target, or with hold position set, the settler is not on a job
            // route, so the original answer stands.
            if (target == null || (bool)_holdPositionField.GetValue(__instance))
            {
                return;
            }

            // An untracked AI reads 0 on its first call, so the block is suppressed; an infinite
            // reading from a failure keeps the block.
            float actualStill = SecondsSinceRealBodyMovement(__instance);
            float noGiveUpBefore = CurrentJobGiveUpGraceSeconds;
            if (actualStill < noGiveUpBefore)
            {
                __result = false;
            }
        }
        catch
        {
            // Leave the original judgement intact if the internal state changed shape.
        }
    }

    /// <summary>
    /// True means recovery should wait. That requires an ordinary mover with a requested target, no
    /// hold position, no hostile target and no strict patrol planning, whose body moved within the
    /// stuck window. Any exception while reading the target yields false, so the original recovery
    /// runs.
    /// </summary>
    private static bool ShouldDelayRecovery(object ai)
    {
        if (!Active || ai == null)
        {
            return false;
        }

        if (GuardPatrolRoutingTuning.StrictPatrolPlannerScope)
        {
            return false;
        }

        if (HasHostileTarget(ai))
        {
            return false;
        }

        try
        {
            object controller = _controllerField != null ? _controllerField.GetValue(ai) : null;
            if (CivilianPaceTuning.RecoveryMustStayImmediate(controller))
            {
                return false;
            }
        }
        catch
        {
            // If we cannot interpret the controller state, fall through to the plain ordinary-job
            // rule.
        }

        try
        {
            object target = _requestedTargetField.GetValue(ai);
            if (target == null)
            {
                return false;
            }

            if ((bool)_holdPositionField.GetValue(ai))
            {
                return false;
            }

            // The stuck window is raised to at least 1.5 s here, as in CurrentStuckGraceSeconds.
            return BodyRecentlyMoved(ai, Mathf.Max(1.5f, _stuckSeconds.Value));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An infinite stillness reading counts as not moved, and a grace below 0.1 s is raised to 0.1
    /// s. Example: still for 2.0 s with a 3 s grace gives true; still for 3.2 s gives false.
    /// </summary>
    internal static bool BodyRecentlyMoved(object ai, float graceSeconds)
    {
        float stillFor = SecondsSinceRealBodyMovement(ai);
        return !float.IsPositiveInfinity(stillFor) && stillFor < Mathf.Max(0.1f, graceSeconds);
    }

    /// <summary>
    /// Each reading also updates the shared tracker, so every caller advances the same state.
    /// Movement counts only when the body is more than 0.3 m (0.09 squared) from the last counted
    /// position. Returns 0 on the first reading or a counted move, otherwise the seconds since the
    /// last counted move, and infinity for a non-Component or on any failure.
    /// </summary>
    internal static float SecondsSinceRealBodyMovement(object ai)
    {
        if (ai == null)
        {
            return float.PositiveInfinity;
        }

        Component aiComponent = ai as Component;
        if (aiComponent == null)
        {
            return float.PositiveInfinity;
        }

        try
        {
            float now = Time.time;
            // ConditionalWeakTable ties the state to the AI object's lifetime, so entries are
            // dropped with the settler without explicit removal.
            RealBodyProgressState state = RealBodyProgress.GetValue(ai, _ => new RealBodyProgressState());
            Vector3 currentPosition = aiComponent.transform.position;
            if (!state.Tracked)
            {
                state.Tracked = true;
                state.LastPosition = currentPosition;
                state.LastMovedAt = now;
                return 0.0f;
            }

            Vector3 displacement = currentPosition - state.LastPosition;
            // Example: a 0.2 m drift is 0.04 squared and leaves the clock running; a 0.4 m move is
            // 0.16 and resets it.
            if (displacement.sqrMagnitude > 0.09f)
            {
                state.LastPosition = currentPosition;
                state.LastMovedAt = now;
                return 0.0f;
            }

            // A recorded move time of zero or less is reported as infinity rather than as an
            // elapsed value.
            if (state.LastMovedAt <= 0.0f)
            {
                return float.PositiveInfinity;
            }

            return Mathf.Max(0.0f, now - state.LastMovedAt);
        }
        catch
        {
            return float.PositiveInfinity;
        }
    }

    /// <summary>
    /// Exceptions and non-bool results count as no hostile target.
    /// </summary>
    internal static bool HasHostileTarget(object ai)
    {
        if (ai == null || _hasHostileTargetMethod == null)
        {
            return false;
        }

        try
        {
            object result = _hasHostileTargetMethod.Invoke(ai, null);
            return result is bool && (bool)result;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets Solbero's _bodyMovedAt and _progressTime to now and _lastBodyPosition to the current
    /// position, so its own stillness detector starts a fresh count. The shared tracker is re-armed
    /// in the same step, but only when the _lastBodyPosition field was found.
    /// </summary>
    internal static void PauseWatchdog(object ai)
    {
        if (ai == null)
        {
            return;
        }

        try
        {
            float now = Time.time;
            if (_bodyMovedAtField != null)
            {
                _bodyMovedAtField.SetValue(ai, now);
            }

            if (_progressTimeField != null)
            {
                _progressTimeField.SetValue(ai, now);
            }

            if (_lastBodyPositionField != null)
            {
                Component aiComponent = ai as Component;
                // Casting to object tests only for a null reference, not Unity's destroyed-object
                // equality; a failing transform access then lands in the catch.
                if ((object)aiComponent != null)
                {
                    _lastBodyPositionField.SetValue(ai, aiComponent.transform.position);

                    // Also reset the independent physical tracker so a genuine new watchdog arms after an
                    // explicit repath/command rather than immediately treating the idle hull as stuck again.
                    RealBodyProgressState state = RealBodyProgress.GetValue(ai, _ => new RealBodyProgressState());
                    state.Tracked = true;
                    state.LastPosition = aiComponent.transform.position;
                    state.LastMovedAt = now;
                }
            }
        }
        catch
        {
            // The pause is an optimization only. Never crash the hot AI path over it.
        }
    }

}
