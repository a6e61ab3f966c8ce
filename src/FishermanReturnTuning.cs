/*
 * Harmony patches that retune how a fisherman sails home and gets off the boat when the job has a
 * saved landing. Initialize binds the job's fields and methods by reflection and installs patches
 * only if every binding is found. The SailHomeTick prefix records, per thread, whether the job has
 * a landing. It may also place a standoff waypoint 25m seaward of the mooring. The transpiled
 * constants in that tick call helpers that read the flag, and the finalizer unwinds it. The
 * FishTick postfix re-arms the waypoint for the next trip, and the StepOntoTheJetty prefix lands
 * the body directly when the hull is near the landing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;
internal static class FishermanReturnTuning
{
    /// <summary>
    /// The stock arrival radius, shallow-dismount distance and wading depth are matched by value in
    /// SailHomeTick's IL, so they must equal the literals there exactly.
    /// </summary>
    private const float StockArriveWithin = 9f;
    private const float StandoffArriveWithin = 6f;
    private const float DockMoorArriveWithin = 4f;
    private const float StockShallowDismountWithin = 27f;
    private const float StockWadingDepth = 1.8f;
    private const float DockRunwayDistance = 25f;
    private const float DockHullStepWithin = 6f;
    /// <summary>
    /// Keyed by the job instance, so per-job state is released when the job object is collected and
    /// never needs explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<object, ReturnState> States = new();
    private static ManualLogSource? _log;
    private static FieldInfo? _shipField, _moorField, _landingField, _hasLandingField;
    private static FieldInfo? _standoffField, _hasStandoffField, _sailingSinceField, _legField;
    private static MethodInfo? _placeBodyAt, _waterDepth;
    private static bool _available;
    /// <summary>
    /// Counts nested SailHomeTick calls on this thread so the landing flag is cleared only when the
    /// outermost call finishes.
    /// </summary>
    [ThreadStatic] private static int _homeDepth;
    /// <summary>
    /// Read by the helper methods that the transpiled IL calls in the middle of SailHomeTick; it is
    /// valid only between the prefix and the finalizer.
    /// </summary>
    [ThreadStatic] private static bool _homeHasLanding;
    internal static void Initialize(ManualLogSource log, Harmony harmony)
    {
        _log = log;
        Type? job = AccessTools.TypeByName("Solbero.Jobs.FisherJob");
        Type? settler = AccessTools.TypeByName("Solbero.SettlerController");
        Type? helm = AccessTools.TypeByName("Solbero.ShipHelm");
        if (job is null || settler is null || helm is null)
        {
            _log.LogWarning("[FISH-DOCK] FisherJob/SettlerController/ShipHelm was not found; return-to-jetty tuning disabled.");
            return;
        }
        MethodInfo? fish = AccessTools.Method(job, "FishTick");
        MethodInfo? home = AccessTools.Method(job, "SailHomeTick");
        MethodInfo? step = AccessTools.Method(job, "StepOntoTheJetty");
        _shipField = AccessTools.Field(job, "_ship");
        _moorField = AccessTools.Field(job, "_moor");
        _landingField = AccessTools.Field(job, "_landing");
        _hasLandingField = AccessTools.Field(job, "_hasLanding");
        _standoffField = AccessTools.Field(job, "_standoff");
        _hasStandoffField = AccessTools.Field(job, "_hasStandoff");
        _sailingSinceField = AccessTools.Field(job, "_sailingSince");
        _legField = AccessTools.Field(job, "_leg");
        _placeBodyAt = AccessTools.Method(settler, "PlaceBodyAt", new[] { typeof(Vector3) });
        _waterDepth = AccessTools.Method(helm, "WaterDepth", new[] { typeof(Vector3) });
        // Any single missing binding aborts before patching, so the job is never left partly
        // patched.
        if (fish is null || home is null || step is null || _shipField is null || _moorField is null || _landingField is null || _hasLandingField is null || _standoffField is null || _hasStandoffField is null || _sailingSinceField is null || _legField is null || _placeBodyAt is null || _waterDepth is null)
        {
            _log.LogWarning("[FISH-DOCK] One or more FisherJob return bindings changed; stock return/dismount retained.");
            return;
        }
        harmony.Patch(fish, postfix: new HarmonyMethod(typeof(FishermanReturnTuning), nameof(FishTickPostfix)) { priority = Priority.Last });
        // The prefix runs first so the thread flags are set before the transpiled body reads them.
        // A finalizer is used rather than a postfix because it also runs when the tick throws,
        // which keeps _homeDepth balanced.
        harmony.Patch(home,
            prefix: new HarmonyMethod(typeof(FishermanReturnTuning), nameof(SailHomePrefix)) { priority = Priority.First },
            transpiler: new HarmonyMethod(typeof(FishermanReturnTuning), nameof(SailHomeTranspiler)) { priority = Priority.First },
            finalizer: new HarmonyMethod(typeof(FishermanReturnTuning), nameof(SailHomeFinalizer)) { priority = Priority.Last });
        harmony.Patch(step, prefix: new HarmonyMethod(typeof(FishermanReturnTuning), nameof(StepOntoJettyPrefix)) { priority = Priority.First });
        _available = true;
        VerboseLogBridge.LogVerbose(_log, "[FISH-DOCK] Fishermen with a real landing now take a 25m seaward alignment runway, require the hull centre within 4m of the mooring, do not abandon 27m offshore just because the approach is shallow, and step onto the landing from actual hull proximity rather than helm-position proximity.");
    }
    /// <summary>
    /// Checked on every call, so turning the plugin setting off makes all helpers return stock
    /// values without unpatching.
    /// </summary>
    private static bool Active => _available && Plugin.Enabled is not null && Plugin.Enabled.Value;
    private static float DistanceXZ(Vector3 a, Vector3 b)
    { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
    private static void FishTickPostfix(object __instance)
    {
        if (!Active || __instance is null) return;
        try
        {
            object? leg = _legField!.GetValue(__instance);
            // The leg field is read as a boxed value and converted to an int. When it equals 4,
            // Prepared is cleared so the next SailHomeTick may compute a fresh runway.
            if (leg is not null && Convert.ToInt32(leg) == 4)
            {
                States.GetValue(__instance, _ => new()).Prepared = false;
            }
        } catch { }
    }
    private static void SailHomePrefix(object __instance)
    {
        // Incremented before any early return so that the finalizer's decrement always has a
        // matching increment.
        _homeDepth++;
        bool hasLanding = false;
        // A failed read or cast leaves hasLanding false, which makes every helper fall back to
        // stock values.
        try { hasLanding = __instance is not null && (bool)_hasLandingField!.GetValue(__instance); } catch { }
        _homeHasLanding = hasLanding;
        if (!Active || __instance is null || !hasLanding) return;
        ReturnState state = States.GetValue(__instance, _ => new());
        // The runway is prepared at most once per trip; FishTickPostfix re-arms it.
        if (state.Prepared) return;
        state.Prepared = true;
        try
        {
            if (_shipField!.GetValue(__instance) is not Ship ship || ship == null) return;
            // An existing standoff is left alone rather than overwritten.
            if ((bool)_hasStandoffField!.GetValue(__instance)) return;
            Vector3 moor = (Vector3)_moorField!.GetValue(__instance), landing = (Vector3)_landingField!.GetValue(__instance);
            // A zero vector is treated as unset. A ship already within 12m of the mooring
            // (horizontal distance) gets no runway.
            if (moor == Vector3.zero || landing == Vector3.zero || DistanceXZ(ship.transform.position, moor) <= 12f) return;
            // The direction runs from the landing to the mooring, flattened to XZ. For example,
            // landing (0,0,0) and mooring (0,2,10) give direction (0,0,1), so the standoff is
            // (0,2,35).
            Vector3 seaward = moor - landing;
            seaward.y = 0f;
            // A landing and mooring less than 1m apart horizontally give no usable direction.
            if (seaward.sqrMagnitude < 1f) return;
            seaward.Normalize();
            Vector3 standoff = moor + seaward * DockRunwayDistance;
            standoff.y = moor.y;
            if (!WaterIsUsable(standoff)) return;
            _standoffField!.SetValue(__instance, standoff);
            _hasStandoffField.SetValue(__instance, true);
            // The sailing timestamp is restarted at the moment the new standoff is written.
            _sailingSinceField!.SetValue(__instance, Time.time);
            _log?.LogDebug("[FISH-DOCK] return leg aligned through a 25m seaward runway before the saved mooring.");
        }
        catch (Exception ex) { _log?.LogWarning($"[FISH-DOCK] Could not prepare dock alignment runway; stock target retained. {ex.GetType().Name}: {ex.Message}"); }
    }
    private static Exception? SailHomeFinalizer(Exception? __exception)
    {
        if (_homeDepth > 0) _homeDepth--;
        if (_homeDepth == 0) _homeHasLanding = false;
        // The exception is returned unchanged, so the finalizer observes it but never swallows it.
        return __exception;
    }
    private static bool WaterIsUsable(Vector3 point)
    {
        // Invoked with a null target, so WaterDepth is called as a static method. A non-float
        // result counts as unusable water. An exception counts as usable, so a failed query does
        // not block the runway.
        try { return _waterDepth!.Invoke(null, new object[] { point }) is float depth ? depth >= StockWadingDepth : false; }
        catch { return true; }
    }
    /// <summary>
    /// With a landing, the first 9m gate becomes 6m and the second becomes 4m. Without one, both
    /// stay 9m.
    /// </summary>
    private static float StandoffArrival() => Active && _homeHasLanding ? StandoffArriveWithin : StockArriveWithin;
    private static float MoorArrival() => Active && _homeHasLanding ? DockMoorArriveWithin : StockArriveWithin;
    private static float ShallowDismountRange()
    {
        // With a landing, 0 is substituted for the 27m constant.
        return !Active || !_homeHasLanding ? StockShallowDismountWithin : 0f;
    }
    private static float WadingGiveUpDepth()
    {
        // With a landing, -1000 is substituted for the 1.8m constant.
        return !Active || !_homeHasLanding ? StockWadingDepth : -1000f;
    }
    private static IEnumerable<CodeInstruction> SailHomeTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        // The instructions are copied into a list so they can be rewritten in place by index.
        List<CodeInstruction> list = new(instructions);
        MethodInfo standoff = AccessTools.Method(typeof(FishermanReturnTuning), nameof(StandoffArrival));
        MethodInfo moor = AccessTools.Method(typeof(FishermanReturnTuning), nameof(MoorArrival));
        MethodInfo shallow = AccessTools.Method(typeof(FishermanReturnTuning), nameof(ShallowDismountRange));
        MethodInfo wading = AccessTools.Method(typeof(FishermanReturnTuning), nameof(WadingGiveUpDepth));
        // This depends on IL order: the first 9f load is taken as the standoff radius and the
        // second as the mooring radius. Any later 9f loads are counted but left unchanged.
        int nines = 0;
        bool standoffChanged = false, moorChanged = false, shallowChanged = false, wadingChanged = false;
        for (int i = 0; i < list.Count; i++)
        {
            if (IsFloat(list[i], StockArriveWithin))
            {
                nines++;
                if (nines == 1) { ReplaceFloatWithCall(list[i], standoff); standoffChanged = true; }
                else if (nines == 2) { ReplaceFloatWithCall(list[i], moor); moorChanged = true; }
            }
            else if (!shallowChanged && IsFloat(list[i], StockShallowDismountWithin))
            {
                ReplaceFloatWithCall(list[i], shallow); shallowChanged = true;
            }
            else if (!wadingChanged && IsFloat(list[i], StockWadingDepth))
            {
                ReplaceFloatWithCall(list[i], wading); wadingChanged = true;
            }
        }
        // The partly rewritten list is still returned. Any constant not found keeps its stock
        // value, and the counts are logged.
        if (!standoffChanged || !moorChanged || !shallowChanged || !wadingChanged)
            _log?.LogWarning($"[FISH-DOCK] SailHomeTick IL changed; expected standoff/moor 9m, 27m shallow and 1.8m wading gates were not all found. Matched standoff={standoffChanged}, moor={moorChanged}, shallow={shallowChanged}, wading={wadingChanged}, nine-count={nines}.");
        return list;
    }
    /// <summary>
    /// __0 is the method's first argument and is used as the target of PlaceBodyAt. Returning true
    /// runs the stock method; returning false skips it.
    /// </summary>
    private static bool StepOntoJettyPrefix(object __instance, object __0)
    {
        if (!Active || __instance is null || __0 is null) return true;
        try
        {
            if (!(bool)_hasLandingField!.GetValue(__instance)) return true;
            Vector3 landing = (Vector3)_landingField!.GetValue(__instance);
            if (_shipField!.GetValue(__instance) is not Ship ship || ship == null || landing == Vector3.zero) return true;
            // This measures from the hull point nearest the landing, not from the helm, so a long
            // hull alongside the jetty still qualifies.
            float proximity = DistanceXZ(FishermanHotpathTuning.ClosestHullPointCached(ship, landing), landing);
            if (proximity > DockHullStepWithin) return true;
            // The body is placed 0.35m above the saved landing point.
            _placeBodyAt!.Invoke(__0, new object[] { landing + Vector3.up * 0.35f });
            _log?.LogDebug($"[FISH-DOCK] stepped fisherman directly onto the saved landing; nearest hull point was {proximity:0.0}m away.");
            return false;
        }
        catch { return true; }
    }
    /// <summary>
    /// The instruction is mutated in place so its labels and exception blocks stay attached and
    /// branch targets remain valid. Swapping ldc.r4 for a call to a parameterless static float
    /// method leaves the stack shape unchanged.
    /// </summary>
    private static void ReplaceFloatWithCall(CodeInstruction instruction, MethodInfo method)
    {
        instruction.opcode = OpCodes.Call;
        instruction.operand = method;
    }
    private static bool IsFloat(CodeInstruction instruction, float value)
    {
        // The comparison uses a 0.0001 tolerance instead of exact float equality.
        return instruction is not null && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float actual && Math.Abs(actual - value) < 0.0001f;
    }
    private sealed class ReturnState
    {
        internal bool Prepared;
    }
}
