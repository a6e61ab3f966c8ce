/*
 * Uses Harmony prefixes on the settler AI's MoveTo, the base AI's FindPath and the recovery/door
 * route maintenance methods so that repeated same-destination movement commands keep the current
 * route while the body is still progressing. Initialize binds four config entries, resolves
 * private members by reflection and patches only the hooks whose members were found. Each prefix
 * checks Active and EligibleForHealthyReuse first, and otherwise lets the original method run.
 * Per-AI bookkeeping lives in a weak table of RouteState objects, which the MoveTo and FindPath
 * prefixes share with the pause/resume entry points. Reflection failures inside a prefix are
 * caught and fall back to the stock behaviour.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Make ordinary job routes stable once the settler is actually progressing.
    /// The AI job code still submits a fresh MoveTo every soft tick, but a same-destination command
    /// that would rebuild an exhausted/recently blocked route is ignored while real body movement is
    /// healthy. A genuine stall plus the existing normal-job hold/recovery stack still replans.
    /// </summary>
    internal static class HealthyRouteReuseTuning
    {
        /// <summary>
        /// Master toggle for this feature; Active also requires the plugin-wide Plugin.Enabled
        /// entry to be on.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _targetShift;
        private static ConfigEntry<float> _unhealthyRetrySeconds;
        private static ConfigEntry<float> _stalledRouteResetSeconds;
        private static ManualLogSource _log;
        /// <summary>
        /// Resolved settler AI type. The FindPath hook is installed on the shared base class, so
        /// its prefix uses this type to ignore every other BaseAI.
        /// </summary>
        private static Type _settlerAiType;
        private static FieldInfo _controllerField;
        /// <summary>
        /// The requested target is the destination MoveToPrefix compares each incoming command
        /// against; _moveTarget is then compared with it to catch a stale requested/active pair.
        /// </summary>
        private static FieldInfo _requestedTargetField;
        private static FieldInfo _requestedStopDistanceField;
        private static FieldInfo _requestedRunField;
        private static FieldInfo _moveTargetField;
        private static FieldInfo _stopDistanceField;
        private static FieldInfo _runField;
        private static FieldInfo _holdPositionField;
        private static FieldInfo _pathFailingField;
        private static FieldInfo _doorRouteField;
        private static FieldInfo _recoveryRouteField;
        private static FieldInfo _navigationOverrideField;
        /// <summary>
        /// Read as the time of the AI's last waypoint progress. A value of zero or less is treated
        /// as having no record.
        /// </summary>
        private static FieldInfo _progressTimeField;
        private static FieldInfo _recoveryExpiresAtField;
        private static FieldInfo _doorExpiresAtField;
        private static MethodInfo _hasHostileTargetMethod;
        /// <summary>
        /// Base AI path-cache members. The prefixes write Time.time - 10f into the last-find-path
        /// time to back-date the cache, so the original FindPath treats it as old and rebuilds.
        /// </summary>
        private static FieldInfo _baseLastFindPathTimeField;
        private static FieldInfo _baseLastFindPathTargetField;
        private static FieldInfo _baseLastFindPathResultField;
        private static FieldInfo _basePathField;
        /// <summary>
        /// Set once in Initialize. When false, the matching prefixes are never installed, and
        /// BasePathCanStillDeliver treats any path as deliverable.
        /// </summary>
        private static bool _baseFindPathReuseBound;
        private static bool _routeLifetimeBound;

        /// <summary>
        /// Per-AI bookkeeping. LastUnhealthyRetryAt throttles MoveTo pass-throughs and
        /// LastBasePathRefreshAt throttles FindPath recomputes. The BasePath fields track the
        /// cached path's first waypoint and the closest the body has come to it.
        /// </summary>
        private sealed class RouteState
        {
            internal float LastUnhealthyRetryAt;
            internal float LastBasePathRefreshAt;
            internal bool BasePathTracked;
            /// <summary>
            /// Path length when tracking started. A different count means a waypoint was consumed
            /// or the path was replaced, so tracking restarts.
            /// </summary>
            internal int BasePathCount;
            internal Vector3 BasePathPoint;
            internal float BasePathBestDistance;
            internal float BasePathProgressAt;
        }

        /// <summary>
        /// Keyed by AI instance reference, so an entry is released together with its AI object and
        /// never outlives it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, RouteState> States =
            new ConditionalWeakTable<object, RouteState>();

        /// <summary>
        /// Config is bound before any lookup. The entries therefore exist even when a lookup fails
        /// and Initialize returns early with nothing patched.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind(
                "Movement",
                "HealthyRouteReuse",
                true,
                "Reuse an ordinary job's active route while its destination is materially unchanged and the settler is still making real body progress. Repeated job/intent MoveTo submissions then update live run/stop parameters without rewriting the route.");
            // The 0.15–2 m range is enforced again where it is used, through Mathf.Max(0.15f,
            // ...).
            _targetShift = config.Bind(
                "Movement",
                "HealthyRouteTargetShift",
                0.5f,
                new ConfigDescription(
                    "Metres an ordinary job destination must move horizontally or vertically away from the currently accepted destination before it is treated as a genuinely new movement command. Small per-tick destination jitter keeps the healthy route already in progress.",
                    new AcceptableValueRange<float>(0.15f, 2f)));
            _unhealthyRetrySeconds = config.Bind(
                "Movement",
                "UnhealthyRouteCommandRetrySeconds",
                1f,
                new ConfigDescription(
                    "Minimum interval between repeated same-destination MoveTo commands once a normal route is already unhealthy/stalled. Physical recovery remains governed by NormalJobStuckSeconds.",
                    new AcceptableValueRange<float>(0.25f, 3f)));
            // CurrentRouteResetGraceSeconds reads this value, clamps it to at least 0.75 s and
            // falls back to 1.5 s if it was never bound.
            _stalledRouteResetSeconds = config.Bind(
                "Movement",
                "NormalJobRouteResetSeconds",
                1.5f,
                new ConfigDescription(
                    "Seconds of no real body progress before an ordinary job stops trusting/reusing its current MoveTo/BaseAI/recovery route and allows an immediate route refresh. This is deliberately shorter than NormalJobStuckSeconds so brief player/crowd blocking recovers quickly without starting the heavier physical recovery planner immediately.",
                    new AcceptableValueRange<float>(0.75f, 3f)));

            _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            Type aiType = _settlerAiType;
            if (aiType == null)
            {
                _log.LogWarning("[ROUTE-REUSE] Could not find Solbero.SettlerAI; healthy-route reuse disabled.");
                return;
            }

            // _controllerField is not in the required list. If it is missing,
            // EligibleForHealthyReuse sees a null controller and reuse never applies.
            _controllerField = AccessTools.Field(aiType, "_controller");
            _requestedTargetField = AccessTools.Field(aiType, "_requestedTarget");
            _requestedStopDistanceField = AccessTools.Field(aiType, "_requestedStopDistance");
            _requestedRunField = AccessTools.Field(aiType, "_requestedRun");
            _moveTargetField = AccessTools.Field(aiType, "_moveTarget");
            _stopDistanceField = AccessTools.Field(aiType, "_stopDistance");
            _runField = AccessTools.Field(aiType, "_run");
            _holdPositionField = AccessTools.Field(aiType, "_holdPosition");
            _pathFailingField = AccessTools.Field(aiType, "_pathFailing");
            _doorRouteField = AccessTools.Field(aiType, "_doorRoute");
            _recoveryRouteField = AccessTools.Field(aiType, "_recoveryRoute");
            _navigationOverrideField = AccessTools.Field(aiType, "_navigationOverride");
            _progressTimeField = AccessTools.Field(aiType, "_progressTime");
            _hasHostileTargetMethod = AccessTools.Method(aiType, "HasHostileTarget", Type.EmptyTypes);
            if (_recoveryRouteField != null)
            {
                // ExpiresAt is looked up on the declared type of each route field, so both route
                // kinds must expose a member of that name.
                _recoveryExpiresAtField = AccessTools.Field(_recoveryRouteField.FieldType, "ExpiresAt");
            }
            if (_doorRouteField != null)
            {
                _doorExpiresAtField = AccessTools.Field(_doorRouteField.FieldType, "ExpiresAt");
            }

            // The (Vector3, float, bool) overload maps to MoveToPrefix's __0 target, __1 stop
            // distance and __2 run flag.
            MethodInfo moveTo = AccessTools.Method(aiType, "MoveTo", new[] { typeof(Vector3), typeof(float), typeof(bool) });
            MethodInfo maintainRecoveryRoute = AccessTools.Method(aiType, "MaintainRecoveryRoute", Type.EmptyTypes);
            MethodInfo maintainDoorRoute = AccessTools.Method(aiType, "MaintainDoorRoute", Type.EmptyTypes);
            // FindPath is declared on BaseAI, so patching it affects every AI of that base type,
            // not only settlers.
            MethodInfo findPath = AccessTools.Method(typeof(BaseAI), "FindPath", new[] { typeof(Vector3) });
            _baseLastFindPathTimeField = AccessTools.Field(typeof(BaseAI), "m_lastFindPathTime");
            _baseLastFindPathTargetField = AccessTools.Field(typeof(BaseAI), "m_lastFindPathTarget");
            _baseLastFindPathResultField = AccessTools.Field(typeof(BaseAI), "m_lastFindPathResult");
            _basePathField = AccessTools.Field(typeof(BaseAI), "m_path");

            // The MoveTo hook needs all of these because MoveToPrefix and its helpers dereference
            // them without further null checks.
            if (moveTo == null
                || _requestedTargetField == null
                || _requestedStopDistanceField == null
                || _requestedRunField == null
                || _moveTargetField == null
                || _stopDistanceField == null
                || _runField == null
                || _holdPositionField == null
                || _pathFailingField == null
                || _doorRouteField == null
                || _recoveryRouteField == null
                || _navigationOverrideField == null
                || _progressTimeField == null
                || _hasHostileTargetMethod == null)
            {
                _log.LogWarning("[ROUTE-REUSE] Exact SettlerAI movement fields were not found; healthy-route reuse disabled.");
                return;
            }

            // A Harmony priority of 800 matches Priority.First, so this prefix runs ahead of
            // normal-priority prefixes on MoveTo.
            harmony.Patch(moveTo,
                prefix: new HarmonyMethod(typeof(HealthyRouteReuseTuning), nameof(MoveToPrefix)) { priority = 800 });

            // The FindPath extension is optional. Without it, MoveTo dedupe still works, but the
            // base path cache refreshes on its stock schedule.
            _baseFindPathReuseBound = findPath != null
                && _baseLastFindPathTimeField != null
                && _baseLastFindPathTargetField != null
                && _baseLastFindPathResultField != null
                && _basePathField != null;
            if (_baseFindPathReuseBound)
            {
                harmony.Patch(findPath,
                    prefix: new HarmonyMethod(typeof(HealthyRouteReuseTuning), nameof(BaseAiFindPathPrefix)) { priority = 800 });
            }
            else
            {
                _log.LogWarning("[ROUTE-REUSE] BaseAI.FindPath cache fields were not found; job MoveTo dedupe stays active but vanilla periodic path-cache refresh cannot be extended on this game build.");
            }

            // Both maintenance methods and both ExpiresAt fields must resolve, because the
            // lifetime hooks come as a pair.
            _routeLifetimeBound = maintainRecoveryRoute != null
                && maintainDoorRoute != null
                && _recoveryExpiresAtField != null
                && _doorExpiresAtField != null;
            if (_routeLifetimeBound)
            {
                harmony.Patch(maintainRecoveryRoute,
                    prefix: new HarmonyMethod(typeof(HealthyRouteReuseTuning), nameof(MaintainRecoveryRoutePrefix)) { priority = 800 });
                harmony.Patch(maintainDoorRoute,
                    prefix: new HarmonyMethod(typeof(HealthyRouteReuseTuning), nameof(MaintainDoorRoutePrefix)) { priority = 800 });
            }
            else
            {
                _log.LogWarning("[ROUTE-REUSE] Solbero route expiry fields were not found; active recovery/door route lifetimes remain stock on this game build.");
            }

            // Reports which of the three hook groups bound.
            VerboseLogBridge.LogVerbose(_log,
                "[ROUTE-REUSE] Hooks: SettlerAI.MoveTo=OK, BaseAI.FindPath=" + (_baseFindPathReuseBound ? "OK" : "unavailable")
                + ", active-route lifetime=" + (_routeLifetimeBound ? "OK" : "unavailable") + ".");
            VerboseLogBridge.LogVerbose(_log,
                "[ROUTE-REUSE] Healthy ordinary-job route reuse enabled: repeated MoveTo commands within "
                + _targetShift.Value.ToString("0.00")
                + "m keep the route already in progress while the body is moving. Run/stop-distance changes still apply live; an exhausted path that is still outside the requested stop distance is resumed immediately; a materially moved destination or a genuine "
                + CurrentRouteResetGraceSeconds.ToString("0.0") + "s stall releases/refreshes the current command or route; heavier physical recovery still waits for Movement.NormalJobStuckSeconds ("
                + NormalJobRecoveryTuning.CurrentStuckGraceSeconds.ToString("0.0")
                + "s). Vanilla FindPath's periodic same-target refresh is also held while the body is progressing when the current BaseAI bindings are available; healthy active recovery/door routes no longer expire only because of age, while a routed waypoint with no progress for the shorter route-reset grace is expired immediately for replanning. Combat, follower/urgent movement and strict guard patrol planning keep their existing immediate semantics.");
        }

        /// <summary>
        /// Checked at the top of every hook, so toggling either config entry takes effect without
        /// repatching.
        /// </summary>
        private static bool Active
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// Shared stall threshold for body, waypoint and active-route health. Example: a configured
        /// 1.0 stays 1.0, and an unbound entry gives 1.5.
        /// </summary>
        internal static float CurrentRouteResetGraceSeconds
        {
            get
            {
                return _stalledRouteResetSeconds == null
                    ? 1.5f
                    : Mathf.Max(0.75f, _stalledRouteResetSeconds.Value);
            }
        }

        /// <summary>
        /// Horizontal distance only; height is ignored here and handled separately in
        /// DestinationShift.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Takes the larger of horizontal and vertical change. Example: from (0,0,0) to
        /// (0.3,0.6,0.4), the horizontal distance is 0.5 and the vertical is 0.6, so the shift is
        /// 0.6, which exceeds a 0.5 limit and counts as a new command.
        /// </summary>
        private static float DestinationShift(Vector3 a, Vector3 b)
        {
            return Mathf.Max(DistanceXZ(a, b), Mathf.Abs(a.y - b.y));
        }

        /// <summary>
        /// Returning true runs the original MoveTo and returning false swallows the command. A
        /// command is swallowed only after target, route and path checks pass, and then only when
        /// the body is healthy or an unhealthy retry is still inside its throttle window.
        /// </summary>
        private static bool MoveToPrefix(object __instance, Vector3 __0, float __1, bool __2)
        {
            if (!Active || __instance == null)
            {
                return true;
            }

            object controller;
            if (!EligibleForHealthyReuse(__instance, out controller))
            {
                return true;
            }

            try
            {
                // While a door or recovery route is set, every command passes through untouched.
                if (_doorRouteField.GetValue(__instance) != null
                    || _recoveryRouteField.GetValue(__instance) != null)
                {
                    return true; // door/recovery priority still owns navigation.
                }

                object requestedTargetObject = _requestedTargetField.GetValue(__instance);
                object currentTargetObject = _moveTargetField.GetValue(__instance);
                // Anything other than a boxed Vector3, including null, lets the original run.
                if (!(requestedTargetObject is Vector3))
                {
                    return true;
                }
                Vector3 requestedTarget = (Vector3)requestedTargetObject;
                if (!(currentTargetObject is Vector3))
                {
                    return true;
                }
                Vector3 currentTarget = (Vector3)currentTargetObject;

                // The incoming target is measured against the requested target, not the active
                // move target, so jitter cannot slowly walk the destination away unnoticed.
                float targetShift = DestinationShift(requestedTarget, __0);
                float shiftLimit = Mathf.Max(0.15f, _targetShift.Value);
                if (targetShift > shiftLimit)
                {
                    return true; // materially retarget.
                }

                // The command matches the request, but the active target has drifted from it;
                // letting MoveTo run realigns the two.
                if (DestinationShift(currentTarget, requestedTarget) > shiftLimit)
                {
                    return true; // repair a stale requested-target/route pair.
                }

                float now = Time.time;
                // Health is sampled before the path check. A RouteState is created on first use
                // for this AI.
                bool bodyHealthy = BodyProgressHealthy(__instance);
                RouteState state = States.GetValue(__instance, delegate { return new RouteState(); });

                // The incoming stop distance is passed in, so the check uses the command's current
                // arrival tolerance.
                if (!BasePathCanStillDeliver(__instance, __0, __1))
                {
                    return true; // vanilla path is gone/stale at submission time: refresh now.
                }

                // Healthy case: run and stop changes are applied in place and the original MoveTo
                // is skipped, so the route is not rebuilt.
                if (bodyHealthy)
                {
                    ApplyLiveParameters(__instance, __1, __2);
                    return false;
                }

                // Example with a 1 s interval: with the last retry at 10.0, a command at 10.6 is
                // swallowed, while one at 11.0 passes through and records 11.0.
                float retry = Mathf.Max(0.25f, _unhealthyRetrySeconds.Value);
                if (now - state.LastUnhealthyRetryAt < retry)
                {
                    ApplyLiveParameters(__instance, __1, __2);
                    return false;
                }

                state.LastUnhealthyRetryAt = now;
                return true; // bounded unhealthy refresh.
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Only settler AIs are affected. When returning false, __result supplies FindPath's return
        /// value and the cached m_path stays in use.
        /// </summary>
        private static bool BaseAiFindPathPrefix(BaseAI __instance, Vector3 __0, ref bool __result)
        {
            if (!Active
                || !_baseFindPathReuseBound
                || __instance == null
                || _settlerAiType == null
                || !_settlerAiType.IsInstanceOfType(__instance))
            {
                return true;
            }

            object ai = __instance;
            object controller;
            if (!EligibleForHealthyReuse(ai, out controller))
            {
                return true;
            }

            try
            {
                // The direct casts throw if the field types differ; the catch then lets the
                // original run.
                bool lastPathSucceeded = (bool)_baseLastFindPathResultField.GetValue(__instance);
                Vector3 lastFindPathTarget = (Vector3)_baseLastFindPathTargetField.GetValue(__instance);
                System.Collections.IList path = _basePathField.GetValue(__instance) as System.Collections.IList;
                RouteState state = States.GetValue(ai, delegate { return new RouteState(); });

                // With no successful non-empty path there is nothing to keep, so waypoint tracking
                // is dropped too.
                if (!lastPathSucceeded || path == null || path.Count == 0)
                {
                    state.BasePathTracked = false;
                    return true; // there is no usable cached route to extend.
                }

                float targetShift = DestinationShift(lastFindPathTarget, __0);
                float shiftLimit = Mathf.Max(0.15f, _targetShift.Value);
                if (targetShift > shiftLimit)
                {
                    // The ordinary job genuinely selected another place. Let vanilla rebuild immediately.
                    _baseLastFindPathTimeField.SetValue(__instance, Time.time - 10f);
                    // Recording the refresh time here also starts the throttle window for any
                    // same-target recompute that follows.
                    state.LastBasePathRefreshAt = Time.time;
                    state.BasePathTracked = false;
                    return true;
                }

                // The requested stop distance comes from the settler's own field, because FindPath
                // itself receives only a position.
                float stopDistance = (float)_requestedStopDistanceField.GetValue(ai);
                // This branch fires when the body sits just outside the stop distance without
                // having moved for a second.
                if (TerminalPrecisionStalled(ai, __0, stopDistance))
                {
                    // Last waypoint can exhaust while the body is still permissibly outside the requested
                    // stop distance. Do not pretend that tail path still arrives; refresh at the SAME target
                    // immediately, including the unhealthy retry bound.
                    float retry = Mathf.Max(0.25f, _unhealthyRetrySeconds.Value);
                    // Inside the throttle window the cached result is reported, which is always
                    // true at this point, so no new path is built.
                    if (Time.time - state.LastBasePathRefreshAt < retry)
                    {
                        __result = lastPathSucceeded;
                        return false;
                    }
                    state.LastBasePathRefreshAt = Time.time;
                    state.BasePathTracked = false;
                    _baseLastFindPathTimeField.SetValue(__instance, Time.time - 10f);
                    return true;
                }

                // A waypoint that is approaching, or still within its grace period, is reported as
                // found without a rebuild.
                if (BasePathProgressHealthy(ai, path, state))
                {
                    __result = true;
                    return false;
                }

                // Same destination but the route has gone stale or unhealthy: allow a fresh vanilla path,
                // bounded by the ordinary retry interval so an unreachable target cannot A* every tick.
                float recomputeRetry = Mathf.Max(0.25f, _unhealthyRetrySeconds.Value);
                // Example with a 1 s retry: after a refresh at 20.0, stale checks at 20.4 reuse
                // the old path, and the first check at 21.0 or later rebuilds.
                if (Time.time - state.LastBasePathRefreshAt < recomputeRetry)
                {
                    __result = lastPathSucceeded;
                    return false;
                }
                state.LastBasePathRefreshAt = Time.time;
                state.BasePathTracked = false;
                _baseLastFindPathTimeField.SetValue(__instance, Time.time - 10f);
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Runs before the stock recovery maintenance, so any expiry change made here is what that
        /// maintenance reads.
        /// </summary>
        private static void MaintainRecoveryRoutePrefix(object __instance)
        {
            AdjustActiveRouteLifetime(__instance, _recoveryRouteField, _recoveryExpiresAtField);
        }

        private static void MaintainDoorRoutePrefix(object __instance)
        {
            AdjustActiveRouteLifetime(__instance, _doorRouteField, _doorExpiresAtField);
        }

        /// <summary>
        /// Moves the expiry later while the route progresses, and pulls it to just before now once
        /// progress has stalled. Example with a 1.5 s grace: the healthy expiry is now plus max(2,
        /// 2.5), that is now + 2.5. An earlier expiry is raised to that value and a later one is
        /// left alone.
        /// </summary>
        private static void AdjustActiveRouteLifetime(object ai, FieldInfo routeField, FieldInfo expiresAtField)
        {
            if (!Active
                || !_routeLifetimeBound
                || ai == null
                || routeField == null
                || expiresAtField == null)
            {
                return;
            }
            // With a hostile target present, route expiry is left as stock.
            if (HasHostileTarget(ai))
            {
                return; // combat escape priority retains the exact stock active-route cleanup.
            }

            try
            {
                object route = routeField.GetValue(ai);
                if (route == null)
                {
                    return;
                }

                float now = Time.time;
                float expiresAt = (float)expiresAtField.GetValue(route);
                if (RouteProgressHealthy(ai))
                {
                    // Healthy recovery/door passage is not "expired" merely because of its age.
                    // Keep renewing while the body is legitimately progressing.
                    float healthyExpiry = now + Mathf.Max(2f, CurrentRouteResetGraceSeconds + 1f);
                    if (expiresAt < healthyExpiry)
                    {
                        expiresAtField.SetValue(route, healthyExpiry);
                    }
                }
                else
                {
                    // An active waypoint whose progress has already been unhealthy for the normal
                    // reset grace must not ride to the end of its old absolute lifetime. Expire the
                    // unhealthy route so that stock cleanup can select a fresh route now.
                    float progressTime = (float)_progressTimeField.GetValue(ai);
                    // The stall branch needs a recorded progress time at least one grace old. The
                    // last condition skips routes that have already expired, so their expiry is
                    // never rewritten.
                    if (progressTime > 0f
                        && now - progressTime >= CurrentRouteResetGraceSeconds
                        && expiresAt > now - 0.01f)
                    {
                        expiresAtField.SetValue(route, now - 0.01f);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every reason to refuse returns false before any state is touched. Any reflection failure
        /// also counts as ineligible, so the stock path handles it.
        /// </summary>
        private static bool EligibleForHealthyReuse(object ai, out object controller)
        {
            controller = null;
            if (ai == null)
            {
                return false;
            }
            // A static flag from the guard patrol tuning. While it is set, no AI is eligible for
            // reuse.
            if (GuardPatrolRoutingTuning.StrictPatrolPlannerScope)
            {
                return false;
            }

            try
            {
                // The hostile-target check comes first; a navigation override also disables reuse.
                if (HasHostileTarget(ai) || (bool)_navigationOverrideField.GetValue(ai))
                {
                    return false;
                }

                controller = _controllerField != null
                    ? _controllerField.GetValue(ai)
                    : null;
                if (controller == null || CivilianPaceTuning.RecoveryMustStayImmediate(controller))
                {
                    return false; // combat/follow/urgent categories keep their existing behaviour.
                }
                if ((bool)_holdPositionField.GetValue(ai))
                {
                    return false; // explicit controlled stop is already an exact hold.
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the cached path still looks usable. Otherwise it returns true only if
        /// the body is already close enough to the target. Example with a 0.5 stop distance and no
        /// path: a body 0.55 m away gives 0.55 ≤ 0.6, true; at 1.0 m it is false, and MoveTo
        /// rebuilds.
        /// </summary>
        private static bool BasePathCanStillDeliver(object ai, Vector3 target, float stopDistance)
        {
            if (!_baseFindPathReuseBound || _basePathField == null || ai == null)
            {
                return true;
            }
            try
            {
                System.Collections.IList path = _basePathField.GetValue(ai) as System.Collections.IList;
                if (path != null && path.Count > 0 && !TerminalPrecisionStalled(ai, target, stopDistance))
                {
                    return true;
                }

                // An AI that is not a Component cannot be measured, so the path is assumed
                // deliverable.
                Component aiComponent = ai as Component;
                if (aiComponent == null)
                {
                    return true;
                }

                // With no usable path, reuse only counts as delivering when the agent is already
                // within the stop distance of the target.
                float arrivalDistance = DistanceXZ(aiComponent.transform.position, target);
                float effectiveStop = Mathf.Max(0.05f, stopDistance);
                return arrivalDistance <= effectiveStop + 0.1f;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Tracks the distance from the body to the path's first waypoint. Example: tracking starts
        /// at 4.0 m. Reaching 3.7 m beats the best by 0.3 m, which is over 0.25, so it counts as
        /// progress and restarts the clock. Hovering near 3.8 m past the grace period makes the
        /// path unhealthy.
        /// </summary>
        private static bool BasePathProgressHealthy(object ai, System.Collections.IList path, RouteState state)
        {
            if (path == null || path.Count == 0 || state == null)
            {
                return false;
            }

            try
            {
                object first = path[0];
                Vector3 waypoint;
                if (first is Vector3)
                {
                    waypoint = (Vector3)first;
                }
                else
                {
                    // A non-Vector3 path element cannot be measured, so body movement decides
                    // instead.
                    return BodyProgressHealthy(ai);
                }

                Component aiComponent = ai as Component;
                if (aiComponent == null)
                {
                    return BodyProgressHealthy(ai);
                }

                float now = Time.time;
                float distance = DistanceXZ(aiComponent.transform.position, waypoint);
                // Tracking restarts on a new waypoint, a changed count or a first sample, and the
                // new waypoint gets a fresh grace period.
                if (!state.BasePathTracked
                    || state.BasePathCount != path.Count
                    || DestinationShift(state.BasePathPoint, waypoint) > 0.15f)
                {
                    state.BasePathTracked = true;
                    state.BasePathCount = path.Count;
                    state.BasePathPoint = waypoint;
                    state.BasePathBestDistance = distance;
                    state.BasePathProgressAt = now;
                    return true;
                }

                if (state.BasePathBestDistance - distance > 0.25f)
                {
                    state.BasePathBestDistance = distance;
                    state.BasePathProgressAt = now;
                    return true;
                }
                // A waypoint held for more than the configured route-reset grace is unhealthy even if this
                // is the first body-movement sample checked after a health hold.
                return state.BasePathProgressAt > 0f
                    && now - state.BasePathProgressAt < CurrentRouteResetGraceSeconds;
            }
            catch
            {
                return BodyProgressHealthy(ai);
            }
        }

        /// <summary>
        /// Uses the AI's own _progressTime rather than RouteState, because door and recovery routes
        /// are driven by the AI's own waypoint logic.
        /// </summary>
        private static bool RouteProgressHealthy(object ai)
        {
            try
            {
                float progressTime = (float)_progressTimeField.GetValue(ai);
                return progressTime > 0f
                    && Time.time - progressTime < CurrentRouteResetGraceSeconds;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A path-failing flag overrides movement. Otherwise the result is whether the body moved
        /// within the route-reset grace, as judged by NormalJobRecoveryTuning.
        /// </summary>
        private static bool BodyProgressHealthy(object ai)
        {
            try
            {
                if ((bool)_pathFailingField.GetValue(ai))
                {
                    return false;
                }
                return NormalJobRecoveryTuning.BodyRecentlyMoved(ai, CurrentRouteResetGraceSeconds);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only inside a narrow band around the target, and only when the body has not moved
        /// for 1 s. Example: a 0.5 stop distance gives a band of (0.6, 3.0] m, and a 2.0 stop
        /// distance gives (2.1, 4.0] m.
        /// </summary>
        private static bool TerminalPrecisionStalled(object ai, Vector3 target, float stopDistance)
        {
            if (ai == null)
            {
                return false;
            }
            Component aiComponent = ai as Component;
            if (aiComponent == null)
            {
                return false;
            }

            float effectiveStop = Mathf.Max(0.05f, stopDistance);
            float distance = DistanceXZ(aiComponent.transform.position, target);
            if (distance <= effectiveStop + 0.1f)
            {
                return false; // normal exact/nearby arrival.
            }
            // Only a local failure is responsible; do not steer every distant empty-path command.
            if (distance > Mathf.Max(3f, effectiveStop + 2f))
            {
                return false;
            }
            return !NormalJobRecoveryTuning.BodyRecentlyMoved(ai, 1f);
        }

        /// <summary>
        /// Writes both the requested and the active copies, so a new run flag or stop distance
        /// takes effect at once without the original MoveTo. It also clears the hold flag.
        /// </summary>
        private static void ApplyLiveParameters(object ai, float stopDistance, bool run)
        {
            _requestedStopDistanceField.SetValue(ai, stopDistance);
            _requestedRunField.SetValue(ai, run);
            _stopDistanceField.SetValue(ai, stopDistance);
            _runField.SetValue(ai, run);
            _holdPositionField.SetValue(ai, false);
        }

        /// <summary>
        /// Stamps both throttles and the waypoint clock with the current time, so the wait itself
        /// does not count as a stall. No immediate retry or recompute happens during it.
        /// </summary>
        internal static void PauseForIntentionalWait(object ai)
        {
            if (!Active || ai == null)
            {
                return;
            }
            try
            {
                float now = Time.time;
                RouteState state = States.GetValue(ai, delegate { return new RouteState(); });
                state.LastUnhealthyRetryAt = now;
                state.LastBasePathRefreshAt = now;
                if (state.BasePathTracked)
                {
                    state.BasePathProgressAt = now;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the cached path, back-dates the last find time and marks the last result as
        /// failed. The next FindPath prefix then passes straight through to a fresh build. Stamping
        /// _progressTime with now gives the new route a full grace before it can be judged stalled.
        /// </summary>
        internal static void ResumeAfterIntentionalWait(object ai)
        {
            if (!Active || ai == null)
            {
                return;
            }
            try
            {
                RouteState state = States.GetValue(ai, delegate { return new RouteState(); });
                state.LastUnhealthyRetryAt = 0f;
                state.LastBasePathRefreshAt = 0f;
                state.BasePathTracked = false;
                if (_basePathField != null)
                {
                    System.Collections.IList path = _basePathField.GetValue(ai) as System.Collections.IList;
                    if (path != null)
                    {
                        path.Clear();
                    }
                }
                if (_baseLastFindPathTimeField != null)
                {
                    _baseLastFindPathTimeField.SetValue(ai, Time.time - 10f);
                }
                if (_baseLastFindPathResultField != null)
                {
                    _baseLastFindPathResultField.SetValue(ai, false);
                }
                if (_progressTimeField != null)
                {
                    _progressTimeField.SetValue(ai, Time.time);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls the AI's parameterless hostile check. A non-bool result or an exception counts as
        /// no hostile target.
        /// </summary>
        private static bool HasHostileTarget(object ai)
        {
            try
            {
                object value = _hasHostileTargetMethod.Invoke(ai, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }
    }
}
