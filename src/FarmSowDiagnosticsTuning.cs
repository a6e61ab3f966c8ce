/*
 * Finds, by reflection, the farmer job's SowCrop overload and the crop type's SeedlingPrefabName
 * field, then attaches a Harmony postfix that logs each successful sow with crop name and
 * position. Initialize must run first, since it stores the log and field that SowPostfix reads. If
 * any lookup fails or setup throws, a warning is logged and nothing is patched.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;

/// <summary>
/// Temporary explicit logging for successful server-autonomous Farmer sowing.
/// It does not alter the Farmer's behavior.
/// </summary>
internal static class FarmSowDiagnosticsTuning
{
    private static ManualLogSource? _log;
    private static FieldInfo? _seedlingPrefabNameField;

    internal static void Initialize(ManualLogSource log, Harmony harmony)
    {
        _log = log;
        try
        {
            var farmerType = AccessTools.TypeByName("Solbero.Jobs.FarmerJob");
            var cropType = AccessTools.TypeByName("Solbero.CropKind");
            MethodInfo? sowMethod = null;
            if (farmerType != null)
            {
                foreach (var m in AccessTools.GetDeclaredMethods(farmerType))
                {
                    // Only a bool-returning SowCrop whose third parameter is a Vector3 qualifies;
                    // the first such overload found is used.
                    if (m == null || m.Name != "SowCrop" || m.ReturnType != typeof(bool))
                        continue;
                    var pars = m.GetParameters();
                    if (pars.Length == 3 && pars[2].ParameterType == typeof(Vector3))
                    {
                        sowMethod = m;
                        break;
                    }
                }
            }

            _seedlingPrefabNameField = cropType != null
                ? AccessTools.Field(cropType, "SeedlingPrefabName")
                : null;

            // All four lookups must succeed, so the postfix can later dereference the field
            // without checking it.
            if (farmerType == null || cropType == null || sowMethod == null || _seedlingPrefabNameField == null)
            {
                _log?.LogWarning("[FARM-SOW] FarmerJob.SowCrop/CropKind binding unavailable; explicit sow diagnostics disabled.");
                return;
            }

            // Priority.Last runs this postfix after other postfixes, so __result reflects any
            // changes they make.
            harmony.Patch(
                original: sowMethod,
                postfix: new HarmonyMethod(typeof(FarmSowDiagnosticsTuning), nameof(SowPostfix))
                    { priority = Priority.Last });
            _log?.LogInfo("[FARM-SOW] Successful farmer planting will be logged explicitly in this test build.");
        }
        catch (Exception ex)
        {
            _log?.LogWarning($"[FARM-SOW] Setup failed; explicit sow diagnostics disabled. {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void SowPostfix(object[] __args, bool __result)
    {
        // Logs nothing for failed sows, while the plugin is disabled, or when fewer than three
        // arguments arrive.
        if (!__result || Plugin.Enabled == null || !Plugin.Enabled.Value || __args == null || __args.Length < 3)
            return;
        try
        {
            var crop = __args[1];
            var cropName = crop != null ? _seedlingPrefabNameField!.GetValue(crop) as string : null;
            // A third argument that is not a Vector3 is reported as the origin.
            var pos = __args[2] is Vector3 v ? v : Vector3.zero;
            _log?.LogInfo($"[FARM-SOW] planted {(string.IsNullOrEmpty(cropName) ? "<unknown crop>" : cropName)} at {pos}.");
        }
        catch (Exception ex)
        {
            // Any exception is swallowed here so that logging never disrupts the sow call.
            _log?.LogWarning("[FARM-SOW] Could not describe one successful sow: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
