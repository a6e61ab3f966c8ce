/*
 * Keeps settler Hunters and Guards committed to their combat targets by installing Harmony patches
 * on settler AI types that are resolved by name through reflection. Initialize must run once
 * before anything else. It binds the reflected members, applies the required unreachable-target
 * and prey-kind prefixes, and adds each optional patch only when its members were found. At call
 * time, every patch checks Active or GuardActive and otherwise defers to stock code. Prey
 * selection is limited to work-area membership with no engage-distance cap, and Hunter chase
 * reachability is limited to the same membership. Unreachable-target handling either holds ground
 * or, for Hunters, abandons the prey after 6s without movement progress, tracked per AI in
 * FailureState.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    // Keep Hunters committed to their settlement grounds. Prey outside the Hunter's actual work
    // grounds is rejected during prey selection, the separate MaxEngage cutoff is lifted while the
    // repair is active, and Hunter chase movement is judged by work-area membership. If a route
    // still fails, the Hunter holds its ground and retries instead of falling back to defensive
    // ground. Guards likewise hold their current ground during transient combat route failures.
    internal static class HunterCombatRoutingTuning
    {
        /// <summary>
        /// Set once in Initialize; every report method returns early while it is null, so nothing
        /// is logged before install.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Read on every patch call through Active, so toggling the entry takes effect without
        /// reinstalling patches.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Read through GuardActive and independent of _enabled, so the Guard repair can run while
        /// the Hunter repair is off.
        /// </summary>
        private static ConfigEntry<bool> _guardEnabled;
        /// <summary>
        /// Only SettlerAI and SettlerController are required; a missing WorkArea or SettlerWork
        /// type only skips the patches that depend on it.
        /// </summary>
        private static Type _settlerAiType;
        private static Type _settlerType;
        private static Type _workAreaType;
        private static Type _settlerWorkType;
        /// <summary>
        /// Reflected handles below may stay null; each use site checks for null or falls back to
        /// stock behaviour.
        /// </summary>
        private static FieldInfo _controllerField;
        private static FieldInfo _targetCreatureField;
        private static FieldInfo _unreachableSinceField;
        private static FieldInfo _combatCommandField;
        private static FieldInfo _doorRouteField;
        private static FieldInfo _recoveryRouteField;
        private static PropertyInfo _roleProperty;
        private static PropertyInfo _panelNameProperty;
        private static MethodInfo _isPreyKindMethod;
        private static MethodInfo _setCombatStatusMethod;
        private static MethodInfo _canSeeTargetMethod;
        private static MethodInfo _ignoreForNowMethod;
        private static MethodInfo _clearHostileTargetMethod;
        private static MethodInfo _clearPhysicalRouteMethod;
        private static MethodInfo _commandCombatMoveMethod;
        private static MethodInfo _workAreaContainsMethod;
        private static MethodInfo _isPreyWithAnchorsMethod;
        private static MethodInfo _tryFindPreyMethod;
        private static MethodInfo _settlerMaxEngageGetter;
        private static MethodInfo _settlerWorkReachableMethod;
        private static MethodInfo _isInWorkAreaMethod;
        /// <summary>
        /// Becomes true only after the required prefixes are applied; it blocks a second Initialize
        /// and gates both Active and GuardActive.
        /// </summary>
        private static bool _installed;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            // A repeated or incomplete call does nothing, so patches are never applied twice.
            if (_installed || config == null || log == null || harmony == null) return;
            _log = log;
            _enabled = config.Bind("Combat", "HunterPreyRoutingFix", true,
                "Make the Hunter's Frith/work-area grounds authoritative for prey selection and chase movement: no stock +15m prey margin and no separate 60m MaxEngageDistance leash. Also prevent valid prey pursuit from getting pinned at defensive ground during transient route recovery. r107 handles logical settlement-route containment globally rather than as a Hunter exception.");
            _guardEnabled = config.Bind("Combat", "GuardCombatRoutingFix", true,
                "Keep Guards committed to their current hostile during transient combat route failures. Guards hold their current ground and retry/recover the route instead of bouncing to SettlementThreatMap defensive ground; an already-active physical combat detour is also allowed to finish before moving-target retargeting. Wounded/unarmed retreat is unchanged.");

            _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _workAreaType = AccessTools.TypeByName("Solbero.WorkArea");
            _settlerWorkType = AccessTools.TypeByName("Solbero.SettlerWork");
            // Without these two types none of the fields or methods below can be bound, so the
            // method stops before patching anything.
            if (_settlerAiType == null || _settlerType == null)
            {
                _log.LogWarning("[HUNTER-ROUTE] Solbero SettlerAI/SettlerController types were not found; hunter combat routing repair disabled.");
                return;
            }

            _controllerField = AccessTools.Field(_settlerAiType, "_controller");
            // The target field is looked up on MonsterAI first and on the settler AI type only if
            // that lookup finds nothing.
            _targetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature") ??
                                  AccessTools.Field(_settlerAiType, "m_targetCreature");
            _unreachableSinceField = AccessTools.Field(_settlerAiType, "_unreachableSince");
            _combatCommandField = AccessTools.Field(_settlerAiType, "_combatCommand");
            _doorRouteField = AccessTools.Field(_settlerAiType, "_doorRoute");
            _recoveryRouteField = AccessTools.Field(_settlerAiType, "_recoveryRoute");
            // Tries CurrentRole first, then Role; role tests elsewhere compare the value's
            // ToString case-insensitively.
            _roleProperty = AccessTools.Property(_settlerType, "CurrentRole") ?? AccessTools.Property(_settlerType, "Role");
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            _isPreyKindMethod = AccessTools.Method(_settlerType, "IsPreyKind", new[] { typeof(Character) });
            _isInWorkAreaMethod = AccessTools.Method(_settlerType, "IsInWorkArea", new[] { typeof(Vector3) });
            _setCombatStatusMethod = AccessTools.Method(_settlerType, "SetCombatStatus", new[] { typeof(string) });
            // CanSeeTarget is taken from BaseAI first, with the settler AI type as the fallback.
            _canSeeTargetMethod = AccessTools.Method(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Character) }) ??
                                 AccessTools.Method(_settlerAiType, "CanSeeTarget", new[] { typeof(Character) });
            _ignoreForNowMethod = AccessTools.Method(_settlerAiType, "IgnoreForNow", new[] { typeof(Character) });
            _clearHostileTargetMethod = AccessTools.Method(_settlerAiType, "ClearHostileTarget", Type.EmptyTypes);
            _clearPhysicalRouteMethod = AccessTools.Method(_settlerAiType, "ClearPhysicalRoute", Type.EmptyTypes);
            _commandCombatMoveMethod = AccessTools.Method(_settlerAiType, "CommandCombatMove", new[] { typeof(Vector3), typeof(float), typeof(bool) });
            if (_workAreaType != null)
            {
                // WorkArea.Contains is matched by shape: static, returns bool, two parameters, the
                // first a Vector3. The first match wins, and the second parameter's type is not
                // checked because it receives IsPrey's second argument unchanged.
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(_workAreaType))
                {
                    ParameterInfo[] p = method.GetParameters();
                    if (method.Name == "Contains" && method.IsStatic && method.ReturnType == typeof(bool) &&
                        p.Length == 2 && p[0].ParameterType == typeof(Vector3))
                    {
                        _workAreaContainsMethod = method;
                        break;
                    }
                }
            }
            // Picks the first declared IsPrey with two parameters whose first is a Character; its
            // second argument is forwarded to WorkArea.Contains by the prefix.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(_settlerType))
            {
                ParameterInfo[] p = method.GetParameters();
                if (method.Name == "IsPrey" && method.ReturnType == typeof(bool) && p.Length == 2 && p[0].ParameterType == typeof(Character))
                {
                    _isPreyWithAnchorsMethod = method;
                    break;
                }
            }
            // TryFindPrey is matched by its single by-ref Character parameter.
            _tryFindPreyMethod = AccessTools.Method(_settlerType, "TryFindPrey", new[] { typeof(Character).MakeByRefType() });
            // GetGetMethod(true) also returns a non-public getter; this is the call the transpiler
            // rewrites.
            _settlerMaxEngageGetter = AccessTools.Property(_settlerType, "MaxEngage")?.GetGetMethod(true);
            if (_settlerWorkType != null)
            {
                // Reachable must be static with parameters (settler, Vector3, any); the prefix
                // reads the third argument's ToString as the work kind.
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(_settlerWorkType))
                {
                    ParameterInfo[] p = method.GetParameters();
                    if (method.Name == "Reachable" && method.IsStatic && method.ReturnType == typeof(bool) &&
                        p.Length == 3 && p[0].ParameterType == _settlerType && p[1].ParameterType == typeof(Vector3))
                    {
                        _settlerWorkReachableMethod = method;
                        break;
                    }
                }
            }

            // This method is the central hook. If it, or any member needed to classify a Hunter,
            // is missing, nothing is patched and _installed stays false, so both repairs stay
            // inactive.
            MethodInfo holdAgainst = AccessTools.Method(_settlerAiType, "HoldAgainstUnreachableTarget", new[] { typeof(float), typeof(Vector3), typeof(bool) });
            if (holdAgainst == null || _controllerField == null || _targetCreatureField == null || _roleProperty == null || _isPreyKindMethod == null || _unreachableSinceField == null)
            {
                _log.LogWarning("[HUNTER-ROUTE] Hunter combat-routing bindings were incomplete; stock combat routing retained.");
                return;
            }

            harmony.Patch(holdAgainst,
                prefix: new HarmonyMethod(typeof(HunterCombatRoutingTuning), nameof(HoldAgainstUnreachablePrefix)));
            // Runs first among prefixes so a monster that is not network-ready is refused before
            // any other IsPreyKind logic.
            harmony.Patch(_isPreyKindMethod,
                prefix: new HarmonyMethod(typeof(HunterCombatRoutingTuning), nameof(IsPreyKindNetworkReadyPrefix)) { priority = Priority.First });
            // Each optional patch is applied or skipped on its own, with a warning naming the
            // stock behaviour that stays in place.
            if (_commandCombatMoveMethod != null)
            {
                harmony.Patch(_commandCombatMoveMethod,
                    prefix: new HarmonyMethod(typeof(HunterCombatRoutingTuning), nameof(CommandCombatMovePrefix)) { priority = Priority.First });
            }
            else _log.LogWarning("[HUNTER-ROUTE] Could not bind the complete combat-command surface; moving prey may still cancel an active Hunter doorway/recovery route.");
            if (_isPreyWithAnchorsMethod != null && _workAreaContainsMethod != null)
            {
                harmony.Patch(_isPreyWithAnchorsMethod,
                    prefix: new HarmonyMethod(typeof(HunterCombatRoutingTuning), nameof(IsPreyWithinAssignedGroundsPrefix)));
            }
            else _log.LogWarning("[HUNTER-GROUNDS] Could not bind Solbero's two-argument IsPrey/WorkArea.Contains methods; stock +15m prey-selection margin remains active.");
            if (_tryFindPreyMethod != null && _settlerMaxEngageGetter != null)
            {
                harmony.Patch(_tryFindPreyMethod,
                    transpiler: new HarmonyMethod(typeof(HunterCombatRoutingTuning), nameof(TryFindPreyTranspiler)));
            }
            else _log.LogWarning("[HUNTER-GROUNDS] Could not bind TryFindPrey/MaxEngage; the stock 60m prey-engage cutoff remains active.");
            if (_settlerWorkReachableMethod != null && _isInWorkAreaMethod != null)
            {
                harmony.Patch(_settlerWorkReachableMethod,
                    prefix: new HarmonyMethod(typeof(HunterCombatRoutingTuning), nameof(SettlerWorkReachablePrefix)) { priority = Priority.First });
            }
            else _log.LogWarning("[HUNTER-GROUNDS] Could not bind SettlerWork.Reachable/IsInWorkArea; the stock 60m chase movement cutoff remains active.");
            // Set even when some optional patches were skipped; their absence only leaves the
            // matching stock behaviour active.
            _installed = true;
            VerboseLogBridge.LogVerbose(_log, "[HUNTER-ROUTE] Hunter prey routing repair active: Frith/work-area membership is authoritative for prey selection and Hunter chase movement (stock +15m prey margin and separate 60m MaxEngageDistance cutoff removed); transient combat route failures no longer send Hunters to defensive ground; the unreachable timeout is progress-based and pauses while a physical route is active; moving prey cannot cancel an already-active physical route, and combat retargeting resumes from the prey's live position when that detour finishes. Logical settlement-route containment is disabled globally by r107.");
            VerboseLogBridge.LogVerbose(_log, "[GUARD-ROUTE] Guard combat routing repair active: transient route misses keep status Fighting and hold the current ground instead of sending the Guard to SettlementThreatMap defensive ground; active doorway/recovery combat detours stay committed while the hostile moves. Wounded/unarmed retreat is unchanged.");
        }

        /// <summary>
        /// All three must hold: the global plugin switch, the Hunter entry and a completed install.
        /// </summary>
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value && _installed;
        /// <summary>
        /// Same gate with the Guard entry; a Hunter-disabled configuration can still run the Guard
        /// paths.
        /// </summary>
        private static bool GuardActive => Plugin.Enabled != null && Plugin.Enabled.Value && _guardEnabled != null && _guardEnabled.Value && _installed;
        /// <summary>
        /// Rewrites TryFindPrey's IL once, at patch time; the Active check happens later, each time
        /// the replacement method runs.
        /// </summary>
        private static IEnumerable<CodeInstruction> TryFindPreyTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo unlimited = AccessTools.Method(typeof(HunterCombatRoutingTuning), nameof(UnlimitedHunterEngageDistance));
            foreach (CodeInstruction instruction in instructions)
            {
                if (_settlerMaxEngageGetter != null && instruction.Calls(_settlerMaxEngageGetter) && unlimited != null)
                {
                    // Every MaxEngage read inside TryFindPrey is redirected to the unlimited
                    // distance while the repair is active.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = unlimited;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// While active, it returns positive infinity so any distance comparison against MaxEngage
        /// passes and only the grounds check limits selection.
        /// </summary>
        private static float UnlimitedHunterEngageDistance()
        {
            // When inactive, it asks the original getter for its value and returns 60 if that call
            // throws or does not return a float.
            if (Active) return float.PositiveInfinity;
            try
            {
                object value = _settlerMaxEngageGetter?.Invoke(null, null);
                if (value is float defaultValue) return defaultValue;
            }
            catch { }
            return 60f;
        }

        // For a Hunter's Chase work, reachability is decided by work-area membership alone.
        private static bool SettlerWorkReachablePrefix(object[] __args, ref bool __result)
        {
            // Expected arguments are [controller, destination, work kind]. Any other shape, or the
            // repair being off, leaves the stock Reachable running.
            if (!Active || __args == null || __args.Length < 3 || _isInWorkAreaMethod == null) return true;
            object controller = __args[0];
            Vector3 target;
            if (controller == null || !(__args[1] is Vector3 destination) || __args[2] == null) return true;
            target = destination;
            try
            {
                object role = _roleProperty?.GetValue(controller, null);
                // Only a controller whose role text equals "Hunter", ignoring case, is handled;
                // every other role keeps stock reachability.
                if (role == null || !string.Equals(role.ToString(), "Hunter", StringComparison.OrdinalIgnoreCase)) return true;
                // Only Chase work is overridden; other Hunter work kinds keep the stock
                // distance-based answer.
                if (!string.Equals(__args[2].ToString(), "Chase", StringComparison.OrdinalIgnoreCase)) return true;
                // Reachability becomes IsInWorkArea(destination) with no distance term. For
                // example, a destination far from the Hunter but inside its area returns true.
                __result = InvokeBool(_isInWorkAreaMethod, controller, target);
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// __0 is IsPreyKind's first argument, bound by position, and is the candidate creature.
        /// </summary>
        private static bool IsPreyKindNetworkReadyPrefix(Character __0, ref bool __result)
        {
            if (!Active || __0 == null) return true;
            // A monster is only prey once its ZNetView is valid and has its ZDO.
            if (!MonsterNetworkStateReady(__0))
            {
                // Forcing false and skipping the original makes an unready monster non-prey for
                // this call only; it can qualify once its network state is ready.
                __result = false;
                return false;
            }
            // Ready candidates continue into the stock kind check, which still decides the result.
            return true;
        }

        /// <summary>
        /// Characters without MonsterAI count as ready. A monster needs a valid ZNetView with a
        /// ZDO, and any exception counts as not ready.
        /// </summary>
        private static bool MonsterNetworkStateReady(Character candidate)
        {
            try
            {
                MonsterAI monster = candidate.GetComponent<MonsterAI>();
                if (monster == null) return true;
                ZNetView view = monster.GetComponent<ZNetView>();
                return view != null && view.IsValid() && view.GetZDO() != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Can only reject. Prey inside the grounds still runs the stock IsPrey with its own tests,
        /// so a candidate must pass both checks.
        /// </summary>
        private static bool IsPreyWithinAssignedGroundsPrefix(object[] __args, ref bool __result)
        {
            Character candidate = __args != null && __args.Length > 0 ? __args[0] as Character : null;
            var anchors = __args != null && __args.Length > 1 ? __args[1] : null;
            // Missing candidate, missing anchors or no bound Contains leaves the stock check fully
            // in charge.
            if (!Active || candidate == null || anchors == null || _workAreaContainsMethod == null) return true;
            if (!MonsterNetworkStateReady(candidate))
            {
                __result = false;
                return false;
            }
            try
            {
                // Membership is judged at the candidate's current position against the anchors the
                // stock caller passed in.
                object membership = _workAreaContainsMethod.Invoke(null, new object[] { candidate.transform.position, anchors });
                if (membership is bool inside && inside) return true;
                __result = false;
                // The rejection is logged at most once per prey every 10s.
                ReportOutsideGrounds(candidate);
                return false;
            }
            catch { return true; }
        }

        private static bool CommandCombatMovePrefix(object __instance, Vector3 __0)
        {
            object controller = null;
            Character prey = null;
            // The Hunter test runs first, and the Guard test only when it fails, so one settler is
            // never handled as both.
            bool hunter = Active && TryGetHunterPrey(__instance, out controller, out prey);
            bool guard = false;
            if (!hunter) guard = GuardActive && TryGetGuardTarget(__instance, out controller, out prey);
            if (!hunter && !guard) return true;

            try
            {
                // A non-null door or recovery route field counts as an active physical route.
                bool doorActive = _doorRouteField != null && _doorRouteField.GetValue(__instance) != null;
                bool recoveryActive = _recoveryRouteField != null && _recoveryRouteField.GetValue(__instance) != null;
                if (!doorActive && !recoveryActive) return true;

                // While a door or recovery route is active, small refreshes toward the target's
                // live position (within 4m horizontally) are deferred; other moves pass through.
                Vector3 here = prey.transform.position;
                float dx = __0.x - here.x;
                float dz = __0.z - here.z;
                // Only the horizontal offset matters and 16 is 4 squared. A command 3m,3m from the
                // target gives 18 and passes through; one 2m,2m away gives 8 and is dropped.
                if (dx * dx + dz * dz > 16f) return true;

                // Returning false drops this move command, so the route already in progress keeps
                // driving the settler.
                if (hunter) ReportRouteCommit(__instance, controller, prey, doorActive ? "door" : "recovery");
                else ReportGuardRouteCommit(__instance, controller, prey, doorActive ? "door" : "recovery");
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Hunters are handled first. The return expression runs the stock method when the Guard
        /// repair is off, the settler is not a Guard with a live target, or the Guard handler asks
        /// for stock.
        /// </summary>
        private static bool HoldAgainstUnreachablePrefix(object __instance, float __0, Vector3 __1, bool __2)
        {
            object controller = null;
            Character prey = null;
            if (Active && TryGetHunterPrey(__instance, out controller, out prey)) return HoldHunterAgainstUnreachable(__instance, __0, __1, __2, controller, prey);
            return !GuardActive || !TryGetGuardTarget(__instance, out controller, out prey) ||
                   HoldGuardAgainstUnreachable(__instance, __0, __1, __2, controller, prey);
        }

        /// <summary>
        /// The arguments are the frame time, the target position and a flag (named usingBow in the
        /// Guard handler).
        /// </summary>
        private static bool HoldHunterAgainstUnreachable(object __instance, float __0, Vector3 __1, bool __2, object controller, Character prey)
        {
            try
            {
                // When that flag is set and the prey is visible, the progress record is dropped
                // and stock handling runs, so a later miss starts a fresh 6s window.
                if (__2 && CanSee(__instance, prey))
                {
                    ClearFailureState(__instance);
                    return true;
                }

                Component aiComponent = __instance as Component;
                Component controllerComponent = controller as Component;
                // Uses the AI's position, then the controller's; Vector3.zero is used only when
                // neither is a Component.
                Vector3 here = aiComponent != null ? aiComponent.transform.position : controllerComponent != null ? controllerComponent.transform.position : Vector3.zero;
                HunterFailureState failure = FailureFor(__instance, prey, here);
                float travelX = here.x - failure.LastPosition.x;
                float travelZ = here.z - failure.LastPosition.z;
                // 0.5625 is 0.75 squared, so 0.75m of horizontal travel since the last mark counts
                // as progress. Moving 0.6m on both axes gives 0.72 and resets the mark.
                if (travelX * travelX + travelZ * travelZ >= 0.5625f)
                {
                    failure.LastPosition = here;
                    failure.LastProgressAt = Time.time;
                }

                bool hasPhysicalRoute = (_doorRouteField != null && _doorRouteField.GetValue(__instance) != null) ||
                    (_recoveryRouteField != null && _recoveryRouteField.GetValue(__instance) != null);
                // The fighting status is set before branching, so both the route branch and the
                // hold branch show it.
                if (_setCombatStatusMethod != null) _setCombatStatusMethod.Invoke(controller, new object[] { "$inn_status_fighting" });

                if (hasPhysicalRoute)
                {
                    // An active physical route counts as progress rather than a timeout condition.
                    failure.LastPosition = here;
                    failure.LastProgressAt = Time.time;
                    // Zeroing the stock unreachable timer each frame a route exists keeps the
                    // stock timeout from building up.
                    _unreachableSinceField.SetValue(__instance, 0f);
                    ReportActiveRoute(__instance, controller, prey);
                    return false;
                }

                BaseAI ai = __instance as BaseAI;
                // Without a route, the Hunter stops in place rather than walking anywhere,
                // including defensive ground.
                if (ai != null) ai.StopMoving();
                float elapsed = Time.time - failure.LastProgressAt;
                // The stock timer field is written with the last progress time, so any stock
                // reader sees progress-based timing.
                _unreachableSinceField.SetValue(__instance, failure.LastProgressAt);
                // With progress last marked at t=100, a call at t=104 gives 4 and holds. At t=107
                // it gives 7 and the prey is abandoned.
                if (elapsed <= 6f)
                {
                    ReportHold(__instance, controller, prey);
                    return false;
                }

                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[HUNTER-ROUTE] " + PanelName(controller) + " made no routing progress toward prey " +
                        prey.gameObject.name + " for 6s; temporarily abandoning it without a defensive-ground detour.");
                // Abandoning follows this order: ignore the prey, zero the timer, drop the combat
                // command, clear the route and target, then forget the progress record.
                _ignoreForNowMethod?.Invoke(__instance, new object[] { prey });
                _unreachableSinceField.SetValue(__instance, 0f);
                if (_combatCommandField != null) _combatCommandField.SetValue(__instance, null);
                _clearPhysicalRouteMethod?.Invoke(__instance, null);
                _clearHostileTargetMethod?.Invoke(__instance, null);
                ClearFailureState(__instance);
                return false;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[HUNTER-ROUTE] Hunter unreachable-target override failed; using stock defensive fallback. " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Unlike the Hunter path there is no timeout; every call holds until the stock code itself
        /// changes target or the bow case applies.
        /// </summary>
        private static bool HoldGuardAgainstUnreachable(object aiObject, float dt, Vector3 targetPosition, bool usingBow, object controller, Character hostile)
        {
            try
            {
                if (usingBow && CanSee(aiObject, hostile)) return true; // stock moving ranged fire is valid
                if (_setCombatStatusMethod != null) _setCombatStatusMethod.Invoke(controller, new object[] { "$inn_status_fighting" });
                // The stock unreachable timer is zeroed on every call, so it never builds up while
                // the Guard repair handles the target.
                _unreachableSinceField?.SetValue(aiObject, 0f);

                bool hasPhysicalRoute = (_doorRouteField != null && _doorRouteField.GetValue(aiObject) != null) ||
                    (_recoveryRouteField != null && _recoveryRouteField.GetValue(aiObject) != null);
                BaseAI ai = aiObject as BaseAI;
                // Movement is left alone while a door or recovery route is active; otherwise the
                // Guard stops and turns toward the target.
                if (ai != null && !hasPhysicalRoute)
                {
                    ai.StopMoving();
                    Vector3 toward = targetPosition - ai.transform.position;
                    toward.y = 0f;
                    // 0.01 is 0.1 squared. Offsets under 0.1m are skipped so LookRotation never
                    // receives a near-zero vector.
                    if (toward.sqrMagnitude > 0.01f)
                    {
                        toward.Normalize();
                        // Turning is capped at 240 degrees per second. With dt 0.02 that is 4.8
                        // degrees this call.
                        ai.transform.rotation = Quaternion.RotateTowards(
                            ai.transform.rotation, Quaternion.LookRotation(toward), 240f * dt);
                    }
                }
                ReportGuardHold(aiObject, controller, hostile, hasPhysicalRoute);
                return false; // no defensive-ground fallback
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[GUARD-ROUTE] Guard unreachable-target override failed; using stock defensive fallback. " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Entries are keyed by the AI object's hash code. A different prey id replaces the entry,
        /// so a new target starts its 6s window from the current position and time.
        /// </summary>
        private static HunterFailureState FailureFor(object ai, Character prey, Vector3 here)
        {
            int aiId = ai != null ? ai.GetHashCode() : 0;
            int preyId = prey != null ? prey.GetInstanceID() : 0;
            if (!FailureState.TryGetValue(aiId, out HunterFailureState state) || state.PreyId != preyId)
            {
                state = new HunterFailureState { PreyId = preyId, LastPosition = here, LastProgressAt = Time.time };
                FailureState[aiId] = state;
            }
            return state;
        }

        // Yielding to a player counts as route progress: the progress position/timestamp is
        // refreshed and the unreachable timer is reset.
        internal static void PauseForPlayerYield(object ai)
        {
            // Does nothing unless the Hunter repair is on and the AI currently has valid Hunter
            // prey.
            if (!Active || ai == null || _unreachableSinceField == null) return;
            try
            {
                if (!TryGetHunterPrey(ai, out object controller, out Character prey)) return;
                Component aiComponent = ai as Component;
                Component controllerComponent = controller as Component;
                Vector3 here = aiComponent != null ? aiComponent.transform.position :
                    controllerComponent != null ? controllerComponent.transform.position : Vector3.zero;
                // Fetches the record first so a change of prey starts a fresh entry before it is
                // marked as progress.
                HunterFailureState state = FailureFor(ai, prey, here);
                state.LastPosition = here;
                state.LastProgressAt = Time.time;
                _unreachableSinceField.SetValue(ai, 0f);
            }
            catch { }
        }

        private static void ClearFailureState(object ai)
        {
            // Removes the record so the next failure for this AI starts a fresh progress window.
            if (ai != null) FailureState.Remove(ai.GetHashCode());
        }

        /// <summary>
        /// Logs at most once per AI every 5s of unscaled time, so logging does not depend on the
        /// game time scale.
        /// </summary>
        private static void ReportRouteCommit(object ai, object controller, Character prey, string routeKind)
        {
            if (_log == null || ai == null) return;
            int controlId = ai.GetHashCode();
            float now = Time.unscaledTime;
            if (NextRouteCommitReport.TryGetValue(controlId, out float next) && now < next) return;
            NextRouteCommitReport[controlId] = now + 5f;
            VerboseLogBridge.LogVerbose(_log, "[HUNTER-ROUTE] " + PanelName(controller) + " kept its active " + routeKind + " route committed while prey " +
                prey.gameObject.name + " moved; combat retargeting is deferred until the current detour completes.");
        }

        /// <summary>
        /// Shares NextHoldReport with ReportHold, so the active-route and hold messages for one AI
        /// throttle together.
        /// </summary>
        private static void ReportActiveRoute(object ai, object controller, Character prey)
        {
            if (_log == null || ai == null) return;
            int controlId = ai.GetHashCode();
            float now = Time.unscaledTime;
            if (NextHoldReport.TryGetValue(controlId, out float next) && now < next) return;
            NextHoldReport[controlId] = now + 5f;
            VerboseLogBridge.LogVerbose(_log, "[HUNTER-ROUTE] " + PanelName(controller) + " is still advancing on the physical route to prey " +
                prey.gameObject.name + "; unreachable timeout paused/reset by route progress.");
        }

        /// <summary>
        /// A Hunter needs a controller, a live Character target, the Hunter role and IsPreyKind
        /// true. That call goes through the patched prefix, so unready monsters fail here too.
        /// </summary>
        private static bool TryGetHunterPrey(object ai, out object controller, out Character prey)
        {
            controller = null;
            prey = null;
            if (ai == null || _controllerField == null || _targetCreatureField == null) return false;
            try
            {
                controller = _controllerField.GetValue(ai);
                prey = _targetCreatureField.GetValue(ai) as Character;
                if (controller == null || prey == null || prey.IsDead()) return false;
                object role = _roleProperty?.GetValue(controller, null);
                if (role == null || !string.Equals(role.ToString(), "Hunter", StringComparison.OrdinalIgnoreCase)) return false;
                return InvokeBool(_isPreyKindMethod, controller, prey);
            }
            catch { controller = null; prey = null; return false; }
        }

        /// <summary>
        /// Any live target of a Guard qualifies; there is no prey-kind test as in the Hunter
        /// version.
        /// </summary>
        private static bool TryGetGuardTarget(object ai, out object controller, out Character hostile)
        {
            controller = null;
            hostile = null;
            if (ai == null || _controllerField == null || _targetCreatureField == null) return false;
            try
            {
                controller = _controllerField.GetValue(ai);
                hostile = _targetCreatureField.GetValue(ai) as Character;
                if (controller == null || hostile == null || hostile.IsDead()) return false;
                object role = _roleProperty?.GetValue(controller, null);
                if (role == null || !string.Equals(role.ToString(), "Guard", StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
            catch { controller = null; hostile = null; return false; }
        }

        /// <summary>
        /// Returns false when the method is unbound, an argument is null, the call throws or the
        /// result is not a bool.
        /// </summary>
        private static bool CanSee(object ai, Character prey)
        {
            if (_canSeeTargetMethod == null || ai == null || prey == null) return false;
            try
            {
                object result = _canSeeTargetMethod.Invoke(ai, new object[] { prey });
                return result is bool visible && visible;
            }
            catch { return false; }
        }

        // Identifies a recovery actor moving a Hunter whose current prey is inside the Hunter's
        // work area, returning that prey's instance id.
        internal static bool TryGetPlannerPreyToken(Transform mover, string actor, out int preyId)
        {
            preyId = 0;
            // The actor text must contain "(recovery", ignoring case, and the Hunter repair must
            // be on.
            if (!Active || mover == null || string.IsNullOrEmpty(actor) ||
                actor.IndexOf("(recovery", StringComparison.OrdinalIgnoreCase) < 0 ||
                _settlerAiType == null || _isInWorkAreaMethod == null) return false;
            try
            {
                Component ai = mover.GetComponent(_settlerAiType);
                object controller;
                Character prey;
                if (ai == null || !TryGetHunterPrey(ai, out controller, out prey)) return false;
                Vector3 position = prey.transform.position;
                // Prey outside the Hunter's work area returns false, so only in-area prey yields a
                // token.
                if (!InvokeBool(_isInWorkAreaMethod, controller, position)) return false;
                preyId = prey.GetInstanceID();
                // An instance id of 0 is treated as no token.
                return preyId != 0;
            }
            catch { preyId = 0; return false; }
        }

        /// <summary>
        /// A null or non-bool result counts as false; exceptions are not caught here and reach the
        /// callers' own handlers.
        /// </summary>
        private static bool InvokeBool(MethodInfo method, object instance, params object[] args)
        {
            if (method == null || instance == null) return false;
            object result = method.Invoke(instance, args);
            return result is bool value && value;
        }

        private static string PanelName(object controller)
        {
            // Falls back to "Hunter" when the name is unavailable, including in Guard messages.
            try { return _panelNameProperty?.GetValue(controller, null)?.ToString() ?? "Hunter"; }
            catch { return "Hunter"; }
        }

        private static void ReportGuardRouteCommit(object ai, object controller, Character hostile, string routeKind)
        {
            if (_log == null || ai == null) return;
            int controlId = ai.GetHashCode();
            float now = Time.unscaledTime;
            // Uses its own dictionary, so Guard route-commit messages throttle apart from the
            // Hunter ones.
            if (NextGuardRouteCommitReport.TryGetValue(controlId, out float next) && now < next) return;
            NextGuardRouteCommitReport[controlId] = now + 5f;
            VerboseLogBridge.LogVerbose(_log, "[GUARD-ROUTE] " + PanelName(controller) + " kept its active " + routeKind + " combat route committed while hostile " +
                hostile.gameObject.name + " moved; retargeting waits until the current detour completes.");
        }

        private static void ReportGuardHold(object ai, object controller, Character hostile, bool hasPhysicalRoute)
        {
            if (_log == null || ai == null) return;
            int controlId = ai.GetHashCode();
            float now = Time.unscaledTime;
            // Keyed per AI on a 5s window, separate from the Hunter hold throttle.
            if (NextGuardHoldReport.TryGetValue(controlId, out float next) && now < next) return;
            NextGuardHoldReport[controlId] = now + 5f;
            VerboseLogBridge.LogVerbose(_log, "[GUARD-ROUTE] " + PanelName(controller) +
                (hasPhysicalRoute ? " kept fighting while its physical combat route to " : " held current ground while route recovery retries toward ") +
                hostile.gameObject.name + "; SettlementThreatMap defensive-ground fallback suppressed.");
        }

        private static void ReportOutsideGrounds(Character prey)
        {
            if (_log == null || prey == null) return;
            int preyId = prey.GetInstanceID();
            float now = Time.unscaledTime;
            // Keyed by the prey's instance id with a 10s window, so each rejected animal is
            // reported at most once per window.
            if (NextGroundRejectReport.TryGetValue(preyId, out float next) && now < next) return;
            NextGroundRejectReport[preyId] = now + 10f;
            Vector3 position = prey.transform.position;
            VerboseLogBridge.LogVerbose(_log, "[HUNTER-GROUNDS] Rejected prey " + prey.gameObject.name + " at " +
                position.x.ToString("0.0") + "/" + position.z.ToString("0.0") + " because it is outside the Hunter's actual assigned work grounds; stock +15m selection margin is disabled.");
        }

        private static void ReportHold(object ai, object controller, Character prey)
        {
            if (_log == null || ai == null) return;
            int controlId = ai.GetHashCode();
            float now = Time.unscaledTime;
            if (NextHoldReport.TryGetValue(controlId, out float next) && now < next) return;
            NextHoldReport[controlId] = now + 5f;
            VerboseLogBridge.LogVerbose(_log, "[HUNTER-ROUTE] " + PanelName(controller) + " kept prey " +
                prey.gameObject.name + " as the combat target while route recovery retries; defensive-ground fallback suppressed.");
        }

        /// <summary>
        /// Each throttle maps a key to the next unscaled time a message may be logged; entries are
        /// only overwritten, not removed.
        /// </summary>
        private static readonly Dictionary<int, float> NextHoldReport = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextGroundRejectReport = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextRouteCommitReport = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextGuardHoldReport = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextGuardRouteCommitReport = new Dictionary<int, float>();
        /// <summary>
        /// One progress record per AI hash key, removed when control goes back to stock on a
        /// visible target or when the prey is abandoned.
        /// </summary>
        private static readonly Dictionary<int, HunterFailureState> FailureState = new Dictionary<int, HunterFailureState>();
        /// <summary>
        /// A class rather than a struct, so the instance returned by FailureFor can be edited in
        /// place and the dictionary entry reflects the changes.
        /// </summary>
        private sealed class HunterFailureState
        {
            internal int PreyId;
            internal Vector3 LastPosition;
            internal float LastProgressAt;
        }
    }
}
