using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Preserves current task/route state while Solbero's built-in player
    /// yield is active.
    ///
    /// A one-second avoidance waypoint is normally excellent for routing around
    /// a character, but it also becomes the resident's effective target. During
    /// a plain player-yield pause that target is deliberately not moving, so the
    /// vanilla path monitor can mistake the pause for a stuck route and repeatedly
    /// force new low-level paths to that same transient waypoint.
    ///
    /// Solbero already has the correct handoff mechanism: TryYieldToPlayer waits
    /// two seconds and then applies a three-second push-through cooldown. This
    /// object-bound postfix only stamps normal recovery/reuse windows for exactly
    /// those intentional pauses and resumes when the yield really ends. It adds no
    /// timer, Update, repeated transition work or frame-to-frame polling.
    /// </summary>
    internal static class PlayerYieldCommitTuning
    {
        /// <summary>
        /// Gates the patch bodies together with the master plugin switch; it is only read through
        /// Active, so turning it off at runtime stops both patches without unpatching.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static Type _settlerAiType;
        private static MethodInfo _tryYieldToPlayerMethod;
        /// <summary>
        /// Set only after both patches are applied, so a failed binding leaves Active false and
        /// both patch bodies pass straight through.
        /// </summary>
        private static bool _installed;

        private sealed class YieldState
        {
            /// <summary>
            /// True from the first call that returns true until the first later call that returns
            /// false; this edge is what triggers exactly one resume per yield.
            /// </summary>
            internal bool WasYielding;
        }

        // Each resident keeps its own tiny yield transition state. WeakTable
        // prevents this tuning layer from keeping destroyed AI objects alive.
        private static readonly ConditionalWeakTable<object, YieldState>
            YieldStates = new ConditionalWeakTable<object, YieldState>();

        internal static void Initialize(
            ConfigFile config,
            ManualLogSource log,
            Harmony harmony)
        {
            // A second call returns at once, which keeps the methods from being patched twice with
            // duplicate postfixes and prefixes.
            if (_installed || config == null || log == null || harmony == null)
                return;

            _log = log;
            _enabled = config.Bind(
                "Movement",
                "PreserveTasksWhileYieldingToPlayers",
                true,
                "When a player blocks a resident, preserve Solbero's built-in " +
                "two-second yield followed by its push-through cooldown without " +
                "treating that intentional pause as a stuck route. The same yield " +
                "behaviour is also applied to direct resident combat movement, " +
                "including Hunters.");

            _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            if (_settlerAiType == null)
            {
                _log.LogWarning(
                    "[PLAYER-YIELD] Could not find Solbero.SettlerAI; " +
                    "player-block task preservation disabled.");
                return;
            }

            _tryYieldToPlayerMethod = AccessTools.Method(
                _settlerAiType,
                "TryYieldToPlayer",
                new Type[] { typeof(Vector3) });

            // The parameter list must match exactly; if the signature changes, the lookup returns
            // null and the whole feature stays off.
            MethodInfo moveAndAvoid = AccessTools.Method(
                typeof(BaseAI),
                "MoveAndAvoid",
                new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

            // Both bindings are required together, because the prefix invokes TryYieldToPlayer
            // directly; a half install would patch MoveAndAvoid with nothing to call.
            if (_tryYieldToPlayerMethod == null || moveAndAvoid == null)
            {
                _log.LogWarning(
                    "[PLAYER-YIELD] Solbero TryYieldToPlayer/BaseAI.MoveAndAvoid " +
                    "binding failed; player-block task preservation disabled.");
                return;
            }

            // After the original returns true, the yield window has either
            // begun or extended. HealthyRouteReuseTuning uses this stamp to
            // suppress only normal periodic repath intent for the pause.
            harmony.Patch(
                _tryYieldToPlayerMethod,
                postfix: new HarmonyMethod(typeof(PlayerYieldCommitTuning), nameof(TryYieldToPlayerPostfix))
                {
                    priority = Priority.Last
                });

            // Direct SettlerAI combat movement is not part of the generic normal
            // job path. Replace nothing: pass through unchanged unless the target
            // really is hostile and Solbero also requested the yield.
            harmony.Patch(
                moveAndAvoid,
                prefix: new HarmonyMethod(typeof(PlayerYieldCommitTuning), nameof(MoveAndAvoidPrefix))
                {
                    priority = Priority.VeryHigh
                });

            _installed = true;
            VerboseLogBridge.LogVerbose(_log,
                "[PLAYER-YIELD] Player blocking preserves the resident's current " +
                "task/route during Solbero's built-in 2.0s yield. On the exact " +
                "yield->move transition the same destination gets one fresh " +
                "low-level path so StopMoving cannot strand the resident; no " +
                "periodic repath is added. Direct combat MoveAndAvoid uses the " +
                "same stock player-yield method, so Hunters keep the same task " +
                "semantics.");
        }

        /// <summary>
        /// Read on every patched call, so both config switches take effect without reinstalling
        /// patches.
        /// </summary>
        private static bool Active =>
            _installed &&
            Plugin.Enabled != null &&
            Plugin.Enabled.Value &&
            _enabled != null &&
            _enabled.Value;

        private static void TryYieldToPlayerPostfix(object __instance, bool __result)
        {
            if (!Active || __instance == null)
                return;

            // The entry is created on first use, so a resident seen for the first time with a
            // false result does nothing, because WasYielding starts false.
            YieldState state = YieldStates.GetValue(
                __instance,
                _ => new YieldState());

            // A true result on every frame of a long pause re-stamps the preserve windows each
            // time; only the true-to-false transition reaches ResumeIntent.
            if (__result)
            {
                state.WasYielding = true;
                PreserveIntent(__instance);
            }
            else if (state.WasYielding)
            {
                state.WasYielding = false;

                // The player moved away, Solbero released the yield, or the
                // three-second push-through cooldown ended.
                ResumeIntent(__instance);
            }
        }

        /// <summary>
        /// Returning true runs the original MoveAndAvoid; returning false skips it for this call
        /// only.
        /// </summary>
        private static bool MoveAndAvoidPrefix(BaseAI __instance, object[] __args)
        {
            // Anything unexpected, such as a non-settler caller or a missing or mistyped
            // destination argument, falls through to the unmodified original.
            if (!Active ||
                __instance == null ||
                _settlerAiType == null ||
                !_settlerAiType.IsInstanceOfType(__instance) ||
                __args == null ||
                __args.Length < 2 ||
                !(__args[1] is Vector3))
            {
                return true;
            }

            Vector3 destination = (Vector3)__args[1];

            // MoveAndAvoidInternal does not know about hostile combat targets.
            // SettlerAI also uses MoveAndAvoid for ordinary logistic guard
            // following/positioning, which should stay on the stock path. Only a
            // targeted resident may run the stock yield-to-player method first.
            if (!NormalJobRecoveryTuning.HasHostileTarget(__instance))
                return true;

            try
            {
                // This invoke also runs the postfix above, so a true result has already set
                // WasYielding, and the later false result resumes intent even for combat movement.
                object result = _tryYieldToPlayerMethod.Invoke(__instance, new object[] { destination });
                // A null or non-bool result is treated as "not yielding".
                if (!(result is bool) || !(bool)result)
                    return true;

                // No AIMove task should run while the resident is yielding.
                // Skipping the vanilla combat method keeps current tasks and
                // avoids an immediate path recalculation; our postfix resumes
                // intent when the yield ends.
                PreserveIntent(__instance);
                return false;
            }
            catch
            {
                // Any reflection or invocation failure falls back to the stock combat movement, so
                // an exception here never blocks a resident from moving.
                return true;
            }
        }

        private static void PreserveIntent(object ai)
        {
            NormalJobRecoveryTuning.PauseWatchdog(ai);
            HealthyRouteReuseTuning.PauseForIntentionalWait(ai);
            HunterCombatRoutingTuning.PauseForPlayerYield(ai);
        }

        private static void ResumeIntent(object ai)
        {
            // PauseWatchdog is called on resume as well, which gives the resident a fresh watchdog
            // window before it is judged on the movement it now starts again.
            NormalJobRecoveryTuning.PauseWatchdog(ai);
            HealthyRouteReuseTuning.ResumeAfterIntentionalWait(ai);
        }
    }
}
