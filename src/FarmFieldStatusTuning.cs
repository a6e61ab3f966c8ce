/*
 * Replaces the farm field panel's status text with counts worked out from the scene registries.
 * Initialize resolves the panel's Describe method, its marker field and the marker's Radius and
 * Crop properties by reflection, and patches DescribePrefix in front of Describe only when every
 * handle was found. On each refresh the prefix scans known plants and pickables inside the
 * marker's horizontal radius. It groups them by transform root and formats the localized
 * "$inn_field_state" text with planted and ready counts, plus a stale suffix. A missing input, an
 * unresolved format string or an exception returns true, so the stock Describe text is shown
 * instead.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
  /// <summary>
  /// Count the crop the player chose, not whatever plant happens to be in the marker's radius.
  ///
  /// The Farm Marker's planted count follows the exact selected crop family and includes
  /// matching pickables that are currently picked; the ready count covers matching pickables
  /// that can be picked. Renewable pickables of another family with no plant under the same
  /// root are reported separately as stale.
  /// </summary>
  internal static class FarmFieldStatusTuning
  {
    /// <summary>
    /// Every use of the logger is null-conditional or guarded, so logging before Initialize does
    /// nothing rather than throwing.
    /// </summary>
    private static ManualLogSource _log;
    /// <summary>
    /// Handle to the panel's "_field" member, which the prefix reads to reach the marker component
    /// whose Radius and Crop drive the counts.
    /// </summary>
    private static FieldInfo _fieldField;
    private static PropertyInfo _radiusProperty, _cropProperty;
    private static Type _localizationType;
    /// <summary>
    /// Localization singleton and its one-string Localize overload, filled by BindLocalization and
    /// bound again lazily by Localize while either is still null.
    /// </summary>
    private static object _localizationInstance;
    private static MethodInfo _localizeMethod;

    internal static void Initialize(ManualLogSource log, Harmony harmony)
    {
      _log = log;
      try
      {
        Type panelType = AccessTools.TypeByName("Solbero.FarmFieldPanel");
        Type markerType = AccessTools.TypeByName("Solbero.FarmMarker");
        MethodInfo method = panelType != null ? AccessTools.Method(panelType, "Describe", Type.EmptyTypes) : null;
        _fieldField = panelType != null ? AccessTools.Field(panelType, "_field") : null;
        _radiusProperty = markerType != null ? AccessTools.Property(markerType, "Radius") : null;
        _cropProperty = markerType != null ? AccessTools.Property(markerType, "Crop") : null;
        // Localization is bound before the binding check, so it may already be ready by the first
        // refresh; a failed bind is retried later.
        BindLocalization();
        if (panelType == null || markerType == null || method == null || _fieldField == null || _radiusProperty == null || _cropProperty == null)
        {
          _log?.LogWarning("[FARM-STATUS] FarmFieldPanel bindings unavailable; stock planted/ready status retained.");
          return;
        }
        // Priority.First puts this prefix ahead of other prefixes on Describe.
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(FarmFieldStatusTuning), nameof(DescribePrefix)) { priority = Priority.First });
        if (_log != null)
          VerboseLogBridge.LogVerbose(_log, "[FARM-STATUS] Farm Marker 'planted'/'ready' counts now follow the selected crop family and include invisible picked renewables/bushes. Mismatched wild renewables are reported separately as stale until cleaned or harvested.");
      }
      catch (Exception ex)
      {
        _log?.LogWarning("[FARM-STATUS] Setup failed; stock field status retained. " + ex.GetType().Name + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Returning true lets the original Describe build the text; returning false keeps the __result
    /// set here.
    /// </summary>
    private static bool DescribePrefix(object __instance, ref string __result)
    {
      if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null || !FarmerHotpathTuning.CropMatchingReady)
        return true;
      try
      {
        Component field = _fieldField.GetValue(__instance) as Component;
        if (field == null) return true;
        object crop = _cropProperty.GetValue(field, null);
        if (crop == null) return true;
        // Convert.ToSingle accepts whatever numeric type Radius returns, and a negative radius is
        // clamped to 0. Example: radius 5 gives radiusSq 25, and a plant at dx 3, dz 4 gives 25,
        // which is not greater, so it counts.
        float radius = Mathf.Max(0f, Convert.ToSingle(_radiusProperty.GetValue(field, null)));
        float radiusSq = radius * radius;
        Vector3 center = field.transform.position;
        // Both sets hold root instance IDs, so a multi-part object counts once, and a plant and a
        // matching pickable under one root add a single planted entry.
        System.Collections.Generic.HashSet<int> planted = new System.Collections.Generic.HashSet<int>();
        System.Collections.Generic.HashSet<int> stale = new System.Collections.Generic.HashSet<int>();
        int ready = 0;

        foreach (Plant plant in PlannerSceneRegistryTuning.KnownPlants())
        {
          if (plant == null) continue;
          Vector3 pos = plant.transform.position;
          // Only x and z are compared, so height differences never exclude an object.
          float dx = pos.x - center.x, dz = pos.z - center.z;
          if (dx * dx + dz * dz > radiusSq || !FarmerHotpathTuning.MatchesConfiguredPlant(plant, crop))
            continue;
          Transform root = plant.transform.root;
          planted.Add(root != null ? root.GetInstanceID() : plant.GetInstanceID());
        }
        foreach (Pickable pickable in PlannerSceneRegistryTuning.KnownPickables())
        {
          if (pickable == null) continue;
          Vector3 pos = pickable.transform.position;
          float dx = pos.x - center.x, dz = pos.z - center.z;
          if (dx * dx + dz * dz > radiusSq) continue;
          Transform root = pickable.transform.root;
          int id = root != null ? root.GetInstanceID() : pickable.GetInstanceID();
          // Matching pickables count as planted even when already picked; only those that
          // CanBePicked add to ready.
          bool matches = FarmerHotpathTuning.MatchesConfiguredFamily(pickable, crop);
          if (matches)
          {
            planted.Add(id);
            if (pickable.CanBePicked()) ready++;
          }
          else if (pickable.m_respawnTimeMinutes > 0f && NoPlantRoot(pickable))
          {
            stale.Add(id);
          }
        }

        string format = Localize("$inn_field_state");
        // An empty result, or the key coming back unchanged, means the text is not localized, so
        // the stock text is used.
        if (string.IsNullOrEmpty(format) || string.Equals(format, "$inn_field_state", StringComparison.Ordinal))
          return true;
        // The format receives the planted count as {0} and ready as {1}; with 3 planted, 2 ready
        // and 1 stale the text ends in "  [stale: 1]".
        __result = string.Format(format, planted.Count, ready);
        if (stale.Count > 0)
          __result = __result + "  [stale: " + stale.Count + "]";
        return false;
      }
      catch (Exception ex)
      {
        _log?.LogWarning("[FARM-STATUS] Could not count one field; stock status used for this refresh. " + ex.GetType().Name + ": " + ex.Message);
        return true;
      }
    }

    private static bool NoPlantRoot(Pickable pickable)
    {
      Transform root = pickable.transform.root;
      // Passing true includes inactive children in the Plant search.
      return root == null || root.GetComponentInChildren<Plant>(true) == null;
    }

    private static void BindLocalization()
    {
      // Clears any cached handles and rebinds: the static "instance" property is tried before a
      // field of that name, then the first instance method named Localize that takes one string is
      // kept.
      _localizationType = AccessTools.TypeByName("Localization");
      _localizationInstance = null;
      _localizeMethod = null;
      if (_localizationType == null) return;
      PropertyInfo instanceProperty = _localizationType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      FieldInfo instanceField = instanceProperty == null ? _localizationType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
      try { _localizationInstance = instanceProperty != null ? instanceProperty.GetValue(null, null) : (instanceField != null ? instanceField.GetValue(null) : null); }
      catch { _localizationInstance = null; }
      foreach (MethodInfo candidate in _localizationType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        ParameterInfo[] parameters = candidate.GetParameters();
        if (candidate.Name == "Localize" && parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
        { _localizeMethod = candidate; return; }
      }
    }

    private static string Localize(string text)
    {
      // Returns the input unchanged when it is empty, when binding still fails, when the call
      // yields null or when it throws.
      if (string.IsNullOrEmpty(text)) return text;
      if (_localizeMethod == null || _localizationInstance == null) BindLocalization();
      if (_localizeMethod == null || _localizationInstance == null) return text;
      try { return _localizeMethod.Invoke(_localizationInstance, new object[] { text }) as string ?? text; }
      catch { return text; }
    }
  }
}
