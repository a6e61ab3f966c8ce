/*
 * Patches the settler AI through Harmony in two independent ways, binding every target by
 * reflection in Initialize and skipping the patch when a binding is missing.
 * FullDistanceSimulationTuning makes SettlerSimulation.Watched report true, so the unwatched
 * branch is never taken while its patch is active. GuardPatrolRoutingTuning prefixes the
 * controller's GoTo: a call whose kind converts to 1 opens a per-thread scope. Any MoveTo that
 * runs on that thread while the scope is open then asks TryBeginRecoveryRoute for a route, with
 * TryRouteShortOf forced to fail. If no route starts, the AI is stopped and retried 0.85 seconds
 * later. Per-GameObject PatrolState keeps the current target and the last progress point, which
 * decides when the controller's stuck timers are reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex {
    // Removes Solbero's watched/unwatched reduced-simulation split so loaded
    // settlers always use normal path/recovery movement.
    internal static class FullDistanceSimulationTuning {
        /// <summary>
        /// Stays null until Initialize runs, which is why the calls below use the null-conditional
        /// form.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Set only after Harmony.Patch returns without throwing, so WatchedPrefix never overrides
        /// Watched for a patch that failed to install.
        /// </summary>
        private static bool _active;

        internal static void Initialize(ManualLogSource log, Harmony harmony) {
            _log = log;
            try {
                // Both lookups go by name. A missing type or method yields null rather than an
                // exception, and the null check below turns that into a warning.
                Type simulationType = AccessTools.TypeByName("Solbero.SettlerSimulation");
                MethodInfo watchedMethod = simulationType != null ? AccessTools.Method(simulationType, "Watched", null, null) : null;
                // The prefix assigns a bool to __result, so a Watched with any other return type
                // is rejected before patching.
                if (watchedMethod == null || watchedMethod.ReturnType != typeof(bool)) {
                    _log?.LogWarning("[FULL-DISTANCE-AI] SettlerSimulation.Watched binding unavailable; Solbero's stock 32m/44m watched/unwatched split remains active.");
                    return;
                }
                // Harmony runs higher-priority prefixes first. At 800 this one runs ahead of
                // prefixes at the default 400, and returning false skips the rest of them and the
                // original method.
                harmony.Patch(watchedMethod, prefix: new HarmonyMethod(typeof(FullDistanceSimulationTuning), nameof(WatchedPrefix), null) { priority = 800 });
                _active = true;
                if (_log != null) {
                    VerboseLogBridge.LogVerbose(_log, "[FULL-DISTANCE-AI] Removed Solbero's hard-coded 32m/44m reduced-simulation split. Loaded settlers now use normal path/recovery movement at every player distance; Valheim zone unloading and network ownership are unchanged.");
                }
            } catch (Exception ex) {
                // A throw from Harmony.Patch lands here, so _active stays false and Watched keeps
                // running unmodified.
                _active = false;
                _log?.LogWarning("[FULL-DISTANCE-AI] Setup failed; Solbero's stock watched/unwatched movement remains active. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// While active, it writes true into the result and returns false so that Harmony skips the
        /// original Watched. Every caller therefore sees the watched case. When inactive, it
        /// returns true and the original runs.
        /// </summary>
        private static bool WatchedPrefix(ref bool __result) {
            if (!_active) {
                return true;
            }
            __result = true;
            return false;
        }
    }

    // Guards walking a patrol route only accept complete physical routes; partial
    // routes are rejected and the guard holds and retries instead.
    internal static class GuardPatrolRoutingTuning {
        private static ManualLogSource _log;
        /// <summary>
        /// Read on every call through Active, so a change to the config value takes effect without
        /// re-patching.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static Type _controllerType;
        private static Type _aiType;
        /// <summary>
        /// The five stuck/still fields are optional. The completeness check below does not cover
        /// them, and ResetPatrolRescueBaseline silently does nothing if any of them is unbound.
        /// </summary>
        private static FieldInfo _controllerAiField;
        private static FieldInfo _controllerStuckFromField;
        private static FieldInfo _controllerStuckSinceField;
        private static FieldInfo _controllerStuckBestField;
        private static FieldInfo _controllerStillFromField;
        private static FieldInfo _controllerStillSinceField;
        private static FieldInfo _recoveryRouteField;
        private static FieldInfo _nextRecoveryRouteSearchField;
        private static MethodInfo _goToMethod;
        private static MethodInfo _moveToMethod;
        private static MethodInfo _tryBeginRecoveryRouteMethod;
        private static MethodInfo _tryRouteShortOfMethod;
        private static MethodInfo _clearMoveMethod;
        /// <summary>
        /// Per-thread flag that is true only between a patrol-kind GoToPrefix and its GoToPostfix.
        /// MoveToPostfix reads it to act only on moves made during a patrol GoTo on the same
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static bool _patrolGoToScope;
        /// <summary>
        /// Per-thread flag that is set only around the TryBeginRecoveryRoute invocation in
        /// MoveToPostfix. While it is set, TryRouteShortOfPrefix makes TryRouteShortOf fail.
        /// </summary>
        [ThreadStatic]
        private static bool _strictPlannerScope;

        /// <summary>
        /// Keyed by GameObject instance ID. GoToPrefix keys by the AI component's GameObject and
        /// MoveToPostfix by the patched AI instance's GameObject, so they share one entry per
        /// settler. Entries are only added or updated here.
        /// </summary>
        private static readonly Dictionary<int, PatrolState> Patrols = new Dictionary<int, PatrolState>();
        /// <summary>
        /// Holds the next unscaledTime at which a settler may log again. LogRoute and LogProblem
        /// share it, so either message suppresses the other for 4 seconds.
        /// </summary>
        private static readonly Dictionary<int, float> LogAfter = new Dictionary<int, float>();

        internal static bool StrictPatrolPlannerScope {
            get {
                return _strictPlannerScope;
            }
        }

        /// <summary>
        /// Requires both the plugin-wide switch and this feature's config entry to be present and
        /// true.
        /// </summary>
        private static bool Active {
            get {
                return Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;
            }
        }

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony) {
            _log = log;
            // Bound before the type checks, so the config entry exists even when the patches are
            // never installed.
            _enabled = config.Bind<bool>("Movement", "GuardPatrolStrictRouting", true, "Guards walking a patrol route request a complete physical route immediately. If only a partial route is available, they wait/retry instead of walking to a wall and recovering only after getting stuck.");
            _controllerType = AccessTools.TypeByName("Solbero.SettlerController");
            _aiType = AccessTools.TypeByName("Solbero.SettlerAI");
            if (_controllerType == null || _aiType == null) {
                _log.LogWarning("[PATROL-ROUTE] SettlerController/SettlerAI not found; strict patrol routing disabled.");
                return;
            }
            _controllerAiField = AccessTools.Field(_controllerType, "_ai");
            _controllerStuckFromField = AccessTools.Field(_controllerType, "_stuckFrom");
            _controllerStuckSinceField = AccessTools.Field(_controllerType, "_stuckSince");
            _controllerStuckBestField = AccessTools.Field(_controllerType, "_stuckBest");
            _controllerStillFromField = AccessTools.Field(_controllerType, "_stillFrom");
            _controllerStillSinceField = AccessTools.Field(_controllerType, "_stillSince");
            _recoveryRouteField = AccessTools.Field(_aiType, "_recoveryRoute");
            _nextRecoveryRouteSearchField = AccessTools.Field(_aiType, "_nextRecoveryRouteSearch");
            _clearMoveMethod = AccessTools.Method(_aiType, "ClearMove", Type.EmptyTypes, null);
            _moveToMethod = AccessTools.Method(_aiType, "MoveTo", new Type[] { typeof(Vector3), typeof(float), typeof(bool) }, null);
            _tryBeginRecoveryRouteMethod = AccessTools.Method(_aiType, "TryBeginRecoveryRoute", new Type[] { typeof(bool) }, null);
            // GoTo may have overloads. The first instance method matching the exact six-parameter
            // shape (Vector3, float, bool, any enum, string, string) is taken.
            foreach (MethodInfo method in _controllerType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
                if (!string.Equals(method.Name, "GoTo", StringComparison.Ordinal)) {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 6 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType == typeof(float) && parameters[2].ParameterType == typeof(bool) && parameters[3].ParameterType.IsEnum && parameters[4].ParameterType == typeof(string) && parameters[5].ParameterType == typeof(string)) {
                    _goToMethod = method;
                    break;
                }
            }
            foreach (MethodInfo method in _aiType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
                if (!string.Equals(method.Name, "TryRouteShortOf", StringComparison.Ordinal)) {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                // The second parameter must be ref List<Vector3>, which matches the ref __1 that
                // TryRouteShortOfPrefix assigns.
                if (method.ReturnType == typeof(bool) && parameters.Length == 2 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType == typeof(List<Vector3>).MakeByRefType()) {
                    _tryRouteShortOfMethod = method;
                    break;
                }
            }
            // Patching goes ahead only if every member used on the hot path is bound. The optional
            // stuck fields and _nextRecoveryRouteSearchField are not part of this check.
            if (_goToMethod == null || _moveToMethod == null || _tryBeginRecoveryRouteMethod == null || _tryRouteShortOfMethod == null || _clearMoveMethod == null || _controllerAiField == null || _recoveryRouteField == null) {
                _log.LogWarning("[PATROL-ROUTE] Exact Solbero patrol movement bindings incomplete; strict patrol routing disabled.");
                return;
            }
            // The prefix runs early (800) and the postfix late (0), so the scope flag wraps other
            // patches' prefixes and postfixes on GoTo as well.
            harmony.Patch(_goToMethod,
                prefix: new HarmonyMethod(typeof(GuardPatrolRoutingTuning), nameof(GoToPrefix), null) { priority = 800 },
                postfix: new HarmonyMethod(typeof(GuardPatrolRoutingTuning), nameof(GoToPostfix), null) { priority = 0 });
            harmony.Patch(_moveToMethod,
                postfix: new HarmonyMethod(typeof(GuardPatrolRoutingTuning), nameof(MoveToPostfix), null) { priority = 0 });
            harmony.Patch(_tryRouteShortOfMethod,
                prefix: new HarmonyMethod(typeof(GuardPatrolRoutingTuning), nameof(TryRouteShortOfPrefix), null) { priority = 800 });
            VerboseLogBridge.LogVerbose(_log, "[PATROL-ROUTE] Guard patrol strict routing enabled: PatrolPost movement requests a complete physical route immediately; partial/pulled-back patrol routes are rejected so guards do not walk to a wall before finding the doorway. Changing patrol post resets Solbero's long-term stuck-rescue baseline, and meaningful body progress on the same patrol leg keeps that 60s rescue baseline fresh so a healthy curved route cannot be falsely carried back to the Frithstone.");
        }

        /// <summary>
        /// Harmony passes the first GoTo argument as __0 (the target) and the fourth as __3 (the
        /// kind enum). __state carries the caller's scope value into GoToPostfix so that nested
        /// GoTo calls restore it.
        /// </summary>
        private static void GoToPrefix(object __instance, Vector3 __0, object __3, out bool __state) {
            __state = _patrolGoToScope;
            // A non-patrol GoTo clears the scope for its own duration. This stops a MoveTo nested
            // under it from being treated as patrol movement.
            if (!Active || __instance == null || !IsPatrolKind(__3)) {
                _patrolGoToScope = false;
                return;
            }
            _patrolGoToScope = true;
            object ai = null;
            try {
                // If the reflection read throws, ai stays null and the prefix returns after
                // opening the scope, without touching PatrolState.
                ai = _controllerAiField.GetValue(__instance);
            } catch {
            }
            Component aiComponent = ai as Component;
            if (aiComponent == null) {
                return;
            }
            int id = aiComponent.gameObject.GetInstanceID();
            float now = Time.unscaledTime;
            PatrolState state;
            // First patrol GoTo for this settler. The state starts at the current position, and
            // the controller's stuck timers and the AI's recovery-search time are reset so that
            // earlier movement does not count against the new leg.
            if (!Patrols.TryGetValue(id, out state) || state == null) {
                state = new PatrolState {
                    Target = __0,
                    LastRescueProgressPosition = aiComponent.transform.position,
                    HasRescueProgressPosition = true,
                    RetryAfter = 0f,
                    LastSeen = now
                };
                Patrols[id] = state;
                ResetPatrolRescueBaseline(__instance);
                ResetRecoveryRouteSearch(ai);
                return;
            }
            // Only horizontal distance counts. 0.5625 is 0.75 squared, so moving the target from
            // (0,0,0) to (1,0,0) gives 1 > 0.5625 and is treated as a new patrol post. A move to
            // (0.5,3,0) gives 0.25 and is not.
            Vector3 targetDelta = state.Target - __0;
            targetDelta.y = 0f;
            if (targetDelta.sqrMagnitude > 0.5625f) {
                state.Target = __0;
                state.LastRescueProgressPosition = aiComponent.transform.position;
                state.HasRescueProgressPosition = true;
                // A new post also clears any pending retry hold, so the next MoveToPostfix
                // searches immediately.
                state.RetryAfter = 0f;
                ResetPatrolRescueBaseline(__instance);
                ResetRecoveryRouteSearch(ai);
            }
            Vector3 position = aiComponent.transform.position;
            // Progress counts once the body has moved at least 0.75 units horizontally from the
            // last progress point. For example, going from (0,0,0) to (0.6,0,0.6) is about 0.85
            // units, so the point is moved and the stuck timers are reset again.
            if (!state.HasRescueProgressPosition || DistanceXZ(state.LastRescueProgressPosition, position) >= 0.75f) {
                state.LastRescueProgressPosition = position;
                state.HasRescueProgressPosition = true;
                ResetPatrolRescueBaseline(__instance);
            }
            state.LastSeen = now;
        }

        /// <summary>
        /// Writes 0 into the AI's next-search time. This presumably lets the next recovery route
        /// search run at once. Errors from the write are swallowed.
        /// </summary>
        private static void ResetRecoveryRouteSearch(object ai) {
            if (_nextRecoveryRouteSearchField == null) {
                return;
            }
            try {
                _nextRecoveryRouteSearchField.SetValue(ai, 0f);
            } catch {
            }
        }

        private static float DistanceXZ(Vector3 a, Vector3 b) {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Restores the scope saved by GoToPrefix instead of clearing it, so an outer patrol GoTo
        /// keeps its scope after an inner call returns.
        /// </summary>
        private static void GoToPostfix(bool __state) {
            _patrolGoToScope = __state;
        }

        /// <summary>
        /// Acts only when MoveTo runs on the thread of a patrol GoTo. Harmony passes the MoveTo
        /// arguments as __0 to __2, and only the target __0 is used.
        /// </summary>
        private static void MoveToPostfix(object __instance, Vector3 __0, float __1, bool __2) {
            if (!Active || !_patrolGoToScope || __instance == null) {
                return;
            }
            Component component = __instance as Component;
            if (component == null) {
                return;
            }
            int id = component.gameObject.GetInstanceID();
            float now = Time.unscaledTime;
            PatrolState state;
            if (!Patrols.TryGetValue(id, out state) || state == null) {
                state = new PatrolState {
                    Target = __0,
                    LastRescueProgressPosition = component.transform.position,
                    HasRescueProgressPosition = true,
                    RetryAfter = 0f,
                    LastSeen = now
                };
                Patrols[id] = state;
            }
            // Only the target and LastSeen are refreshed here. The progress point and stuck-timer
            // resets are left to GoToPrefix.
            state.Target = __0;
            state.LastSeen = now;
            try {
                // If a recovery route is already present, the AI is left to follow it. A failed
                // read falls through to a new search.
                if (_recoveryRouteField.GetValue(__instance) != null) {
                    return;
                }
            } catch {
            }
            // During the retry window each patrol MoveTo is immediately undone by HoldPatrol, so
            // the settler stands still instead of walking.
            if (now < state.RetryAfter) {
                HoldPatrol(__instance);
                return;
            }
            bool started = false;
            bool previousScope = _strictPlannerScope;
            // The previous value is saved and restored in finally, so the flag is cleared even
            // when the invoke throws.
            _strictPlannerScope = true;
            try {
                object result = _tryBeginRecoveryRouteMethod.Invoke(__instance, new object[] { true });
                // Only a boxed true counts as started. A null or non-bool result, or an exception,
                // leaves started false and leads to a hold.
                started = result is bool begun && begun;
            } catch (TargetInvocationException ex) {
                LogProblem(id, "strict patrol route search threw; holding this patrol attempt. ", ex.InnerException ?? ex);
            } catch (Exception ex) {
                LogProblem(id, "strict patrol route search threw; holding this patrol attempt. ", ex);
            } finally {
                _strictPlannerScope = previousScope;
            }
            if (started) {
                LogRoute(id, component, __0, "started a complete patrol route");
                return;
            }
            // Retry times are in unscaledTime. A failure at 10.0 holds every patrol MoveTo until
            // 10.85, and then the search runs again.
            state.RetryAfter = now + 0.85f;
            HoldPatrol(__instance);
            LogRoute(id, component, __0, "found no complete patrol route yet; holding instead of walking a partial route into a wall");
        }

        /// <summary>
        /// Harmony maps the second parameter by position to __1. Inside the strict scope the route
        /// is nulled and false is returned without running the original, so no partial route is
        /// produced.
        /// </summary>
        private static bool TryRouteShortOfPrefix(ref List<Vector3> __1, ref bool __result) {
            if (!Active || !_strictPlannerScope) {
                return true;
            }
            __1 = null;
            __result = false;
            return false;
        }

        /// <summary>
        /// Moves the controller's stuck and still origins to the current position with the current
        /// Time.time. The best-progress value is set to float.MaxValue so that any later
        /// measurement counts as an improvement. Any unbound field makes this a no-op.
        /// </summary>
        private static void ResetPatrolRescueBaseline(object controller) {
            if (controller == null || _controllerStuckFromField == null || _controllerStuckSinceField == null || _controllerStuckBestField == null || _controllerStillFromField == null || _controllerStillSinceField == null) {
                return;
            }
            Component component = controller as Component;
            if (component == null) {
                return;
            }
            try {
                Vector3 position = component.transform.position;
                // Uses scaled Time.time, unlike the patrol state's unscaledTime, so the values
                // written are in the same clock as the Time.time used here.
                float time = Time.time;
                _controllerStuckFromField.SetValue(controller, position);
                _controllerStuckBestField.SetValue(controller, float.MaxValue);
                _controllerStuckSinceField.SetValue(controller, time);
                _controllerStillFromField.SetValue(controller, position);
                _controllerStillSinceField.SetValue(controller, time);
            } catch {
            }
        }

        /// <summary>
        /// Cancels the AI's current move through ClearMove and also calls StopMoving when the
        /// object is a BaseAI. Each step swallows its own exception.
        /// </summary>
        private static void HoldPatrol(object ai) {
            try {
                _clearMoveMethod.Invoke(ai, null);
            } catch {
            }
            BaseAI baseAi = ai as BaseAI;
            if (baseAi != null) {
                try {
                    baseAi.StopMoving();
                } catch {
                }
            }
        }

        /// <summary>
        /// Converts the enum argument to int and accepts only 1. A null kind, or a value that
        /// cannot be converted, counts as not patrol.
        /// </summary>
        private static bool IsPatrolKind(object kind) {
            if (kind == null) {
                return false;
            }
            try {
                return Convert.ToInt32(kind) == 1;
            } catch {
                return false;
            }
        }

        private static void LogRoute(int id, Component component, Vector3 target, string message) {
            if (_log == null || component == null) {
                return;
            }
            float now = Time.unscaledTime;
            float after;
            if (LogAfter.TryGetValue(id, out after) && now < after) {
                return;
            }
            // Each settler logs at most once per 4 seconds of unscaled time, whichever of the two
            // log methods fires first.
            LogAfter[id] = now + 4f;
            VerboseLogBridge.LogVerbose(_log, "[PATROL-ROUTE] " + component.gameObject.name + " " + message + " toward " + target.x.ToString("0.0") + "," + target.y.ToString("0.0") + "," + target.z.ToString("0.0") + ".");
        }

        private static void LogProblem(int id, string message, Exception ex) {
            if (_log == null) {
                return;
            }
            float now = Time.unscaledTime;
            float after;
            if (LogAfter.TryGetValue(id, out after) && now < after) {
                return;
            }
            LogAfter[id] = now + 4f;
            _log.LogWarning("[PATROL-ROUTE] " + message + ex.GetType().Name + ": " + ex.Message);
        }

        /// <summary>
        /// Per-settler record shared by GoToPrefix and MoveToPostfix. RetryAfter and LastSeen are
        /// unscaledTime values.
        /// </summary>
        private sealed class PatrolState {
            internal Vector3 Target;
            /// <summary>
            /// Horizontal anchor for the 0.75-unit progress check in GoToPrefix.
            /// </summary>
            internal Vector3 LastRescueProgressPosition;
            internal bool HasRescueProgressPosition;
            internal float RetryAfter;
            internal float LastSeen;
        }
    }
}
