/*
 * Initialize resolves the farm types by name, then installs a prefix on GrowsHere and a transpiler
 * on FindPlantSpot. If any lookup fails, it logs a warning and returns before patching, and any
 * exception during setup is caught and logged. The transpiler swaps field loads for a static call
 * with the same stack effect: ldfld pops a Plant and pushes a Biome, and IgnoreBiome takes a Plant
 * and returns a Biome, so the rewritten IL stays balanced. Both patches read Plugin.Enabled on
 * every call, so toggling it takes effect without re-patching.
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
    // -----------------------------------------------------------------------
    // Biome-agnostic Farmer cultivation and planting search.
    //
    // While Plugin.Enabled is set, FarmMarker.GrowsHere(CropKind) returns
    // true, and every Plant.m_biome read in FarmerJob.FindPlantSpot is
    // replaced by a call to IgnoreBiome, which returns Heightmap.Biome.None.
    // With Plugin.Enabled off, IgnoreBiome returns the plant's own biome.
    // All other checks in FindPlantSpot are left untouched.
    // -----------------------------------------------------------------------
    internal static class FarmerBiomeAgnosticTuning
    {
        private static ManualLogSource _log;
        private static FieldInfo _plantBiomeField;
        private static MethodInfo _ignoreBiomeMethod;
        /// <summary>
        /// Counts the field loads the transpiler has rewritten; the total is compared against 2
        /// once the transpiler's loop ends.
        /// </summary>
        private static int _replacedBiomeReads;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                var markerType = AccessTools.TypeByName("Solbero.FarmMarker");
                var farmerType = AccessTools.TypeByName("Solbero.Jobs.FarmerJob");
                var cropType = AccessTools.TypeByName("Solbero.CropKind");
                if (markerType == null || farmerType == null || cropType == null)
                {
                    _log?.LogWarning("[FARM-BIOME] Solbero farm types unavailable; stock biome checks retained.");
                    return;
                }

                MethodInfo growsHere = AccessTools.Method(markerType, "GrowsHere", new[] { cropType });
                MethodInfo findPlantSpot = null;
                // FindPlantSpot is matched among static methods by name and shape: four
                // parameters, the first a FarmMarker and the second a CropKind. The first match is
                // taken.
                foreach (var m in farmerType.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                {
                    if (m.Name != "FindPlantSpot") continue;
                    var p = m.GetParameters();
                    if (p.Length == 4 && p[0].ParameterType == markerType && p[1].ParameterType == cropType)
                    {
                        findPlantSpot = m;
                        break;
                    }
                }

                // m_biome is resolved on the game's Plant type; the transpiler compares each ldfld
                // operand against this exact FieldInfo.
                _plantBiomeField = AccessTools.Field(typeof(Plant), "m_biome");
                _ignoreBiomeMethod = AccessTools.Method(typeof(FarmerBiomeAgnosticTuning), nameof(IgnoreBiome));
                if (growsHere == null || findPlantSpot == null || _plantBiomeField == null || _ignoreBiomeMethod == null)
                {
                    _log?.LogWarning("[FARM-BIOME] Farm biome bindings changed; stock biome checks retained.");
                    return;
                }

                harmony.Patch(growsHere,
                    prefix: new HarmonyMethod(typeof(FarmerBiomeAgnosticTuning), nameof(GrowsHerePrefix)) { priority = Priority.VeryHigh });
                harmony.Patch(findPlantSpot,
                    transpiler: new HarmonyMethod(typeof(FarmerBiomeAgnosticTuning), nameof(FindPlantSpotTranspiler)) { priority = Priority.VeryHigh });
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[FARM-BIOME] Farm-marker crop selection and Solbero's pre-placement search are biome-agnostic. Crop/game/mod growth rules remain authoritative after placement; cultivated-ground, cover, spacing and physical-clearance checks are unchanged.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-BIOME] Setup failed; stock biome checks retained. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false skips the original GrowsHere, so callers see the forced true. When
        /// Plugin.Enabled is unset or off, the original runs.
        /// </summary>
        private static bool GrowsHerePrefix(ref bool __result)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
                return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Harmony enumerates this iterator while patching, so the count check after the loop runs
        /// at patch time. Example: if FindPlantSpot loads Plant.m_biome twice, both loads become
        /// IgnoreBiome calls, the count reaches 2, and no warning is logged.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> FindPlantSpotTranspiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                // Only an ldfld of this exact field matches. Other instructions, including any
                // address load of the field, pass through unchanged.
                if (_plantBiomeField != null && instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, _plantBiomeField))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = _ignoreBiomeMethod;
                    _replacedBiomeReads++;
                }
                yield return instruction;
            }
            if (_replacedBiomeReads != 2)
                _log?.LogWarning("[FARM-BIOME] FindPlantSpot IL changed: expected 2 Plant.m_biome reads, replaced " + _replacedBiomeReads + ". Unmatched stock checks remain intact.");
        }

        /// <summary>
        /// With the plugin off, this returns the field value, so the rewritten IL behaves like the
        /// stock read. A null plant yields None instead of throwing.
        /// </summary>
        private static Heightmap.Biome IgnoreBiome(Plant plant)
        {
            return Plugin.Enabled != null && Plugin.Enabled.Value
                ? Heightmap.Biome.None
                : (plant != null ? plant.m_biome : Heightmap.Biome.None);
        }
    }
}
