/*
 * Relaxes the fisher job's water thresholds by rewriting float constants in four methods into
 * calls to helper methods. The helpers return relaxed values while the plugin is enabled and stock
 * values otherwise. Each transpiler finds ldc.r4 loads by value and turns them into calls in
 * place, then logs a warning when an expected constant is absent. The constant then simply stays
 * stock, and patching continues. MoorTick is matched by the pattern FishingRange() plus 20 rather
 * than by the literal alone, and only that first occurrence changes. Because every helper rechecks
 * Active, toggling the plugin setting takes effect at the next call without repatching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace GalmeRex;
internal static class FishermanWaterTuning
{
    /// <summary>
    /// Each stock value must equal the literal in the target method's IL, because matching is done
    /// by value.
    /// </summary>
    private const float StockCandidateDepth = 3.0f;
    private const float RelaxedCandidateDepth = 1.8f;
    private const float StockOpenWaterRadius = 18.0f;
    private const float RelaxedOpenWaterRadius = 8.0f;
    private const float StockRouteDepth = 2.6f;
    private const float RelaxedRouteDepth = 1.6f;
    private const float StockBoatDiscoverySlack = 20.0f;
    private const float RelaxedBoatDiscoverySlack = 60f;
    private static ManualLogSource? _log;
    private static bool _available;

    internal static void Initialize(ManualLogSource log, Harmony harmony)
    {
        _log = log;
        Type? job = AccessTools.TypeByName("Solbero.Jobs.FisherJob");

        if (job is null)
        {
            _log.LogWarning("[FISH-WATER] Solbero.Jobs.FisherJob was not found; coastal fishing-ground relaxation disabled.");
            return;
        }

        MethodInfo? pickGround = AccessTools.Method(job, "PickFishingGround");
        MethodInfo? openWater = AccessTools.Method(job, "OpenWaterAround");
        MethodInfo? routeWater = AccessTools.Method(job, "RouteIsWater");
        MethodInfo? moorTick = AccessTools.Method(job, "MoorTick");

        // All four methods must bind before any patch is applied, so a partial miss leaves
        // everything stock.
        if (pickGround is null || openWater is null || routeWater is null || moorTick is null)
        {
            _log.LogWarning("[FISH-WATER] Could not bind PickFishingGround/OpenWaterAround/RouteIsWater/MoorTick; fisherman tuning disabled.");
            return;
        }

        harmony.Patch(pickGround,
            transpiler: new HarmonyMethod(typeof(FishermanWaterTuning), nameof(PickFishingGroundTranspiler)));
        harmony.Patch(openWater,
            transpiler: new HarmonyMethod(typeof(FishermanWaterTuning), nameof(OpenWaterAroundTranspiler)));
        harmony.Patch(routeWater,
            transpiler: new HarmonyMethod(typeof(FishermanWaterTuning), nameof(RouteIsWaterTranspiler)));
        harmony.Patch(moorTick,
            transpiler: new HarmonyMethod(typeof(FishermanWaterTuning), nameof(MoorTickTranspiler)));

        _available = true;
    VerboseLogBridge.LogVerbose(_log, "[FISH-WATER] Fishermen now accept coastal fishing grounds at >=1.8m candidate depth, require >=1.6m along the normal water route, test open water on an 8m ring instead of 18m, and discover ordinary boats out to FishingRange+60m instead of +20m. No remembered/sticky boat preference is added.");
    }

    /// <summary>
    /// This is false until all four patches are installed, and false whenever the plugin setting is
    /// off or missing.
    /// </summary>
    private static bool Active => _available && Plugin.Enabled is not null && Plugin.Enabled.Value;

    private static float CandidateDepth() => Active ? RelaxedCandidateDepth : StockCandidateDepth;
    private static float OpenWaterRadius() => Active ? RelaxedOpenWaterRadius : StockOpenWaterRadius;
    private static float RouteDepth() => Active ? RelaxedRouteDepth : StockRouteDepth;
    private static float BoatDiscoverySlack() => Active ? RelaxedBoatDiscoverySlack : StockBoatDiscoverySlack;

    /// <summary>
    /// This is a lazy iterator, so the warnings below fire only after Harmony has enumerated every
    /// instruction.
    /// </summary>
    private static IEnumerable<CodeInstruction> PickFishingGroundTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        MethodInfo candidateDepth = AccessTools.Method(typeof(FishermanWaterTuning), nameof(CandidateDepth));
        MethodInfo routeDepth = AccessTools.Method(typeof(FishermanWaterTuning), nameof(RouteDepth));
        bool changedCandidate = false;
        int changedRoute = 0;

        foreach (CodeInstruction instruction in instructions)
        {
            // Only the first 3.0 load is replaced, while every 2.6 load is replaced. The else-if
            // means a single instruction is never matched twice.
            if (!changedCandidate && IsFloat(instruction, StockCandidateDepth))
            {
                ReplaceFloatLoadWithCall(instruction, candidateDepth);
                changedCandidate = true;
            }
            else if (IsFloat(instruction, StockRouteDepth))
            {
                ReplaceFloatLoadWithCall(instruction, routeDepth);
                changedRoute++;
            }

            // Every instruction is yielded, rewritten or not, so the method body keeps its length
            // and its branch targets.
            yield return instruction;
        }

        if (!changedCandidate)
            _log?.LogWarning($"[FISH-WATER] No 3.0m candidate-depth constant found in {MethodName(__originalMethod)}; candidate depth remains stock.");
        if (changedRoute == 0)
            _log?.LogWarning($"[FISH-WATER] No 2.6m route-depth diagnostic constant found in {MethodName(__originalMethod)}.");
    }

    private static IEnumerable<CodeInstruction> OpenWaterAroundTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        MethodInfo radius = AccessTools.Method(typeof(FishermanWaterTuning), nameof(OpenWaterRadius));
        MethodInfo routeDepth = AccessTools.Method(typeof(FishermanWaterTuning), nameof(RouteDepth));
        int changedRadius = 0;
        int changedDepth = 0;

        foreach (CodeInstruction instruction in instructions)
        {
            // Every 18m load becomes the radius call and every 2.6m load becomes the route-depth
            // call; there is no first-only limit here.
            if (IsFloat(instruction, StockOpenWaterRadius))
            {
                ReplaceFloatLoadWithCall(instruction, radius);
                changedRadius++;
            }
            else if (IsFloat(instruction, StockRouteDepth))
            {
                ReplaceFloatLoadWithCall(instruction, routeDepth);
                changedDepth++;
            }

            yield return instruction;
        }

        // The warning fires if either constant was missing, even when the other was replaced.
        if (changedRadius == 0 || changedDepth == 0)
            _log?.LogWarning($"[FISH-WATER] Expected 18m/2.6m open-water constants were not both found in {MethodName(__originalMethod)}; that portion may remain stock.");
    }

    private static IEnumerable<CodeInstruction> RouteIsWaterTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        MethodInfo routeDepth = AccessTools.Method(typeof(FishermanWaterTuning), nameof(RouteDepth));
        int changed = 0;

        foreach (CodeInstruction instruction in instructions)
        {
            // All 2.6m loads are replaced; none are skipped.
            if (IsFloat(instruction, StockRouteDepth))
            {
                ReplaceFloatLoadWithCall(instruction, routeDepth);
                changed++;
            }

            yield return instruction;
        }

        if (changed == 0)
            _log?.LogWarning($"[FISH-WATER] No 2.6m route-depth constants found in {MethodName(__originalMethod)}; route depth remains stock.");
    }

    private static IEnumerable<CodeInstruction> MoorTickTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        List<CodeInstruction> list = new(instructions);
        // FishingRange is looked up on the patched method's own type. If it is missing, no
        // replacement is tried and the warning below is logged.
        MethodInfo fishingRange = AccessTools.Method(__originalMethod.DeclaringType, "FishingRange");
        MethodInfo slack = AccessTools.Method(typeof(FishermanWaterTuning), nameof(BoatDiscoverySlack));
        bool changed = false;

        if (fishingRange is not null)
        {
            for (int i = 0; i + 2 < list.Count; i++)
            {
                // This scans a three-instruction window. For example, the sequence call
                // FishingRange, ldc.r4 20, add becomes call FishingRange, call BoatDiscoverySlack,
                // add, which gives FishingRange()+60 while the plugin is active.
                if (list[i].Calls(fishingRange) && IsFloat(list[i + 1], StockBoatDiscoverySlack) && list[i + 2].opcode == OpCodes.Add)
                {
                    ReplaceFloatLoadWithCall(list[i + 1], slack);
                    changed = true;
                    // Only the first matching window is rewritten.
                    break;
                }
            }
        }

        if (!changed)
            _log?.LogWarning($"[FISH-WATER] FishingRange()+20m boat-discovery expression was not found in {MethodName(__originalMethod)}; boat discovery remains stock.");
        return list;
    }

    /// <summary>
    /// The instruction is mutated in place so labels on it survive. A parameterless static call
    /// returning float pushes the same single value that ldc.r4 did.
    /// </summary>
    private static void ReplaceFloatLoadWithCall(CodeInstruction instruction, MethodInfo method)
    {
        instruction.opcode = OpCodes.Call;
        instruction.operand = method;
    }

    private static bool IsFloat(CodeInstruction instruction, float value)
    {
        // A 0.0001 tolerance avoids relying on exact float equality.
        return instruction is not null
            && instruction.opcode == OpCodes.Ldc_R4
            && instruction.operand is float actual
            && Math.Abs(actual - value) < 0.0001f;
    }

    /// <summary>
    /// A null method or declaring type is shown as "?" so the warning text can always be built.
    /// </summary>
    private static string MethodName(MethodBase method) => (method?.DeclaringType?.FullName ?? "?") + "." + (method?.Name ?? "?");
}
