/*
 * Replaces the Use action and hover text of a farm marker type that is looked up by name at
 * runtime. Initialize uses reflection to find the marker's Interact and GetHoverText methods, a
 * panel Toggle method and three marker properties. It installs Harmony prefixes only when all of
 * them are found. InteractPrefix sends a plain Use by a Player to the panel toggle and skips the
 * stock handler. HoverPrefix builds a prompt from the marker's crop, display name and radius and
 * runs it through a reflected localization method. When anything fails, the prefixes let the stock
 * behaviour run.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class FarmMarkerInteractionTuning
    {
        private static ManualLogSource _log;
        private static System.Reflection.MethodInfo _togglePanel;
        private static System.Reflection.PropertyInfo _cropProperty;
        private static System.Reflection.PropertyInfo _selectionDisplayNameProperty;
        private static System.Reflection.PropertyInfo _radiusProperty;
        private static Type _localizationType;
        /// <summary>
        /// _localizationInstance and _localizeMethod are set by BindLocalization at setup. Localize
        /// binds them again later whenever either one is still null.
        /// </summary>
        private static object _localizationInstance;
        private static System.Reflection.MethodInfo _localizeMethod;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            try
            {
                var markerType = AccessTools.TypeByName("Solbero.FarmMarker");
                var panelType = AccessTools.TypeByName("Solbero.FarmFieldPanel");
                if (markerType == null || panelType == null)
                {
                    _log?.LogWarning("[FARM-UI] FarmMarker/FarmFieldPanel unavailable; stock E crop rotator retained.");
                    return;
                }

                // Interact is found by its exact signature (Humanoid, bool, bool). If the
                // parameters differ, no method is found and patching is abandoned below.
                var interactMethod = AccessTools.Method(markerType, "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
                var hoverMethod = AccessTools.Method(markerType, "GetHoverText", Type.EmptyTypes);
                _togglePanel = AccessTools.Method(panelType, "Toggle", new[] { markerType });
                _cropProperty = AccessTools.Property(markerType, "Crop");
                _selectionDisplayNameProperty = AccessTools.Property(markerType, "SelectionDisplayName");
                _radiusProperty = AccessTools.Property(markerType, "Radius");
                // Localization is bound before the null check, but a missing binding does not
                // block patching; Localize then returns the text untranslated.
                BindLocalization();

                if (interactMethod == null || hoverMethod == null || _togglePanel == null || _cropProperty == null || _selectionDisplayNameProperty == null || _radiusProperty == null)
                {
                    _log?.LogWarning("[FARM-UI] FarmMarker interaction bindings changed; stock E crop rotator retained.");
                    return;
                }

                // Priority.First places these prefixes ahead of other prefixes patched onto the
                // same methods.
                harmony.Patch(interactMethod, prefix: new HarmonyMethod(typeof(FarmMarkerInteractionTuning), nameof(InteractPrefix)) { priority = Priority.First });
                harmony.Patch(hoverMethod, prefix: new HarmonyMethod(typeof(FarmMarkerInteractionTuning), nameof(HoverPrefix)) { priority = Priority.First });
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[FARM-UI] Plain Use now opens/closes the Farm Marker panel; the old Use-to-cycle crop rotator is disabled. Run/Shift+Use no longer has a separate field action.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-UI] FarmMarker interaction setup failed; stock interaction retained. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// __0 and __1 are Harmony's positional names for the first two arguments of Interact.
        /// Returning true runs the stock Interact. Returning false with __result set to true skips
        /// it and reports the interaction as handled.
        /// </summary>
        private static bool InteractPrefix(object __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null)
                return true;

            var player = __0 as Player;
            // If the first bool argument is true, or the user is not a Player, the stock handler
            // runs unchanged.
            if (__1 || player == null)
                return true;

            try
            {
                // Toggle is static, so it is invoked with a null target and the marker as its
                // argument. If it throws, only this press falls back to the stock behaviour.
                _togglePanel.Invoke(null, new[] { __instance });
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[FARM-UI] Could not open Farm Marker panel from Use; stock interaction used for this press. " + ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns false with its own text in __result. Returns true, letting the stock
        /// GetHoverText run, when the plugin is off or any reflected read throws.
        /// </summary>
        private static bool HoverPrefix(object __instance, ref string __result)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || __instance == null)
                return true;
            try
            {
                var crop = _cropProperty.GetValue(__instance, null);
                // The prompt tokens stay untranslated here and are translated together with the
                // rest of the text in one Localize call.
                string prompt = "[<color=yellow><b>$KEY_Use</b></color>] $inn_field_settings";
                if (crop == null)
                {
                    __result = Localize("$inn_piece_farm_marker\n$inn_field_no_crops\n" + prompt);
                    return false;
                }

                string name = _selectionDisplayNameProperty.GetValue(__instance, null) as string ?? string.Empty;
                // Radius is read as an object, converted, then rounded for display; for example,
                // 7.6 shows as "(8 m)".
                float radius = Convert.ToSingle(_radiusProperty.GetValue(__instance, null));
                __result = Localize(
                    "$inn_piece_farm_marker\n$inn_field_crop: " + name + "  (" +
                    Mathf.RoundToInt(radius) + " m)\n" + prompt);
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The cached members are cleared first, so a failed rebind never pairs an old instance
        /// with a new method. The singleton comes from a static property named instance, or from a
        /// static field of that name when no such property exists. The method used is the first
        /// instance method named Localize that takes exactly one string.
        /// </summary>
        private static void BindLocalization()
        {
            _localizationType = AccessTools.TypeByName("Localization");
            _localizationInstance = null;
            _localizeMethod = null;
            if (_localizationType == null)
                return;

            var instanceProperty = _localizationType.GetProperty("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            var instanceField = instanceProperty == null ? _localizationType.GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static) : null;
            try
            {
                _localizationInstance = instanceProperty != null ? instanceProperty.GetValue(null, null) : (instanceField != null ? instanceField.GetValue(null) : null);
            }
            catch
            {
                _localizationInstance = null;
            }

            foreach (var method in _localizationType.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                var parameters = method.GetParameters();
                if (method.Name == "Localize" && parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                {
                    _localizeMethod = method;
                    break;
                }
            }
        }

        /// <summary>
        /// Null or empty input is returned as is. While either binding is missing, each call
        /// retries BindLocalization, so a singleton that appears after Initialize is picked up
        /// later. Until then, and whenever the call throws or returns a non-string, the input text
        /// is returned unchanged.
        /// </summary>
        private static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            if (_localizeMethod == null || _localizationInstance == null)
                BindLocalization();
            if (_localizeMethod == null || _localizationInstance == null)
                return text;
            try
            {
                return _localizeMethod.Invoke(_localizationInstance, new object[] { text }) as string ?? text;
            }
            catch
            {
                return text;
            }
        }
    }
}
