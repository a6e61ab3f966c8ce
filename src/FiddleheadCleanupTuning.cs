/*
 * Removes picked fiddleheads that stand near a farm marker so they do not respawn. Initialize
 * looks up the FarmMarker type's static Instances field and Radius property by reflection, and
 * installs a postfix on Pickable.RPC_Pick only when these and the RPC itself are found. The
 * postfix checks four things in order: the feature is enabled, the pickable is a fiddlehead, it is
 * now picked, and it lies within reach of a marker. It then destroys the networked object if this
 * peer owns it. Any setup or runtime failure leaves stock respawning in place and is only logged.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class FiddleheadCleanupTuning
    {
        /// <summary>
        /// Added to each marker's radius; see NearLiveFarm for the combined reach.
        /// </summary>
        private const float ExtraFarmMargin = 12f;
        private static ManualLogSource _log;
        private static FieldInfo _farmInstancesField;
        private static PropertyInfo _farmRadiusProperty;
        /// <summary>
        /// Set after the first destroy so only that one is logged; later removals are silent.
        /// </summary>
        private static bool _reportedDestroy;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                var farmType = AccessTools.TypeByName("Solbero.FarmMarker");
                var rpcPick = AccessTools.Method(typeof(Pickable), nameof(Pickable.RPC_Pick));
                if (farmType == null || rpcPick == null)
                {
                    _log?.LogWarning("[FARM-FIDDLEHEAD] FarmMarker or Pickable.RPC_Pick unavailable; legacy fiddleheads keep stock respawning.");
                    return;
                }
                _farmInstancesField = AccessTools.Field(farmType, "Instances");
                _farmRadiusProperty = AccessTools.Property(farmType, "Radius");
                if (_farmInstancesField == null || _farmRadiusProperty == null)
                {
                    _log?.LogWarning("[FARM-FIDDLEHEAD] FarmMarker bindings changed; legacy fiddleheads keep stock respawning.");
                    return;
                }
                // Priority.Last orders this postfix after other postfixes on RPC_Pick.
                harmony.Patch(rpcPick, postfix: new HarmonyMethod(typeof(FiddleheadCleanupTuning), nameof(RpcPickPostfix)) { priority = Priority.Last });
                if (_log != null)
                {
                    VerboseLogBridge.LogVerbose(_log, "[FARM-FIDDLEHEAD] Fiddlehead-only legacy cleanup enabled: after a successful pickup, "
                        + "Pickable_Fiddlehead within FarmMarker radius + " + ExtraFarmMargin.ToString("0")
                        + "m of any live farm marker is destroyed instead of left to respawn. Other wild renewables are unchanged.");
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-FIDDLEHEAD] Setup failed; legacy fiddleheads keep stock respawning. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void RpcPickPostfix(Pickable __instance)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null)
            {
                return;
            }
            try
            {
                // Checks run cheapest first; GetPicked stops the cleanup unless the pickable is in
                // its picked state after the call.
                if (!IsFiddlehead(__instance) || !__instance.GetPicked() || !NearLiveFarm(__instance.transform.position))
                {
                    return;
                }
                // The ZNetView may sit on this object or on a parent.
                var zdo = __instance.GetComponent<ZNetView>() ?? __instance.GetComponentInParent<ZNetView>();
                // Only the owning peer destroys the object; other peers return without changes.
                if (zdo == null || !zdo.IsValid() || !zdo.IsOwner())
                {
                    return;
                }
                // Position is copied before Destroy so the log message does not read the removed
                // object.
                var point = __instance.transform.position;
                zdo.Destroy();
                if (!_reportedDestroy)
                {
                    _reportedDestroy = true;
                    if (_log != null)
                    {
                        VerboseLogBridge.LogVerbose(_log, "[FARM-FIDDLEHEAD] Destroyed a picked legacy fiddlehead ZDO near a farm at "
                            + point + "; further removals are silent. It will not respawn.");
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-FIDDLEHEAD] Could not destroy one picked fiddlehead: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Matches in three steps: the root object's name, then the dropped item prefab's name,
        /// then its shared item name. A missing root or missing item data yields an empty string,
        /// which never matches.
        /// </summary>
        private static bool IsFiddlehead(Pickable pickable)
        {
            if (ContainsFiddlehead(pickable.transform.root != null ? pickable.transform.root.name : string.Empty))
            {
                return true;
            }
            var item = pickable.m_itemPrefab;
            if (item == null)
            {
                return false;
            }
            if (ContainsFiddlehead(item.name))
            {
                return true;
            }
            var drop = item.GetComponent<ItemDrop>();
            return ContainsFiddlehead(drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name : string.Empty);
        }

        private static bool ContainsFiddlehead(string value)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf("fiddlehead",
                StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads the marker list afresh on each call and tests horizontal distance only, ignoring
        /// height. Example: a marker of radius 2 is raised to 3, and adding 12 gives 15. A point 9
        /// m east and 12 m north gives 81 + 144 = 225, which equals 15 squared, so it counts as
        /// near.
        /// </summary>
        private static bool NearLiveFarm(Vector3 point)
        {
            if (!(_farmInstancesField.GetValue(null) is IEnumerable instances))
            {
                return false;
            }
            foreach (var marker in instances)
            {
                var component = marker as Component;
                if (component == null)
                {
                    continue;
                }
                float radius;
                try
                {
                    // Radius is converted to float whatever its declared type; a marker whose
                    // value cannot be read or converted is skipped rather than ending the search.
                    radius = Convert.ToSingle(_farmRadiusProperty.GetValue(marker, null));
                }
                catch
                {
                    continue;
                }
                var center = component.transform.position;
                var dx = point.x - center.x;
                var dz = point.z - center.z;
                var range = Mathf.Max(3f, radius) + ExtraFarmMargin;
                if (dx * dx + dz * dz <= range * range)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
