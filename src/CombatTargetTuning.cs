/*
 * Patches a settler AI's resident combat policy so that an ordinary resident drops a retained
 * hostile target once that target no longer threatens it and sits farther away, on the ground
 * plane, than a configured distance. Initialize binds two config entries, resolves private members
 * of the settler AI by reflection, and installs a Harmony postfix only when every required member
 * resolved; otherwise it logs a warning and leaves stock behaviour alone. The postfix rereads the
 * target on each call and also clears an alert that stays latched with no live target. The
 * reflection handles are static state set once by Initialize before any postfix can run.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class CombatTargetTuning
    {
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _clearStaleResidentTargets;
        private static ConfigEntry<float> _closeRetainDistance;
        private static Type _settlerAiType;
        private static Type _settlerType;
        private static FieldInfo _targetCreatureField;
        private static FieldInfo _controllerField;
        private static MethodInfo _threatensMethod;
        private static MethodInfo _clearHostileTargetMethod;
        private static PropertyInfo _panelNameProperty;
        /// <summary>
        /// Set by the first exception caught in the postfix, so any later failure is swallowed
        /// without logging again.
        /// </summary>
        private static bool _loggedFailure;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _clearStaleResidentTargets = config.Bind("Combat", "ClearStaleResidentTargets", true,
                "Clear an ordinary resident/caretaker's retained combat target when that creature is no longer actually threatening that resident. " +
                "Prevents a stale hostile target from permanently blocking meals, sitting, healing, social rest and normal work. " +
                "Guards, hunters and followers keep Solbero's own specialised combat-retention rules.");
            // Accepted range is 0 to 10 with a default of 4; the postfix compares this against
            // horizontal distance only.
            _closeRetainDistance = config.Bind("Combat", "StaleResidentTargetCloseRetainDistance", 4f,
                new ConfigDescription("Even after a target stops directly threatening an ordinary resident, keep fighting it while it remains this close. Mirrors Solbero's defensive-follower close-retention rule.",
                    new AcceptableValueRange<float>(0f, 10f)));

            _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            if (_settlerAiType == null || _settlerType == null)
            {
                _log.LogWarning("[COMBAT] Solbero SettlerAI internals not found; stale resident combat-target cleanup disabled.");
                return;
            }

            // Looked up on MonsterAI first and then on the settler AI type, so the binding works
            // whether the field is inherited or declared on the settler type.
            _targetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature") ??
                                   AccessTools.Field(_settlerAiType, "m_targetCreature");
            _controllerField = AccessTools.Field(_settlerAiType, "_controller");
            // The parameter list must match exactly; the postfix passes null for the Player
            // argument.
            _threatensMethod = AccessTools.Method(_settlerAiType, "Threatens",
                new[] { typeof(Character), typeof(Player) });
            _clearHostileTargetMethod = AccessTools.Method(_settlerAiType, "ClearHostileTarget", Type.EmptyTypes);
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");

            MethodInfo policyMethod = AccessTools.Method(_settlerAiType, "ApplyResidentCombatPolicy", Type.EmptyTypes);
            // The PanelName property is left out of this check because PanelName() falls back to
            // the object name when it is missing.
            if (policyMethod == null || _targetCreatureField == null || _controllerField == null ||
                _threatensMethod == null || _clearHostileTargetMethod == null)
            {
                _log.LogWarning("[COMBAT] Stale resident-target bindings incomplete; stock combat retention retained.");
                return;
            }

            // A postfix runs after the stock policy, so it only sees the targets that the stock
            // retention rules chose to keep.
            harmony.Patch(policyMethod,
                postfix: new HarmonyMethod(typeof(CombatTargetTuning), nameof(ApplyResidentCombatPolicyPostfix)));
            VerboseLogBridge.LogVerbose(_log,
                "[COMBAT] Ordinary resident/caretaker targets are released once they stop threatening that resident and move outside the close-retain distance; guards/hunters/followers are unchanged.");
        }

        private static bool Active
        {
            // Both the plugin-wide switch and this feature's toggle must be on; the null checks
            // cover calls made before the config is bound.
            get { return Plugin.Enabled != null && Plugin.Enabled.Value &&
                         _clearStaleResidentTargets != null && _clearStaleResidentTargets.Value; }
        }

        /// <summary>
        /// Harmony fills __instance by parameter name; it is typed as object because the settler AI
        /// type is only known through reflection.
        /// </summary>
        private static void ApplyResidentCombatPolicyPostfix(object __instance)
        {
            if (!Active || __instance == null) return;
            try
            {
                Character target = _targetCreatureField.GetValue(__instance) as Character;
                BaseAI baseAi = __instance as BaseAI;
                // A missing or dead target can still leave the AI alerted, which is why the alert
                // state is checked before clearing.
                if (target == null || target.IsDead())
                {
                    if (baseAi != null && baseAi.IsAlerted())
                    {
                        string deadName = PanelName(_controllerField.GetValue(__instance));
                        _clearHostileTargetMethod.Invoke(__instance, null);
                        VerboseLogBridge.LogVerbose(_log, "[COMBAT] " + deadName + " cleared a latched alert with no live hostile target.");
                    }
                    return;
                }

                // A result that is not a bool, such as null, is treated as not threatening and
                // falls through to the distance check.
                object threatens = _threatensMethod.Invoke(__instance, new object[] { target, null });
                if (threatens is bool && (bool)threatens) return;

                Component component = __instance as Component;
                if (component == null) return;
                Vector3 residentPosition = component.transform.position;
                Vector3 targetPosition = target.transform.position;
                // Height is ignored: a resident at (0,0,0) and a target at (3,5,4) give sqrt(9+16)
                // = 5 m, which is beyond the default 4 m, so the target is dropped.
                float dx = residentPosition.x - targetPosition.x;
                float dz = residentPosition.z - targetPosition.z;
                float distance = Mathf.Sqrt(dx * dx + dz * dz);
                // Negative values are clamped to zero, and 4 m is used if the entry was never
                // bound.
                float closeRetain = _closeRetainDistance != null ? Mathf.Max(0f, _closeRetainDistance.Value) : 4f;
                if (distance <= closeRetain) return;

                string residentName = PanelName(_controllerField.GetValue(__instance));
                // Falls back to the GameObject name when the character's display name is null or
                // empty.
                string targetName = !string.IsNullOrEmpty(target.m_name) ? target.m_name : target.gameObject.name;
                _clearHostileTargetMethod.Invoke(__instance, null);
                VerboseLogBridge.LogVerbose(_log, "[COMBAT] " + residentName + " dropped stale target " + targetName +
                    " at " + distance.ToString("0.0") + "m: it no longer threatens this resident.");
            }
            catch (Exception ex)
            {
                // Only the first failure is reported; the stock handling has already run because
                // this is a postfix.
                if (_loggedFailure) return;
                _loggedFailure = true;
                _log.LogWarning("[COMBAT] Stale resident-target cleanup failed once; stock combat handling continues. " +
                                ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the PanelName property, then the component's GameObject name, then the literal
        /// "resident"; reflection errors from the property are ignored.
        /// </summary>
        private static string PanelName(object controller)
        {
            if (controller == null) return "resident";
            try
            {
                string panelName = _panelNameProperty?.GetValue(controller, null) as string;
                if (!string.IsNullOrEmpty(panelName)) return panelName;
            }
            catch { }
            return (controller as Component)?.gameObject?.name ?? "resident";
        }
    }
}
