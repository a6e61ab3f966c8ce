/*
 * Decides, per settler, whether movement runs or walks by patching the game's settler movement
 * queries with Harmony. Initialize binds two config entries, resolves the settler types by
 * reflection and installs four kinds of patch: a GoTo prefix that marks urgent calls for the
 * current frame, an AllowCivilRun prefix that picks run or walk when a trip starts, a
 * ShouldForceWalk postfix that forces walking near the trip's ends, and meal/seat routine hooks
 * that keep a nesting count. All of these share one PaceState per settler. Both deciding patches
 * check needs trips first, then direct storage trips, then ordinary requested-run trips.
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
    /// <summary>
    /// Paces ordinary requested-run settler trips. Trips shorter than the
    /// configured threshold walk the whole way. Longer trips walk the first
    /// 2 m, run the middle and walk the final 3 m. Urgent/combat movement,
    /// sneaking and followers keep stock pacing.
    /// </summary>
    internal static class CivilianPaceTuning
    {
        /// <summary>
        /// Per-settler bookkeeping with three separate trip records: the ordinary requested-run
        /// trip, the direct storage trip set from outside through NoteDirectStorageTrip, and the
        /// meal/seat needs trip.
        /// </summary>
        private sealed class PaceState
        {
            /// <summary>
            /// Last destination passed to AllowCivilRun. If a new destination is more than
            /// TargetShiftReset away from it, a new trip begins.
            /// </summary>
            internal Vector3 Target;

            /// <summary>
            /// Position when the trip began. The walk-out phase is measured from here as a straight
            /// XZ distance, not along the path.
            /// </summary>
            internal Vector3 Start;

            /// <summary>
            /// Time.time of the last AllowCivilRun query. Once this is older than
            /// ActiveStateSeconds, the trip is stale and the next query starts a new one.
            /// </summary>
            internal float LastTouched;

            internal bool Active;

            /// <summary>
            /// Fixed once when the trip starts, from the distance at that moment. It is not
            /// re-evaluated as the settler closes in.
            /// </summary>
            internal bool LongTrip;

            /// <summary>
            /// Destination of the most recent GoTo call. AllowCivilRunPrefix treats it as urgent
            /// only when its own target is within 0.25 m of this point.
            /// </summary>
            internal Vector3 UrgentTarget;

            /// <summary>
            /// Mirrors the ordinary trip fields, but these are written by NoteDirectStorageTrip
            /// rather than by the AllowCivilRun patch.
            /// </summary>
            internal bool DirectStorageActive;
            internal Vector3 DirectStorageTarget;
            internal Vector3 DirectStorageStart;
            internal float DirectStorageLastTouched;
            internal bool DirectStorageLongTrip;

            /// <summary>Depth of nested meal/seat routine calls currently running for this settler.</summary>
            internal int NeedsScopeDepth;

            /// <summary>Whether a needs-scoped run/walk decision has been made.</summary>
            internal bool NeedsPaceActive;

            /// <summary>Destination for the current needs trip.</summary>
            internal Vector3 NeedsTarget;

            /// <summary>Time of the last needs-scoped movement query.</summary>
            internal float NeedsLastTouched;

            /// <summary>Frame of the last urgent/combat GoTo call.</summary>
            internal int UrgentFrame = -1;

            /// <summary>
            /// Reused by NeedsRemainingPath for every planned-path query on this settler. It is
            /// cleared before each use, so its contents are only valid right after a query.
            /// </summary>
            internal readonly List<Vector3> NeedsPathScratch = new List<Vector3>(32);
        }

        /// <summary>
        /// Keyed by the settler object itself, so each entry lives only as long as its settler and
        /// nothing has to remove it.
        /// </summary>
        private static readonly ConditionalWeakTable<object, PaceState> States = new ConditionalWeakTable<object, PaceState>();
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _minimumTripToRun;
        private static ManualLogSource _log;
        /// <summary>
        /// These stay null when a lookup fails. Every reader checks for null or goes through
        /// ReadBool/RoleName, which return false or empty instead.
        /// </summary>
        private static Type _settlerType;
        private static PropertyInfo _currentRoleProperty;
        private static PropertyInfo _isSneakingProperty;
        private static PropertyInfo _threatMovementProperty;
        private static MethodInfo _goToMethod;

        // Remaining-path reads use the private planned path without copying it;
        // every target is verified so a stale plan falls back to straight-line.
        private const float WalkOutDistance = 2f;

        /// <summary>
        /// Length of the final walking stretch of a long trip, measured as straight-line XZ
        /// distance to the target.
        /// </summary>
        private const float WalkInDistance = 3f;

        /// <summary>
        /// A target that moves further than this counts as a new trip. The same limit decides
        /// whether a planned path still matches the queried target.
        /// </summary>
        private const float TargetShiftReset = 1.5f;

        /// <summary>
        /// How long a trip record stays valid after its last query before it is ignored or
        /// restarted.
        /// </summary>
        private const float ActiveStateSeconds = 2.5f;

        /// <summary>
        /// Meal and seat trips run while more than this much planned path
        /// remains, then walk the rest.
        /// </summary>
        private const float NeedsWalkInDistance = 20f;

        /// <summary>
        /// ShouldForceWalkPostfix applies needs pacing only if AllowCivilRun was queried for a
        /// needs trip within this many seconds.
        /// </summary>
        private const float NeedsStateSeconds = 0.8f;

        /// <summary>
        /// _settler field of the meal routine, used to find the settler that owns a patched
        /// MealTick call.
        /// </summary>
        private static FieldInfo _mealSettlerField;

        private static FieldInfo _seatSettlerField;

        /// <summary>
        /// Settler's _ai field, whose value is passed to CollectPlannedPath.
        /// </summary>
        private static FieldInfo _settlerAiField;

        private static MethodInfo _collectPlannedPathMethod;

        /// <summary>
        /// Binds the config entries before anything else, so Active works even if the type lookups
        /// below fail.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind(
                "Movement",
                "NaturalJobPacing",
                true,
                "Use walk -> run -> walk pacing for ordinary requested-run settler work. Urgent/combat movement and follower player-pacing keep Solbero's stock behavior.");
            _minimumTripToRun = config.Bind(
                "Movement",
                "NaturalJobRunThreshold",
                5f,
                "Minimum initial XZ trip distance in metres before ordinary requested-run work uses walk -> run -> walk pacing. Shorter trips walk the whole way. Default 5m.");

            // If the settler type is missing, no patches are installed and the reflection fields
            // stay null.
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            if (_settlerType == null)
            {
                _log.LogWarning("[PACE] Could not find Solbero.SettlerController; natural job pacing disabled.");
                return;
            }

            _currentRoleProperty = AccessTools.Property(_settlerType, "CurrentRole");
            _isSneakingProperty = AccessTools.Property(_settlerType, "IsSneaking");
            _threatMovementProperty = AccessTools.Property(_settlerType, "ThreatMovement");
            // The first parameter arrives in the prefix as the requested-run flag (__0) and the
            // second as the target (__1).
            MethodInfo allowRunMethod = AccessTools.Method(
                _settlerType,
                "AllowCivilRun",
                new[] { typeof(bool), typeof(Vector3) });
            MethodInfo forceWalkGetter = AccessTools.Property(_settlerType, "ShouldForceWalk")?.GetGetMethod(true);
            Type workType = AccessTools.TypeByName("Solbero.SettlerWork");
            Type targetKindType = workType != null
                ? workType.GetNestedType("TargetKind", BindingFlags.Public | BindingFlags.NonPublic)
                : null;
            // GoTo can only be resolved once the nested TargetKind type is found, because that
            // type is part of its parameter list.
            _goToMethod = targetKindType != null
                ? AccessTools.Method(
                    _settlerType,
                    "GoTo",
                    new[] { typeof(Vector3), typeof(float), typeof(bool), targetKindType, typeof(string), typeof(string) })
                : null;
            // The three movement patches are installed together or not at all. The sneaking and
            // threat properties are optional, because ReadBool treats a missing property as false.
            if (allowRunMethod != null && forceWalkGetter != null && _goToMethod != null && _currentRoleProperty != null)
            {
                harmony.Patch(
                    allowRunMethod,
                    prefix: new HarmonyMethod(typeof(CivilianPaceTuning), nameof(AllowCivilRunPrefix)));
                harmony.Patch(
                    forceWalkGetter,
                    postfix: new HarmonyMethod(typeof(CivilianPaceTuning), nameof(ShouldForceWalkPostfix)));
                harmony.Patch(
                    _goToMethod,
                    prefix: new HarmonyMethod(typeof(CivilianPaceTuning), nameof(GoToPrefix)));
                VerboseLogBridge.LogVerbose(
                    _log,
                    $"[PACE] Natural job pacing enabled for normal work: requested-run trips <{RunThreshold:0.0}m walk; longer trips walk first 2m, run the middle, walk final 3m. Stock field-worker >12m auto-run is replaced. Combat/alarm/urgent guard movement and followers keep stock pacing.");
            }
            else
            {
                _log.LogWarning("[PACE] Required movement bindings were not found; Solbero stock movement pacing retained.");
            }

            // Needs pacing is applied only inside AllowCivilRunPrefix and ShouldForceWalkPostfix,
            // so it has an effect only when the movement patches above were installed.
            Type mealsType = AccessTools.TypeByName("Solbero.SettlerMeals");
            Type seatsType = AccessTools.TypeByName("Solbero.SettlerSeats");
            Type aiType = AccessTools.TypeByName("Solbero.SettlerAI");
            MethodInfo mealTickMethod = mealsType != null
                ? AccessTools.Method(mealsType, "MealTick")
                : null;
            MethodInfo walkToSeatMethod = seatsType != null
                ? AccessTools.Method(seatsType, "WalkToSeat")
                : null;
            _mealSettlerField = mealsType != null
                ? AccessTools.Field(mealsType, "_settler")
                : null;
            _seatSettlerField = seatsType != null
                ? AccessTools.Field(seatsType, "_settler")
                : null;
            // Optional binding. Without it, or without CollectPlannedPath, NeedsRemainingPath uses
            // straight-line distance.
            _settlerAiField = AccessTools.Field(_settlerType, "_ai");
            _collectPlannedPathMethod = aiType != null
                ? AccessTools.Method(aiType, "CollectPlannedPath")
                : null;
            if (mealTickMethod != null && walkToSeatMethod != null
                && _mealSettlerField != null && _seatSettlerField != null)
            {
                // Both routines share one prefix/postfix pair, because SettlerFromNeedsRoutine
                // works out which _settler field to read from the instance's runtime type.
                HarmonyMethod recoveryPrefix = new HarmonyMethod(typeof(CivilianPaceTuning), nameof(NeedsRoutinePrefix));
                HarmonyMethod recoveryPostfix = new HarmonyMethod(typeof(CivilianPaceTuning), nameof(NeedsRoutinePostfix));
                harmony.Patch(mealTickMethod, prefix: recoveryPrefix, postfix: recoveryPostfix);
                harmony.Patch(walkToSeatMethod, prefix: recoveryPrefix, postfix: recoveryPostfix);
                VerboseLogBridge.LogVerbose(
                    _log,
                    $"[PACE-NEEDS] Meal trips and chair-rest trips run while more than {NeedsWalkInDistance:0}m of the planned path remains, then walk the final {NeedsWalkInDistance:0}m.");
                if (_settlerAiField == null || _collectPlannedPathMethod == null)
                {
                    _log.LogWarning("[PACE-NEEDS] Planned-path binding unavailable; needs pacing will fall back to straight-line remaining distance.");
                }
            }
            else
            {
                _log.LogWarning("[PACE-NEEDS] SettlerMeals/SettlerSeats bindings incomplete; meal/chair-rest long-trip running was not installed.");
            }
        }

        /// <summary>
        /// Both the plugin-wide switch and this feature's own entry must be set. Before the entries
        /// are bound, this reads false.
        /// </summary>
        private static bool Active
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// Records a direct storage trip so it is paced walk -> run -> walk
        /// when long enough; a request without running clears the record.
        /// </summary>
        internal static void NoteDirectStorageTrip(object settler, Vector3 target, bool requestedRun = true)
        {
            if (!Active || settler == null)
            {
                return;
            }

            // Creates the state on first use, so a settler gets an entry even if AllowCivilRun has
            // never been queried for it.
            PaceState state = StateFor(settler);
            // A non-running request wipes the storage record, so the next running request always
            // starts a new trip from the current position.
            if (!requestedRun)
            {
                state.DirectStorageActive = false;
                state.DirectStorageLongTrip = false;
                state.DirectStorageLastTouched = 0f;
                return;
            }

            Component component = settler as Component;
            if (component == null)
            {
                return;
            }

            float now = Time.time;
            Vector3 position = component.transform.position;
            float distance = DistanceXZ(position, target);
            // A new trip starts when there is no record, when it is stale, or when the target
            // moved more than 1.5 m. Otherwise the original start and long-trip decision stay, and
            // only the target and timestamp refresh, so per-frame calls to the same target keep
            // the first position as Start.
            if (!state.DirectStorageActive
                || now - state.DirectStorageLastTouched > ActiveStateSeconds
                || DistanceXZ(state.DirectStorageTarget, target) > TargetShiftReset)
            {
                state.DirectStorageStart = position;
                state.DirectStorageLongTrip = distance >= RunThreshold;
                state.DirectStorageActive = true;
            }

            state.DirectStorageTarget = target;
            state.DirectStorageLastTouched = now;
        }

        /// <summary>
        /// Negative settings clamp to 0, which makes every trip long because no distance is below
        /// 0. Before binding, the 5 m default is used.
        /// </summary>
        private static float RunThreshold
        {
            get { return _minimumTripToRun == null ? 5f : Mathf.Max(0f, _minimumTripToRun.Value); }
        }

        /// <summary>
        /// Reads the settler that owns a meal or seat routine instance.
        /// </summary>
        private static object SettlerFromNeedsRoutine(object routine)
        {
            // Picks whichever routine type the instance belongs to. Reflection failures return
            // null, and the hooks then do nothing.
            if (routine == null)
            {
                return null;
            }
            try
            {
                Type runtimeType = routine.GetType();
                if (_mealSettlerField != null
                    && _mealSettlerField.DeclaringType != null
                    && _mealSettlerField.DeclaringType.IsAssignableFrom(runtimeType))
                {
                    return _mealSettlerField.GetValue(routine);
                }
                if (_seatSettlerField != null
                    && _seatSettlerField.DeclaringType != null
                    && _seatSettlerField.DeclaringType.IsAssignableFrom(runtimeType))
                {
                    return _seatSettlerField.GetValue(routine);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Raises the nesting count while a meal or seat routine runs, so AllowCivilRun queries
        /// made inside it are handled as needs trips.
        /// </summary>
        private static void NeedsRoutinePrefix(object __instance)
        {
            if (!Active)
            {
                return;
            }
            object settler = SettlerFromNeedsRoutine(__instance);
            if (settler == null)
            {
                return;
            }
            StateFor(settler).NeedsScopeDepth++;
        }

        private static void NeedsRoutinePostfix(object __instance)
        {
            // This does not check Active, so a routine that began while pacing was on still
            // unwinds its count. The floor at 0 covers routines whose prefix skipped counting.
            object settler = SettlerFromNeedsRoutine(__instance);
            if (settler == null)
            {
                return;
            }
            PaceState state;
            // TryGetValue rather than StateFor, so a settler that was never counted does not get
            // an empty state.
            if (!States.TryGetValue(settler, out state))
            {
                return;
            }
            if (state.NeedsScopeDepth > 0)
            {
                state.NeedsScopeDepth--;
            }
        }

        /// <summary>
        /// A needs decision applies only while it has been refreshed within NeedsStateSeconds.
        /// </summary>
        private static bool NeedsPaceIsFresh(PaceState state)
        {
            return state != null
                && state.NeedsPaceActive
                && Time.time - state.NeedsLastTouched <= NeedsStateSeconds;
        }

        /// <summary>
        /// Returns the role value's text, or empty when the role is unavailable. Empty matches no
        /// role name, so such settlers are not treated as followers or caretakers.
        /// </summary>
        private static string RoleName(object settler)
        {
            if (settler == null || _currentRoleProperty == null)
            {
                return string.Empty;
            }
            try
            {
                object value = _currentRoleProperty.GetValue(settler, null);
                return value == null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool IsRole(object settler, string role)
        {
            return string.Equals(RoleName(settler), role, StringComparison.Ordinal);
        }

        /// <summary>
        /// A missing property, a null instance or a failed read all give false, which means not
        /// sneaking and not under threat movement.
        /// </summary>
        private static bool ReadBool(PropertyInfo property, object instance)
        {
            if (property == null || instance == null)
            {
                return false;
            }
            try
            {
                return (bool)property.GetValue(instance, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores height. For example, (0,0,0) to (3,5,4) gives 5, the same as on flat ground.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Remaining XZ distance along the settler's planned path, falling back
        /// to straight-line distance when no matching plan is available. The
        /// per-settler scratch buffer is cleared before collection and reused,
        /// so the query adds no per-call path allocation.
        /// </summary>
        private static float NeedsRemainingPath(object settler, PaceState state, Vector3 target)
        {
            // A non-Component settler gives 0. Callers check for Component before relying on the
            // result.
            Component component = settler as Component;
            if (component == null)
            {
                return 0f;
            }
            Vector3 position = component.transform.position;
            float directDistance = DistanceXZ(position, target);
            if (_settlerAiField == null || _collectPlannedPathMethod == null)
            {
                return directDistance;
            }
            try
            {
                object ai = _settlerAiField.GetValue(settler);
                if (ai == null)
                {
                    return directDistance;
                }
                List<Vector3> path = state.NeedsPathScratch;
                path.Clear();
                // CollectPlannedPath receives the list plus two by-ref slots. After Invoke, slot 1
                // holds the planned target and slot 2 a success flag.
                object[] args = new object[] { path, Vector3.zero, false };
                _collectPlannedPathMethod.Invoke(ai, args);
                // If there is no successful plan or the output types are unexpected, straight-line
                // distance is used.
                if (!(args[2] is bool) || !(bool)args[2] || !(args[1] is Vector3))
                {
                    return directDistance;
                }
                Vector3 plannedTarget = (Vector3)args[1];
                // A plan heading elsewhere (more than 1.5 m from the queried target) or an empty
                // path is ignored, so an outdated plan never drives the decision.
                if (DistanceXZ(plannedTarget, target) > TargetShiftReset || path.Count == 0)
                {
                    return directDistance;
                }
                // Adds the leg lengths from the current position through each path point and on to
                // the planned target. From (0,0,0) through (10,0,0) and (10,0,10), ending at
                // (10,0,10), that is 10 + 10 + 0 = 20.
                float plannedDistance = 0f;
                Vector3 previous = position;
                for (int i = 0; i < path.Count; i++)
                {
                    Vector3 point = path[i];
                    plannedDistance += DistanceXZ(previous, point);
                    previous = point;
                }
                plannedDistance += DistanceXZ(previous, plannedTarget);
                // Never less than straight-line distance. In the example, 20 is returned instead
                // of about 14.1.
                return Mathf.Max(directDistance, plannedDistance);
            }
            catch
            {
                return directDistance;
            }
        }

        private static PaceState StateFor(object settler)
        {
            // Creates the state on first access. Every field starts at its default, and
            // UrgentFrame starts at -1.
            return States.GetValue(settler, _ => new PaceState());
        }

        /// <summary>
        /// A move is urgent when its target kind is named Chase or RallyPoint, or when it comes
        /// from AnswerTheCall or DefendInstead in a caller file whose name contains GuardJob.
        /// </summary>
        private static bool IsUrgentGoTo(object targetKind, string callerFile, string callerMember)
        {
            string kind = targetKind == null ? string.Empty : targetKind.ToString();
            if (string.Equals(kind, "Chase", StringComparison.Ordinal)
                || string.Equals(kind, "RallyPoint", StringComparison.Ordinal))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(callerFile)
                && callerFile.IndexOf("GuardJob", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.Equals(callerMember, "AnswerTheCall", StringComparison.Ordinal)
                    || string.Equals(callerMember, "DefendInstead", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The parameters are: __0 the destination, __2 the GoTo's run flag (writable), __3 the
        /// target kind, __4 the caller file and __5 the caller member. The urgent mark holds only
        /// for the current frame, and a non-urgent GoTo clears it.
        /// </summary>
        private static void GoToPrefix(
            object __instance,
            Vector3 __0,
            ref bool __2,
            object __3,
            string __4,
            string __5)
        {
            if (!Active || __instance == null)
            {
                return;
            }

            PaceState state = StateFor(__instance);
            bool urgent = IsUrgentGoTo(__3, __4, __5);
            state.UrgentFrame = urgent ? Time.frameCount : -1;
            state.UrgentTarget = __0;

            // Forces the run flag on for caretaker GoTo calls from CollectLoose or Tick in a
            // CaretakerJob caller file. Whether they actually run is still decided by the pacing
            // checks.
            if (IsRole(__instance, "Caretaker")
                && __4 != null
                && __4.IndexOf("CaretakerJob", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.Equals(__5, "CollectLoose", StringComparison.Ordinal)
                    || string.Equals(__5, "Tick", StringComparison.Ordinal))
                {
                    __2 = true;
                }
            }
        }

        /// <summary>
        /// True for followers, settlers under threat movement, and settlers
        /// that issued an urgent/combat GoTo this frame; such movement keeps
        /// stock pacing.
        /// </summary>
        internal static bool RecoveryMustStayImmediate(object settler)
        {
            // This goes through StateFor, so calling it creates a state for the settler if there
            // was none. The urgent check needs the GoTo to have happened in this very frame.
            if (!Active || settler == null)
            {
                return false;
            }
            if (IsRole(settler, "Follower") || ReadBool(_threatMovementProperty, settler))
            {
                return true;
            }
            return StateFor(settler).UrgentFrame == Time.frameCount;
        }

        /// <summary>
        /// Returning true lets the original method decide. Returning false skips it and uses
        /// __result as the run decision. The checks go in this order: follower, threat/sneak,
        /// urgent, needs, direct storage, not requested, ordinary trip.
        /// </summary>
        private static bool AllowCivilRunPrefix(object __instance, bool __0, Vector3 __1, ref bool __result)
        {
            if (!Active || __instance == null)
            {
                return true;
            }
            if (IsRole(__instance, "Follower"))
            {
                return true;
            }

            PaceState state = StateFor(__instance);
            // Clears the ordinary trip, so when stock pacing ends the next query measures a new
            // trip from where the settler is then.
            if (ReadBool(_threatMovementProperty, __instance)
                || ReadBool(_isSneakingProperty, __instance))
            {
                state.Active = false;
                return true;
            }
            if (state.UrgentFrame == Time.frameCount
                && DistanceXZ(state.UrgentTarget, __1) < 0.25f)
            {
                state.Active = false;
                return true;
            }
            // Runs while more than 20 m of planned path remains. For example, 35 m runs and 12 m
            // walks. The target and time stored here let ShouldForceWalkPostfix make the matching
            // choice each frame.
            if (state.NeedsScopeDepth > 0 && __instance as Component != null)
            {
                float needsRemaining = NeedsRemainingPath(__instance, state, __1);
                state.NeedsPaceActive = true;
                state.NeedsTarget = __1;
                state.NeedsLastTouched = Time.time;
                __result = needsRemaining > NeedsWalkInDistance;
                return false;
            }
            // Only applies to a storage record refreshed within 2.5 s whose target lies within
            // 0.25 m of this query.
            if (state.DirectStorageActive
                && Time.time - state.DirectStorageLastTouched <= ActiveStateSeconds
                && DistanceXZ(state.DirectStorageTarget, __1) < 0.25f)
            {
                // The walk-out, run and walk-in phases of direct storage trips
                // are decided in ShouldForceWalkPostfix.
                __result = state.DirectStorageLongTrip;
                return false;
            }
            // A walk request walks and drops the ordinary trip.
            if (!__0)
            {
                state.Active = false;
                __result = false;
                return false;
            }

            Component settler = __instance as Component;
            if (settler == null)
            {
                return true;
            }
            Vector3 position = settler.transform.position;
            float now = Time.time;
            float remainingDistance = DistanceXZ(position, __1);
            // The same restart rule as the storage trip. With a 5 m threshold, a trip that starts
            // 8 m away stays long even when 1 m remains.
            if (!state.Active || now - state.LastTouched > ActiveStateSeconds
                || DistanceXZ(state.Target, __1) > TargetShiftReset)
            {
                state.Target = __1;
                state.Start = position;
                state.LongTrip = remainingDistance >= RunThreshold;
                state.Active = true;
            }
            else
            {
                state.Target = __1;
            }
            state.LastTouched = now;
            // Allows running for the whole long trip. ShouldForceWalkPostfix adds the walking
            // stretches at each end.
            __result = state.LongTrip;
            return false;
        }

        /// <summary>
        /// True while a long direct storage trip is in its running middle.
        /// The walk-out and walk-in distances shrink for short trips.
        /// </summary>
        private static bool DirectStorageRunMiddle(PaceState state, Vector3 position)
        {
            // For example, a 4 m trip gives quarterWalk 1, middleSpan 3 and clampScale 0.6, so
            // walk-out is 1.2 m and walk-in 1.8 m. A 20 m trip gives scale 1, so the full 2 m and
            // 3 m apply. Trips of 6 m or more use the full distances.
            float startToTarget = DistanceXZ(state.DirectStorageStart, state.DirectStorageTarget);
            if (!state.DirectStorageLongTrip || startToTarget <= 0.05f)
            {
                return false;
            }

            float quarterWalk = Mathf.Min(1f, startToTarget * 0.25f);
            float middleSpan = Mathf.Max(0f, startToTarget - quarterWalk);
            float walkInClamp = 5f;
            float clampScale = walkInClamp > 0.01f ? Mathf.Min(1f, middleSpan / walkInClamp) : 1f;
            float walkOut = WalkOutDistance * clampScale;
            float walkIn = WalkInDistance * clampScale;
            float travelled = DistanceXZ(state.DirectStorageStart, position);
            float remaining = DistanceXZ(position, state.DirectStorageTarget);
            return travelled >= walkOut && remaining > walkIn;
        }

        /// <summary>
        /// Setting __result to true forces walking. Without a state or a fresh record, the stock
        /// result stands. Needs trips take precedence over storage trips, which take precedence
        /// over ordinary trips.
        /// </summary>
        private static void ShouldForceWalkPostfix(object __instance, ref bool __result)
        {
            if (!Active || __instance == null || IsRole(__instance, "Follower"))
            {
                return;
            }
            if (ReadBool(_threatMovementProperty, __instance)
                || ReadBool(_isSneakingProperty, __instance))
            {
                return;
            }

            PaceState state;
            if (!States.TryGetValue(__instance, out state))
            {
                return;
            }

            Component settler = __instance as Component;
            if (settler == null)
            {
                return;
            }
            Vector3 position = settler.transform.position;
            // Walks at 20 m or less. This mirrors AllowCivilRunPrefix's "more than 20 m runs", so
            // both agree at the boundary. Only freshness is checked here, not the nesting count.
            if (NeedsPaceIsFresh(state))
            {
                float needsRemaining = NeedsRemainingPath(__instance, state, state.NeedsTarget);
                __result = needsRemaining <= NeedsWalkInDistance;
                return;
            }
            if (state.DirectStorageActive
                && Time.time - state.DirectStorageLastTouched <= ActiveStateSeconds)
            {
                if (!state.DirectStorageLongTrip)
                {
                    __result = true;
                    return;
                }
                __result = !DirectStorageRunMiddle(state, position);
                return;
            }
            // When the ordinary trip is stale or inactive, the stock result is left unchanged.
            if (!state.Active || Time.time - state.LastTouched > ActiveStateSeconds)
            {
                return;
            }
            if (!state.LongTrip)
            {
                __result = true;
                return;
            }

            // Straight-line distances from Start and to Target. On a 10 m trip along x, the
            // settler walks at x=1 (travelled 1), runs at x=5, and walks again at x=8 (2 m
            // remaining).
            float travelled = DistanceXZ(state.Start, position);
            float remainingDistance = DistanceXZ(position, state.Target);
            bool walkEnding = travelled >= WalkOutDistance && remainingDistance > WalkInDistance;
            __result = !walkEnding;
        }
    }
}
