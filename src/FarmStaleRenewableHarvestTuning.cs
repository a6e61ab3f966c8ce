/*
 * Lets farmers harvest ripe wild renewable pickables inside farm fields that select a different
 * crop, then removes those pickables after picking so they do not regrow. Initialize resolves the
 * farmer job and farm marker members by reflection and installs two Harmony postfixes only when
 * every binding resolves; otherwise it logs a warning and leaves stock behaviour. The crop-family
 * postfix turns a false answer into true for visible wild renewables. The SetPicked postfix scans
 * the markers and, when the picked object lies inside a field whose crop does not match, the
 * owning peer destroys it. Both postfixes do nothing while Plugin.Enabled is off.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;

internal static class FarmStaleRenewableHarvestTuning
{
	/// <summary>
	/// Reflection handles filled by Initialize and read by SetPickedPostfix, which is only patched
	/// in once all of them resolved.
	/// </summary>
	private static ManualLogSource _log;
	private static FieldInfo _farmInstancesField;
	private static PropertyInfo _farmRadiusProperty;
	private static PropertyInfo _farmCropProperty;

	internal static void Initialize(ManualLogSource log, Harmony harmony)
	{
		_log = log;
		try
		{
			Type farmerJobType = AccessTools.TypeByName("Solbero.Jobs.FarmerJob");
			Type farmMarkerType = AccessTools.TypeByName("Solbero.FarmMarker");
			MethodInfo sameCropFamilyMethod = ((farmerJobType != null) ? AccessTools.Method(farmerJobType, "IsSameCropFamily", (Type[])null, (Type[])null) : null);
			MethodInfo setPickedMethod = AccessTools.Method(typeof(Pickable), "SetPicked", new Type[1] { typeof(bool) }, (Type[])null);
			_farmInstancesField = ((farmMarkerType != null) ? AccessTools.Field(farmMarkerType, "Instances") : null);
			_farmRadiusProperty = ((farmMarkerType != null) ? AccessTools.Property(farmMarkerType, "Radius") : null);
			_farmCropProperty = ((farmMarkerType != null) ? AccessTools.Property(farmMarkerType, "Crop") : null);
			// Any missing binding returns before either Patch call, so the two postfixes are
			// installed together or not at all.
			if (farmerJobType == null || farmMarkerType == null || sameCropFamilyMethod == null || setPickedMethod == null || _farmInstancesField == null || _farmRadiusProperty == null || _farmCropProperty == null)
			{
				_log?.LogWarning("[FARM-STALE] Stale renewable harvest bindings unavailable; farmers retain stock crop-family targeting.");
				return;
			}
			// Priority 0 is Harmony's lowest, so this postfix runs after higher-priority postfixes
			// on the same method and sees their result.
			harmony.Patch((MethodBase)sameCropFamilyMethod, (HarmonyMethod)null, new HarmonyMethod(typeof(FarmStaleRenewableHarvestTuning), "SameCropFamilyPostfix", null) { priority = 0 }, (HarmonyMethod)null, (HarmonyMethod)null);
			harmony.Patch((MethodBase)setPickedMethod, (HarmonyMethod)null, new HarmonyMethod(typeof(FarmStaleRenewableHarvestTuning), "SetPickedPostfix", null) { priority = 0 }, (HarmonyMethod)null, (HarmonyMethod)null);
			if (_log != null)
			{
				VerboseLogBridge.LogVerbose(_log, "[FARM-STALE] Ripe mismatched wild renewables inside Farm Markers may be harvested once; after a successful pick they are deleted instead of entering another invisible respawn cycle. Matching renewables keep normal regrowth.");
			}
		}
		catch (Exception ex)
		{
			_log?.LogWarning("[FARM-STALE] Setup failed; stock crop-family harvesting retained. " + ex.GetType().Name + ": " + ex.Message);
		}
	}

	/// <summary>
	/// __0 is the pickable passed to IsSameCropFamily. The postfix can only widen a false answer to
	/// true and never narrows a true one.
	/// </summary>
	private static void SameCropFamilyPostfix(Pickable __0, ref bool __result)
	{
		if (!__result && Plugin.Enabled != null && Plugin.Enabled.Value && IsVisibleWildRenewable(__0))
		{
			__result = true;
		}
	}

	/// <summary>
	/// Runs after every SetPicked call; a call with picked false is ignored, so only a transition
	/// into the picked state can lead to removal.
	/// </summary>
	private static void SetPickedPostfix(Pickable __instance, bool picked)
	{
		if (!picked || Plugin.Enabled == null || !Plugin.Enabled.Value || !IsPickedWildRenewable(__instance))
		{
			return;
		}
		try
		{
			Vector3 position = __instance.transform.position;
			if (!(_farmInstancesField.GetValue(null) is IEnumerable enumerable))
			{
				return;
			}
			bool insideField = false;
			bool matchesCrop = false;
			Vector3 fieldPosition = Vector3.zero;
			foreach (object marker in enumerable)
			{
				// Unity's overloaded null check also skips markers whose component was destroyed
				// but is still listed; inactive markers are skipped too.
				if (!(marker is Component markerComponent) || markerComponent == null || !markerComponent.gameObject.activeInHierarchy)
				{
					continue;
				}
				// Radius is floored at 3 and compared on the horizontal plane only: with radius 5,
				// dx 3 and dz 4 give 25, which is not above 25, so the edge counts as inside.
				float radius = Mathf.Max(3f, Convert.ToSingle(_farmRadiusProperty.GetValue(marker, null)));
				Vector3 markerPosition = markerComponent.transform.position;
				float dx = position.x - markerPosition.x;
				float dz = position.z - markerPosition.z;
				if (dx * dx + dz * dz > radius * radius)
				{
					continue;
				}
				insideField = true;
				object crop = _farmCropProperty.GetValue(marker, null);
				// The first containing field whose crop matches ends the scan. Otherwise
				// fieldPosition keeps the last containing field that did not match, for the log
				// line.
				if (crop != null && FarmerHotpathTuning.MatchesConfiguredFamily(__instance, crop))
				{
					matchesCrop = true;
					break;
				}
				fieldPosition = markerPosition;
			}
			// Outside every field, or inside any field selecting this crop, the pickable keeps its
			// normal respawn.
			if (!insideField || matchesCrop)
			{
				return;
			}
			Component pickableComponent = __instance;
			ZNetView netView = pickableComponent.GetComponent<ZNetView>() ?? pickableComponent.GetComponentInParent<ZNetView>();
			if (netView == null || !netView.IsValid())
			{
				return;
			}
			// Only the owner of the network object destroys it, so other peers leave it to the
			// owner.
			if (!netView.IsOwner())
			{
				return;
			}
			// The prefab name is read before Destroy, while the object still exists.
			string prefabName = FarmPlacementWildCleanupTuning.PrefabName(__instance);
			netView.Destroy();
			if (_log != null)
			{
				VerboseLogBridge.LogVerbose(_log, "[FARM-STALE] Harvested stale wild " + prefabName + " at " + position.ToString() + " in a field selecting a different crop; produce was kept and the picked ZDO was deleted instead of regrowing. field=" + fieldPosition.ToString() + ".");
			}
		}
		catch (Exception ex)
		{
			_log?.LogWarning("[FARM-STALE] Could not remove one harvested stale renewable: " + ex.GetType().Name + ": " + ex.Message);
		}
	}

	/// <summary>
	/// True only for an unpicked pickable that has a positive respawn time, reports CanBePicked,
	/// and has no Plant in its hierarchy.
	/// </summary>
	internal static bool IsVisibleWildRenewable(Pickable pickable)
	{
		if (pickable == null || pickable.GetPicked() || pickable.m_respawnTimeMinutes <= 0f || !pickable.CanBePicked())
		{
			return false;
		}
		return HasNoPlantRoot(pickable);
	}

	/// <summary>
	/// The post-pick check requires the picked state and skips CanBePicked, since a picked object
	/// no longer qualifies for that.
	/// </summary>
	private static bool IsPickedWildRenewable(Pickable pickable)
	{
		if (pickable == null || !pickable.GetPicked() || pickable.m_respawnTimeMinutes <= 0f)
		{
			return false;
		}
		return HasNoPlantRoot(pickable);
	}

	private static bool HasNoPlantRoot(Pickable pickable)
	{
		Transform root = pickable.transform.root;
		if (root == null)
		{
			return true;
		}
		// The search starts at the root and includes inactive children, so a Plant anywhere in the
		// hierarchy marks the pickable as cultivated.
		return root.GetComponentInChildren<Plant>(true) == null;
	}
}
