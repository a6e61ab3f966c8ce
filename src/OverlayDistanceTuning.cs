/*
 * Lifts a distance cutoff in Solbero's settler overlay by rewriting a float literal. Initialize
 * looks up SettlerOverlay.Collect and OnRenderObject by name and, only if both exist, patches both
 * with the same transpiler. The transpiler replaces every 48f constant with float.MaxValue and
 * logs how many it changed in each method. Any setup failure is logged as a warning, and the
 * overlay keeps its stock behaviour.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;

namespace GalmeRex
{
    internal static class OverlayDistanceTuning
    {
        static ManualLogSource _log;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                var overlayType = AccessTools.TypeByName("Solbero.SettlerOverlay");
                var collect = overlayType != null ? AccessTools.Method(overlayType, "Collect") : null;
                var render = overlayType != null ? AccessTools.Method(overlayType, "OnRenderObject") : null;
                if (collect == null || render == null)
                {
                    _log?.LogWarning("[OVERLAY-DISTANCE] SettlerOverlay Collect/OnRenderObject binding unavailable; stock 48m overlay cutoff remains active.");
                    return;
                }

                // One HarmonyMethod is shared by both patches. Priority.First orders this
                // transpiler ahead of others on the same methods, so it sees the literal before
                // they can alter it.
                var transpiler = new HarmonyMethod(typeof(OverlayDistanceTuning), nameof(Remove48MetreCutoffTranspiler))
                {
                    priority = Priority.First
                };
                harmony.Patch(collect, transpiler: transpiler);
                harmony.Patch(render, transpiler: transpiler);
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[OVERLAY-DISTANCE] Removed Solbero's hard-coded 48m settler-overlay cutoff for both labels and route/errand lines. Loaded SettlerController instances remain visible at any distance; unloaded zones still disappear naturally.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[OVERLAY-DISTANCE] Setup failed; stock 48m overlay cutoff remains active. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony injects __originalMethod, which lets one transpiler report per method. Every
        /// matching load is rewritten, not just the first. The count is logged only after the whole
        /// stream has been yielded.
        /// </summary>
        static IEnumerable<CodeInstruction> Remove48MetreCutoffTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            int changed = 0;
            foreach (var instruction in instructions)
            {
                // Solbero's overlay uses a `48f` literal as its cutoff.
                // Replacing only this literal keeps the rest of the overlay
                // identical.
                if (IsFloat(instruction, 48f))
                {
                    // The instruction is changed in place and stays ldc.r4 with a float operand,
                    // so the IL types around it are unchanged.
                    instruction.operand = float.MaxValue;
                    changed++;
                }
                yield return instruction;
            }

            if (changed == 0)
            {
                _log?.LogWarning("[OVERLAY-DISTANCE] No 48m cutoff constant found in " + (__originalMethod?.DeclaringType?.FullName ?? "?") + "." + (__originalMethod?.Name ?? "?") + "; that method keeps stock behavior.");
            }
            else if (_log != null)
            {
                VerboseLogBridge.LogVerbose(_log, "[OVERLAY-DISTANCE] Removed " + changed + " x 48m cutoff from " + (__originalMethod?.Name ?? "overlay method") + ".");
            }
        }

        /// <summary>
        /// Only the ldc.r4 form with a float operand within 0.0001 of the value matches. A 48
        /// loaded as a double or computed at run time would not be found.
        /// </summary>
        static bool IsFloat(CodeInstruction instruction, float value)
        {
            if (instruction == null || instruction.opcode != OpCodes.Ldc_R4) return false;
            if (!(instruction.operand is float v)) return false;
            return Math.Abs(v - value) < 0.0001f;
        }
    }
}
