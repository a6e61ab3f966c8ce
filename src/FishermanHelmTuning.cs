/*
 * Gives a ship steered by a settler at the helm more turning authority and a quicker heading
 * controller, and puts the ship's own values back when the settler lets go. Initialize patches the
 * helm's Take, Release and Steer methods and turns the feature on only when all three are found.
 * Take records the ship's steer force and rudder speed in Rigs and doubles them while the feature
 * is active. Each Steer call reapplies or undoes that doubling to match the current setting, and
 * Release writes the recorded values back and forgets the ship. A transpiler on Steer swaps two
 * literal constants for calls that pick tuned or stock values at run time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class FishermanHelmTuning
    {
        /// <summary>
        /// The stock constants are the literals the transpiler looks for in Steer's IL; the tuned
        /// ones replace them while Active.
        /// </summary>
        private const float StockTurnLeadSeconds = 5f;
        private const float TunedTurnLeadSeconds = 2f;
        private const float StockRudderGainDegrees = 45f;
        private const float TunedRudderGainDegrees = 28f;
        /// <summary>
        /// Multiplier on the recorded steer force and rudder speed, e.g. 1.5 becomes 3.
        /// </summary>
        private const float ExtraTurnAuthority = 2f;

        /// <summary>
        /// Holds the ship's values as they were when first taken, before doubling, and whether the
        /// ship currently holds the doubled values.
        /// </summary>
        private sealed class RigState
        {
            internal float SolberoSteerForce;
            internal float SolberoRudderSpeed;
            internal bool ExtraApplied;
        }

        /// <summary>
        /// Keyed by the Ship instance; an entry lives from the first Take until Release.
        /// </summary>
        private static readonly Dictionary<Ship, RigState> Rigs = new Dictionary<Ship, RigState>();
        private static ManualLogSource _log;
        private static bool _available;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            var type = AccessTools.TypeByName("Solbero.ShipHelm");
            if (type == null)
            {
                _log.LogWarning("[FISH-HELM] Solbero.ShipHelm was not found; faster fisherman turning disabled.");
                return;
            }
            var take = AccessTools.Method(type, "Take");
            var release = AccessTools.Method(type, "Release");
            var steer = AccessTools.Method(type, "Steer", new[] { typeof(Ship), typeof(Vector3), typeof(bool) });
            if (take == null || release == null || steer == null)
            {
                _log.LogWarning("[FISH-HELM] ShipHelm Take/Release/Steer bindings changed; faster fisherman turning disabled.");
                return;
            }
            // Take's postfix runs last among postfixes so it records values other postfixes have
            // already set; Release's prefix runs first so values are restored before other
            // prefixes run.
            harmony.Patch(take, postfix: new HarmonyMethod(typeof(FishermanHelmTuning), nameof(TakePostfix)) { priority = Priority.Last });
            harmony.Patch(release, prefix: new HarmonyMethod(typeof(FishermanHelmTuning), nameof(ReleasePrefix)) { priority = Priority.First });
            harmony.Patch(steer,
                prefix: new HarmonyMethod(typeof(FishermanHelmTuning), nameof(SteerPrefix)) { priority = Priority.First },
                transpiler: new HarmonyMethod(typeof(FishermanHelmTuning), nameof(SteerTranspiler)) { priority = Priority.First });
            _available = true;
            VerboseLogBridge.LogVerbose(_log, "[FISH-HELM] Settler helm turning tuned: extra 2x steering/rudder authority on top of Solbero's helmed-ship boost, "
                + "turn-rate prediction " + StockTurnLeadSeconds.ToString("0")
                + "s->" + TunedTurnLeadSeconds.ToString("0") + "s, rudder gain " + StockRudderGainDegrees.ToString("0")
                + "deg->" + TunedRudderGainDegrees.ToString("0") + "deg. Player boat handling is restored when the settler leaves the helm.");
        }

        /// <summary>
        /// Read on every call, so toggling Plugin.Enabled takes effect at the next Steer without
        /// reapplying patches.
        /// </summary>
        private static bool Active { get { return _available && Plugin.Enabled != null && Plugin.Enabled.Value; } }

        private static void TakePostfix(Ship __0)
        {
            if (__0 == null)
            {
                return;
            }
            RigState state;
            // A repeated Take keeps the first recorded values, so doubled values are never
            // recorded as the base.
            if (!Rigs.TryGetValue(__0, out state))
            {
                state = new RigState
                {
                    SolberoSteerForce = __0.m_stearForce,
                    SolberoRudderSpeed = __0.m_rudderSpeed,
                    ExtraApplied = false
                };
                Rigs[__0] = state;
            }
            else if (state.ExtraApplied)
            {
                // A previous disabling path may have left the settler's doubled
                // values in the rig. Re-home the shared Ship object to
                // Solbero's own values, then reapply only if the feature is
                // active.
                __0.m_stearForce = state.SolberoSteerForce;
                __0.m_rudderSpeed = state.SolberoRudderSpeed;
                state.ExtraApplied = false;
            }
            ApplyState(__0, state, Active);
        }

        private static void SteerPrefix(Ship __0)
        {
            RigState state;
            if (__0 == null || !Rigs.TryGetValue(__0, out state))
            {
                return;
            }
            // Called before every steer so a change to the enable setting switches the ship
            // between doubled and recorded values mid-manning.
            ApplyState(__0, state, Active);
        }

        private static void ReleasePrefix(Ship __0)
        {
            if (__0 == null)
            {
                return;
            }
            RigState state;
            if (Rigs.TryGetValue(__0, out state))
            {
                // Restore the shared physical object unconditionally: if settings
                // disable the mod mid-manning, a doubled Ship.m_stearForce must
                // not survive the release and silently make the player's boat
                // manoeuvre at settler values.
                __0.m_stearForce = state.SolberoSteerForce;
                __0.m_rudderSpeed = state.SolberoRudderSpeed;
                Rigs.Remove(__0);
            }
        }

        /// <summary>
        /// ExtraApplied guards both directions, so values are multiplied at most once and restored
        /// only when doubled.
        /// </summary>
        private static void ApplyState(Ship ship, RigState state, bool enable)
        {
            if (enable)
            {
                if (state.ExtraApplied)
                {
                    return;
                }
                ship.m_stearForce = state.SolberoSteerForce * ExtraTurnAuthority;
                ship.m_rudderSpeed = state.SolberoRudderSpeed * ExtraTurnAuthority;
                state.ExtraApplied = true;
            }
            else if (state.ExtraApplied)
            {
                ship.m_stearForce = state.SolberoSteerForce;
                ship.m_rudderSpeed = state.SolberoRudderSpeed;
                state.ExtraApplied = false;
            }
        }

        /// <summary>
        /// These are the targets of the calls the transpiler inserts. Each takes no arguments and
        /// returns a float, so it fits on the stack where the constant was loaded.
        /// </summary>
        private static float TurnLeadSeconds()
        {
            return Active ? TunedTurnLeadSeconds : StockTurnLeadSeconds;
        }

        private static float RudderGainDegrees()
        {
            return Active ? TunedRudderGainDegrees : StockRudderGainDegrees;
        }

        /// <summary>
        /// Searches in order: first a 5 loaded just before a multiply, then, only after that, a 45
        /// loaded just before a divide, and stops once both are replaced. Any other 5 or 45 stays
        /// untouched. If either is not found, the IL is returned with whatever was replaced and a
        /// warning is logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> SteerTranspiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            var list = new List<CodeInstruction>(instructions);
            var leadMethod = AccessTools.Method(typeof(FishermanHelmTuning), nameof(TurnLeadSeconds));
            var gainMethod = AccessTools.Method(typeof(FishermanHelmTuning), nameof(RudderGainDegrees));
            var leadDone = false;
            var gainDone = false;
            for (var i = 0; i < list.Count; i++)
            {
                if (!leadDone && IsFloat(list[i], StockTurnLeadSeconds) && i + 1 < list.Count && list[i + 1].opcode == OpCodes.Mul)
                {
                    ReplaceFloatWithCall(list[i], leadMethod);
                    leadDone = true;
                    continue;
                }
                if (leadDone && !gainDone && IsFloat(list[i], StockRudderGainDegrees) && i + 1 < list.Count && list[i + 1].opcode == OpCodes.Div)
                {
                    ReplaceFloatWithCall(list[i], gainMethod);
                    gainDone = true;
                    break;
                }
            }
            if (!leadDone || !gainDone)
            {
                _log?.LogWarning("[FISH-HELM] ShipHelm.Steer IL changed; heading-controller constants were not both found. "
                    + "lead=" + leadDone + ", gain=" + gainDone + ". Extra physical turn authority still applies.");
            }
            return list;
        }

        /// <summary>
        /// Edits the instruction in place rather than inserting a new one, so labels and exception
        /// blocks attached to it stay valid.
        /// </summary>
        private static void ReplaceFloatWithCall(CodeInstruction instruction, MethodInfo method)
        {
            instruction.opcode = OpCodes.Call;
            instruction.operand = method;
        }

        private static bool IsFloat(CodeInstruction instruction, float value)
        {
            // Compares within 0.0001 instead of exact equality.
            return instruction != null && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float f
                && Math.Abs(f - value) < 0.0001f;
        }
    }
}
