/*
 * Lets Solbero settlers take path corners more tightly without changing when other AIs advance
 * along their paths. Initialize binds the walk and run radii, looks up the settler type by name,
 * and patches BaseAI.MoveTo with a transpiler. The transpiler finds the first DistanceXZ call
 * after a List<Vector3> indexer read and appends a call to AdjustIntermediateWaypointDistance,
 * which rescales the measured distance. It records the outcome in _patchInstalled, and Initialize
 * reads that flag right after harmony.Patch returns to choose between a confirmation and an error
 * log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class NormalPathWaypointTuning
    {
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _walkRadius;
        static ConfigEntry<float> _runRadius;
        static ManualLogSource _log;
        static Type _settlerAiType;
        /// <summary>
        /// Written only at the end of the transpiler's iterator, so it becomes true only once
        /// Harmony has enumerated the whole instruction stream inside harmony.Patch. It stays false
        /// if no matching DistanceXZ call was found.
        /// </summary>
        static bool _patchInstalled;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Movement", "TighterNormalPathCorners", true,
                "Use tighter intermediate vanilla path-node acceptance radii for Solbero settlers. " +
                "This reduces corner cutting around doors, stations, drawers and other solid pieces. " +
                "Final job stop distances are unchanged.");
            _walkRadius = config.Bind("Movement", "NormalPathWalkWaypointRadius", 0.35f,
                new ConfigDescription("Metres from an intermediate normal Valheim path node at which a WALKING Solbero settler may advance to the next node. Vanilla is 0.50m. Lower values make corners tighter.",
                    new AcceptableValueRange<float>(0.1f, 1.5f)));
            _runRadius = config.Bind("Movement", "NormalPathRunWaypointRadius", 0.55f,
                new ConfigDescription("Metres from an intermediate normal Valheim path node at which a RUNNING Solbero settler may advance to the next node. Vanilla is 1.00m. Lower values make corners tighter.",
                    new AcceptableValueRange<float>(0.1f, 1.5f)));
            // If this lookup fails, Initialize returns before patching, so MoveTo keeps its stock
            // behaviour for every AI.
            _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            if (_settlerAiType == null)
            {
                _log.LogError("[MOVE] Could not find Solbero.SettlerAI; normal-path corner tuning disabled.");
                return;
            }

            // The exact overload matters to the transpiler: with the instance as argument 0, this
            // signature puts the bool at argument index 4, which the injected Ldarg_S loads.
            MethodInfo moveTo = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.MoveTo),
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            if (moveTo == null)
            {
                _log.LogError("[MOVE] Could not find BaseAI.MoveTo(float, Vector3, float, bool); normal-path corner tuning disabled.");
                return;
            }

            try
            {
                harmony.Patch(moveTo,
                    transpiler: new HarmonyMethod(typeof(NormalPathWaypointTuning), nameof(BaseAiMoveToTranspiler)));
                if (_patchInstalled)
                    VerboseLogBridge.LogVerbose(_log, $"[MOVE] Normal Solbero path corners enabled: walk={_walkRadius.Value:0.00}m (vanilla 0.50), run={_runRadius.Value:0.00}m (vanilla 1.00). Final destination stop distances are unchanged.");
                else
                    _log.LogError("[MOVE] BaseAI.MoveTo layout did not expose the expected m_path[0] -> DistanceXZ waypoint check; normal-path corner tuning was not installed.");
            }
            catch (Exception ex)
            {
                _log.LogError("[MOVE] Failed to patch BaseAI.MoveTo; normal-path corner tuning disabled: " + ex);
            }
        }

        /// <summary>
        /// Each original instruction is passed through unchanged. Once any List&lt;Vector3&gt;
        /// indexer read has been seen, only the next DistanceXZ call gets three instructions
        /// appended. The float result stays on the stack, the AI and the run flag are pushed, and
        /// the helper call consumes all three and leaves one float, so the stack shape is the same
        /// as before. Later DistanceXZ calls are left alone.
        /// </summary>
        static IEnumerable<CodeInstruction> BaseAiMoveToTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var source = new List<CodeInstruction>(instructions);
            MethodInfo adjust = AccessTools.Method(typeof(NormalPathWaypointTuning), nameof(AdjustIntermediateWaypointDistance));
            bool sawPathNodeRead = false;
            bool replacementApplied = false;

            for (int i = 0; i < source.Count; i++)
            {
                CodeInstruction instruction = source[i];
                yield return instruction;

                if (IsVectorPathIndexRead(instruction))
                    sawPathNodeRead = true;
                else if (sawPathNodeRead && !replacementApplied && IsDistanceXZCall(instruction))
                {
                    // Enter with the actual XZ node distance. The helper
                    // scales it for settlers only and returns it untouched
                    // for every other AI.
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    // Argument 0 is the BaseAI instance, so index 4 is the fourth declared
                    // parameter, the bool matched in Initialize.
                    yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)4); // run: bool
                    yield return new CodeInstruction(OpCodes.Call, adjust);
                    replacementApplied = true;
                }
            }

            _patchInstalled = replacementApplied;
        }

        /// <summary>
        /// Matches any call to List&lt;Vector3&gt;.get_Item, whatever list is indexed and whatever
        /// index is used. Both Call and Callvirt forms count.
        /// </summary>
        static bool IsVectorPathIndexRead(CodeInstruction instruction)
        {
            if (instruction == null || (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt))
                return false;
            if (!(instruction.operand is MethodInfo method) || method.Name != "get_Item" ||
                method.ReturnType != typeof(Vector3))
                return false;
            Type declaring = method.DeclaringType;
            if (declaring == null || !declaring.IsGenericType ||
                declaring.GetGenericTypeDefinition() != typeof(List<>))
                return false;
            Type[] args = declaring.GetGenericArguments();
            return args.Length == 1 && args[0] == typeof(Vector3);
        }

        /// <summary>
        /// Matches any method named DistanceXZ that takes two Vector3 and returns float, whichever
        /// type declares it.
        /// </summary>
        static bool IsDistanceXZCall(CodeInstruction instruction)
        {
            if (instruction == null || (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt))
                return false;
            if (!(instruction.operand is MethodInfo method) || method.Name != "DistanceXZ" ||
                method.ReturnType != typeof(float))
                return false;
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 2 && parameters[0].ParameterType == typeof(Vector3) &&
                   parameters[1].ParameterType == typeof(Vector3);
        }

        /// <summary>
        /// For settlers, the distance is multiplied by vanilla/configured so that the unchanged
        /// threshold is reached at the configured radius. For example, walking at 0.35 gives a
        /// factor of 0.5/0.35 ≈ 1.43, so an actual 0.35m becomes 0.5m. Running at 0.55 gives 1/0.55
        /// ≈ 1.82, so 0.55m becomes 1.0m. Any failed guard returns the input untouched.
        /// </summary>
        static float AdjustIntermediateWaypointDistance(float actualDistance, BaseAI ai, bool run)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || _enabled == null || !_enabled.Value ||
                ai == null || _settlerAiType == null || !_settlerAiType.IsInstanceOfType(ai))
                return actualDistance;

            float vanilla = run ? 1f : 0.5f;
            float configured = run
                ? (_runRadius != null ? _runRadius.Value : vanilla)
                : (_walkRadius != null ? _walkRadius.Value : vanilla);
            // Repeats the config range here, which also keeps the divisor at 0.1 or more, so the
            // division below can never be by zero.
            configured = Mathf.Clamp(configured, 0.1f, 1.5f);

            // MoveTo advances while distance <= waypointDistance. Multiplying
            // by vanilla/configured therefore produces the requested target
            // radius without a more fragile config-field dependency.
            return actualDistance * (vanilla / configured);
        }
    }
}
