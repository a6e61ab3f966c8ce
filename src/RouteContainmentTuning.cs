using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Removes Solbero's custom logical settlement-footprint veto for resident
    /// normal movement.
    ///
    /// SettlerAI.VanillaRouteWanders is answered with "does not wander", so
    /// Valheim's own NavMesh route is accepted when it is otherwise valid.
    ///
    /// No Update, timer, routing batch or full settler-list scan is introduced.
    /// </summary>
    internal static class RouteContainmentTuning
    {
        private static ManualLogSource _log;
        /// <summary>
        /// Stays false if the binding fails, so the veto remains active and no prefix is
        /// registered.
        /// </summary>
        private static bool _installed;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            if (_installed || log == null || harmony == null)
                return;

            _log = log;

            Type settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            // If the settler type is missing, the method lookup is skipped and the same warning
            // path below is taken.
            MethodInfo method = settlerAiType == null
                ? null
                : AccessTools.Method(
                    settlerAiType,
                    "VanillaRouteWanders",
                    new Type[] { typeof(Vector3) });

            if (method == null)
            {
                _log.LogWarning(
                    "[ROUTE-CONTAINMENT] Could not bind " +
                    "SettlerAI.VanillaRouteWanders(Vector3); Solbero's logical " +
                    "settlement-route veto remains active.");
                return;
            }

            harmony.Patch(
                method,
                prefix: new HarmonyMethod(
                    typeof(RouteContainmentTuning),
                    nameof(VanillaRouteWandersPrefix))
                {
                    priority = Priority.VeryHigh
                });

            _installed = true;
            VerboseLogBridge.LogVerbose(_log,
                "[ROUTE-CONTAINMENT] Removed Solbero's logical settlement-footprint " +
                "route veto for all settlers. Valid NavMesh routes are no longer " +
                "rejected merely because an intermediate corner briefly leaves the " +
                "Frith/settlement area; roof, water, collision and normal recovery " +
                "checks remain unchanged.");
        }

        /// <summary>
        /// Only the boolean return value is overridden; the Vector3 argument is never read, so
        /// every destination is treated the same.
        /// </summary>
        private static bool VanillaRouteWandersPrefix(ref bool __result)
        {
            // When the plugin is off, the original check runs and the settlement veto applies as
            // usual.
            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
                return true;

            // Report that the route does not wander so the stock query result
            // is accepted and Solbero's veto is skipped.
            __result = false;
            // Skipping the original also skips any side effects inside it, not only its answer.
            return false;
        }
    }
}
