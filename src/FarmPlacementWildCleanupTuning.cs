/*
 * Deletes picked, respawning wild Pickables that lie inside a farm marker's radius. Initialize
 * finds the marker type and its Radius, Crop, _nview and Instances members by reflection. It then
 * patches Piece.SetCreator (placement), Piece.DropResources (destruction) and the marker's
 * RPC_SetCrop (crop change) separately, so each trigger works whenever its own method is found.
 * Tick walks the loaded markers at intervals and reconciles each locally owned one. Every path
 * ends in Cleanup, which filters the known Pickables, claims network ownership and destroys their
 * ZDOs. CleanedPieces and ReconciledMarkers limit placement cleanup and reconciliation to once per
 * object instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class FarmPlacementWildCleanupTuning
    {
        /// <summary>
        /// Unity instance IDs of marker Pieces already cleaned on placement.
        /// PieceDropResourcesPrefix removes an ID when that marker is destroyed.
        /// </summary>
        private static readonly HashSet<int> CleanedPieces = new HashSet<int>();
        /// <summary>
        /// Instance IDs of marker components already reconciled by Tick. A marker is reconciled at
        /// most once until PieceDropResourcesPrefix removes its ID.
        /// </summary>
        private static readonly HashSet<int> ReconciledMarkers = new HashSet<int>();
        private static ManualLogSource _log;
        private static Type _farmMarkerType;
        private static PropertyInfo _farmRadiusProperty;
        private static PropertyInfo _farmCropProperty;
        private static FieldInfo _farmNviewField;
        private static FieldInfo _farmInstancesField;
        /// <summary>
        /// Unscaled-time deadline for the next Tick pass, set two seconds ahead each time, so
        /// Time.timeScale does not change the interval.
        /// </summary>
        private static float _nextReconcile;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                _farmMarkerType = AccessTools.TypeByName("Solbero.FarmMarker");
                _farmRadiusProperty = _farmMarkerType != null ? AccessTools.Property(_farmMarkerType, "Radius") : null;
                _farmCropProperty = _farmMarkerType != null ? AccessTools.Property(_farmMarkerType, "Crop") : null;
                _farmNviewField = _farmMarkerType != null ? AccessTools.Field(_farmMarkerType, "_nview") : null;
                // Instances is not part of the required check below; when it is missing, only
                // Tick's reconciliation is off.
                _farmInstancesField = _farmMarkerType != null ? AccessTools.Field(_farmMarkerType, "Instances") : null;
                if (_farmMarkerType == null || _farmRadiusProperty == null || _farmCropProperty == null || _farmNviewField == null)
                {
                    _log?.LogWarning("[FARM-CLEANUP] FarmMarker/Radius/Crop/_nview binding unavailable; farm renewable cleanup is disabled.");
                    return;
                }

                // The predicate narrows the name match to a method with two parameters whose first
                // parameter is a long.
                var setCreator = FindPieceMethod(
                    "SetCreator",
                    method =>
                    {
                        var parameters = method.GetParameters();
                        return parameters.Length == 2 && parameters[0].ParameterType == typeof(long);
                    });
                var dropResources = FindPieceMethod("DropResources", null);
                var setCrop = AccessTools.Method(_farmMarkerType, "RPC_SetCrop", new[] { typeof(long), typeof(long), typeof(string) });
                // Counts the patches that succeed; the summary line is logged when at least one of
                // the three triggers is active.
                int patched = 0;
                if (setCreator != null)
                {
                    harmony.Patch(setCreator,
                        postfix: new HarmonyMethod(typeof(FarmPlacementWildCleanupTuning), nameof(PieceSetCreatorPostfix)) { priority = Priority.Last });
                    patched++;
                }
                else
                {
                    _log?.LogWarning("[FARM-CLEANUP] Piece.SetCreator binding unavailable; placement cleanup is disabled, but crop-change/destruction cleanup can still run.");
                }
                if (dropResources != null)
                {
                    harmony.Patch(dropResources,
                        prefix: new HarmonyMethod(typeof(FarmPlacementWildCleanupTuning), nameof(PieceDropResourcesPrefix)) { priority = Priority.First });
                    patched++;
                }
                else
                {
                    _log?.LogWarning("[FARM-CLEANUP] Piece.DropResources binding unavailable; marker-destruction cleanup is disabled, but crop-change/placement cleanup can still run.");
                }
                if (setCrop != null)
                {
                    // The prefix records the crop stored before the RPC, and Harmony passes it to
                    // the postfix as __state.
                    harmony.Patch(setCrop,
                        prefix: new HarmonyMethod(typeof(FarmPlacementWildCleanupTuning), nameof(SetCropPrefix)) { priority = Priority.First },
                        postfix: new HarmonyMethod(typeof(FarmPlacementWildCleanupTuning), nameof(SetCropPostfix)) { priority = Priority.Last });
                    patched++;
                }
                else
                {
                    _log?.LogWarning("[FARM-CLEANUP] FarmMarker.RPC_SetCrop binding unavailable; crop-change cleanup is disabled, but placement/destruction cleanup can still run.");
                }
                if (patched > 0 && _log != null)
                    VerboseLogBridge.LogVerbose(_log, "[FARM-CLEANUP] Farm renewable cleanup active: placement/destruction remove picked/invisible renewables; crop changes remove only picked/invisible renewables that no longer match the new crop. Visible stale renewables are harvested once and deleted after pickup instead of being destroyed on menu change.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CLEANUP] Setup failed; farm renewable cleanup is disabled. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each call returns early until the two-second deadline has passed. The deadline is moved
        /// forward before the try, so a pass that throws also waits for the next interval. Only
        /// active markers whose _nview is valid and locally owned are handled. The marker's current
        /// crop is passed as keepFamily, so renewables of that family survive; with a null crop,
        /// every eligible one in range is removed.
        /// </summary>
        internal static void Tick()
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || _farmInstancesField == null || _farmCropProperty == null || Time.unscaledTime < _nextReconcile)
                return;
            _nextReconcile = Time.unscaledTime + 2f;
            try
            {
                var instances = _farmInstancesField.GetValue(null) as IEnumerable;
                if (instances == null)
                    return;
                foreach (var farm in instances)
                {
                    var marker = farm as Component;
                    if (marker == null || !marker.gameObject.activeInHierarchy)
                        continue;
                    var view = _farmNviewField.GetValue(farm) as ZNetView;
                    if (view == null || !view.IsValid() || !view.IsOwner())
                        continue;
                    // The ID is added before cleanup, and an exception ends the whole pass, so a
                    // marker whose cleanup throws is not retried.
                    int id = marker.GetInstanceID();
                    if (!ReconciledMarkers.Add(id))
                        continue;
                    var crop = _farmCropProperty.GetValue(farm, null);
                    // Radius is clamped to at least 3; for example, a Radius of 1.5 cleans a 3 m
                    // circle. The same clamp is used on every path.
                    float radius = Mathf.Max(3f, Convert.ToSingle(_farmRadiusProperty.GetValue(farm, null)));
                    Cleanup(marker.transform.position, radius, "loaded-field reconciliation", crop, false, false);
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CLEANUP] Loaded-field reconciliation failed once: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first method declared directly on Piece whose name matches exactly (ordinal
        /// comparison) and that satisfies predicate. With a null predicate, any method with that
        /// name qualifies. Returns null when nothing matches.
        /// </summary>
        private static MethodInfo FindPieceMethod(string name, Func<MethodInfo, bool> predicate)
        {
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(Piece)))
            {
                if (method == null || !string.Equals(method.Name, name, StringComparison.Ordinal))
                    continue;
                if (predicate == null || predicate(method))
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Runs after SetCreator on every Piece, but acts only when the piece carries the marker
        /// component, and only once per Piece instance ID. Placement passes no keepFamily and
        /// removeAllInvisible true, so every eligible renewable in range is deleted whatever the
        /// crop.
        /// </summary>
        private static void PieceSetCreatorPostfix(Piece __instance)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null || _farmMarkerType == null)
                return;
            try
            {
                var marker = __instance.GetComponent(_farmMarkerType) as Component;
                if (marker == null)
                    return;
                int id = __instance.GetInstanceID();
                if (!CleanedPieces.Add(id))
                    return;
                float radius = Mathf.Max(3f, Convert.ToSingle(_farmRadiusProperty.GetValue(marker, null)));
                Cleanup(marker.transform.position, radius, "placement", null, true, true);
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CLEANUP] Could not clean invisible wild plants for one newly placed farm: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs ahead of DropResources and reads the marker's position and Radius there. It forgets
        /// both IDs, then deletes every eligible renewable in range, as on placement.
        /// </summary>
        private static void PieceDropResourcesPrefix(Piece __instance)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null || _farmMarkerType == null)
                return;
            try
            {
                var marker = __instance.GetComponent(_farmMarkerType) as Component;
                if (marker == null)
                    return;
                CleanedPieces.Remove(__instance.GetInstanceID());
                ReconciledMarkers.Remove(marker.GetInstanceID());
                float radius = Mathf.Max(3f, Convert.ToSingle(_farmRadiusProperty.GetValue(marker, null)));
                Cleanup(marker.transform.position, radius, "marker destruction", null, true, true);
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CLEANUP] Could not clean invisible wild plants while destroying one Farm Marker: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the stored crop name before RPC_SetCrop runs; SetCropPostfix receives the value as
        /// __state.
        /// </summary>
        private static void SetCropPrefix(object __instance, out string __state)
        {
            __state = CurrentCropName(__instance);
        }

        /// <summary>
        /// __2 is the RPC's string argument. Cleanup runs only when the stored crop is now
        /// non-empty, equals that argument and differs from the value before. For example, a change
        /// from none or crop A to crop X, with X stored, cleans. Setting the same crop again,
        /// clearing the crop, or a stored value that doesn't match the argument does nothing. The
        /// new crop's family is kept.
        /// </summary>
        private static void SetCropPostfix(object __instance, string __2, string __state)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null)
                return;
            try
            {
                string after = CurrentCropName(__instance);
                if (string.IsNullOrEmpty(after) || !string.Equals(after, __2, StringComparison.Ordinal) || string.Equals(after, __state, StringComparison.Ordinal))
                    return;
                var marker = __instance as Component;
                if (marker == null)
                    return;
                var crop = _farmCropProperty.GetValue(__instance, null);
                float radius = Mathf.Max(3f, Convert.ToSingle(_farmRadiusProperty.GetValue(__instance, null)));
                Cleanup(marker.transform.position, radius, "crop change " + (__state ?? "<none>") + " -> " + after, crop, false, true);
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-CLEANUP] Could not clean invisible wild plants after one Farm Marker crop change: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the crop name from the marker's ZDO, or returns an empty string when the view or
        /// ZDO is missing, so the prefix and postfix always compare plain strings.
        /// </summary>
        private static string CurrentCropName(object farm)
        {
            if (farm == null || _farmNviewField == null)
                return string.Empty;
            var view = _farmNviewField.GetValue(farm) as ZNetView;
            if (view == null || !view.IsValid() || view.GetZDO() == null)
                return string.Empty;
            return view.GetZDO().GetString("inn_farm_crop", string.Empty);
        }

        /// <summary>
        /// When removeAllInvisible is true, keepFamily is ignored. Otherwise a non-null keepFamily
        /// keeps Pickables that FarmerHotpathTuning matches to that family, and the whole pass is
        /// skipped while that matcher is not ready, instead of deleting matching plants.
        /// logWhenEmpty decides whether skipped or empty passes are logged.
        /// </summary>
        private static void Cleanup(Vector3 center, float radius, string reason, object keepFamily, bool removeAllInvisible, bool logWhenEmpty)
        {
            if (!removeAllInvisible && keepFamily != null && !FarmerHotpathTuning.CropMatchingReady)
            {
                if (logWhenEmpty)
                    _log?.LogWarning("[FARM-CLEANUP] " + reason + ": crop-family matcher unavailable, so mismatched-only cleanup was skipped safely.");
                return;
            }
            var pickables = PlannerSceneRegistryTuning.KnownPickables();
            if (pickables == null || pickables.Length == 0)
            {
                if (logWhenEmpty && _log != null)
                    VerboseLogBridge.LogVerbose(_log, "[FARM-CLEANUP] " + reason + " at " + center + ": no known Pickables to clean.");
                return;
            }

            // Distance is tested in the horizontal plane against the squared radius. With radius
            // 5, a Pickable at dx 3, dz 4 gives 25, which is not greater than 25, so it is
            // included; height is ignored.
            float radiusSqr = radius * radius;
            int removed = 0;
            var byPrefab = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var seenZdos = new HashSet<int>();
            for (int i = 0; i < pickables.Length; i++)
            {
                var pickable = pickables[i];
                if (!EligibleInvisibleWild(pickable))
                    continue;
                if (!removeAllInvisible && keepFamily != null && FarmerHotpathTuning.MatchesConfiguredFamily(pickable, keepFamily))
                    continue;

                Vector3 position = pickable.transform.position;
                float dx = position.x - center.x;
                float dz = position.z - center.z;
                if (dx * dx + dz * dz > radiusSqr)
                    continue;

                Component itemCollider = pickable;
                // The view may sit on a parent object, so several Pickables can share one
                // ZNetView. seenZdos is keyed on the view's instance ID so each view is destroyed
                // and counted only once.
                ZNetView view = itemCollider.GetComponent<ZNetView>() ?? itemCollider.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid())
                    continue;

                int zdoInstance = view.GetInstanceID();
                if (!seenZdos.Add(zdoInstance))
                    continue;

                // Ownership is claimed when missing and then checked again. A view that is still
                // not owned is logged and left intact.
                if (!view.IsOwner())
                    view.ClaimOwnership();
                if (!view.IsOwner())
                {
                    _log?.LogWarning("[FARM-CLEANUP] Could not take ownership of invisible wild " + PrefabName(pickable) + " at " + position + "; left it intact.");
                    continue;
                }

                string prefab = PrefabName(pickable);
                view.Destroy();
                removed++;
                if (!byPrefab.ContainsKey(prefab))
                    byPrefab[prefab] = 0;
                byPrefab[prefab]++;
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[FARM-CLEANUP] Deleted invisible wild " + prefab + " ZDO at " + position + " during " + reason + " for field at " + center + ".");
            }

            if (removed == 0)
            {
                if (logWhenEmpty && _log != null)
                    VerboseLogBridge.LogVerbose(_log, "[FARM-CLEANUP] " + reason + " at " + center + " radius=" + radius.ToString("0.0") + "m: no mismatched invisible renewable ZDOs needed cleanup.");
                return;
            }
            // Per-prefab counts become "name=count" entries, sorted case-insensitively and joined
            // into one summary line.
            var parts = new List<string>();
            foreach (var pair in byPrefab)
                parts.Add(pair.Key + "=" + pair.Value);
            parts.Sort(StringComparer.OrdinalIgnoreCase);
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, "[FARM-CLEANUP] " + reason + " removed " + removed + " invisible renewable ZDO(s) inside " + radius.ToString("0.0") + "m: " + string.Join(", ", parts.ToArray()) + ".");
        }

        /// <summary>
        /// A Pickable counts as an invisible wild renewable when it is currently picked, has a
        /// positive respawn time, and its root object contains no Plant component, inactive
        /// children included. Null fails the test.
        /// </summary>
        internal static bool EligibleInvisibleWild(Pickable pickable)
        {
            if (pickable == null || !pickable.GetPicked() || pickable.m_respawnTimeMinutes <= 0f)
                return false;
            var root = pickable.transform.root;
            if (root != null && root.GetComponentInChildren<Plant>(true) != null)
                return false;
            return true;
        }

        /// <summary>
        /// Uses the root object's name with Unity's "(Clone)" suffix removed, falling back to
        /// "Pickable" for a null Pickable or an empty name.
        /// </summary>
        internal static string PrefabName(Pickable pickable)
        {
            if (pickable == null)
                return "Pickable";
            var root = pickable.transform.root;
            string name = root != null ? root.name : pickable.name;
            if (string.IsNullOrEmpty(name))
                return "Pickable";
            return name.Replace("(Clone)", string.Empty).Trim();
        }
    }
}
