/*
 * Changes how settlers sit in chairs and leave them, using Harmony hooks found by reflection on
 * the settler controller, seat and meal types. When a meal sit starts, the settler's floor
 * position near the chair is cached for that settler and chair and also written to the settler's
 * ZDO. When the meal seat is released, the prefix picks an exit point from that cache or from a
 * ring search around the chair, and the postfix moves the settler there and clears the ZDO record.
 * On Awake, a ZDO record that is still valid moves a reloaded settler to that point, and on
 * OnDestroy a seated settler's saved position is replaced with an exit point. Other hooks release
 * a leftover sit before any non-seat GoTo, skip StopWaitingSit inside CaretakerJob.CollectLoose
 * for meal-seated settlers, prefer a favourite chair in ReserveBestSeat and restart the meal
 * seat-search timer; all of them share the reflected members, the SeatPosts cache and one log-once
 * failure flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Patches Solbero settler seating through reflection. Each hook is bound separately and
    /// skipped with a warning when its members are missing, so one missing member never blocks the
    /// others. GoTo and SettlerController are the only hard requirements.
    /// </summary>
    internal static class SeatApproachTuning
    {
        /// <summary>
        /// Feature switch, combined with the plugin master switch in Active; hooks gated by
        /// PluginActive ignore it.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Ring radius for the fallback exit search; TryGetSeatExitPost clamps it again to 0.7–1.2
        /// and derives the other two ring radii from it.
        /// </summary>
        private static ConfigEntry<float> _approachRadius;
        /// <summary>
        /// Cache of proven sit-start points keyed by SeatPostKey(settler, chair).
        /// StartMealSitPrefix fills it and TryGetSeatExitPost reads it. It is static and held in
        /// memory, so it only covers sits seen by this process since load.
        /// </summary>
        private static readonly Dictionary<int, SeatPostCache> SeatPosts = new Dictionary<int, SeatPostCache>();
        /// <summary>
        /// Length of the fresh chair-search window written by ReserveBestSeatPostfix; it is clamped
        /// to 15–180 seconds again where it is used.
        /// </summary>
        private static ConfigEntry<float> _mealSeatSearchSeconds;
        /// <summary>
        /// ZDO key for the floor point recorded at sit start, paired with the valid flag below.
        /// PersistSeatExit writes both, and CommitSeatExit and SettlerAwakePostfix reset both.
        /// </summary>
        private const string PersistedSeatExitKey = "inn_lagfix_seat_exit";
        private const string PersistedSeatExitValidKey = "inn_lagfix_seat_exit_valid";
        /// <summary>
        /// Largest full 3D distance between a loading settler and its stored exit point that
        /// SettlerAwakePostfix still accepts.
        /// </summary>
        private const float PersistedPoseMaxDrift = 6f;
        private static ManualLogSource _log;
        private static Type _settlerControllerType;
        private static Type _settlerSeatsType;
        /// <summary>
        /// SettlerSeats._settler and SettlerMeals._settler hold the owning controller; hooks on
        /// those classes read it to reach the settler's Component.
        /// </summary>
        private static FieldInfo _seatSettlerField;
        private static Type _settlerMealsType;
        private static FieldInfo _mealSettlerField;
        /// <summary>
        /// _mealChair and _mealSitting are read together to decide whether a settler is physically
        /// seated in a specific chair, and every hook that needs seated state requires both.
        /// </summary>
        private static FieldInfo _mealChairField;
        private static FieldInfo _mealSittingField;
        /// <summary>
        /// The controller's Character, whose Rigidbody ReleaseMealSeatPostfix moves. It is
        /// optional, because the settler's own Rigidbody is used when it is absent.
        /// </summary>
        private static FieldInfo _controllerBodyField;
        private static PropertyInfo _controllerMealsProperty;
        private static PropertyInfo _controllerCombatOwnsMovementProperty;
        private static PropertyInfo _controllerPanelNameProperty;
        /// <summary>
        /// Invoked directly by ReleaseLingeringSeatBeforeMovement and also the method patched with
        /// the exit prefix and postfix.
        /// </summary>
        private static MethodInfo _releaseMealSeatMethod;
        /// <summary>
        /// SeatBlacklisted, Claim, InSettlementArea, SeatReservations and MyZdoid are needed only
        /// by the favourite-chair prefix, which steps aside unless all five resolve.
        /// </summary>
        private static MethodInfo _seatBlacklistedMethod;
        private static MethodInfo _claimSeatMethod;
        private static MethodInfo _inSettlementAreaMethod;
        private static FieldInfo _seatReservationsField;
        private static PropertyInfo _controllerMyZdoidProperty;
        /// <summary>
        /// Nesting depth of CaretakerJob.CollectLoose on the current thread. ThreadStatic gives
        /// each thread its own counter, so a call on one thread cannot open the StopWaitingSit
        /// bypass on another.
        /// </summary>
        [ThreadStatic] private static int _caretakerCollectLooseDepth;
        /// <summary>
        /// Shared by every catch block in the class: after the first logged error, later failures
        /// in any hook are swallowed without logging.
        /// </summary>
        private static bool _loggedFailure;

        /// <summary>
        /// Binds the three config entries, resolves the reflected members, then patches. A missing
        /// controller type or GoTo returns before any patch is made. Every other hook is patched
        /// only when the members it reads resolved; otherwise a warning is logged. All Patch calls
        /// share one try, so an exception from one of them skips the patches after it and is logged
        /// as an error.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind(
                "Movement",
                "ImprovedSeatApproach",
                true,
                "Keep Solbero's direct path to reserved chairs and remember the actual reachable floor "
                    + "point used immediately before sitting so the resident can stand back up there later. "
                    + "No staging-ring route probes are performed during normal chair approach.");

            _approachRadius = config.Bind(
                "Movement",
                "SeatApproachRadius",
                1.05f,
                new ConfigDescription(
                    "Fallback exit-search radius used only when a previously proven chair entry/exit point is unavailable. "
                    + "Normal chair approach no longer uses a staging ring.",
                    new AcceptableValueRange<float>(0.7f, 1.2f)));

            _mealSeatSearchSeconds = config.Bind(
                "Movement", "MealSeatSearchSeconds", 30f,
                new ConfigDescription(
                    "Fresh time allowed to reach a reserved chair after a meal chair is chosen. Solbero normally shares one 30s timer between fetching food and finding a chair, so distant workers can arrive at the food chest after the deadline and immediately eat standing there.",
                    new AcceptableValueRange<float>(15f, 180f)));

            // Without the controller type no hook can read settler state, so nothing is patched.
            _settlerControllerType = AccessTools.TypeByName("Solbero.SettlerController");
            if (_settlerControllerType == null)
            {
                _log.LogError("[SEAT] Could not find Solbero.SettlerController; improved seat approach disabled.");
                return;
            }

            // Each lookup below yields null when its declaring type was not found, and the patch
            // blocks further down test these for null before binding.
            _settlerSeatsType = AccessTools.TypeByName("Solbero.SettlerSeats");
            _seatSettlerField = _settlerSeatsType != null ? AccessTools.Field(_settlerSeatsType, "_settler") : null;
            _settlerMealsType = AccessTools.TypeByName("Solbero.SettlerMeals");
            _mealSettlerField = _settlerMealsType != null ? AccessTools.Field(_settlerMealsType, "_settler") : null;
            _mealChairField = _settlerMealsType != null ? AccessTools.Field(_settlerMealsType, "_mealChair") : null;
            _mealSittingField = _settlerMealsType != null ? AccessTools.Field(_settlerMealsType, "_mealSitting") : null;
            _controllerBodyField = AccessTools.Field(_settlerControllerType, "_body");
            _controllerMealsProperty = AccessTools.Property(_settlerControllerType, "Meals");
            _controllerCombatOwnsMovementProperty = AccessTools.Property(_settlerControllerType, "CombatOwnsMovement");
            _controllerPanelNameProperty = AccessTools.Property(_settlerControllerType, "PanelName");
            _controllerMyZdoidProperty = AccessTools.Property(_settlerControllerType, "MyZdoid");
            _inSettlementAreaMethod = AccessTools.Method(_settlerControllerType, "InSettlementArea",
                new Type[] { typeof(Vector3) });
            _seatBlacklistedMethod = _settlerSeatsType != null ? AccessTools.Method(_settlerSeatsType, "SeatBlacklisted", new Type[] { typeof(Chair) }) : null;
            _claimSeatMethod = _settlerSeatsType != null ? AccessTools.Method(_settlerSeatsType, "Claim", new Type[] { typeof(Chair) }) : null;
            _seatReservationsField = _settlerSeatsType != null ? AccessTools.Field(_settlerSeatsType, "SeatReservations") : null;
            // GoTo is matched by shape rather than by exact parameter types because the fourth
            // parameter is an Solbero enum with no compile-time type here. GoToPrefix reads that
            // enum by name from __3 (an __args array would write GoTo's original arguments back
            // over other prefixes' changes, such as CivilianPaceTuning's run request).
            MethodInfo gotoMethod = _settlerControllerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m =>
                {
                    // A match needs a void return and at least four parameters shaped Vector3,
                    // float, bool, enum; the first such method that GetMethods returns is used.
                    if (m.Name != "GoTo" || m.ReturnType != typeof(void)) return false;
                    ParameterInfo[] p = m.GetParameters();
                    return p.Length >= 4
                        && p[0].ParameterType == typeof(Vector3)
                        && p[1].ParameterType == typeof(float)
                        && p[2].ParameterType == typeof(bool)
                        && p[3].ParameterType.IsEnum;
                });

            if (gotoMethod == null)
            {
                _log.LogError("[SEAT] Could not find SettlerController.GoTo(..., TargetKind); improved seat approach disabled.");
                return;
            }

            try
            {
                // The GoTo prefix declares point and stopDistance by ref but leaves them
                // unchanged; it only reads the target kind.
                harmony.Patch(gotoMethod,
                    prefix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(GoToPrefix)));
                // ReserveBestSeat gets both hooks: the prefix may replace the choice with a
                // favourite chair, and the postfix restarts the meal search timer for whichever
                // chair results.
                MethodInfo reserveSeat = _settlerSeatsType != null ? AccessTools.Method(_settlerSeatsType, "ReserveBestSeat", Type.EmptyTypes) : null;
                if (reserveSeat != null && _seatSettlerField != null)
                {
                    harmony.Patch(reserveSeat,
                        prefix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(ReserveBestSeatPrefix)),
                        postfix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(ReserveBestSeatPostfix)));
                }
                else _log.LogWarning("[SEAT] Could not bind SettlerSeats.ReserveBestSeat/_settler; meal-specific seat timer reset is unavailable.");

                // The guard needs both methods. The CollectLoose prefix and finalizer open and
                // close the depth window, and the StopWaitingSit prefix acts only inside it, so
                // binding one without the other would do nothing.
                MethodInfo stopWaitingSit = _settlerSeatsType != null ? AccessTools.Method(_settlerSeatsType, "StopWaitingSit", Type.EmptyTypes) : null;
                Type caretakerJobType = AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
                MethodInfo collectLoose = caretakerJobType != null && _settlerControllerType != null
                    ? AccessTools.Method(caretakerJobType, "CollectLoose", new Type[] { _settlerControllerType })
                    : null;
                if (stopWaitingSit != null && collectLoose != null && _seatSettlerField != null
                    && _controllerMealsProperty != null && _mealChairField != null && _mealSittingField != null)
                {
                    // Suppress the seat's own probe cleanup only while CollectLoose runs; never normalize
                    // an actual food/seat meal commitment merely because a speculative loose-item scan occurs.
                    harmony.Patch(collectLoose,
                        prefix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(CaretakerCollectLoosePrefix)),
                        finalizer: new HarmonyMethod(typeof(SeatApproachTuning), nameof(CaretakerCollectLooseFinalizer)));
                    harmony.Patch(stopWaitingSit,
                        prefix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(StopWaitingSitPrefix)));
                }
                else _log.LogWarning("[SEAT] Could not bind CaretakerJob.CollectLoose/StopWaitingSit idle-seat probe guard; caretakers may stand/reseat while scanning loose items.");

                // StartMealSit is where the entry point is recorded; without this hook
                // TryGetSeatExitPost falls back to the ring search every time.
                MethodInfo startMealSit = _settlerMealsType != null ? AccessTools.Method(_settlerMealsType, "StartMealSit", new Type[] { typeof(Chair) }) : null;
                if (startMealSit != null && _mealSettlerField != null)
                    harmony.Patch(startMealSit, prefix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(StartMealSitPrefix)));
                else _log.LogWarning("[SEAT] Could not bind SettlerMeals.StartMealSit(Chair); proven chair entry/exit capture is unavailable.");
                // Kept in a field because ReleaseLingeringSeatBeforeMovement invokes it directly,
                // in addition to it being patched here.
                _releaseMealSeatMethod = _settlerMealsType != null ? AccessTools.Method(_settlerMealsType, "ReleaseMealSeat", Type.EmptyTypes) : null;
                if (_releaseMealSeatMethod != null && _mealSettlerField != null && _mealChairField != null && _mealSittingField != null)
                {
                    harmony.Patch(_releaseMealSeatMethod,
                        prefix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(ReleaseMealSeatPrefix)),
                        postfix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(ReleaseMealSeatPostfix)));
                }
                else _log.LogWarning("[SEAT] Could not bind SettlerMeals.ReleaseMealSeat fields; clear chair exit positioning is unavailable.");
                // The Awake postfix restores a settler whose ZDO still holds an unconsumed exit
                // point, which is the case when it was unloaded during a sit.
                MethodInfo awakeMethod = AccessTools.Method(_settlerControllerType, "Awake", Type.EmptyTypes);
                if (awakeMethod != null)
                {
                    harmony.Patch(awakeMethod, postfix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(SettlerAwakePostfix)));
                }
                else _log.LogWarning("[SEAT-RELOAD] Could not bind SettlerController.Awake; interrupted seated-pose restoration is unavailable.");
                // The OnDestroy prefix rewrites the saved ZDO position while the settler still
                // reports as seated, before the original teardown runs.
                MethodInfo settlerOnDestroy = AccessTools.Method(_settlerControllerType, "OnDestroy", Type.EmptyTypes);
                if (settlerOnDestroy != null && _controllerMealsProperty != null && _mealChairField != null && _mealSittingField != null)
                {
                    harmony.Patch(settlerOnDestroy, prefix: new HarmonyMethod(typeof(SeatApproachTuning), nameof(SettlerOnDestroyPrefix)));
                }
                else _log.LogWarning("[SEAT-SAVE] Could not bind SettlerController.OnDestroy/seated fields; seated settlers may still persist at the chair attach point when unloaded.");

                // These calls only emit descriptive log lines and change no state.
                VerboseLogBridge.LogVerbose(_log, "[SEAT] Reserved-chair approaches keep Solbero's normal direct seat path; no staging-ring search or synchronous candidate route probes run before movement.");
                VerboseLogBridge.LogVerbose(_log, "[SEAT-ENTRY] The resident's actual reachable floor position immediately before StartMealSit is remembered and reused as that chair's exit/unload point.");
                VerboseLogBridge.LogVerbose(_log, "[SEAT] Leaving a chair restores the resident to its remembered proven entry/exit point; fallback exit search runs only when no valid remembered point exists.");
                VerboseLogBridge.LogVerbose(_log, "[SEAT-RECOVERY] Any committed non-seat GoTo releases a lingering physical meal/idle sit even when Solbero's _waitingSitting flag has already gone false.");
                VerboseLogBridge.LogVerbose(_log, "[SEAT-SAVE] A proven chair-entry floor point is persisted when sitting begins and reused on normal stand-up or after an interrupted unload/relog, so a fresh resident cannot spawn standing on the chair attach point.");
                VerboseLogBridge.LogVerbose(_log, "[SEAT] Caretaker idle-seat guard bound to exact CaretakerJob.CollectLoose(SettlerController); seated caretakers ignore only that speculative StopWaitingSit cleanup. Standing seat searches and genuine movement remain normal.");
                VerboseLogBridge.LogVerbose(_log, "[SEAT] Meal-chair reservations get a fresh Movement.MealSeatSearchSeconds window after food collection.");
            }
            catch (Exception ex)
            {
                _log.LogError("[SEAT] Failed to patch seat GoTo routing: " + ex);
            }
        }

        /// <summary>
        /// True only when both the plugin master switch and ImprovedSeatApproach are on. The hooks
        /// check it on every call, so toggling config takes effect without re-patching.
        /// </summary>
        private static bool Active
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// Master switch alone. The Awake restore and favourite-chair hooks use it, so they keep
        /// working with ImprovedSeatApproach off.
        /// </summary>
        private static bool PluginActive
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value; }
        }

        /// <summary>
        /// Runs before every GoTo and compares the enum by its ToString name. Kind "Seat" leaves
        /// any current sit untouched; every other kind first releases a seat that the meal state
        /// still reports as occupied. A null kind argument skips the hook.
        /// </summary>
        private static void GoToPrefix(object __instance, ref Vector3 point, ref float stopDistance, object __3)
        {
            object kindValue = __3;
            if (!Active || __instance == null || kindValue == null) return;
            string kind = kindValue.ToString();
            if (string.Equals(kind, "Seat", StringComparison.Ordinal))
            {
                return;
            }

            ReleaseLingeringSeatBeforeMovement(__instance, kind);
        }

        /// <summary>
        /// Combines both Unity instance IDs into one int. Multiplication binds tighter than XOR, so
        /// this is (settlerId * 397) ^ chairId. The key is per settler and chair pair, so two
        /// settlers using one chair keep separate entries.
        /// </summary>
        private static int SeatPostKey(Component settler, Chair chair) { return settler.GetInstanceID() * 397 ^ chair.GetInstanceID(); }

        /// <summary>
        /// Reads SettlerMeals._mealSitting and, when it is true, calls ReleaseMealSeat on the meals
        /// object. That call goes through this class's ReleaseMealSeat prefix and postfix, so the
        /// settler is moved to an exit point before the original GoTo body runs.
        /// </summary>
        private static void ReleaseLingeringSeatBeforeMovement(object controller, string kindName)
        {
            if (controller == null || _controllerMealsProperty == null || _mealSittingField == null
                || _releaseMealSeatMethod == null)
            {
                return;
            }

            try
            {
                object meals = _controllerMealsProperty.GetValue(controller, null);
                if (meals == null) return;
                object seatedValue = _mealSittingField.GetValue(meals);
                // Anything other than a boxed true, including a null field value, counts as not
                // seated.
                if (!(seatedValue is bool) || !(bool)seatedValue) return;

                _releaseMealSeatMethod.Invoke(meals, null);
                // The panel name is only used in the log line; "resident" is used when the
                // property did not resolve.
                string panelName = _controllerPanelNameProperty != null
                    ? Convert.ToString(_controllerPanelNameProperty.GetValue(controller, null))
                    : "resident";
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[SEAT-RECOVERY] " + panelName + " released a lingering seated pose before committed " + kindName + " movement.");
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps exceptions thrown inside ReleaseMealSeat, so the inner
                // exception is logged when one is present.
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log?.LogError("[SEAT-RECOVERY] Failed to release lingering seated state before movement. "
                        + (ex.InnerException ?? ex));
                }
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log?.LogError("[SEAT-RECOVERY] Failed to release lingering seated state before movement. " + ex);
                }
            }
        }

        // The patch scope is CaretakerJob.CollectLoose only. Maintain a counter rather than a timestamp:
        // the guard may nest and can never leak a stale bypass past the original call's finalizer.
        private static void CaretakerCollectLoosePrefix()
        {
            _caretakerCollectLooseDepth++;
        }

        /// <summary>
        /// Harmony finalizers run whether CollectLoose returns or throws, so the depth always comes
        /// back down. Returning __exception unchanged lets any exception keep propagating, and the
        /// &gt; 0 check keeps the counter from going negative.
        /// </summary>
        private static System.Exception CaretakerCollectLooseFinalizer(System.Exception __exception)
        {
            if (_caretakerCollectLooseDepth > 0) _caretakerCollectLooseDepth--;
            return __exception;
        }

        /// <summary>
        /// Returning false skips the original StopWaitingSit. That happens only inside
        /// CollectLoose, and only for a settler that IsIdleSocialSeatedController reports as
        /// meal-seated; outside that window, or with the feature off, the original always runs.
        /// </summary>
        private static bool StopWaitingSitPrefix(object __instance)
        {
            if (_caretakerCollectLooseDepth <= 0 || !Active || __instance == null || _seatSettlerField == null) return true;
            try
            {
                return !IsIdleSocialSeatedController(_seatSettlerField.GetValue(__instance));
            }
            catch
            {
                // On uncertainty, preserve the exact upstream cleanup. This patch never initiates sitting.
                return true;
            }
        }

        /// <summary>
        /// True only when combat does not own movement, SettlerMeals reports sitting, a meal chair
        /// is set, and the controller is a live Component. The final check uses Unity's overloaded
        /// null comparison on Component, so destroyed objects are excluded.
        /// </summary>
        private static bool IsIdleSocialSeatedController(object controller)
        {
            if (!Active || controller == null || _controllerMealsProperty == null
                || _mealChairField == null || _mealSittingField == null)
            {
                return false;
            }

            try
            {
                if (_controllerCombatOwnsMovementProperty != null)
                {
                    object combat = _controllerCombatOwnsMovementProperty.GetValue(controller, null);
                    // A missing or non-bool value is treated as combat not owning movement.
                    if (combat is bool && (bool)combat) return false;
                }

                object meals = _controllerMealsProperty.GetValue(controller, null);
                if (meals == null) return false;
                object seatedValue = _mealSittingField.GetValue(meals);
                Chair chair = _mealChairField.GetValue(meals) as Chair;
                // A chair only denotes ordinary seating when SettlerMeals itself is actively occupying it.
                if (!(seatedValue is bool) || !(bool)seatedValue || chair == null) return false;
                return (controller as Component) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs before the meal sit begins, so settler.transform still shows where the settler
        /// stood after walking to the chair. That spot is kept only within 1.65 horizontal units of
        /// the attach point; a settler standing 2 units away records nothing, and its later exit
        /// uses the ring search.
        /// </summary>
        private static void StartMealSitPrefix(object __instance, Chair chair)
        {
            if (!Active || __instance == null || chair == null || chair.m_attachPoint == null || _mealSettlerField == null) return;
            try
            {
                Component settler = _mealSettlerField.GetValue(__instance) as Component;
                if (settler == null) return;
                Transform attach = chair.m_attachPoint;
                Vector3 standPos = settler.transform.position;
                if (DistanceXZ(standPos, attach.position) > 1.65f) return;
                int key = SeatPostKey(settler, chair);
                // Overwrites any earlier entry for this pair, so the latest sit wins. The chair
                // pose is stored so that later lookups can reject the entry if the chair has moved
                // or turned.
                SeatPosts[key] = new SeatPostCache
                {
                    Chair = new WeakReference<Chair>(chair),
                    ChairPosition = chair.transform.position,
                    ChairRotation = chair.transform.rotation,
                    Post = standPos,
                    Until = float.PositiveInfinity,
                    Valid = true
                };
                // Also written to the settler's ZDO so the point survives unload; the owner check
                // inside PersistSeatExit means only the owning peer writes it.
                PersistSeatExit(settler, standPos);
                // Size cap: once the cache passes 2048 entries, every entry except the one just
                // written is dropped, and the dropped pairs fall back to the ring search.
                if (SeatPosts.Count > 2048)
                {
                    SeatPostCache current = SeatPosts[key];
                    SeatPosts.Clear();
                    SeatPosts[key] = current;
                }
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log?.LogError("[SEAT-ENTRY] Failed to remember the proven chair entry point; fallback exit search remains available. " + ex);
                }
            }
        }

        private static bool ReleaseMealSeatPrefix(object __instance, out SeatExitState __state)
        {
            // A null state tells the postfix to leave positioning to Solbero. The prefix always
            // returns true, so the original ReleaseMealSeat always runs.
            __state = null;
            // The seated state is read here, before the original runs, and the chosen point
            // reaches the postfix through __state.
            if (!Active || __instance == null || _mealSettlerField == null || _mealChairField == null || _mealSittingField == null) return true;
            try
            {
                object sitting = _mealSittingField.GetValue(__instance);
                if (!(sitting is bool) || !(bool)sitting) return true;
                Chair chair = _mealChairField.GetValue(__instance) as Chair;
                object owner = _mealSettlerField.GetValue(__instance);
                Component settler = owner as Component;
                if (chair == null || chair.m_attachPoint == null || settler == null) return true;
                Vector3 post;
                string side;
                // When neither a cached nor a searched point exists, __state stays null and the
                // postfix does nothing.
                if (!TryGetSeatExitPost(settler, chair, out post, out side)) return true;
                __state = new SeatExitState { Controller = owner, Settler = settler, Chair = chair, ExitPoint = post, Side = side };
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log?.LogError("[SEAT] Failed to prepare a clear chair exit point; Solbero's normal stand-up behavior remains in effect. " + ex);
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the settler to the exit point. It sets both the transform and the Rigidbody
        /// position so body and transform agree, zeroes velocity on non-kinematic bodies, then
        /// records the position in the ZDO.
        /// </summary>
        private static void ReleaseMealSeatPostfix(SeatExitState __state)
        {
            if (__state == null || __state.Settler == null) return;
            try
            {
                // The settler is placed 0.03 above the exit point; SettlerOnDestroyPrefix uses the
                // same lift when saving.
                Vector3 exitPosition = __state.ExitPoint + Vector3.up * 0.03f;
                // Runs after the original stand-up logic, so this placement overrides wherever
                // Solbero put the resident.
                __state.Settler.transform.position = exitPosition;
                // The Rigidbody on the controller's Character body is preferred, with one on the
                // settler component's own object used otherwise.
                Character body = _controllerBodyField?.GetValue(__state.Controller) as Character;
                Rigidbody rb = null;
                if (body != null) rb = body.GetComponent<Rigidbody>();
                if (rb == null) rb = __state.Settler.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.position = exitPosition;
                    // Kinematic bodies are skipped because their velocity is not simulated.
                    if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
                }
                // Clears the persisted restore record, since the settler now stands at a real exit
                // point.
                CommitSeatExit(__state.Settler, exitPosition);
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log?.LogError("[SEAT] Failed to apply clear chair exit positioning; Solbero's normal stand-up behavior remains in effect. " + ex);
                }
            }
        }

        private static void PersistSeatExit(Component settler, Vector3 point)
        {
            // Settler poses are owner-authored persistent ZDO data. Never write a
            // movement intent from a non-owner view.
            ZNetView view = ViewOf(settler);
            // Non-owners, invalid views and missing ZDOs return silently; the caller still keeps
            // the in-memory cache entry.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            zdo.Set(PersistedSeatExitKey, point);
            zdo.Set(PersistedSeatExitValidKey, true);
        }

        private static void CommitSeatExit(Component settler, Vector3 point)
        {
            // Once the resident has been moved to the valid exit point, adopt it as the
            // resident's ordinary position and clear the restore intent.
            ZNetView view = ViewOf(settler);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            // Writing the ZDO position makes the exit point the settler's saved location. The flag
            // set to false is what SettlerAwakePostfix tests, and the vector is reset alongside
            // it.
            zdo.SetPosition(point);
            zdo.Set(PersistedSeatExitValidKey, false);
            zdo.Set(PersistedSeatExitKey, Vector3.zero);
        }

        /// <summary>
        /// Looks on the settler's own GameObject first, then up its parents, and returns null when
        /// neither has a ZNetView.
        /// </summary>
        private static ZNetView ViewOf(Component settler)
        {
            if (settler == null) return null;
            ZNetView view = settler.GetComponent<ZNetView>();
            if (view == null) view = settler.GetComponentInParent<ZNetView>();
            return view;
        }

        private static bool Finite(Vector3 point)
        {
            // NaN/Infinity are equally invalid here.
            return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z)
                && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// Runs after each settler's Awake. When the owning peer finds the valid flag set in the
        /// ZDO, no stand-up cleared the record after the last sit start, so the settler is moved to
        /// the stored floor point and the record is consumed. It is gated by PluginActive, so it
        /// also runs with ImprovedSeatApproach off.
        /// </summary>
        private static void SettlerAwakePostfix(object __instance)
        {
            if (!PluginActive || __instance == null) return;
            try
            {
                Component settler = __instance as Component;
                ZNetView view = ViewOf(settler);
                if (settler == null || view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                if (zdo == null || !zdo.GetBool(PersistedSeatExitValidKey, false)) return;

                Vector3 current = settler.transform.position;
                // The current position is the default when the key is absent, which then passes
                // the drift test at zero distance. For example, a settler loading at (10,0,10)
                // with a stored point at (10.8,0,10) moves 0.8, while a stored point 7 units away
                // exceeds the 6-unit limit and is discarded.
                Vector3 restored = zdo.GetVec3(PersistedSeatExitKey, current);
                // Recover only a valid chair-exit adjacent to the arriving settler; a stale
                // point is discarded rather than becoming an arbitrary teleport.
                if (!Finite(restored) || Vector3.Distance(current, restored) > PersistedPoseMaxDrift)
                {
                    zdo.Set(PersistedSeatExitValidKey, false);
                    zdo.Set(PersistedSeatExitKey, Vector3.zero);
                    _log?.LogWarning("[SEAT-RELOAD] Discarded an implausible persisted chair-exit point instead of moving the resident across the world.");
                    return;
                }
                settler.transform.position = restored;
                Rigidbody rb = settler.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.position = restored;
                    rb.useGravity = true;
                    if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
                }
                // Consumes the record the same way CommitSeatExit does, so a second Awake finds
                // nothing to restore.
                zdo.SetPosition(restored);
                zdo.Set(PersistedSeatExitValidKey, false);
                zdo.Set(PersistedSeatExitKey, Vector3.zero);
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[SEAT-RELOAD] Restored a resident from an interrupted seated attach point to its proven chair-entry floor position.");
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log?.LogError("[SEAT-RELOAD] Failed to restore interrupted seated position. " + ex);
                }
            }
        }

        /// <summary>
        /// Runs before each settler's OnDestroy. For a settler that is still meal-seated, the owner
        /// rewrites the ZDO position to an exit point 0.03 above it. The restore keys written at
        /// sit start are not cleared here, so on the next load SettlerAwakePostfix may still move
        /// the settler to the sit-start point if it lies within 6 units.
        /// </summary>
        private static void SettlerOnDestroyPrefix(object __instance)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null || _controllerMealsProperty == null
                || _mealChairField == null || _mealSittingField == null) return;
            try
            {
                Component settler = __instance as Component;
                if (settler == null) return;
                object meals = _controllerMealsProperty.GetValue(__instance, null);
                if (meals == null) return;
                object sitting = _mealSittingField.GetValue(meals);
                if (!(sitting is bool) || !(bool)sitting) return;
                Chair chair = _mealChairField.GetValue(meals) as Chair;
                if (chair == null || chair.m_attachPoint == null) return;
                Vector3 post;
                string side;
                // Uses the cached proven entry if one exists, otherwise the perimeter search. With
                // no valid point, the attach-point position is left as Solbero saves it.
                if (!TryGetSeatExitPost(settler, chair, out post, out side)) return;
                // Same lookup order as ViewOf: the settler's own object first, then its parents.
                ZNetView view = settler.GetComponent<ZNetView>() ?? settler.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                if (zdo == null) return;
                Vector3 savedPosition = post + Vector3.up * 0.03f;
                zdo.SetPosition(savedPosition);
                // Do not persist Seated; the resident reloads as a normal settler at the chair exit.
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[SEAT-SAVE] Persisted seated settler at chair exit (" + side + ") instead of attach point.");
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log?.LogError("[SEAT-SAVE] Failed to persist chair-exit position; normal Solbero teardown remains in effect. " + ex);
                }
            }
        }

        /// <summary>
        /// Returns an exit floor point for this settler and chair: first the cached sit-start point
        /// if the chair has not moved, otherwise the best-scored point from a ring search. On
        /// failure it returns false, with post holding the settler's current position and side
        /// "outside".
        /// </summary>
        private static bool TryGetSeatExitPost(Component settler, Chair chair, out Vector3 post, out string side)
        {
            post = settler.transform.position;
            side = "outside";
            if (chair == null || chair.m_attachPoint == null) return false;
            Transform attach = chair.m_attachPoint;

            // Reuse the actual reachable floor position from this host's approach to this
            // exact chair when it is geometrically valid.
            int cachedKey = SeatPostKey(settler, chair);
            SeatPostCache cached;
            // The cache entry counts only if the weak reference still resolves to this same chair,
            // the chair has moved at most 0.05 and turned at most 3 degrees since the sit, and the
            // point still projects to a floor point 0.65–1.55 from the attach point.
            if (SeatPosts.TryGetValue(cachedKey, out cached) && cached != null && cached.Chair != null
                && cached.Chair.TryGetTarget(out Chair cachedChair) && cachedChair == chair
                && Vector3.Distance(cached.ChairPosition, chair.transform.position) <= 0.05f
                && Quaternion.Angle(cached.ChairRotation, chair.transform.rotation) <= 3f
                && TryValidateExitPoint(cached.Post, settler, attach, out Vector3 proven))
            {
                post = proven;
                side = "proven entry";
                return true;
            }

            // Cache loss/eviction fallback: conservative point search around the chair.
            Vector3 primaryDirection = attach.forward;
            primaryDirection.y = 0f;
            if (primaryDirection.sqrMagnitude < 0.01f) primaryDirection = chair.transform.forward;
            primaryDirection.y = 0f;
            if (primaryDirection.sqrMagnitude < 0.01f) primaryDirection = Vector3.forward;
            primaryDirection.Normalize();

            // Prefer the space behind the attach point, then progressively search the remainder of the chair perimeter.
            float[] angles = { 180f, 150f, 210f, 120f, 240f, 90f, 270f, 60f, 300f, 30f, 330f, 0f };
            // With the default 1.05 the rings are 1.05, 1.2 (capped at 1.3) and 0.9 (floored at
            // 0.75); at the 1.2 maximum they are 1.2, 1.3 and 1.05.
            float primaryRadius = Mathf.Clamp(_approachRadius.Value, 0.7f, 1.2f);
            float[] radii = { primaryRadius, Mathf.Min(1.3f, primaryRadius + 0.15f), Mathf.Max(0.75f, primaryRadius - 0.15f) };
            bool found = false;
            float bestScore = float.MaxValue;
            Vector3 bestPost = post;
            string bestSide = side;
            // All 36 ring and angle candidates are tried, and the lowest score wins rather than
            // the first valid one.
            for (int radiusIndex = 0; radiusIndex < radii.Length; radiusIndex++)
            {
                for (int angleIndex = 0; angleIndex < angles.Length; angleIndex++)
                {
                    float angle = angles[angleIndex];
                    Vector3 offset = Quaternion.Euler(0f, angle, 0f) * primaryDirection * radii[radiusIndex];
                    Vector3 desired = attach.position + offset;
                    // Candidate height comes from the chair base, not the attach point, before
                    // floor projection.
                    desired.y = chair.transform.position.y;
                    if (!TryValidateExitPoint(desired, settler, attach, out Vector3 valid)) continue;
                    // The score favours directly behind, then closeness to the primary radius,
                    // then the earlier ring. With radius 1.05, a point at 150° on ring 0 projected
                    // to 1.0 scores 30×0.02 + 0.05×0.25 = 0.6125. A point at 180° on ring 2
                    // projected to 0.9 scores 0 + 0.15×0.25 + 2×0.05 = 0.1375, so it wins.
                    float score = Mathf.Abs(Mathf.DeltaAngle(180f, angle)) * 0.02f
                        + Mathf.Abs(DistanceXZ(valid, attach.position) - primaryRadius) * 0.25f
                        + radiusIndex * 0.05f;
                    // The strict comparison keeps the earliest candidate when scores are equal.
                    if (score < bestScore) { bestScore = score; bestPost = valid; bestSide = SideName(angle); found = true; }
                }
            }

            if (found) { post = bestPost; side = bestSide; }
            return found;
        }

        /// <summary>
        /// Projects the candidate through StorageApproachTuning.TryProjectWalkPointShared and
        /// accepts it only when the projected point lies 0.65 to 1.55 horizontally from the attach
        /// point; a projection 1.7 away is rejected. On success, point holds the projected
        /// position, not the requested one.
        /// </summary>
        private static bool TryValidateExitPoint(Vector3 desired, Component settler, Transform attach, out Vector3 point)
        {
            point = desired;
            Vector3 projected;
            if (!StorageApproachTuning.TryProjectWalkPointShared(desired, settler.transform, out projected)) return false;

            float distance = DistanceXZ(projected, attach.position);
            if (distance < 0.65f || distance > 1.55f) return false;

            point = projected;
            return true;
        }

        /// <summary>
        /// Returning false skips the original ReserveBestSeat and hands back the claimed favourite
        /// chair as its result. Any missing member, unresolved favourite, unusable chair, failed
        /// claim or exception returns true, so the original selection runs.
        /// </summary>
        private static bool ReserveBestSeatPrefix(object __instance, ref Chair __result)
        {
            if (!PluginActive || __instance == null || _seatSettlerField == null || _claimSeatMethod == null
                || _seatBlacklistedMethod == null || _seatReservationsField == null || _controllerMyZdoidProperty == null
                || _inSettlementAreaMethod == null)
            {
                return true;
            }

            try
            {
                object settler = _seatSettlerField.GetValue(__instance);
                Chair favourite;
                if (settler == null || !BedStationManagementTuning.TryResolveFavouriteChair(settler, out favourite)
                    || favourite == null || !IsOrdinaryFavouriteSeatUsable(__instance, settler, favourite))
                {
                    return true;
                }

                Chair reserved = _claimSeatMethod.Invoke(__instance, new object[] { favourite }) as Chair;
                if (reserved == null) return true; // claim failed; keep Solbero's normal nearest-chair fallback
                __result = reserved;
                return false;
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log?.LogError("[FAVOURITE-CHAIR] Failed to prefer assigned chair; normal nearest-chair selection continues. " + ex);
                }
                return true;
            }
        }

        /// <summary>
        /// A favourite is usable only when the chair and its attach point are active and it belongs
        /// to a player-placed Piece that is not on a Ship or Vagon. It must also lie inside the
        /// settler's settlement area, not be blacklisted by SettlerSeats, and have a free
        /// reservation.
        /// </summary>
        private static bool IsOrdinaryFavouriteSeatUsable(object seats, object controller, Chair chair)
        {
            if (controller == null || chair == null || !chair.isActiveAndEnabled || !chair.gameObject.activeInHierarchy
                || chair.m_attachPoint == null || !chair.m_attachPoint.gameObject.activeInHierarchy)
            {
                return false;
            }

            Piece piece = chair.GetComponent<Piece>() ?? chair.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()
                || chair.GetComponentInParent<Ship>() != null || chair.GetComponentInParent<Vagon>() != null)
            {
                return false;
            }

            object inside = _inSettlementAreaMethod.Invoke(controller, new object[] { chair.transform.position });
            // Anything but a boxed true from InSettlementArea rejects the chair, whereas a
            // non-bool from SeatBlacklisted does not.
            if (!(inside is bool) || !(bool)inside) return false;

            object blacklisted = _seatBlacklistedMethod.Invoke(seats, new object[] { chair });
            if (blacklisted is bool && (bool)blacklisted) return false;

            return FavouriteSeatReservationAvailable(controller, chair);
        }

        /// <summary>
        /// A player within 0.6 of the attach point blocks the chair. Otherwise the static
        /// SeatReservations map decides: no map or no entry means free, and an existing entry
        /// passes only when its owner ZDOID equals this settler's MyZdoid, so a settler can re-take
        /// its own reservation.
        /// </summary>
        private static bool FavouriteSeatReservationAvailable(object controller, Chair chair)
        {
            if (Player.GetClosestPlayer(chair.m_attachPoint.position, 0.6f) != null) return false;

            System.Collections.IDictionary reservations = _seatReservationsField.GetValue(null) as System.Collections.IDictionary;
            if (reservations == null || !reservations.Contains(chair)) return true;

            object currentOwner = reservations[chair];
            object candidateOwner = _controllerMyZdoidProperty.GetValue(controller, null);
            return currentOwner is ZDOID && candidateOwner is ZDOID && (ZDOID)currentOwner == (ZDOID)candidateOwner;
        }

        /// <summary>
        /// Runs after every reservation, whether the chair came from the original method or the
        /// favourite-chair prefix. When the ZDO shows a meal kind and no meal end time, it writes
        /// inn_meal_search_until as the current time plus the window, in milliseconds. With the
        /// default 30 s and network time 1200 s that is 1,200,000 + 30,000 = 1,230,000. ZNet time
        /// is used when available, otherwise realtimeSinceStartup.
        /// </summary>
        private static void ReserveBestSeatPostfix(object __instance, Chair __result)
        {
            if (!Active || __instance == null || __result == null || _seatSettlerField == null || _mealSeatSearchSeconds == null) return;
            try
            {
                Component settler = _seatSettlerField.GetValue(__instance) as Component;
                if (settler == null) return;
                ZNetView view = settler.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                ZDO zdo = view.GetZDO();
                if (zdo == null) return;
                if (zdo.GetInt("inn_meal_kind", 0) == 0 || zdo.GetLong("inn_meal_end", 0L) > 0L) return; // only while actively fetching food
                long now = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : (long)(Time.realtimeSinceStartup * 1000f);
                long searchUntil = now + (long)(Mathf.Clamp(_mealSeatSearchSeconds.Value, 15f, 180f) * 1000f);
                zdo.Set("inn_meal_search_until", searchUntil);
            }
            catch (Exception ex)
            {
                if (!_loggedFailure) { _loggedFailure = true; _log?.LogError("[SEAT] Failed to refresh meal seat-search timer; Solbero's original timer remains in effect. " + ex); }
            }
        }

        /// <summary>
        /// Record of a proven sit-start point for one settler and chair, plus the chair pose at
        /// that moment. The weak reference lets TryGetSeatExitPost confirm the cached chair is the
        /// same object without the cache keeping that chair reachable.
        /// </summary>
        private sealed class SeatPostCache
        {
            internal WeakReference<Chair> Chair;
            internal Vector3 ChairPosition;
            internal Quaternion ChairRotation;
            internal Vector3 Post;
            internal float Until;
            internal bool Valid;
        }
        /// <summary>
        /// Carries the exit chosen in ReleaseMealSeatPrefix to the postfix; a null instance means
        /// no repositioning.
        /// </summary>
        private sealed class SeatExitState { internal object Controller; internal Component Settler; internal Chair Chair; internal Vector3 ExitPoint; internal string Side; }

        /// <summary>
        /// Labels a search angle for logs by how far it is from 180°: within 35° is "behind",
        /// within 95° a back side, otherwise a side. For example, 150° gives "behind", 90° gives
        /// "back-right side" and 240° gives "back-left side".
        /// </summary>
        private static string SideName(float angle)
        {
            float offBehind = Mathf.Abs(Mathf.DeltaAngle(180f, angle));
            if (offBehind <= 35f) return "behind";
            if (offBehind <= 95f) return angle < 180f ? "back-right side" : "back-left side";
            return angle < 180f ? "right side" : "left side";
        }

        /// <summary>
        /// Horizontal distance only; height differences between floor, chair and attach point are
        /// ignored.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
