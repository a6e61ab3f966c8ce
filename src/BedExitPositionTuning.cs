/*
 * Harmony patches on a settler rest component record where a settler stands when it starts
 * sleeping and move it back there when it stops. The entry point is kept in memory, keyed by the
 * rest instance. It is also written to the settler's networked ZDO when this client owns it, so
 * the point survives an unload. StopSleep prefers the in-memory point and falls back to the ZDO.
 * The settler Awake postfix uses the ZDO alone, rejecting points too far from where the settler
 * reappeared, and each patch does nothing while the plugin's Enabled setting is off.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Makes Solbero's bed exit exact. It restores the settler to the standing
    /// position from which it entered the bed.
    /// </summary>
    internal static class BedExitPositionTuning
    {
        /// <summary>
        /// ZDO key holding the stored floor point; it is only meaningful while the flag under the
        /// next key is true.
        /// </summary>
        private const string PersistedBedExitKey = "inn_lagfix_bed_exit";
        /// <summary>
        /// A separate flag marks the point as present, because a stored Vector3 cannot by itself
        /// tell "no point" apart from a real coordinate.
        /// </summary>
        private const string PersistedBedExitValidKey = "inn_lagfix_bed_exit_valid";
        /// <summary>
        /// Largest distance in world units allowed between a reloaded settler and its stored point;
        /// for example, 5 units away is restored and 8 units away is discarded.
        /// </summary>
        private const float PersistedPoseMaxDrift = 6f;
        private static ManualLogSource _log;
        private static FieldInfo _settlerField;
        /// <summary>
        /// Set only after the required bindings succeed, so repeated calls never patch twice and a
        /// failed attempt can be retried.
        /// </summary>
        private static bool _installed;

        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            if (_installed || log == null || harmony == null)
                return;
            _log = log;
            Type restType = AccessTools.TypeByName("Solbero.SettlerRest");
            if (restType == null)
            {
                _log.LogWarning("[BED-EXIT] Solbero.SettlerRest was not found; exact bed entry/exit restoration is unavailable.");
                return;
            }
            _settlerField = AccessTools.Field(restType, "_settler");
            // Binds the StartSleep overload that takes a single Transform.
            MethodInfo startSleep = AccessTools.Method(restType, "StartSleep", new[] { typeof(Transform) });
            MethodInfo stopSleep = AccessTools.Method(restType, "StopSleep", Type.EmptyTypes);
            Type settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            // Awake is optional; without it, only the live StartSleep/StopSleep path works.
            MethodInfo settlerAwake = settlerType != null ? AccessTools.Method(settlerType, "Awake", Type.EmptyTypes) : null;
            // Both patches read the settler through _settlerField, so no patch is applied unless
            // all three bindings resolved.
            if (_settlerField == null || startSleep == null || stopSleep == null)
            {
                _log.LogWarning("[BED-EXIT] SettlerRest sleep bindings were incomplete; stock bed wake position remains unchanged.");
                return;
            }
            // A prefix runs before StartSleep, so the position it reads is the one the settler had
            // before the call.
            harmony.Patch(startSleep, prefix: new HarmonyMethod(typeof(BedExitPositionTuning), nameof(StartSleepPrefix)));
            harmony.Patch(stopSleep, postfix: new HarmonyMethod(typeof(BedExitPositionTuning), nameof(StopSleepPostfix)));
            if (settlerAwake != null)
                harmony.Patch(settlerAwake, postfix: new HarmonyMethod(typeof(BedExitPositionTuning), nameof(SettlerAwakePostfix)));
            else
                _log.LogWarning("[BED-RELOAD] Could not bind SettlerController.Awake; interrupted bed-pose restoration is unavailable.");
            _installed = true;
            VerboseLogBridge.LogVerbose(_log, "[BED-EXIT] All settlers leave a bed at the exact standing position from which they entered it. That proven floor point is persisted while asleep and restored after an interrupted unload/relog before normal pathing resumes.");
        }

        /// <summary>
        /// Read on every call, so toggling the config setting takes effect without reinstalling the
        /// patches.
        /// </summary>
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value;

        private static void StartSleepPrefix(object __instance)
        {
            if (!Active || __instance == null || _settlerField == null)
                return;
            try
            {
                Component settler = _settlerField.GetValue(__instance) as Component;
                if (settler == null)
                    return;
                Vector3 entry = settler.transform.position;
                // ConditionalWeakTable.Add throws on an existing key, so any earlier point is
                // removed first; a repeated StartSleep keeps only the newest point.
                ExitPoints.Remove(__instance);
                ExitPoints.Add(__instance, new ExitPoint { Settler = settler, Position = entry });
                PersistBedExit(settler, entry);
            }
            catch (Exception ex)
            {
                // Failures never propagate into the game method; they are logged only when
                // diagnostics are on.
                if (Plugin.Diagnostics != null && Plugin.Diagnostics.Value)
                    _log?.LogWarning($"[BED-EXIT] Could not remember bed entry point: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void StopSleepPostfix(object __instance)
        {
            if (!Active || __instance == null || _settlerField == null)
                return;
            try
            {
                Component settler = _settlerField.GetValue(__instance) as Component;
                if (!(settler is Component) || settler == null)
                    return;

                Vector3 restorePosition;
                bool hasRestorePosition = false;
                // The in-memory point wins and is removed, so it is applied at most once.
                if (ExitPoints.TryGetValue(__instance, out ExitPoint exitPoint) && exitPoint != null)
                {
                    ExitPoints.Remove(__instance);
                    if (exitPoint.Settler != null)
                    {
                        // Restores the settler recorded at entry rather than whatever the field
                        // holds now.
                        settler = exitPoint.Settler;
                        restorePosition = exitPoint.Position;
                        hasRestorePosition = true;
                    }
                    else
                    {
                        // If the recorded settler has been destroyed, nothing is restored and the
                        // ZDO is not consulted either.
                        restorePosition = default;
                    }
                }
                else
                {
                    // Used when no in-memory entry exists for this rest instance, such as after a
                    // reload.
                    hasRestorePosition = TryReadPersistedBedExit(settler, out restorePosition);
                }

                if (!hasRestorePosition)
                    return;

                ApplyBedExit(settler, restorePosition);
            }
            catch (Exception ex)
            {
                if (Plugin.Diagnostics != null && Plugin.Diagnostics.Value)
                    _log?.LogWarning($"[BED-EXIT] Could not restore bed entry point: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void PersistBedExit(Component settler, Vector3 point)
        {
            ZNetView view = ViewOf(settler);
            // Only the owning client writes the point, so non-owners never touch the networked
            // data.
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return;
            zdo.Set(PersistedBedExitKey, point);
            zdo.Set(PersistedBedExitValidKey, true);
        }

        private static bool TryReadPersistedBedExit(Component settler, out Vector3 point)
        {
            point = default;
            ZNetView view = ViewOf(settler);
            if (view == null || !view.IsValid() || !view.IsOwner())
                return false;
            ZDO zdo = view.GetZDO();
            if (zdo == null || !zdo.GetBool(PersistedBedExitValidKey, false))
                return false;
            // A missing key falls back to the current position, which yields a harmless restore to
            // where the settler already is.
            point = zdo.GetVec3(PersistedBedExitKey, settler.transform.position);
            return Finite(point);
        }

        private static void ApplyBedExit(Component settler, Vector3 point)
        {
            if (!Finite(point))
                return;
            // The transform and the Rigidbody are both set, so physics does not pull the settler
            // back to the old position.
            settler.transform.position = point;
            Rigidbody body = settler.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = point;
                // Gravity is forced on and leftover velocity is cleared, so the settler drops onto
                // the floor at the point instead of drifting.
                body.useGravity = true;
                if (!body.isKinematic)
                    body.linearVelocity = Vector3.zero;
            }
            ZNetView view = ViewOf(settler);
            if (view != null && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                {
                    // Updating the ZDO position keeps the networked and saved position in step
                    // with the move, and clearing the flag makes the stored point single-use.
                    zdo.SetPosition(point);
                    zdo.Set(PersistedBedExitValidKey, false);
                    zdo.Set(PersistedBedExitKey, Vector3.zero);
                }
            }
        }

        /// <summary>
        /// Looks on the settler itself first, then up its parent chain.
        /// </summary>
        private static ZNetView ViewOf(Component settler)
        {
            if (settler == null)
                return null;
            ZNetView view = settler.GetComponent<ZNetView>();
            if (view == null)
                view = settler.GetComponentInParent<ZNetView>();
            return view;
        }

        /// <summary>
        /// Rejects NaN and infinite components, which would corrupt the transform if applied.
        /// </summary>
        private static bool Finite(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z)
                && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
        }

        private static void SettlerAwakePostfix(object __instance)
        {
            if (!Active || __instance == null)
                return;
            try
            {
                Component settler = __instance as Component;
                if (settler == null || !TryReadPersistedBedExit(settler, out Vector3 point))
                    return;
                // The position the settler was spawned at on load is the reference for the drift
                // check.
                Vector3 actual = settler.transform.position;
                ZNetView view = ViewOf(settler);
                // The ZDO is fetched without an owner check; ownership is checked before any write
                // below.
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (!Finite(point) || Vector3.Distance(actual, point) > PersistedPoseMaxDrift)
                {
                    // A stale or zero restore point must fail safe: never teleport
                    // the resident across the world based on invalid data.
                    if (zdo != null && view.IsOwner())
                    {
                        zdo.Set(PersistedBedExitValidKey, false);
                        zdo.Set(PersistedBedExitKey, Vector3.zero);
                    }
                    _log?.LogWarning("[BED-RELOAD] Discarded an implausible persisted bed-exit point instead of moving the resident across the world.");
                    return;
                }

                // On success this also clears the persisted flag, so a later Awake will not move
                // the settler again.
                ApplyBedExit(settler, point);
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[BED-RELOAD] Restored a resident from an interrupted bed attach point to its proven pre-sleep floor position.");
            }
            catch (Exception ex)
            {
                if (Plugin.Diagnostics != null && Plugin.Diagnostics.Value)
                    _log?.LogWarning($"[BED-RELOAD] Could not restore interrupted bed position: {ex.GetType().Name}: {ex.Message}");
            }
        }
        /// <summary>
        /// Weak keys let a destroyed rest instance and its entry be collected without explicit
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ExitPoint> ExitPoints
            = new ConditionalWeakTable<object, ExitPoint>();

        /// <summary>
        /// Pairs the settler seen at StartSleep with its standing position.
        /// </summary>
        private sealed class ExitPoint
        {
            internal Component Settler;
            internal Vector3 Position;
        }
    }
}
