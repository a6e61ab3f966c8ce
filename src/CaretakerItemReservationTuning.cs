/*
 * Makes caretaker sorting into item drawers honour per-item reservations on the source chest by
 * patching the game's code through reflection. Initialize resolves the needed types, fields and
 * methods by name and installs the two postfixes only if every lookup succeeds; otherwise it logs
 * a warning and leaves stock behaviour untouched. The CanStore postfix vetoes a drawer store when
 * the current scan context's chest already has that item reserved, and the Begin postfix records a
 * reservation once a SortToDrawer job starts. All state is static: reflection handles, a log
 * throttle time and a one-shot failure flag.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class CaretakerItemReservationTuning
    {
        /// <summary>
        /// Section-level toggle; it only takes effect together with the plugin-wide switch checked
        /// in Active.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static Type _settlerType;
        private static Type _caretakerJobType;
        private static Type _drawerBridgeType;
        private static Type _settlementChoresType;
        private static PropertyInfo _persistentIdProperty;
        private static FieldInfo _choreField;
        private static FieldInfo _sourceChestField;
        private static FieldInfo _wantedItemField;
        private static FieldInfo _remainingField;
        private static MethodInfo _beingTakenFromMethod;
        private static MethodInfo _willTakeMethod;
        /// <summary>
        /// Time.time before which conflict messages are suppressed; it starts at zero, so the first
        /// conflict always logs.
        /// </summary>
        private static float _nextConflictLog;
        /// <summary>
        /// Latched on the first exception so later failures stay silent for the rest of the
        /// session.
        /// </summary>
        private static bool _loggedFailure;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Storage", "ReserveCaretakerDrawerSourceItems", true, "When a caretaker is moving an item from an ordinary source chest to an ItemDrawer destination, use Solbero's existing source-chest + item reservation. The chest itself remains shareable, so other caretakers may take different items from it.");
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _caretakerJobType = AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
            _drawerBridgeType = AccessTools.TypeByName("Solbero.ItemDrawerBridge");
            _settlementChoresType = AccessTools.TypeByName("Solbero.SettlementChores");
            // Returning here installs no patches, so the game's own drawer sorting runs unchanged.
            if (_settlerType == null || _caretakerJobType == null || _drawerBridgeType == null || _settlementChoresType == null)
            {
                _log?.LogWarning("[CARETAKER-ITEM] Solbero caretaker/drawer reservation types not found; stock drawer sorting retained.");
                return;
            }

            _persistentIdProperty = AccessTools.Property(_settlerType, "PersistentId");
            _choreField = AccessTools.Field(_caretakerJobType, "_chore");
            _sourceChestField = AccessTools.Field(_caretakerJobType, "_sourceChest");
            _wantedItemField = AccessTools.Field(_caretakerJobType, "_wantedItem");
            _remainingField = AccessTools.Field(_caretakerJobType, "_remaining");
            // The overloads are matched by exact parameter types; if the signature differs, the
            // lookup yields null and the check below aborts patching.
            _beingTakenFromMethod = AccessTools.Method(_settlementChoresType, "BeingTakenFrom", new[] { typeof(Container), typeof(string), typeof(ZDOID) });
            _willTakeMethod = AccessTools.Method(_settlementChoresType, "WillTake", new[] { typeof(Container), typeof(string), typeof(int), typeof(ZDOID) });
            MethodInfo begin = AccessTools.Method(_caretakerJobType, "Begin");
            MethodInfo drawerCanStore = AccessTools.Method(_drawerBridgeType, "CanStore");
            if (_persistentIdProperty == null || _choreField == null || _sourceChestField == null || _wantedItemField == null || _remainingField == null || _beingTakenFromMethod == null || _willTakeMethod == null || begin == null || drawerCanStore == null)
            {
                _log?.LogWarning("[CARETAKER-ITEM] Drawer source-item reservation bindings incomplete; stock drawer sorting retained.");
                return;
            }

            // Patching happens only after every binding is confirmed non-null, so the postfixes
            // can use the reflected members without null checks.
            harmony.Patch(drawerCanStore, postfix: new HarmonyMethod(typeof(CaretakerItemReservationTuning), nameof(DrawerCanStorePostfix)));
            harmony.Patch(begin, postfix: new HarmonyMethod(typeof(CaretakerItemReservationTuning), nameof(BeginPostfix)));
            _log?.LogVerbose("[CARETAKER-ITEM] Drawer-destination sorting now uses Solbero's existing source chest + item reservation. The source chest remains shareable; another caretaker may take a different item from it, but cannot chase the same reserved stack.");
        }

        /// <summary>
        /// Read on every call, so toggling either config entry at runtime takes effect immediately.
        /// </summary>
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;

        /// <summary>
        /// Low priority makes this postfix run after normal-priority postfixes on CanStore, so it
        /// sees their final result.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void DrawerCanStorePostfix(ItemDrop.ItemData __0, ref bool __result)
        {
            // It only ever turns true into false, and only while a scan context exists; calls made
            // outside a sorting scan keep the original answer.
            if (!Active || !__result || __0?.m_shared == null || !CaretakerSortingScanCache.TryGetContext(out Container source, out ZDOID claimant))
                return;
            try
            {
                int reserved = BeingTakenFrom(source, __0.m_shared.m_name, claimant);
                // Example: if BeingTakenFrom returns 3 for this chest and item, CanStore reports
                // false and the caretaker moves on to other items in the same chest.
                if (reserved > 0)
                {
                    __result = false;
                    LogConflict(source, __0.m_shared.m_name, reserved);
                }
            }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// __0 is the settler passed to Begin; a false __result means the job did not start, so
        /// nothing is reserved.
        /// </summary>
        private static void BeginPostfix(object __instance, object __0, bool __result)
        {
            if (!Active || !__result || __instance == null || __0 == null)
                return;
            try
            {
                // The chore is compared by its string form with ordinal matching; a null chore
                // becomes empty and exits here.
                if (!string.Equals(_choreField.GetValue(__instance)?.ToString() ?? string.Empty, "SortToDrawer", StringComparison.Ordinal))
                    return;
                Container source = _sourceChestField.GetValue(__instance) as Container;
                string wanted = _wantedItemField.GetValue(__instance) as string ?? string.Empty;
                // A null value converts to 0, which the guard below treats as nothing to reserve.
                int remaining = Convert.ToInt32(_remainingField.GetValue(__instance));
                ZDOID claimant = SettlerId(__0);
                if (claimant == ZDOID.None || source == null || string.IsNullOrEmpty(wanted) || remaining <= 0)
                    return;
                // The reservation is made for the full remaining amount under this settler's id;
                // WillTake's return value is ignored.
                _willTakeMethod.Invoke(null, new object[] { source, wanted, remaining, claimant });
            }
            catch (Exception ex) { LogFailure(ex); }
        }

        private static int BeingTakenFrom(Container source, string item, ZDOID claimant)
        {
            // Returning 0 means no reservation, so the caller leaves CanStore true.
            if (source == null || string.IsNullOrEmpty(item) || claimant == ZDOID.None) return 0;
            object value = _beingTakenFromMethod.Invoke(null, new object[] { source, item, claimant });
            // Any non-int result is treated as no reservation.
            return value is int amount ? amount : 0;
        }

        private static ZDOID SettlerId(object settler)
        {
            // ZDOID.None makes BeginPostfix skip its reservation.
            if (settler == null || _persistentIdProperty == null) return ZDOID.None;
            object value = _persistentIdProperty.GetValue(settler, null);
            return value is ZDOID id ? id : ZDOID.None;
        }

        private static void LogConflict(Container source, string item, int amount)
        {
            if (_log == null || Time.time < _nextConflictLog) return;
            // Five-second throttle: a conflict at t=12 logs, one at t=14 is dropped, and one at
            // t=17.1 logs again.
            _nextConflictLog = Time.time + 5f;
            string chestName = source != null ? source.name : "<missing chest>";
            _log.LogVerbose($"[CARETAKER-ITEM] Skipped {item} in {chestName} because another caretaker already reserved {amount}; the chest itself remains available for other items.");
        }

        private static void LogFailure(Exception ex)
        {
            // The calling catch blocks swallow the exception, so the original result or stock
            // behaviour stands after this warning.
            if (_loggedFailure || _log == null) return;
            _loggedFailure = true;
            _log.LogWarning($"[CARETAKER-ITEM] Drawer source-item reservation failed; stock sorting behavior will continue where possible. {ex.GetType().Name}: {ex.Message}");
        }
    }
}
