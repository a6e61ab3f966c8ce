/*
 * Keeps open settlement chests counted while stock is being taken. A prefix and finalizer on
 * SettlementStock.Take count nesting per thread. The IL of IsManaged is rewritten so that its
 * InUse(Container) calls go to InUseForManaged, which reports false while that count is above zero
 * and otherwise forwards to the original. If any binding is missing, or no call gets rewritten,
 * the fix stays off and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace GalmeRex;

/// <summary>
/// Settlement-stock census fix.
///
/// SettlementStorage.IsManaged consults InUse, so a chest that is currently open is left out of
/// stock counts. Inside IsManaged the InUse call is redirected to a replacement that reports
/// "not in use" only while a stock-census call (SettlementStock.Take) is running on the current
/// thread; everywhere else the original InUse result is returned.
///
/// The prefix/finalizer pair tracks the census depth per thread.
/// </summary>
internal static class StockCensusInUseTuning
{
    private static ManualLogSource _log;
    private static MethodInfo _inUse;
    private static MethodInfo _replacement;
    /// <summary>
    /// Calls through this delegate reach the unmodified InUse, because only the call sites inside
    /// IsManaged are redirected. Binding to Func&lt;Container, bool&gt; needs InUse to be static;
    /// otherwise CreateDelegate throws and the catch below reports the failure.
    /// </summary>
    private static Func<Container, bool> _originalInUse;
    private static int _rewrites;

    /// <summary>
    /// Thread-static, so a Take running on one thread never changes InUse results on another.
    /// </summary>
    [ThreadStatic] private static int _stockCensusDepth;

    internal static void Initialize(ManualLogSource log, Harmony harmony)
    {
        _log = log;

        try
        {
            Type settlementStock = AccessTools.TypeByName("Solbero.SettlementStock");
            Type settlementStorage = AccessTools.TypeByName("Solbero.Jobs.SettlementStorage");
            MethodInfo take = settlementStock != null
                ? AccessTools.Method(settlementStock, "Take")
                : null;
            MethodInfo isManaged = settlementStorage != null
                ? AccessTools.Method(settlementStorage, "IsManaged")
                : null;
            _inUse = settlementStorage != null
                ? AccessTools.Method(settlementStorage, "InUse", new Type[] { typeof(Container) })
                : null;
            _replacement = AccessTools.Method(typeof(StockCensusInUseTuning), nameof(InUseForManaged));

            if (take == null || isManaged == null || _inUse == null || _replacement == null ||
                _inUse.ReturnType != typeof(bool))
            {
                _log?.LogWarning("[STOCK-CENSUS] SettlementStock.Take / Solbero.Jobs.SettlementStorage.IsManaged / InUse binding unavailable; open chests may still disappear from stock counts.");
                return;
            }

            _originalInUse = (Func<Container, bool>)Delegate.CreateDelegate(typeof(Func<Container, bool>), _inUse);

            harmony.Patch(
                take,
                prefix: new HarmonyMethod(typeof(StockCensusInUseTuning), nameof(StockTakePrefix)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(StockCensusInUseTuning), nameof(StockTakeFinalizer)) { priority = Priority.Last });

            // The transpiler runs during Patch, so the counter is reset just before it and checked
            // just after.
            _rewrites = 0;
            harmony.Patch(
                isManaged,
                transpiler: new HarmonyMethod(typeof(StockCensusInUseTuning), nameof(IsManagedTranspiler)) { priority = Priority.First });

            if (_rewrites <= 0)
            {
                _log?.LogWarning("[STOCK-CENSUS] SettlementStorage.IsManaged had no InUse call to redirect; open-chest census fix is inactive.");
                return;
            }

            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, $"[STOCK-CENSUS] Redirected {_rewrites} IsManaged in-use gate(s); open settlement chests stay counted for stock targets but remain unavailable for resident operations.");
        }
        catch (Exception e)
        {
            _log?.LogWarning($"[STOCK-CENSUS] Setup failed; open chests may still disappear from stock counts. {e.GetType().Name}: {e.Message}");
        }
    }

    private static void StockTakePrefix()
    {
        _stockCensusDepth++;
    }

    /// <summary>
    /// The guard stops the depth from going below zero, for example if a finalizer runs without a
    /// matching prefix.
    /// </summary>
    private static Exception StockTakeFinalizer(Exception __exception)
    {
        if (_stockCensusDepth > 0)
            _stockCensusDepth--;
        return __exception;
    }

    private static IEnumerable<CodeInstruction> IsManagedTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            // Matches any instruction whose operand is the InUse MethodInfo and swaps in the
            // replacement, which takes the same Container argument and returns bool.
            if (_inUse != null && Equals(instruction.operand, _inUse))
            {
                instruction.operand = _replacement;
                _rewrites++;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Example: inside Take the depth is 1, so an open chest reports not in use and stays counted.
    /// Outside Take the depth is 0 and the original answer comes back. Without a bound delegate the
    /// result is false.
    /// </summary>
    private static bool InUseForManaged(Container storage)
    {
        if (_stockCensusDepth > 0)
            return false;

        return _originalInUse != null && _originalInUse(storage);
    }
}
