/*
 * Changes the farm field panel's crop buttons after the panel fills its crop list. Initialize
 * resolves the panel's FillCrops(Player) method, its "_crops" list, the catalog's Find(string) and
 * the crop type's fields. It installs FillCropsPostfix only when all of them resolve. The postfix
 * reads the list entries as Key/Value pairs of a Button and a seedling name. It first removes
 * seed-stage entries whose crop family is also listed, then gives each remaining button a label
 * and icon through fallback chains and lays out its text. Seedling names are compared in a
 * normalized form built by SeedlingCore.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GalmeRex
{
  /// <summary>
  /// Crop-button polish for the farm field panel.
  ///
  /// Crop list buttons are given the crop piece's own name and icon, or the harvested
  /// product's, rather than the planting seed, using Solbero's CropCatalog. Seed-stage
  /// buttons are hidden when the matching crop stage is also listed.
  /// </summary>
  internal static class FarmerMenuVisualTuning
  {
    private static ManualLogSource _log;
    private static FieldInfo _cropsField;
    /// <summary>
    /// Invoked with a null target, so the catalog's Find must be static.
    /// </summary>
    private static MethodInfo _findCrop;
    private static FieldInfo _seedlingField, _seedNameField, _seedPrefabField, _labelField, _dropPrefabsField, _regrowsWildField;
    /// <summary>
    /// Key and Value properties of the list's entry type, taken from the first non-null entry and
    /// cached for all later calls.
    /// </summary>
    private static PropertyInfo _pairKey, _pairValue;
    private static Type _localizationType;
    private static object _localizationInstance;
    private static MethodInfo _localizeMethod;
    /// <summary>
    /// Limits the success log to the first decoration pass that touched at least one button.
    /// </summary>
    private static bool _loggedFirstDecoration;

    internal static void Initialize(ManualLogSource log, Harmony harmony)
    {
      _log = log;
      try
      {
        Type panelType = AccessTools.TypeByName("Solbero.FarmFieldPanel");
        Type catalogType = AccessTools.TypeByName("Solbero.CropCatalog");
        Type cropType = AccessTools.TypeByName("Solbero.CropKind");
        if (panelType == null || catalogType == null || cropType == null)
        {
          _log?.LogWarning("[FARM-UI] FarmFieldPanel/CropCatalog/CropKind unavailable; stock crop-button visuals retained.");
          return;
        }
        MethodInfo fillCropsMethod = AccessTools.Method(panelType, "FillCrops", new Type[] { typeof(Player) });
        _cropsField = AccessTools.Field(panelType, "_crops");
        _findCrop = AccessTools.Method(catalogType, "Find", new Type[] { typeof(string) });
        _seedlingField = AccessTools.Field(cropType, "Seedling");
        _seedNameField = AccessTools.Field(cropType, "SeedName");
        _seedPrefabField = AccessTools.Field(cropType, "SeedPrefab");
        _labelField = AccessTools.Field(cropType, "Label");
        _dropPrefabsField = AccessTools.Field(cropType, "DropPrefabs");
        _regrowsWildField = AccessTools.Field(cropType, "RegrowsWild");
        BindLocalization();

        if (fillCropsMethod == null || _cropsField == null || _findCrop == null || _seedlingField == null ||
            _seedNameField == null || _seedPrefabField == null || _labelField == null ||
            _dropPrefabsField == null || _regrowsWildField == null)
        {
          _log?.LogWarning("[FARM-UI] Crop-button bindings changed; stock crop-button visuals retained.");
          return;
        }
        // Priority.Last makes this postfix run after other postfixes, so it works on the list they
        // leave.
        harmony.Patch(fillCropsMethod,
          postfix: new HarmonyMethod(typeof(FarmerMenuVisualTuning), nameof(FillCropsPostfix)) { priority = Priority.Last });
        if (_log != null)
          VerboseLogBridge.LogVerbose(_log, "[FARM-UI] Farm crop buttons represent the crop piece/product rather than its planting reagent: cultivator piece names/icons are preferred, harvested items are the fallback, and duplicate seed-stage buttons are hidden when the matching crop stage is present.");
      }
      catch (Exception ex)
      {
        _log?.LogWarning("[FARM-UI] Setup failed; stock crop-button visuals retained. " + ex.GetType().Name + ": " + ex.Message);
      }
    }

    /// <summary>Give harvest-list buttons the actual collectible produced by each crop.</summary>
    private static void FillCropsPostfix(object __instance)
    {
      if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null || _cropsField == null || _findCrop == null)
        return;
      try
      {
        // The list is read as a non-generic IList so any entry type works, and it is edited in
        // place when duplicates are removed.
        IList entries = _cropsField.GetValue(__instance) as IList;
        if (entries == null) return;
        // Must run before HideDuplicateSeedStages and the loop, which both depend on the cached
        // Key/Value properties.
        BindPairProperties(entries);
        HideDuplicateSeedStages(entries);
        int buttons = 0;
        int icons = 0;
        foreach (object entry in entries)
        {
          if (entry == null || _pairKey == null || _pairValue == null)
            continue;
          Button button = _pairKey.GetValue(entry, null) as Button;
          string seedling = _pairValue.GetValue(entry, null) as string;
          if (button == null || string.IsNullOrEmpty(seedling))
            continue;
          // A seedling the catalog cannot find leaves its button untouched and uncounted.
          object crop = _findCrop.Invoke(null, new object[] { seedling });
          if (crop == null) continue;
          string seedName = _seedNameField.GetValue(crop) as string;
          string seedPrefab = _seedPrefabField.GetValue(crop) as string;
          string harvestPrefab = PreferredHarvestPrefab(crop);
          // Prefer the cultivator's own built-piece name/icon; the harvested item is the fallback.
          GameObject seedlingObject = _seedlingField.GetValue(crop) as GameObject;
          Piece crafting = seedlingObject != null ? seedlingObject.GetComponent<Piece>() : null;
          // The piece name is used only when the piece component exists and its name is non-empty,
          // and it is localized here.
          string pieceName = (crafting != null && !string.IsNullOrEmpty(crafting.m_name))
            ? Localize(crafting.m_name) : null;
          string harvestName = ItemDisplayName(harvestPrefab);
          string fallbackLabel = _labelField.GetValue(crop) as string;
          Text text = button.GetComponentInChildren<Text>();
          if (text != null)
          {
            // Piece name unless this is a seed stage, then the harvested item, then the
            // catalog label, and the seed name only for wild-regrowing crops.
            if (!string.IsNullOrEmpty(pieceName) && !LooksLikeSeedStage(seedling))
              text.text = pieceName;
            else if (!string.IsNullOrEmpty(harvestName))
              text.text = harvestName;
            else if (!string.IsNullOrEmpty(fallbackLabel))
              text.text = Localize(fallbackLabel);
            else if (!string.IsNullOrEmpty(seedName) && Convert.ToBoolean(_regrowsWildField.GetValue(crop)))
              text.text = Localize(seedName);
            // Layout is applied whichever label was chosen, including when none of the fallbacks
            // matched and the text stays as it was.
            text.alignment = TextAnchor.MiddleLeft;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 9;
            // The largest fit size is the font size clamped to 11–14: fontSize 18 gives 14,
            // fontSize 10 gives 11.
            text.resizeTextMaxSize = Math.Max(11, Math.Min(14, text.fontSize));
          }
          // Seed-stage entries skip the piece icon and fall to the harvested item's icon, then to
          // the seed item's icon.
          Sprite icon = crafting != null && crafting.m_icon != null && !LooksLikeSeedStage(seedling)
            ? crafting.m_icon : null;
          if (icon == null) icon = ItemIcon(harvestPrefab);
          if (icon == null) icon = ItemIcon(seedPrefab);
          if (icon != null) { PutIconOn(button, icon, text); icons++; }
          else if (text != null)
          {
            // Without an icon the text is inset 8 on the left and 4 on the right, keeping its
            // vertical offsets.
            RectTransform textRect = text.rectTransform;
            textRect.offsetMin = new Vector2(8f, textRect.offsetMin.y);
            textRect.offsetMax = new Vector2(-4f, textRect.offsetMax.y);
          }
          buttons++;
        }
        if (!_loggedFirstDecoration && buttons > 0)
        {
          _loggedFirstDecoration = true;
          if (_log != null)
            VerboseLogBridge.LogVerbose(_log, "[FARM-UI] Decorated " + buttons + " farm crop button(s); " + icons + " had harvested-item icons.");
        }
      }
      catch (Exception ex)
      {
        _log?.LogWarning("[FARM-UI] Crop-button decoration failed: " + ex.GetType().Name + ": " + ex.Message);
      }
    }

    private static void BindPairProperties(IList entries)
    {
      // Only the first non-null entry is inspected, so every entry is taken to share its type.
      if (_pairKey != null && _pairValue != null) return;
      foreach (object entry in entries)
        if (entry != null)
        {
          Type t = entry.GetType();
          _pairKey = t.GetProperty("Key", BindingFlags.Instance | BindingFlags.Public);
          _pairValue = t.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
          return;
        }
    }

    private static void HideDuplicateSeedStages(IList entries)
    {
      // Two passes: collect the families of non-seed entries, then walk backward removing
      // seed-stage entries of those families, so RemoveAt never shifts an index still to be
      // visited. Example: "sapling_carrot" and "sapling_seedcarrot" both map to family "carrot",
      // so the second entry is removed. With fewer than two entries nothing changes.
      if (_pairKey == null || _pairValue == null || entries.Count < 2) return;
      var crops = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < entries.Count; i++)
      {
        object e = entries[i];
        string seedling = e == null ? null : _pairValue.GetValue(e, null) as string;
        if (!string.IsNullOrEmpty(seedling) && !LooksLikeSeedStage(seedling))
          crops.Add(CropFamilyFromSeedling(seedling));
      }
      for (int i = entries.Count - 1; i >= 0; i--)
      {
        object e = entries[i];
        if (e == null) continue;
        string seedling = _pairValue.GetValue(e, null) as string;
        if (string.IsNullOrEmpty(seedling) || !LooksLikeSeedStage(seedling)) continue;
        string crop = CropFamilyFromSeedling(seedling);
        if (!crops.Contains(crop)) continue;
        Button button = _pairKey.GetValue(e, null) as Button;
        entries.RemoveAt(i);
        // Removing the entry does not remove its button object, so the button's GameObject is
        // destroyed as well.
        if (button != null) UnityEngine.Object.Destroy(button.gameObject);
        if (_log != null)
          VerboseLogBridge.LogVerbose(_log, "[FARM-UI] Hid duplicate seed-stage crop button " + seedling + "; using crop family " + crop + ".");
      }
    }

    private static bool LooksLikeSeedStage(string seedling)
    {
      string core = SeedlingCore(seedling);
      // The length check means a bare "seed" is not treated as a stage.
      return core.StartsWith("seed", StringComparison.OrdinalIgnoreCase) && core.Length > 4;
    }

    private static string CropFamilyFromSeedling(string seedling)
    {
      string core = SeedlingCore(seedling);
      // Strips the leading "seed" only when more characters follow, matching LooksLikeSeedStage.
      if (core.StartsWith("seed", StringComparison.OrdinalIgnoreCase) && core.Length > 4) core = core.Substring(4);
      return core;
    }

    private static string SeedlingCore(string seedling)
    {
      if (string.IsNullOrEmpty(seedling)) return string.Empty;
      // Example: "Sapling_Seed-Turnip " is trimmed and lowered to "sapling_seed-turnip", the
      // 8-character prefix is dropped to give "seed-turnip", and removing separators gives
      // "seedturnip".
      string core = seedling.Trim().ToLowerInvariant();
      if (core.StartsWith("sapling_", StringComparison.Ordinal)) core = core.Substring(8);
      return core.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
    }

    /// <summary>Choose the primary crop item for icons/tooltips, skipping seed outputs
    /// and falling back to the first drop.</summary>
    private static string PreferredHarvestPrefab(object crop)
    {
      // Returns the first drop whose prefab and display name both lack "seed"; if every drop looks
      // like a seed, the first non-empty one; with no drops, null.
      IEnumerable drops = crop == null ? null : _dropPrefabsField.GetValue(crop) as IEnumerable;
      if (drops == null) return null;
      string first = null;
      foreach (object o in drops)
      {
        string prefab = o as string;
        if (string.IsNullOrEmpty(prefab)) continue;
        if (first == null) first = prefab;
        if (!LooksLikeSeedItem(prefab, ItemDisplayName(prefab))) return prefab;
      }
      return first;
    }

    private static bool LooksLikeSeedItem(string prefab, string displayName) => ContainsSeedWord(prefab) || ContainsSeedWord(displayName);

    private static bool ContainsSeedWord(string value)
    {
      if (string.IsNullOrEmpty(value)) return false;
      // Case-insensitive substring test, so "Seeds" and "CarrotSeed" both match.
      return value.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string ItemDisplayName(string prefabName)
    {
      // Returns null while ObjectDB is not ready, or when the prefab, its ItemDrop or the shared
      // name is missing.
      if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null) return null;
      GameObject raw = ObjectDB.instance.GetItemPrefab(prefabName);
      ItemDrop drop = raw != null ? raw.GetComponent<ItemDrop>() : null;
      string name = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
        ? drop.m_itemData.m_shared.m_name
        : null;
      return string.IsNullOrEmpty(name) ? null : Localize(name);
    }

    /// <summary>Bind Valheim's localisation service without allocating per rendered button.</summary>
    private static void BindLocalization()
    {
      _localizationType = AccessTools.TypeByName("Localization");
      _localizationInstance = null;
      _localizeMethod = null;
      if (_localizationType == null) return;
      PropertyInfo instanceProperty = _localizationType.GetProperty(
        "instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      FieldInfo instanceField = instanceProperty == null
        ? _localizationType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        : null;
      try
      {
        _localizationInstance = instanceProperty != null ? instanceProperty.GetValue(null, null)
          : (instanceField != null ? instanceField.GetValue(null) : null);
      }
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
      if (string.IsNullOrEmpty(text)) return text;
      // While either handle is missing, every call retries the binding before falling back to the
      // raw text.
      if (_localizeMethod == null || _localizationInstance == null) BindLocalization();
      if (_localizeMethod == null || _localizationInstance == null) return text;
      try { return _localizeMethod.Invoke(_localizationInstance, new object[] { text }) as string ?? text; }
      catch { return text; }
    }

    private static Sprite ItemIcon(string seedPrefab)
    {
      // Called with both harvest and seed prefab names; returns null when the item or its data
      // cannot be found.
      if (string.IsNullOrEmpty(seedPrefab) || ObjectDB.instance == null) return null;
      GameObject raw = ObjectDB.instance.GetItemPrefab(seedPrefab);
      ItemDrop drop = raw == null ? null : raw.GetComponent<ItemDrop>();
      if (drop == null || drop.m_itemData == null) return null;
      return drop.m_itemData.GetIcon();
    }

    /// <summary>Add one deterministic icon child matching stock's left-aligned label.</summary>
    private static void PutIconOn(Button button, Sprite icon, Text text)
    {
      if (button == null || icon == null) return;
      // An existing child of this name is reused, so repeated FillCrops calls only swap its sprite
      // instead of stacking images.
      Transform existing = button.transform.Find("inn_farm_crop_icon");
      Image image = existing != null ? existing.GetComponent<Image>() : null;
      if (image == null)
      {
        // Layer 5 is Unity's built-in UI layer.
        var go = new GameObject("inn_farm_crop_icon", typeof(RectTransform), typeof(Image)) { layer = 5 };
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.SetParent(button.transform, false);
        rect.localScale = Vector3.one;
        rect.anchorMin = new Vector2(0f, .5f);
        rect.anchorMax = new Vector2(0f, .5f);
        rect.pivot = new Vector2(0f, .5f);
        // Anchored to the button's left middle, placed 6 units in and sized 22 by 22.
        rect.anchoredPosition = new Vector2(6f, 0f);
        rect.sizeDelta = new Vector2(22f, 22f);
        image = go.GetComponent<Image>();
        image.preserveAspect = true;
        // Turning raycasts off lets clicks on the icon reach the button.
        image.raycastTarget = false;
      }
      image.sprite = icon;
      if (text != null)
      {
        RectTransform textRect = text.rectTransform;
        // The left text inset of 32 equals the 6-unit icon offset, plus the 22-unit icon width,
        // plus a 4-unit gap.
        textRect.offsetMin = new Vector2(32f, textRect.offsetMin.y);
        textRect.offsetMax = new Vector2(-4f, textRect.offsetMax.y);
      }
    }
  }
}
