/*
 * Watches resident item actions through Harmony hooks and, when an action is judged to have
 * succeeded, calls the resident controller's own PlayInteractionGesture through reflection.
 * Initialize resolves the controller type, its gesture method, its Instances and _inv fields and
 * its InventoryItemCount method once. It then patches each target that can be found and skips any
 * that cannot; without the gesture method nothing is patched at all. Each hook judges success in
 * its own way: a positive int result, a true bool result, fewer broken tools after a repair, fewer
 * wanted items after a feed or load, or a positive drawer result traced back to the resident
 * owning that inventory. Every path ends in Gesture, which checks the config toggle and a
 * per-resident cooldown.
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
    /// <summary>
    /// Presentation-only cues for resident item transactions. These postfixes
    /// inspect Solbero's results and play a stock animation; they
    /// never mutate items, containers, production, timers, inventory rules, or
    /// server state.
    /// </summary>
    internal static class InteractionGestureTuning
    {
        /// <summary>
        /// The value is read on every gesture, so turning the setting off takes effect without
        /// removing patches; while null, Gesture does nothing.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static MethodInfo _playGesture;
        /// <summary>
        /// Keyed by the resident object itself, so a cooldown timestamp lives only as long as that
        /// resident and does not keep it from being collected.
        /// </summary>
        private static readonly ConditionalWeakTable<object, GestureState> GestureStates =
            new ConditionalWeakTable<object, GestureState>();

        /// <summary>
        /// Starting at negative infinity makes Time.time - LastAt positive infinity, so a
        /// resident's first gesture always passes the cooldown check.
        /// </summary>
        private sealed class GestureState { internal float LastAt = float.NegativeInfinity; }

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            // Bound before any type lookup, so the setting exists in the config file even when the
            // controller type is absent.
            _enabled = config.Bind("Visuals", "InteractionGestures", true,
                "Play Solbero's native interact animation after a resident successfully moves an item " +
                "into/out of storage, picks/collects something, or feeds/loads a machine. Failed interactions " +
                "do not animate.");

            // The assembly-qualified name with throwOnError false yields null rather than an
            // exception when the Solbero assembly or type is not loaded.
            Type controllerType = Type.GetType("Solbero.SettlerController, Solbero", throwOnError: false);
            if (controllerType == null)
            {
                log.LogWarning("[INTERACT-GESTURE] Solbero.SettlerController was not found; interaction gestures are disabled.");
                return;
            }

            const BindingFlags any = BindingFlags.Instance | BindingFlags.Static |
                                     BindingFlags.Public | BindingFlags.NonPublic;
            // Type.EmptyTypes selects the parameterless overload, matching the null argument list
            // Gesture later passes to Invoke.
            _playGesture = controllerType.GetMethod("PlayInteractionGesture", any, null, Type.EmptyTypes, null);
            // These three bindings are optional; each patch that depends on one checks it first,
            // so a missing member only disables that patch.
            _instances = controllerType.GetField("Instances", any);
            _inventory = controllerType.GetField("_inv", any);
            _inventoryItemCount = controllerType.GetMethod("InventoryItemCount", any, null, new[] { typeof(string) }, null);
            // Every hook ends in a call to this method, so without it no patches are installed.
            if (_playGesture == null)
            {
                log.LogWarning("[INTERACT-GESTURE] SettlerController.PlayInteractionGesture() was not found; interaction gestures are disabled.");
                return;
            }

            int patched = 0;
            // Parameter arrays must match exactly; if a signature differs, GetMethod returns null
            // and PatchIntResult skips that target without error.
            patched += PatchIntResult(harmony, controllerType.GetMethod("WithdrawFromStorage", any, null,
                new[] { typeof(Container), typeof(string), typeof(int), typeof(bool), typeof(string), typeof(int) }, null), "ControllerIntResultPostfix");
            patched += PatchIntResult(harmony, controllerType.GetMethod("DepositInventoryItem", any, null,
                new[] { typeof(Container), typeof(string), typeof(int) }, null), "ControllerIntResultPostfix");
            patched += PatchIntResult(harmony, controllerType.GetMethod("DepositInto", any, null,
                new[] { typeof(Container) }, null), "ControllerIntResultPostfix");

            MethodInfo pickup = controllerType.GetMethod("TryPickup", any, null,
                new[] { typeof(ItemDrop), typeof(bool) }, null);
            if (pickup != null)
            {
                harmony.Patch(pickup, postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "ControllerBoolResultPostfix"));
                patched++;
            }

            MethodInfo harvest = controllerType.GetMethod("PickHarvest", any, null, new[] { typeof(Pickable) }, null);
            if (harvest != null)
            {
                harmony.Patch(harvest, postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "ControllerBoolResultPostfix"));
                patched++;
            }

            MethodInfo repair = controllerType.GetMethod("RepairAllTools", any, null, Type.EmptyTypes, null);
            // Repair success is measured by counting broken tools in _inv before and after, so the
            // patch needs that field.
            if (repair != null && _inventory != null)
            {
                harmony.Patch(repair,
                    prefix: new HarmonyMethod(typeof(InteractionGestureTuning), "RepairPrefix"),
                    postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "RepairPostfix"));
                patched++;
            }

            Type bridgeType = Type.GetType("Solbero.ItemDrawerBridge, Solbero", throwOnError: false);
            Type targetType = bridgeType?.GetNestedType("Target", BindingFlags.Public | BindingFlags.NonPublic);
            // Drawer methods are hooked on the bridge rather than the resident, so the postfix
            // only sees an Inventory. It needs Instances and _inv to find which resident owns that
            // inventory.
            if (bridgeType != null && targetType != null && _instances != null && _inventory != null)
            {
                MethodInfo deposit = bridgeType.GetMethod("Deposit", any, null,
                    new[] { typeof(Inventory), targetType, typeof(string), typeof(string), typeof(int), typeof(int) }, null);
                MethodInfo withdraw = bridgeType.GetMethod("Withdraw", any, null,
                    new[] { typeof(Inventory), targetType, typeof(string), typeof(int) }, null);
                if (deposit != null)
                {
                    harmony.Patch(deposit, postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "DrawerIntResultPostfix"));
                    patched++;
                }
                if (withdraw != null)
                {
                    harmony.Patch(withdraw, postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "DrawerIntResultPostfix"));
                    patched++;
                }
                // FindSettler refuses to search unless at least one drawer patch was installed.
                _drawerLookupReady = deposit != null || withdraw != null;
            }

            Type caretakerType = Type.GetType("Solbero.Jobs.CaretakerJob, Solbero", throwOnError: false);
            // Feed receives the resident as its only argument while the patched instance is the
            // job; ConsumeActionPrefix relies on that, reading the resident from __args[0].
            MethodInfo feed = caretakerType?.GetMethod("Feed", any, null, new[] { controllerType }, null);
            if (feed != null && _inventoryItemCount != null)
            {
                harmony.Patch(feed,
                    prefix: new HarmonyMethod(typeof(InteractionGestureTuning), "ConsumeActionPrefix"),
                    postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "ConsumeActionPostfix"));
                patched++;
            }

            Type cookType = Type.GetType("Solbero.Jobs.CookJob, Solbero", throwOnError: false);
            if (cookType != null && _inventoryItemCount != null)
            {
                MethodInfo loadRaw = cookType.GetMethod("LoadRaw", any, null, new[] { controllerType }, null);
                MethodInfo fire = cookType.GetMethod("FeedFire", any, null, new[] { controllerType }, null);
                if (loadRaw != null)
                {
                    harmony.Patch(loadRaw,
                        prefix: new HarmonyMethod(typeof(InteractionGestureTuning), "ConsumeActionPrefix"),
                        postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "ConsumeActionPostfix"));
                    patched++;
                }
                if (fire != null)
                {
                    harmony.Patch(fire,
                        prefix: new HarmonyMethod(typeof(InteractionGestureTuning), "ConsumeActionPrefix"),
                        postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "ConsumeActionPostfix"));
                    patched++;
                }

                // The resident is Lift's first argument, so the postfix takes it from __args
                // instead of __instance.
                MethodInfo cook = cookType.GetMethod("Lift", any, null,
                    new[] { controllerType, typeof(CookingStation) }, null);
                if (cook != null)
                {
                    harmony.Patch(cook, postfix: new HarmonyMethod(typeof(InteractionGestureTuning), "StaticSettlerBoolResultPostfix"));
                    patched++;
                }
            }

            VerboseLogBridge.LogVerbose(log, "[INTERACT-GESTURE] Successful resident item interactions use Solbero's native 'interact' animation after the action: chest/drawer withdraw + deposit, loose/forage pickup, caretaker machine fuel/input, cook station load/fuel/take and completed tool repairs. Failed interactions do not animate; repeated stack moves in the same instant are coalesced.");
            if (!_drawerLookupReady)
            {
                log.LogWarning("[INTERACT-GESTURE] ItemDrawerBridge inventory-to-resident binding was unavailable; chest/pickup gestures remain active but drawer transfers may not animate.");
            }

            // patched counts installed hooks, so zero means no target method was found at all.
            if (patched == 0) log.LogWarning("[INTERACT-GESTURE] No supported transfer methods were found to patch.");
        }

        /// <summary>
        /// Returns 1 or 0 so callers can add the result straight into the patch count.
        /// </summary>
        private static int PatchIntResult(Harmony harmony, MethodInfo method, string postfix)
        {
            if (method == null) return 0;
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(InteractionGestureTuning), postfix));
            return 1;
        }

        /// <summary>
        /// A result of zero or less means nothing moved; for example, a withdraw that returns 0
        /// plays nothing.
        /// </summary>
        private static void ControllerIntResultPostfix(object __instance, int __result)
        {
            if (__result > 0) Gesture(__instance);
        }

        private static void ControllerBoolResultPostfix(object __instance, bool __result)
        {
            if (__result) Gesture(__instance);
        }

        /// <summary>
        /// Harmony hands this __state to RepairPostfix for the same call, giving a before-and-after
        /// count.
        /// </summary>
        private static void RepairPrefix(object __instance, out int __state)
        {
            __state = CountBroken(__instance);
        }

        private static void RepairPostfix(object __instance, int __state)
        {
            // Example: with 2 broken before and 1 after, the gesture plays. With 0 broken before,
            // nothing plays whatever the repair did.
            if (__state > 0 && CountBroken(__instance) < __state) Gesture(__instance);
        }

        private static FieldInfo _inventory;

        /// <summary>Counts the durability-using items in the resident's
        /// inventory that are at 0 durability; a drop in this count after a
        /// repair is the success condition.</summary>
        private static int CountBroken(object settler)
        {
            if (settler == null || _inventory == null) return 0;
            Inventory inv = _inventory.GetValue(settler) as Inventory;
            if (inv == null) return 0;

            int broken = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item != null && item.m_shared != null && item.m_shared.m_useDurability && item.m_durability <= 0.0f)
                {
                    ++broken;
                }
            }
            return broken;
        }

        /// <summary>
        /// The bool result gates the gesture, and __args[0] must be the resident, as it is for
        /// Lift.
        /// </summary>
        private static void StaticSettlerBoolResultPostfix(bool __result, object[] __args)
        {
            if (__result && __args != null && __args.Length > 0) Gesture(__args[0]);
        }

        /// <summary>
        /// Records how many of the job's wanted item the resident holds before the job runs.
        /// Leaving __state null makes the postfix do nothing.
        /// </summary>
        private static void ConsumeActionPrefix(object __instance, object[] __args, out ConsumeState __state)
        {
            __state = null;
            if (__instance == null || __args == null || __args.Length == 0 || _inventoryItemCount == null) return;
            object settler = __args[0];
            if (settler == null) return;

            FieldInfo wanted;
            Type type = __instance.GetType();
            // Looked up once per concrete job type; a null result is cached too, so a type without
            // _wantedItem is not searched again.
            if (!WantedItemFields.TryGetValue(type, out wanted))
            {
                wanted = type.GetField("_wantedItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                WantedItemFields[type] = wanted;
            }
            string item = wanted != null ? wanted.GetValue(__instance) as string : null;
            if (string.IsNullOrEmpty(item)) return;

            int before = CountItem(settler, item);
            // If the resident holds none of the item, consumption cannot show up as a drop in
            // count, so no state is recorded.
            if (before <= 0) return;
            __state = new ConsumeState { Settler = settler, ItemName = item, Before = before };
        }

        private sealed class ConsumeState
        {
            internal object Settler;
            internal string ItemName;
            internal int Before;
        }

        private static void ConsumeActionPostfix(ConsumeState __state)
        {
            if (__state == null || __state.Settler == null || string.IsNullOrEmpty(__state.ItemName)) return;
            // Example: holding 3 before and 2 after, the item was consumed and the gesture plays.
            // An unchanged count plays nothing.
            if (CountItem(__state.Settler, __state.ItemName) < __state.Before) Gesture(__state.Settler);
        }

        private static int CountItem(object settler, string itemName)
        {
            if (settler == null || _inventoryItemCount == null || string.IsNullOrEmpty(itemName)) return 0;
            try
            {
                // Any exception from the reflected call, or a result that is not an int, is read
                // as a count of 0.
                object count = _inventoryItemCount.Invoke(settler, new object[] { itemName });
                return count is int value ? value : 0;
            }
            catch { return 0; }
        }

        private static readonly Dictionary<Type, FieldInfo> WantedItemFields = new Dictionary<Type, FieldInfo>();
        private static MethodInfo _inventoryItemCount;

        /// <summary>
        /// For both Deposit and Withdraw, the first argument is the Inventory; a positive result
        /// means items moved.
        /// </summary>
        private static void DrawerIntResultPostfix(int __result, object[] __args)
        {
            if (__result <= 0 || __args == null || __args.Length == 0) return;
            Inventory inventory = __args[0] as Inventory;
            if (inventory == null) return;
            Gesture(FindSettler(inventory));
        }

        private static FieldInfo _instances;

        /// <summary>Finds the resident whose transaction inventory is the given
        /// inventory.</summary>
        private static object FindSettler(Inventory inventory)
        {
            // Scans every resident in the static Instances collection and matches the _inv field
            // by reference, so only the exact inventory object matches.
            if (!_drawerLookupReady || inventory == null || _instances == null || _inventory == null) return null;
            IEnumerable instances = _instances.GetValue(null) as IEnumerable;
            if (instances == null) return null;

            foreach (object settler in instances)
            {
                if (settler != null && _inventory.GetValue(settler) == inventory) return settler;
            }
            return null;
        }

        private static bool _drawerLookupReady;
        private static bool _reportedGestureFailure;

        private static void Gesture(object settler)
        {
            if (settler == null || _playGesture == null || _enabled == null || !_enabled.Value) return;
            GestureState state = GestureStates.GetValue(settler, _ => new GestureState());
            // Example: gestures requested at 10.0 and 10.2 s give only the first, since 0.2 <
            // 0.35. A request at 10.4 plays, because LastAt moves only when a gesture plays.
            if (Time.time - state.LastAt < SameInteractionCooldown) return;
            state.LastAt = Time.time;
            // Reflection wraps exceptions thrown by the gesture method in
            // TargetInvocationException; the inner exception is unwrapped for the log.
            try { _playGesture.Invoke(settler, null); }
            catch (Exception ex)
            {
                // Only the first failure is logged; later failures return silently, while the
                // cooldown timestamp has already advanced.
                if (_reportedGestureFailure) return;
                _reportedGestureFailure = true;
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                _log?.LogWarning("[INTERACT-GESTURE] Could not play Solbero's interact animation; further gesture errors are suppressed. " +
                    inner.GetType().Name + ": " + inner.Message);
            }
        }

        // Enough to cover a shift-click/full-stack deposit, but short enough that
        // separate intentional slot moves each get a cue. Never used to alter the
        // actual inventory mutation or cadence.
        private const float SameInteractionCooldown = 0.35f;
    }
}
