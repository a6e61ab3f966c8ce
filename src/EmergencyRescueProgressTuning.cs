using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    // -----------------------------------------------------------------------
    // Real body travel counts as progress for the long-term rescue watchdog.
    //
    // Before each SettlerController.WatchForBeingStuck() sample, the
    // resident's horizontal body position is compared with the last anchor
    // recorded here. The first sample only records the anchor. Once the body
    // has moved 0.75 m or more, the anchor moves to the new position and the
    // watchdog's _stuckFrom, _stuckSince and _stuckBest fields are reset to
    // that position, the current time and float.MaxValue, so a resident that
    // is physically travelling along a curved route is not rescued as stuck.
    // The stock watchdog itself still runs afterwards.
    // -----------------------------------------------------------------------
    internal static class EmergencyRescueProgressTuning
    {
        private sealed class State
        {
            internal Vector3 Anchor;
            internal bool HasAnchor;
        }

        /// <summary>
        /// Keyed weakly by the controller, so a destroyed resident's anchor is dropped with it and
        /// never holds the object alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, State> States = new ConditionalWeakTable<object, State>();

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static Type _controllerType;
        private static FieldInfo _stuckFromField;
        private static FieldInfo _stuckSinceField;
        private static FieldInfo _stuckBestField;
        private static MethodInfo _watchMethod;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Movement", "EmergencyRescueUsesRealMovement", true,
                "Prevent the long-term Frithstone rescue from teleporting a resident who is "
                + "physically progressing along a curved route. The separate true-stillness "
                + "rescue remains active.");

            _controllerType = AccessTools.TypeByName("Solbero.SettlerController");
            if (_controllerType == null)
            {
                _log.LogWarning("[RESCUE-PROGRESS] SettlerController unavailable; generic false-rescue protection disabled.");
                return;
            }

            _stuckFromField = AccessTools.Field(_controllerType, "_stuckFrom");
            _stuckSinceField = AccessTools.Field(_controllerType, "_stuckSince");
            _stuckBestField = AccessTools.Field(_controllerType, "_stuckBest");

            foreach (var method in _controllerType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only the one-parameter overload is patched; the first match in reflection order
                // wins.
                if (method.Name != "WatchForBeingStuck" || method.GetParameters().Length != 1)
                    continue;
                _watchMethod = method;
                break;
            }

            if (_watchMethod == null || _stuckFromField == null || _stuckSinceField == null || _stuckBestField == null)
            {
                _log.LogWarning("[RESCUE-PROGRESS] Rescue watchdog bindings incomplete; generic false-rescue protection disabled.");
                return;
            }

            harmony.Patch(_watchMethod,
                prefix: new HarmonyMethod(typeof(EmergencyRescueProgressTuning), nameof(WatchPrefix))
                { priority = Priority.VeryHigh });

            // Called without a null check on _log, unlike the other tuning classes.
            VerboseLogBridge.LogVerbose(_log, "[RESCUE-PROGRESS] Long-term Frith rescue now treats >=0.75m of real body travel as progress for every resident; stock physical-stillness rescue is unchanged.");
        }

        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value
            && _enabled != null && _enabled.Value;

        private static void WatchPrefix(object __instance)
        {
            if (!Active || __instance == null)
                return;

            // The instance must be a Unity Component to read its position; anything else falls
            // through to the stock watchdog unchanged.
            Component component = __instance as Component;
            if (component == null)
                return;

            State state = States.GetOrCreateValue(__instance);
            Vector3 position = component.transform.position;

            // The first sample only records where the body is and leaves the watchdog fields
            // alone.
            if (!state.HasAnchor)
            {
                state.Anchor = position;
                state.HasAnchor = true;
                return;
            }

            // Height is ignored, so climbing or falling in place does not count. Example: a move
            // of 0.6 m in x and 0.5 m in z gives about 0.78 m, which counts as progress.
            if (DistanceXZ(state.Anchor, position) < 0.75f)
                return;

            // The anchor moves only when a reset happens, so slow drift adds up across samples
            // until it reaches 0.75 m.
            state.Anchor = position;
            _stuckFromField.SetValue(__instance, position);
            _stuckSinceField.SetValue(__instance, Time.time);
            // float.MaxValue makes any later measured distance an improvement for the stock
            // watchdog.
            _stuckBestField.SetValue(__instance, float.MaxValue);
        }

        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
