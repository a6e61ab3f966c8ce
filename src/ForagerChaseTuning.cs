/*
 * Keeps settlers from re-pathing every time a moving Pickable forage target shifts slightly, and
 * lets a Fader Ember pick finish while the ember drifts. It patches ForagerJob and
 * SettlerController through Harmony. WalkToTargetPrefix updates a ChaseState stored per settler.
 * GoToPrefix then replaces the destination with that state's anchor, but only for GoTo calls
 * tagged "WalkToTarget" and only in the same frame. PickTickPrefix and PickTickPostfix put
 * thread-static context around PickTick, so DistanceTo3DPostfix can tie a distance check to its
 * job and settler. Initialize must run first; if it cannot resolve every type and member, nothing
 * is patched.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class ForagerChaseTuning
    {
        // Valheim's Pickable.Interact rejects picks when playerDistance > 2.2m.
        private const float StockPickablePickupRange = 2.2f;
        /// <summary>
        /// PrepareAnchor adds a 0.2m margin to this value, so a settler within 1.4m XZ of the
        /// anchor counts as having reached it.
        /// </summary>
        private const float StockMoveStopDistance = 1.2f;
        /// <summary>
        /// If a settler's state has not been prepared for more than this many seconds, the anchor
        /// is reset to the live target position instead of being reused.
        /// </summary>
        private const float StateLifetimeSeconds = 10f;
        private const string FaderEmberSharedName = "$item_faderember";
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _repathDistance;
        private static ConfigEntry<float> _emberPickupGraceRange;
        private static FieldInfo _targetField;
        private static FieldInfo _pickReadyAtField;
        /// <summary>
        /// The PickTick context is per thread, so distance checks on another thread never see it.
        /// </summary>
        [System.ThreadStatic]
        private static object _pickTickContextJob;
        [System.ThreadStatic]
        private static object _pickTickContextSettler;
        [System.ThreadStatic]
        private static int _pickTickContextDepth;

        /// <summary>
        /// Chase state for one settler; Anchor is the position the settler is actually sent to,
        /// which can lag behind the live target.
        /// </summary>
        private sealed class ChaseState
        {
            internal int TargetId;
            internal Vector3 Anchor;
            internal float LastPreparedAt;
            internal bool Valid;
            /// <summary>
            /// Starts at -1, which Time.frameCount never equals, so GoToPrefix ignores a state that
            /// has never been prepared.
            /// </summary>
            internal int LastPreparedFrame = -1;
        }

        /// <summary>
        /// Keyed by the settler object, and the weak keys do not keep a settler alive. WalkToTarget
        /// passes the settler as its first argument, while GoTo runs on the settler itself, so both
        /// patches reach the same entry.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ChaseState> States =
            new ConditionalWeakTable<object, ChaseState>();

        internal static void Initialize(ConfigFile config,
                                        ManualLogSource log,
                                        Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Performance",
                                   "ForagerMovingTargetAnchor",
                                   true,
                                   "Keep a moving Pickable forage target on a stable chase anchor so small "
                                   + "movement does not continuously rewrite/repath the destination. Fader Embers "
                                   + "additionally keep their stock forage timer alive for a short post-arrival "
                                   + "pickup grace.");
            _repathDistance = config.Bind(
                "Performance", "ForagerMovingTargetRepathDistance", 2f,
                "XZ metres a normal forage Pickable must move from its last chase anchor before Solbero "
                + "is given a new movement destination.");
            _emberPickupGraceRange = config.Bind(
                "Performance", "ForagerFaderEmberForageTimerGraceRange", 6f,
                "3D metres a Fader Ember may drift after Solbero has already reached the normal 2.2m "
                + "Pickable pickup range and started the 1.1s Foraging timer. Inside this grace radius "
                + "the timer is allowed to finish instead of being reset by another chase. It does not let "
                + "settlers start picking from this distance.");

            // The types are looked up by name at runtime. TargetKind is needed only to match the
            // exact six-parameter GoTo overload.
            Type controller = AccessTools.TypeByName("Solbero.SettlerController");
            Type ai = AccessTools.TypeByName("Solbero.SettlerAI");
            Type forager = AccessTools.TypeByName("Solbero.Jobs.ForagerJob");
            Type workNs = AccessTools.TypeByName("Solbero.SettlerWork");
            Type targetKind = workNs?.GetNestedType("TargetKind",
                BindingFlags.Public | BindingFlags.NonPublic);

            if (controller == null || ai == null || forager == null || targetKind == null)
            {
                log.LogWarning("[FORAGE-MOVE] Required Solbero movement types were not found; "
                    + "moving-target tuning disabled.");
                return;
            }

            _targetField = AccessTools.Field(forager, "_target");
            _pickReadyAtField = AccessTools.Field(forager, "_pickReadyAt");
            MethodInfo walkToTarget = AccessTools.Method(forager, "WalkToTarget",
                new[] { controller, typeof(Vector3) });
            MethodInfo pickTick = AccessTools.Method(forager, "PickTick", new[] { controller });
            MethodInfo goTo = AccessTools.Method(controller, "GoTo",
                new[] { typeof(Vector3), typeof(float), typeof(bool), targetKind, typeof(string), typeof(string) });
            MethodInfo distance = AccessTools.Method(controller, "DistanceTo3D", new[] { typeof(Vector3) });

            // Every member is checked before any Harmony patch is applied, so the feature is
            // either fully installed or not installed at all.
            if (_targetField == null || _pickReadyAtField == null || walkToTarget == null
                || pickTick == null || goTo == null || distance == null)
            {
                log.LogWarning("[FORAGE-MOVE] Could not bind ForagerJob movement/forage-timer helpers; "
                    + "moving-target tuning disabled.");
                return;
            }

            harmony.Patch(walkToTarget,
                prefix: new HarmonyMethod(typeof(ForagerChaseTuning), nameof(WalkToTargetPrefix)));
            harmony.Patch(pickTick,
                prefix: new HarmonyMethod(typeof(ForagerChaseTuning), nameof(PickTickPrefix)),
                postfix: new HarmonyMethod(typeof(ForagerChaseTuning), nameof(PickTickPostfix)));
            harmony.Patch(goTo,
                prefix: new HarmonyMethod(typeof(ForagerChaseTuning), nameof(GoToPrefix)));
            harmony.Patch(distance,
                postfix: new HarmonyMethod(typeof(ForagerChaseTuning), nameof(DistanceTo3DPostfix)));
            VerboseLogBridge.LogVerbose(_log,
                $"[FORAGE-MOVE] Moving forage Pickables use a {_repathDistance.Value:0.0}m XZ chase anchor. "
                + $"Fader Embers still require stock {StockPickablePickupRange:0.0}m arrival; once their "
                + $"1.1s Foraging timer starts, that same timer may finish while the ember stays within "
                + $"{_emberPickupGraceRange.Value:0.0}m 3D instead of being reset by another chase. "
                + "Generic healthy-route reuse now handles duplicate normal-job MoveTo commands for "
                + "Foragers and every other ordinary role. Loose ItemDrops keep stock live-target movement.");
        }

        /// <summary>
        /// Both the plugin-wide switch and this feature's own entry must be on; each patch checks
        /// this on every call, so the config can change at runtime.
        /// </summary>
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value
                                  && _enabled != null && _enabled.Value;

        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static string PickableSharedName(Pickable pickable)
        {
            if (pickable == null || pickable.m_itemPrefab == null)
                return null;
            return pickable.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
        }

        private static bool IsFaderEmber(Pickable pickable)
        {
            return string.Equals(PickableSharedName(pickable), FaderEmberSharedName,
                                 System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// __0 is the settler and __1 is the live target position for this walk. The job's _target
        /// field must hold a Pickable; other targets, such as loose ItemDrops, are left alone.
        /// </summary>
        private static void WalkToTargetPrefix(object __instance, object __0, Vector3 __1)
        {
            if (!Active || __instance == null || __0 == null)
                return;
            Component settler = __0 as Component;
            if (settler == null)
                return;

            Pickable pickable = null;
            // If the field read fails, the prefix does nothing and the stock walk goes ahead
            // unchanged.
            try { pickable = _targetField.GetValue(__instance) as Pickable; }
            catch { return; }
            if (pickable == null)
                return;

            ChaseState state = States.GetValue(__0, _ => new ChaseState());
            int targetId = pickable.GetInstanceID();
            PrepareAnchor(state, targetId, __1, settler.transform.position,
                          StockPickablePickupRange,
                          Mathf.Max(0.5f, _repathDistance.Value),
                          refreshWhenReached: true);
            // Stamps the frame so that only a GoTo issued later in this same frame picks up the
            // anchor.
            state.LastPreparedFrame = Time.frameCount;
        }

        private static void PickTickPrefix(object __instance, object __0)
        {
            if (!Active || __instance == null || __0 == null)
                return;
            // The depth counts nested PickTick entries; the postfix clears the job and settler
            // only once the depth returns to zero.
            _pickTickContextDepth++;
            _pickTickContextJob = __instance;
            _pickTickContextSettler = __0;
        }

        private static void PickTickPostfix()
        {
            if (_pickTickContextDepth > 0)
                _pickTickContextDepth--;
            if (_pickTickContextDepth == 0)
            {
                _pickTickContextJob = null;
                _pickTickContextSettler = null;
            }
        }

        /// <summary>
        /// Example: repath is 2m, the anchor is at (0,0,0) and the target moves to (1.5,0,0). The
        /// 1.5m XZ shift is below 2, so the anchor stays, unless the settler is already within 1.4m
        /// of the anchor and more than 2.2m from the live target.
        /// </summary>
        private static void PrepareAnchor(ChaseState state,
                                          int targetId,
                                          Vector3 liveTarget,
                                          Vector3 settlerPosition,
                                          float pickupRange,
                                          float repathDistance,
                                          bool refreshWhenReached)
        {
            float now = Time.time;
            float repath = Mathf.Max(0.5f, repathDistance);
            // A new target, a stale state or a first use starts from the live position with no
            // distance test.
            if (!state.Valid || state.TargetId != targetId
                || now - state.LastPreparedAt > StateLifetimeSeconds)
            {
                state.TargetId = targetId;
                state.Anchor = liveTarget;
                state.Valid = true;
            }
            else
            {
                bool movedEnough = DistanceXZ(state.Anchor, liveTarget) >= repath;
                if (refreshWhenReached)
                {
                    float anchorDistance = DistanceXZ(settlerPosition, state.Anchor);
                    float liveDistance = DistanceXZ(settlerPosition, liveTarget);
                    // Refreshing on arrival stops a settler from standing at an old anchor while
                    // the target sits just beyond pickup range.
                    bool reachedAnchor = anchorDistance <= StockMoveStopDistance + 0.2f;
                    bool targetStillOutsidePickup = liveDistance > pickupRange;
                    movedEnough = movedEnough || (reachedAnchor && targetStillOutsidePickup);
                }

                if (movedEnough)
                    state.Anchor = liveTarget;
            }
            // Updated on every call, including the reset path, so the 10s lifetime runs from the
            // most recent prepare.
            state.LastPreparedAt = now;
        }

        /// <summary>
        /// __5 is GoTo's last string argument; only calls tagged "WalkToTarget" are redirected, and
        /// other movement requests keep their own destination.
        /// </summary>
        private static void GoToPrefix(object __instance, ref Vector3 __0, string __5)
        {
            if (!Active || __instance == null
                || !string.Equals(__5, "WalkToTarget", System.StringComparison.Ordinal))
            {
                return;
            }

            if (!States.TryGetValue(__instance, out ChaseState state) || !state.Valid)
                return;
            // A state prepared in an earlier frame is not applied, so an unrelated GoTo later on
            // cannot reuse an old anchor.
            if (state.LastPreparedFrame != Time.frameCount)
                return;

            __0 = state.Anchor;
        }

        /// <summary>
        /// This only acts inside PickTick, when the settler measuring the distance is the same one
        /// whose job set the context.
        /// </summary>
        private static void DistanceTo3DPostfix(object __instance, Vector3 __0, ref float __result)
        {
            if (!Active || __instance == null || _pickTickContextDepth <= 0
                || _pickTickContextSettler != __instance || _pickTickContextJob == null)
            {
                return;
            }

            Pickable pickable;
            float readyAt;
            try
            {
                pickable = _targetField.GetValue(_pickTickContextJob) as Pickable;
                // A non-positive _pickReadyAt is treated as no running forage timer, and the
                // distance is left unchanged.
                readyAt = (float)_pickReadyAtField.GetValue(_pickTickContextJob);
            }
            catch
            {
                return;
            }

            if (pickable == null || readyAt <= 0f || !IsFaderEmber(pickable))
                return;
            // Only a check aimed within 0.75m of the ember's current position counts, so other
            // distance checks made during PickTick keep their real values.
            if (Vector3.Distance(__0, pickable.transform.position) > 0.75f)
                return;

            // The grace radius is never smaller than 2.2m, and it falls back to 4m if the config
            // entry is unbound. Example: with a grace of 6m, a measured 4.0m is reported as 2.2m,
            // while 7.0m is returned as it is.
            float grace = Mathf.Max(StockPickablePickupRange,
                                     _emberPickupGraceRange != null
                                         ? _emberPickupGraceRange.Value
                                         : 4f);
            // Do not extend ordinary forage.  Inside this range the running
            // vanilla Pickable.Interact call sees playerDistance <= 2.2m.
            if (__result <= grace)
                __result = Mathf.Min(__result, StockPickablePickupRange);
        }
    }
}
