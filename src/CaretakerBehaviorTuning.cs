/*
 * Changes how a caretaker job handles sorting cargo by patching the game's own methods, which it
 * finds by name through reflection. Initialize must run first: it fills the static reflection
 * handles, and it patches only those hooks whose handles were all found. The prefix on
 * TryCollectFromAnother stops optional extra pickups while a load is still pending. The postfix on
 * Pursue keeps a per-job stall record. When the settler is blocked or has stood still near the
 * destination, the postfix calls Hold and then the game's PutAway. Every hook falls back to stock
 * behaviour on a failure and logs only the first one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class CaretakerBehaviorTuning
    {
        /// <summary>
        /// Both switches are read on every hook call, so changing them at runtime takes effect on
        /// the next call; they stay null when Initialize returned early.
        /// </summary>
        private static ConfigEntry<bool> _deliverBeforeCollectingMore;
        private static ConfigEntry<bool> _completeDepositWhenStalledNearby;
        private static ManualLogSource _log;
        /// <summary>
        /// Each handle below stays null when its name is not found, and each consumer checks for
        /// null before use, so a missing member disables only the feature that needs it.
        /// </summary>
        private static Type _caretakerType;
        private static Type _settlerType;
        private static Type _drawerBridgeType;
        private static Type _settlementStorageType;
        private static FieldInfo _loadField;
        private static FieldInfo _remainingField;
        private static FieldInfo _choreField;
        private static FieldInfo _targetField;
        private static FieldInfo _drawerTargetField;
        private static FieldInfo _wantedItemField;
        private static MethodInfo _putAwayMethod;
        private static MethodInfo _targetStillValidMethod;
        private static MethodInfo _canInteractWithMethod;
        private static MethodInfo _drawerCanReachMethod;
        private static MethodInfo _holdMethod;
        private static MethodInfo _storageInUseMethod;
        private static MethodInfo _findSortingCargoNameMethod;
        private static PropertyInfo _panelNameProperty;
        private static PropertyInfo _aiProperty;
        private static PropertyInfo _pathBlockedProperty;
        private static PropertyInfo _storageReachProperty;
        private static PropertyInfo _storageVerticalReachProperty;
        /// <summary>
        /// Keyed by the caretaker job instance and weakly held, so a job that is garbage-collected
        /// drops its stall record without explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<object, StallState> Stalls = new ConditionalWeakTable<object, StallState>();
        /// <summary>
        /// Set once and never reset, so only the first hook failure of the session produces a
        /// warning.
        /// </summary>
        private static bool _loggedFailure;

        /// <summary>
        /// Anchor for stall timing: the goal being pursued, where the settler stood, and the
        /// Time.time at which that pair was first seen.
        /// </summary>
        private sealed class StallState
        {
            internal GameObject Goal;
            internal Vector3 Position;
            internal float Since;
        }

        /// <summary>
        /// Returns before any patch when the caretaker or settler type is missing, leaving every
        /// handle null and both hooks unpatched.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _deliverBeforeCollectingMore = config.Bind(
                "Caretaker",
                "DeliverSortingBeforeCollectingMore",
                true,
                "After a caretaker collects sorting cargo, deliver that load before making the optional CollectMore visit to another source chest. Prevents an unreachable extra source from trapping an already-pending delivery.");
            _completeDepositWhenStalledNearby = config.Bind(
                "Caretaker",
                "CompleteSortingDepositWhenStalledNearby",
                true,
                "If a caretaker is already inside Solbero's normal interaction reach of its sorting destination, use Solbero's own PutAway after a blocked route or 3 seconds stalled instead of repeating recovery routes beside the storage.");

            _caretakerType = AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _drawerBridgeType = AccessTools.TypeByName("Solbero.ItemDrawerBridge");
            _settlementStorageType = AccessTools.TypeByName("Solbero.Jobs.SettlementStorage");
            Type aiType = AccessTools.TypeByName("Solbero.SettlerAI");
            if (_caretakerType == null || _settlerType == null)
            {
                _log.LogWarning("[CARETAKER] Solbero caretaker internals not found; caretaker behavior tuning disabled.");
                return;
            }

            _loadField = AccessTools.Field(_caretakerType, "_load");
            _remainingField = AccessTools.Field(_caretakerType, "_remaining");
            _choreField = AccessTools.Field(_caretakerType, "_chore");
            _targetField = AccessTools.Field(_caretakerType, "_target");
            _drawerTargetField = AccessTools.Field(_caretakerType, "_drawerTarget");
            _wantedItemField = AccessTools.Field(_caretakerType, "_wantedItem");
            _putAwayMethod = AccessTools.Method(_caretakerType, "PutAway");
            _targetStillValidMethod = AccessTools.Method(_caretakerType, "TargetStillValid");
            // Picks the CanInteractWith overload taking a GameObject and a float reach; other
            // overloads are ignored.
            _canInteractWithMethod = AccessTools.Method(_settlerType, "CanInteractWith", new[] { typeof(GameObject), typeof(float) });
            _holdMethod = AccessTools.Method(_settlerType, "Hold", Type.EmptyTypes);
            _findSortingCargoNameMethod = AccessTools.Method(_settlerType, "FindSortingCargoName", Type.EmptyTypes);
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            _aiProperty = AccessTools.Property(_settlerType, "Ai");
            _storageReachProperty = AccessTools.Property(_settlerType, "StorageReach");
            _storageVerticalReachProperty = AccessTools.Property(_settlerType, "StorageVerticalReach");
            // PathBlocked is looked up only if the AI type exists; a null here prevents the Pursue
            // patch below.
            _pathBlockedProperty = aiType == null ? null : AccessTools.Property(aiType, "PathBlocked");

            // The drawer bridge and settlement storage types are optional; without them drawer
            // reach checks return false and StorageInUse uses its container fallback.
            if (_drawerBridgeType != null)
            {
                _drawerCanReachMethod = FindDrawerCanReach(_drawerBridgeType);
            }

            if (_settlementStorageType != null)
            {
                _storageInUseMethod = AccessTools.Method(_settlementStorageType, "InUse", new[] { typeof(Container) });
            }

            MethodInfo tryCollect = AccessTools.Method(_caretakerType, "TryCollectFromAnother");
            // The deliver-first prefix needs only the load and remaining fields; the other handles
            // do not affect it.
            if (tryCollect != null && _loadField != null && _remainingField != null)
            {
                harmony.Patch(tryCollect, prefix: new HarmonyMethod(typeof(CaretakerBehaviorTuning), nameof(TryCollectFromAnotherPrefix)));
                VerboseLogBridge.LogVerbose(_log, "[CARETAKER] Deliver-first sorting enabled: pending cargo is delivered before optional CollectMore source visits.");
            }
            else
            {
                _log.LogWarning("[CARETAKER] Deliver-first bindings incomplete; stock CollectMore ordering retained.");
            }

            MethodInfo pursue = AccessTools.Method(_caretakerType, "Pursue");
            // The drawer-only handles (drawer target, wanted item, cargo-name lookup, drawer
            // CanReach) are not required here; when absent, the drawer fast path and drawer reach
            // checks simply return false.
            if (pursue != null && _remainingField != null && _choreField != null && _targetField != null
                && _putAwayMethod != null && _targetStillValidMethod != null && _canInteractWithMethod != null
                && _holdMethod != null && _aiProperty != null && _pathBlockedProperty != null)
            {
                harmony.Patch(pursue, postfix: new HarmonyMethod(typeof(CaretakerBehaviorTuning), nameof(PursuePostfix)));
                VerboseLogBridge.LogVerbose(_log, "[CARETAKER] Drawer sorting movement is left to stock Solbero Pursue/Approach again. The old blocked/stalled-nearby completion safety remains, and Better Organisation favourite metadata normalization remains limited to committed sort cargo.");
            }
            else
            {
                _log.LogWarning("[CARETAKER] Nearby sorting-deposit bindings incomplete; stock destination approach retained.");
            }
        }

        /// <summary>
        /// False when the plugin's Enabled entry has not been created, which switches every hook
        /// back to stock behaviour.
        /// </summary>
        private static bool Active { get { return Plugin.Enabled != null && Plugin.Enabled.Value; } }

        /// <summary>
        /// Scans public and non-public static methods for a bool-returning CanReach with three
        /// parameters whose last is a float, and returns the first match in reflection order, or
        /// null.
        /// </summary>
        private static MethodInfo FindDrawerCanReach(Type bridge)
        {
            foreach (MethodInfo method in bridge.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.Name != "CanReach" || method.ReturnType != typeof(bool)) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 3 && parameters[2].ParameterType == typeof(float)) return method;
            }
            return null;
        }

        /// <summary>
        /// Returning false skips the original method. It lets the collect-more visit run only when
        /// nothing is left to deliver: _remaining is zero or less and the load is null or empty.
        /// For example, _remaining 2 returns false and the extra source visit is skipped. A load
        /// value that is not an ICollection counts as empty. An exception returns true, so stock
        /// ordering resumes.
        /// </summary>
        private static bool TryCollectFromAnotherPrefix(object __instance)
        {
            if (!Active || _deliverBeforeCollectingMore == null || !_deliverBeforeCollectingMore.Value || __instance == null) return true;
            try
            {
                ICollection load = _loadField.GetValue(__instance) as ICollection;
                return Convert.ToInt32(_remainingField.GetValue(__instance)) <= 0 && (load == null || load.Count == 0);
            }
            catch (Exception ex) { LogFailure(ex); return true; }
        }

        /// <summary>
        /// Runs after the game's Pursue, with __0 as its first argument treated as the settler.
        /// Every early exit below removes the job's stall record, so a later stall is timed from
        /// scratch rather than from a stale anchor.
        /// </summary>
        private static void PursuePostfix(object __instance, object __0, ref bool __result)
        {
            if (!Active || _completeDepositWhenStalledNearby == null || !_completeDepositWhenStalledNearby.Value || __instance == null || __0 == null)
            {
                if (__instance != null) Stalls.Remove(__instance);
                return;
            }

            try
            {
                // The chore value is compared through its ToString text; a null chore becomes
                // empty and is rejected.
                string chore = _choreField.GetValue(__instance)?.ToString() ?? string.Empty;
                if (chore != "SortToChest" && chore != "SortToDrawer")
                {
                    Stalls.Remove(__instance);
                    return;
                }

                int remaining = Convert.ToInt32(_remainingField.GetValue(__instance));
                if (remaining <= 0)
                {
                    Stalls.Remove(__instance);
                    return;
                }

                GameObject goal = _targetField.GetValue(__instance) as GameObject;
                Component settler = __0 as Component;
                if (goal == null || settler == null || !goal.activeInHierarchy)
                {
                    Stalls.Remove(__instance);
                    return;
                }

                // The Container may sit on the goal or on a parent; a container reported as in use
                // is left alone, so nothing is forced into storage while it is busy.
                Container storageContainer = goal.GetComponent<Container>() ?? goal.GetComponentInParent<Container>();
                if (storageContainer != null && StorageInUse(storageContainer))
                {
                    Stalls.Remove(__instance);
                    return;
                }

                // A non-bool result from TargetStillValid is treated the same as false.
                object validResult = _targetStillValidMethod.Invoke(__instance, new object[] { __0 });
                if (!(validResult is bool) || !(bool)validResult)
                {
                    Stalls.Remove(__instance);
                    return;
                }

                // Drawer fast path, checked before any stall timing: if the carried cargo name
                // matches the job's wanted item and the settler is within padded reach with a
                // clear line, it deposits at once. If PutAway returns false, control falls through
                // to the stall logic below.
                if (chore == "SortToDrawer" && HasCommittedDrawerCargo(__instance, __0) && InsideCommittedDrawerSide(__0, goal))
                {
                    _holdMethod.Invoke(__0, null);
                    object drawerResult = _putAwayMethod.Invoke(__instance, new object[] { __0 });
                    if (drawerResult is bool && (bool)drawerResult)
                    {
                        __result = true;
                        Stalls.Remove(__instance);
                        VerboseLogBridge.LogVerbose(_log, "[CARETAKER-DRAWER] " + PanelName(__0) + " committed carried sorting cargo to " + goal.name + " from the validated interaction side without reopening destination selection.");
                        return;
                    }
                }

                // The anchor resets when the goal changes or the settler is more than 0.4 units
                // from the stored position. For example, drifting 0.3 units keeps the original
                // Since, and three seconds later the settler counts as stalled.
                Vector3 position = settler.transform.position;
                // Creates an empty record on first use; its null Goal makes sameGoal false, so the
                // anchor is set on this same call.
                StallState state = Stalls.GetValue(__instance, delegate (object _) { return new StallState(); });
                bool sameGoal = ReferenceEquals(state.Goal, goal);
                bool samePosition = sameGoal && Vector3.Distance(state.Position, position) <= 0.4f;
                if (!sameGoal || !samePosition)
                {
                    state.Goal = goal;
                    state.Position = position;
                    state.Since = Time.time;
                }

                bool pathBlocked = PathBlocked(__0);
                bool stalled = Time.time - state.Since >= 3f;
                // Neither blocked nor stalled: stock Pursue keeps control and the stall record is
                // kept for the next call.
                if (!pathBlocked && !stalled)
                {
                    return;
                }

                // Out of reach leaves both __result and the stall record unchanged, so later calls
                // keep checking while the settler stays put.
                if (!InsideSolberoDestinationReach(__0, goal, chore, __instance))
                {
                    return;
                }

                // __result is changed only when PutAway reports success; the stall record is
                // cleared either way, so a failed attempt restarts the three-second wait instead
                // of retrying every call.
                _holdMethod.Invoke(__0, null);
                object result = _putAwayMethod.Invoke(__instance, new object[] { __0 });
                if (result is bool && (bool)result)
                {
                    __result = true;
                }
                Stalls.Remove(__instance);
                VerboseLogBridge.LogVerbose(_log, "[CARETAKER] " + PanelName(__0) + " completed sorting deposit at " + goal.name + " after " + (pathBlocked ? "blocked route" : "3 seconds stalled") + " while already inside Solbero interaction reach.");
            }
            catch (TargetInvocationException ex) { Stalls.Remove(__instance); LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { Stalls.Remove(__instance); LogFailure(ex); }
        }

        /// <summary>
        /// Drawers are checked with the bridge's static CanReach against the job's drawer target,
        /// using StorageReach or 3.2 when it cannot be read. Chests use the settler's
        /// CanInteractWith with a fixed reach of 2.8.
        /// </summary>
        private static bool InsideSolberoDestinationReach(object settler, GameObject goal, string chore, object caretaker)
        {
            if (chore == "SortToDrawer")
            {
                if (_drawerCanReachMethod == null || _drawerTargetField == null) return false;
                object drawer = _drawerTargetField.GetValue(caretaker);
                if (drawer == null) return false;
                float drawerReach = ReadStaticFloat(_storageReachProperty, 3.2f);
                object drawerResult = _drawerCanReachMethod.Invoke(null, new[] { settler, drawer, drawerReach });
                return drawerResult is bool && (bool)drawerResult;
            }

            object result = _canInteractWithMethod.Invoke(settler, new object[] { goal, 2.8f });
            return result is bool && (bool)result;
        }


        /// <summary>
        /// True only for a non-empty wanted item name equal by ordinal comparison to the name the
        /// settler reports carrying; any reflection failure gives false.
        /// </summary>
        private static bool HasCommittedDrawerCargo(object caretaker, object settler)
        {
            if (_wantedItemField == null || _findSortingCargoNameMethod == null) return false;
            try
            {
                string wanted = _wantedItemField.GetValue(caretaker) as string;
                string carried = _findSortingCargoNameMethod.Invoke(settler, null) as string;
                return !string.IsNullOrEmpty(wanted) && string.Equals(wanted, carried, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares horizontal XZ distance against StorageReach plus 0.2, which is 3.4 by default,
        /// and height difference against StorageVerticalReach plus 0.2, which is 3.2 by default.
        /// For example, a delta of (3, 1, 2) gives a horizontal distance of about 3.61, which
        /// exceeds 3.4 and returns false. Within range, the result depends on the clear-line check.
        /// </summary>
        private static bool InsideCommittedDrawerSide(object settlerObject, GameObject goal)
        {
            Component settler = settlerObject as Component;
            if (settler == null || goal == null) return false;
            Vector3 delta = goal.transform.position - settler.transform.position;
            float horizontal = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
            float vertical = Mathf.Abs(delta.y);
            float reach = ReadStaticFloat(_storageReachProperty, 3.2f) + 0.2f;
            float verticalReach = ReadStaticFloat(_storageVerticalReachProperty, 3f) + 0.2f;
            if (horizontal > reach || vertical > verticalReach) return false;
            return StorageApproachTuning.HasClearDrawerLineFromCurrentPosition(settlerObject, goal);
        }

        /// <summary>
        /// False when the handles are missing or the settler's Ai value is null, so a missing AI
        /// never counts as blocked.
        /// </summary>
        private static bool PathBlocked(object settler)
        {
            if (_aiProperty == null || _pathBlockedProperty == null) return false;
            object ai = _aiProperty.GetValue(settler, null);
            return ai != null && Convert.ToBoolean(_pathBlockedProperty.GetValue(ai, null));
        }

        /// <summary>
        /// The game's own InUse is tried first and is trusted whenever it returns a bool. Otherwise
        /// the container's local in-use flag, then the networked in-use value equal to 1, decide.
        /// An exception in that second stage reports in use, which makes the caller skip the
        /// deposit.
        /// </summary>
        private static bool StorageInUse(Container container)
        {
            if (container == null) return false;
            try
            {
                if (_storageInUseMethod != null)
                {
                    object result = _storageInUseMethod.Invoke(null, new object[] { container });
                    if (result is bool) return (bool)result;
                }
            }
            catch { }
            try
            {
                if (container.IsInUse()) return true;
                ZNetView view = container.GetComponent<ZNetView>();
                return view != null && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
            }
            catch { return true; }
        }

        /// <summary>
        /// Reads a static property as a float; a missing property, a null value or a conversion
        /// failure all give the fallback.
        /// </summary>
        private static float ReadStaticFloat(PropertyInfo property, float fallback)
        {
            if (property == null) return fallback;
            try { object value = property.GetValue(null, null); return value == null ? fallback : Convert.ToSingle(value); }
            catch { return fallback; }
        }

        /// <summary>
        /// Used only in log text; any lookup problem yields the generic label.
        /// </summary>
        private static string PanelName(object settler)
        {
            if (_panelNameProperty == null || settler == null) return "Caretaker";
            try { return _panelNameProperty.GetValue(settler, null) as string ?? "Caretaker"; } catch { return "Caretaker"; }
        }

        private static void LogFailure(Exception ex)
        {
            if (_loggedFailure) return;
            _loggedFailure = true;
            _log.LogWarning("[CARETAKER] Compatibility hook failed; stock behavior will continue where possible: " + Root(ex));
        }

        /// <summary>
        /// Walks nested TargetInvocationException wrappers down to the innermost exception that has
        /// no further inner cause.
        /// </summary>
        private static string Root(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            return ex == null ? "unknown error" : ex.ToString();
        }
    }
}
