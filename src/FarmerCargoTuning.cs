/*
 * Initialize binds FarmerJob, SettlerController and crop-catalog members by name, then patches
 * Harvest with a prefix and postfix and patches Tick with a prefix and a transpiler. The Harvest
 * prefix snapshots every stack count into a HarvestState passed through __state, and the postfix
 * diffs the inventory against that snapshot. Tick's prefix runs two steps in order: full-pack
 * tagging first, then the haul continuation, which skips the stock Tick for that call when it is
 * taken. Only Harvest, Tick, Inv, Mathf.Max and the threshold helper are required at setup. The
 * other bindings may be null, which only turns off the step that uses them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    // -----------------------------------------------------------------------
    // Farmer cargo handling.
    //
    // Harvest: every inventory stack that grows during FarmerJob.Harvest has
    // its item name recorded, and all stacks with such a name are tagged with
    // the farm-cargo custom data key so they can be hauled and deposited.
    //
    // Tick prefix: when the farmer's pack is full, untagged stacks named in a
    // crop's DropNames are tagged as well. When nothing has been loose, ripe
    // or being planted for at least 4s, the next search is not yet due, and
    // the settler carries farm cargo, the farmer keeps hauling to its
    // resolved storage instead of running the stock Tick.
    //
    // Tick transpiler: the Mathf.Max call next to DepositThreshold is
    // replaced, so a configured threshold of 0 means no early threshold haul.
    // A positive threshold keeps the stock behavior.
    //
    // Any binding or invocation failure falls back to stock behavior.
    // -----------------------------------------------------------------------
    internal static class FarmerCargoTuning
    {
        /// <summary>
        /// Custom-data key used as the farm-cargo tag. The code here sets its value to "1" and only
        /// ever tests whether the key is present.
        /// </summary>
        private const string FarmCargoMark = "inn_farm_cargo";
        private static ManualLogSource _log;

        /// <summary>
        /// Per-call snapshot built by HarvestPrefix: the settler's inventory and the m_stack of
        /// each item object present before Harvest ran.
        /// </summary>
        private sealed class HarvestState
        {
            internal Inventory Inventory;
            internal Dictionary<ItemDrop.ItemData, int> Before;
        }

        private static PropertyInfo _settlerInventory;
        private static MethodInfo _allCrops;
        private static FieldInfo _dropNamesField;
        private static MethodInfo _mathfMaxInt;
        private static MethodInfo _effectiveThreshold;
        private static MethodInfo _farmerHaul;
        private static MethodInfo _resolveStorage;
        private static MethodInfo _farmCargoCount;
        private static FieldInfo _searchAtField;
        private static FieldInfo _nothingToPickSinceField;
        private static FieldInfo _looseField;
        private static FieldInfo _ripeField;
        private static FieldInfo _plantingField;
        /// <summary>
        /// Reset at the start of each transpiler run, so the count reflects only the Tick body
        /// being patched.
        /// </summary>
        private static int _thresholdReplacements;
        /// <summary>
        /// Makes only the first successful harvest tagging produce a verbose log line.
        /// </summary>
        private static bool _loggedDirectHarvest;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                var farmerType = AccessTools.TypeByName("Solbero.Jobs.FarmerJob");
                var settlerType = AccessTools.TypeByName("Solbero.SettlerController");
                if (farmerType == null || settlerType == null)
                {
                    _log?.LogWarning("[FARM-CARGO] FarmerJob/SettlerController unavailable; stock farmer cargo behavior retained.");
                    return;
                }

                // Both overloads are looked up with a single SettlerController parameter, matching
                // the __0 argument the patches read.
                var harvest = AccessTools.Method(farmerType, "Harvest", new[] { settlerType });
                var tick = AccessTools.Method(farmerType, "Tick", new[] { settlerType });
                _settlerInventory = AccessTools.Property(settlerType, "Inv");
                var catalogType = AccessTools.TypeByName("Solbero.CropCatalog");
                var kindType = AccessTools.TypeByName("Solbero.CropKind");
                _allCrops = catalogType != null ? AccessTools.Method(catalogType, "All", Type.EmptyTypes) : null;
                _dropNamesField = kindType != null ? AccessTools.Field(kindType, "DropNames") : null;
                _mathfMaxInt = AccessTools.Method(typeof(Mathf), "Max", new[] { typeof(int), typeof(int) });
                _effectiveThreshold = AccessTools.Method(typeof(FarmerCargoTuning), nameof(EffectiveFarmerDepositThreshold));
                _farmerHaul = AccessTools.Method(farmerType, "Haul", new[] { settlerType, typeof(Container) });
                _resolveStorage = AccessTools.Method(settlerType, "ResolveStorage", Type.EmptyTypes);
                _farmCargoCount = AccessTools.Method(settlerType, "FarmCargoCount", Type.EmptyTypes);
                _searchAtField = AccessTools.Field(farmerType, "_searchAt");
                _nothingToPickSinceField = AccessTools.Field(farmerType, "_nothingToPickSince");
                _looseField = AccessTools.Field(farmerType, "_loose");
                _ripeField = AccessTools.Field(farmerType, "_ripe");
                _plantingField = AccessTools.Field(farmerType, "_planting");
                // These five are the minimum needed to patch. The crop-catalog, haul, storage and
                // field bindings are checked later by the steps that use them.
                if (harvest == null || tick == null || _settlerInventory == null
                    || _mathfMaxInt == null || _effectiveThreshold == null)
                {
                    _log?.LogWarning("[FARM-CARGO] Farmer harvest/tick bindings changed; stock farmer cargo behavior retained.");
                    return;
                }

                harmony.Patch(harvest,
                    prefix: new HarmonyMethod(typeof(FarmerCargoTuning), nameof(HarvestPrefix)) { priority = Priority.VeryHigh },
                    postfix: new HarmonyMethod(typeof(FarmerCargoTuning), nameof(HarvestPostfix)) { priority = Priority.Last });
                // The prefix and the transpiler are independent. The transpiler changes the
                // threshold math inside Tick, and the prefix may skip Tick entirely for one call.
                harmony.Patch(tick,
                    prefix: new HarmonyMethod(typeof(FarmerCargoTuning), nameof(FarmerTickPrefix)) { priority = Priority.VeryHigh },
                    transpiler: new HarmonyMethod(typeof(FarmerCargoTuning), nameof(FarmerTickTranspiler)) { priority = Priority.VeryHigh });
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[FARM-CARGO] Direct farmer harvest additions are tagged as farm cargo so they can be hauled/deposited. DepositThreshold=0 now means no early threshold haul; the farmer still unloads when its pack is full or after roughly 4s with nothing left ripe. Once the no-ripe haul starts, the 1s crop-search throttle no longer inserts Hold frames between storage movement updates.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CARGO] Setup failed; stock farmer cargo behavior continues. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A null __state means HarvestPostfix does nothing. The catch keeps a snapshot failure
        /// from affecting Harvest itself.
        /// </summary>
        private static void HarvestPrefix(object __0, out HarvestState __state)
        {
            __state = null;
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __0 == null || _settlerInventory == null)
                return;
            try
            {
                var inv = _settlerInventory.GetValue(__0, null) as Inventory;
                if (inv == null) return;
                var before = new Dictionary<ItemDrop.ItemData, int>();
                foreach (var it in inv.GetAllItems())
                    if (it != null) before[it] = it.m_stack;
                __state = new HarvestState { Inventory = inv, Before = before };
            }
            catch
            {
                __state = null;
            }
        }

        private static void HarvestPostfix(HarvestState __state)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __state == null || __state.Inventory == null || __state.Before == null)
                return;
            try
            {
                var harvestedNames = new HashSet<string>(StringComparer.Ordinal);
                int donatedItems = 0;
                foreach (var item in __state.Inventory.GetAllItems())
                {
                    if (item == null || item.m_stack <= 0 || item.m_shared == null) continue;
                    int beforeStack;
                    // Example: a stack that held 3 before and 5 after gives a delta of 2. An item
                    // object not in the snapshot counts its whole stack as new. Stacks that shrank
                    // or stayed the same are skipped.
                    int delta = __state.Before.TryGetValue(item, out beforeStack) ? item.m_stack - beforeStack : item.m_stack;
                    if (delta <= 0) continue;
                    // Names are collected instead of stacks, so the second pass tags every stack
                    // sharing a grown name, including older stacks of that item in other slots.
                    harvestedNames.Add(item.m_shared.m_name);
                    donatedItems += delta;
                }
                if (harvestedNames.Count == 0) return;
                int tagged = 0;
                foreach (var item in __state.Inventory.GetAllItems())
                {
                    // Items without a custom-data dictionary cannot carry the tag and are skipped.
                    // Already tagged stacks are not counted again.
                    if (item == null || item.m_stack <= 0 || item.m_shared == null || item.m_customData == null) continue;
                    if (!harvestedNames.Contains(item.m_shared.m_name)) continue;
                    if (item.m_customData.ContainsKey(FarmCargoMark)) continue;
                    item.m_customData[FarmCargoMark] = "1";
                    tagged++;
                }
                if (tagged <= 0) return;
                if (!_loggedDirectHarvest)
                {
                    _loggedDirectHarvest = true;
                    if (_log != null)
                        VerboseLogBridge.LogVerbose(_log, "[FARM-CARGO] Tagged direct harvest cargo (" + donatedItems + " newly harvested item(s); " + tagged + " matching stack(s) marked, including any older merged stack); further successful harvest tags are silent.");
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CARGO] Could not tag one direct harvest: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool FarmerTickPrefix(object __instance, object __0)
        {
            // Recovery runs on every Tick while enabled, even when the haul continuation then
            // skips the stock Tick.
            RecoverLegacyFullPackCargo(__0);
            if (TryContinueNoRipeHaul(__instance, __0))
                return false;
            return true;
        }

        private static void RecoverLegacyFullPackCargo(object settler)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || settler == null || _settlerInventory == null
                || _allCrops == null || _dropNamesField == null)
                return;
            try
            {
                var inv = _settlerInventory.GetValue(settler, null) as Inventory;
                // Runs only when the number of stacks reaches the slot count. Example: an 8 by 4
                // pack needs 32 stacks.
                if (inv == null || inv.NrOfItems() < inv.GetWidth() * inv.GetHeight())
                    return;
                var outputNames = new HashSet<string>(StringComparer.Ordinal);
                // The static catalog method All is invoked with no arguments, and each crop's
                // DropNames is read as a sequence of strings. Null or empty names are ignored.
                var crops = _allCrops.Invoke(null, null) as IEnumerable;
                if (crops == null)
                    return;
                foreach (var kind in crops)
                {
                    var drops = kind != null ? _dropNamesField.GetValue(kind) as IEnumerable : null;
                    if (drops == null) continue;
                    foreach (var value in drops)
                    {
                        var name = value as string;
                        if (!string.IsNullOrEmpty(name)) outputNames.Add(name);
                    }
                }
                int recovered = 0;
                foreach (var item in inv.GetAllItems())
                {
                    if (item == null || item.m_stack <= 0 || item.m_shared == null || item.m_customData == null)
                        continue;
                    // Only untagged stacks whose name matches a crop output are tagged, so the
                    // existing full-pack haul can unload them.
                    if (item.m_customData.ContainsKey(FarmCargoMark)) continue;
                    if (!outputNames.Contains(item.m_shared.m_name)) continue;
                    item.m_customData[FarmCargoMark] = "1";
                    recovered++;
                }
                if (recovered > 0 && _log != null)
                    VerboseLogBridge.LogVerbose(_log, "[FARM-CARGO] Recovered " + recovered + " untagged crop stack(s) from a full farmer pack so the existing full-pack haul rule can unload them.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CARGO] Full-pack legacy cargo recovery failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool TryContinueNoRipeHaul(object farmer, object settler)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || farmer == null || settler == null
                || _farmerHaul == null || _resolveStorage == null || _farmCargoCount == null
                || _searchAtField == null || _nothingToPickSinceField == null || _looseField == null
                || _ripeField == null || _plantingField == null)
                return false;
            try
            {
                // If the farmer still has a loose item, a ripe crop or a planting target, the
                // stock Tick handles it.
                if (_looseField.GetValue(farmer) != null || _ripeField.GetValue(farmer) != null
                    || _plantingField.GetValue(farmer) != null)
                    return false;
                float nothingSince = Convert.ToSingle(_nothingToPickSinceField.GetValue(farmer));
                // A value of zero or less means the farmer has not recorded an idle start.
                // Example: idle since 10.0, so at time 13.5 the gap is 3.5 and the stock Tick
                // runs; from 14.0 onward the check passes.
                if (nothingSince <= 0f || Time.time - nothingSince < 4f)
                    return false;
                float searchAt = Convert.ToSingle(_searchAtField.GetValue(farmer));
                // Continues only while the next crop search is not yet due. Once Time.time reaches
                // _searchAt, the stock Tick runs its search. Example: with _searchAt at 14.6, a
                // call at 14.2 continues hauling.
                if (Time.time >= searchAt)
                    return false;
                // Hauling is skipped if the settler reports no farm cargo or has no storage
                // container to deliver to.
                int farmCargo = Convert.ToInt32(_farmCargoCount.Invoke(settler, null));
                if (farmCargo <= 0)
                    return false;
                var storage = _resolveStorage.Invoke(settler, null) as Container;
                if (storage == null)
                    return false;
                // Returning true makes FarmerTickPrefix return false, so the stock Tick is skipped
                // for this call.
                _farmerHaul.Invoke(farmer, new object[] { settler, storage });
                return true;
            }
            catch (TargetInvocationException ex)
            {
                _log?.LogWarning("[FARM-CARGO] No-ripe haul continuity failed; stock farmer Tick resumed. " + (ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message);
                return false;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CARGO] No-ripe haul continuity failed; stock farmer Tick resumed. " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the same (int, int) arguments as Mathf.Max, so it can replace that call without
        /// changing the stack. Example with the plugin enabled: (1, 0) returns int.MaxValue, a
        /// threshold that is never reached, and (1, 5) returns 5. With the plugin off, (1, 0)
        /// returns 1, as stock does.
        /// </summary>
        private static int EffectiveFarmerDepositThreshold(int minimum, int configured)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
                return Mathf.Max(minimum, configured);
            if (configured > 0)
                return Mathf.Max(minimum, configured);
            return int.MaxValue;
        }

        // The transpiler replaces each Mathf.Max(int, int) call that follows
        // a DepositThreshold field access within five instructions; exactly
        // one such call is expected in FarmerJob.Tick.
        private static IEnumerable<CodeInstruction> FarmerTickTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are copied into a list so that each Max call can look back at the
            // instructions before it.
            var code = new List<CodeInstruction>(instructions);
            _thresholdReplacements = 0;
            for (int i = 0; i < code.Count; i++)
            {
                var instruction = code[i];
                if (!instruction.Calls(_mathfMaxInt)) continue;
                bool thresholdNearby = false;
                // The window covers up to five earlier instructions. Any FieldInfo operand named
                // DepositThreshold counts, whatever its declaring type.
                for (int j = Math.Max(0, i - 5); j < i; j++)
                {
                    var field = code[j].operand as FieldInfo;
                    if (field != null && string.Equals(field.Name, "DepositThreshold", StringComparison.Ordinal))
                    {
                        thresholdNearby = true; break;
                    }
                }
                if (!thresholdNearby) continue;
                // Mathf.Max is static, so the call opcode stays valid and only the target method
                // changes.
                instruction.opcode = OpCodes.Call;
                instruction.operand = _effectiveThreshold;
                _thresholdReplacements++;
            }
            if (_thresholdReplacements != 1)
                _log?.LogWarning("[FARM-CARGO] Farmer Tick threshold IL changed: expected exactly one DepositThreshold Mathf.Max call, replaced " + _thresholdReplacements + ". Any unmatched stock threshold behavior is left intact.");
            // Calls that do not match are returned unchanged, so their stock behavior remains.
            return code;
        }
    }
}
