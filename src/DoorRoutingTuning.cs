/*
 * Harmony patches on a settler AI type, found by name, change how settlers handle doors. While a
 * route crosses an open persistent door, a prefix on WalkTheRoute replaces the step with a move
 * through the doorway centre, picked by scoring the route's door and nearby open persistent doors.
 * The matching postfix records each finished crossing per mover, and
 * RejectImmediateRecoveryBacktrack uses that record for 1.5 s to refuse recovery paths that go
 * straight back. After TryOpenDoor opens a shut door, prefixes on the BaseAI movement methods hold
 * the mover still until the door's colliders leave the body corridor or a clamped timeout passes.
 * Initialize must run first: it binds config, resolves the reflected members and installs only the
 * patches whose targets were found, and all later state lives in static dictionaries keyed by
 * GameObject instance ID.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Every member is static, so per-mover data is kept in dictionaries keyed by
    /// GameObject.GetInstanceID() and shared by all patched settler instances.
    /// </summary>
    internal static class DoorRoutingTuning
    {
        /// <summary>
        /// Carried from WalkTheRoutePrefix to WalkTheRoutePostfix through Harmony's __state;
        /// WasCrossing stays false unless the route was crossing a door when the step began, and
        /// the postfix does nothing in that case.
        /// </summary>
        private struct WalkRouteState
        {
            public bool WasCrossing;
            public Door Door;
            public Vector3 DoorPosition;
            /// <summary>
            /// The door's forward vector flattened to the ground plane and normalised, or
            /// Vector3.forward when the flattened vector is too short to normalise.
            /// </summary>
            public Vector3 DoorAxis;
        }

        /// <summary>
        /// Written by WalkTheRoutePostfix once a crossing has finished and read by
        /// RejectImmediateRecoveryBacktrack; each mover holds at most one entry, and a newer
        /// crossing overwrites it.
        /// </summary>
        private sealed class RecentDoorCrossing
        {
            public Vector3 DoorPosition;
            public Vector3 DoorAxis;
            /// <summary>
            /// +1 or -1: the side of the doorway plane, along DoorAxis, where the mover stood just
            /// after crossing.
            /// </summary>
            public float Side;
            /// <summary>
            /// Time.unscaledTime deadline; after it the entry is ignored and removed on the next
            /// lookup.
            /// </summary>
            public float Until;
            public string DoorName;
        }

        /// <summary>
        /// Entries expire lazily: nothing removes them until RejectImmediateRecoveryBacktrack looks
        /// one up after its deadline or from more than 6 m away.
        /// </summary>
        private static readonly Dictionary<int, RecentDoorCrossing> RecentDoorCrossings =
            new Dictionary<int, RecentDoorCrossing>();
        /// <summary>
        /// One buffer shared by every OverlapSphereNonAlloc call in TryGetDoorCenterCommit; hits
        /// past 24 colliders are dropped, and each slot is nulled after use so no collider stays
        /// referenced between calls.
        /// </summary>
        private static readonly Collider[] NearbyDoorColliders = new Collider[24];

        /// <summary>
        /// Set in Initialize; Active and DoorSettleActive test these for null, so patch code
        /// reached before binding treats the features as off.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _doorSettleEnabled;
        private static ConfigEntry<float> _doorSettleTimeout;
        private static ManualLogSource _log;

        /// <summary>
        /// Null until Initialize resolves it; when the type lookup fails, every other handle below
        /// also stays null and no patch is installed.
        /// </summary>
        private static Type _settlerAiType;
        private static FieldInfo _doorRouteField;
        private static FieldInfo _routeCrossingField;
        private static FieldInfo _routeDoorField;
        private static FieldInfo _stopDistanceField;
        private static FieldInfo _runField;
        private static FieldInfo _pathFailingField;
        private static FieldInfo _nextDoorTryField;
        private static MethodInfo _moveAndAvoidMethod;
        private static MethodInfo _moveTowardsMethod;
        private static MethodInfo _doorSearchMethod;
        private static MethodInfo _tryOpenDoorMethod;

        // Per-mover throttle for door centre-commit log lines.
        private static readonly Dictionary<int, float> DoorCenterCommitLogAfter = new Dictionary<int, float>();

        // Closed-door arrival pause. A shut door's animated leaf can still be
        // inside the body corridor for a few frames after it was opened, so
        // movement is held until the leaf clears or the timeout expires.
        private sealed class DoorSettleState
        {
            /// <summary>
            /// Door, position and flattened axis are copied from the TryOpenDoor attempt, and the
            /// position is what the 4.25 m leash in ShouldHoldForOpeningDoor measures against.
            /// </summary>
            public Door Door;
            public Vector3 DoorPosition;
            public Vector3 DoorAxis;
            public float OpenedAt;
            public float Until;
            public string DoorName;
            /// <summary>
            /// Every collider under the door, inactive ones included, captured once when the settle
            /// starts; null if that lookup threw.
            /// </summary>
            public Collider[] DoorColliders;
            public float BodyRadius;
            /// <summary>
            /// Clearance probes run at most every 0.04 s; between probes the cached CorridorBlocked
            /// value is returned.
            /// </summary>
            public float NextClearanceProbeAt;
            /// <summary>
            /// Starts true so the mover is treated as blocked until a probe finds the corridor
            /// clear.
            /// </summary>
            public bool CorridorBlocked;

            // Captured when the door is confirmed open. A hostile target that
            // appears later releases the wait.
            public bool CombatAtOpen;
        }

        /// <summary>
        /// Carried from TryOpenDoorPrefix to TryOpenDoorPostfix; WasShut is true only if the door
        /// did not read as open when the call began.
        /// </summary>
        private struct DoorOpenAttemptState
        {
            public bool WasShut;
            /// <summary>
            /// Whether Time.time had already reached the AI's _nextDoorTry value before TryOpenDoor
            /// ran.
            /// </summary>
            public bool InteractionDue;
            public Vector3 DoorPosition;
            public Vector3 DoorAxis;
        }

        /// <summary>
        /// One settle per mover; an entry is removed when ShouldHoldForOpeningDoor releases it, and
        /// otherwise only by PruneDoorSettles.
        /// </summary>
        private static readonly Dictionary<int, DoorSettleState> DoorSettles =
            new Dictionary<int, DoorSettleState>();
        /// <summary>
        /// Per-mover time before which settle log lines are suppressed; LogDoorSettle pushes it 3 s
        /// ahead.
        /// </summary>
        private static readonly Dictionary<int, float> DoorSettleLogAfter = new Dictionary<int, float>();

        /// <summary>
        /// Config is bound before the type lookup, so the entries exist even when the settler type
        /// is missing and the method returns early without patching anything.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind(
                "Movement",
                "OpenDoorCrossingFix",
                true,
                "Keep Solbero door routes aligned to the stationary doorway when a door is already open. A route that actually crosses an open persistent gateway is re-centred on that Door and committed straight through the frame instead of following a hinge-side NavMesh corner.");

            _doorSettleEnabled = config.Bind(
                "Movement",
                "DoorOpenClearanceWait",
                true,
                "After an Solbero settler opens a shut door, briefly hold movement until the animated door leaf has physically cleared the body corridor (or the timeout expires). Prevents the settler walking into a still-swinging door and being deflected the wrong way.");
            // The range is declared for the config UI; the value is clamped again to 0.4–2.5
            // wherever it is read.
            _doorSettleTimeout = config.Bind(
                "Movement",
                "DoorOpenClearanceTimeout",
                1.25f,
                new ConfigDescription(
                    "Maximum seconds to wait for an opening door leaf to physically clear before movement is released anyway. This is a safety timeout, not a fixed delay; a door that clears sooner resumes immediately.",
                    new AcceptableValueRange<float>(0.4f, 2.5f)));

            // A lookup by full type name; every later reflection call uses this type, which is why
            // a miss stops the method here.
            _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            if (_settlerAiType == null)
            {
                _log.LogWarning("[DOOR] Could not find Solbero.SettlerAI; open-door crossing fix disabled.");
                return;
            }

            _doorRouteField = AccessTools.Field(_settlerAiType, "_doorRoute");
            _stopDistanceField = AccessTools.Field(_settlerAiType, "_stopDistance");
            _runField = AccessTools.Field(_settlerAiType, "_run");
            _pathFailingField = AccessTools.Field(_settlerAiType, "_pathFailing");
            _nextDoorTryField = AccessTools.Field(_settlerAiType, "_nextDoorTry");

            // Crossing and Door are looked up on the declared type of _doorRoute, so they stay
            // null when that field is missing.
            Type doorRouteType = _doorRouteField != null ? _doorRouteField.FieldType : null;
            if (doorRouteType != null)
            {
                _routeCrossingField = AccessTools.Field(doorRouteType, "Crossing");
                _routeDoorField = AccessTools.Field(doorRouteType, "Door");
            }

            // Each lookup names an exact parameter list; a signature mismatch returns null, and
            // the checks below skip the matching patch.
            MethodInfo doorPortalNormals = AccessTools.Method(_settlerAiType, "DoorPortalNormals", new Type[] { typeof(Door) });
            MethodInfo walkTheRoute = AccessTools.Method(_settlerAiType, "WalkTheRoute", new Type[] { typeof(float), typeof(Vector3), typeof(float) });
            _moveAndAvoidMethod = AccessTools.Method(typeof(BaseAI), "MoveAndAvoid", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            _moveTowardsMethod = AccessTools.Method(typeof(BaseAI), "MoveTowards", new Type[] { typeof(Vector3), typeof(bool) });
            _doorSearchMethod = AccessTools.Method(_settlerAiType, "TryBeginDoorRoute", Type.EmptyTypes);
            _tryOpenDoorMethod = AccessTools.Method(_settlerAiType, "TryOpenDoor", new Type[] { typeof(Door) });

            // This suppresses the old door candidate/radius search itself, not
            // the persistent Doorway link.
            if (_doorSearchMethod != null)
            {
                // High priority places this prefix ahead of normal-priority prefixes, so the
                // original search is skipped before they run.
                harmony.Patch(_doorSearchMethod,
                    prefix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(LegacyDoorSearchPrefix), BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.High });
                VerboseLogBridge.LogVerbose(_log,
                    "[DOOR-SEARCH-OFF] Bound Solbero.SettlerAI.TryBeginDoorRoute(); while persistent Frith doorway nav links are active, Solbero's old door radius/candidate search is skipped and movement falls straight through to ordinary recovery/pathing.");
            }
            else
            {
                _log.LogWarning("[DOOR-SEARCH-OFF] Could not bind Solbero.SettlerAI.TryBeginDoorRoute(); persistent doorway links remain active but the stock door search could not be suppressed.");
            }

            if (doorPortalNormals != null)
            {
                harmony.Patch(doorPortalNormals,
                    postfix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(DoorPortalNormalsPostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            else
            {
                _log.LogWarning("[DOOR] Could not bind SettlerAI.DoorPortalNormals(Door); open-door frame-axis fix unavailable.");
            }

            // The prefix and the postfix read all of these by reflection, and the postfix does so
            // without null checks, so it relies on this guard; _pathFailingField is left out
            // because each use tests it for null.
            if (walkTheRoute != null &&
                _doorRouteField != null &&
                _routeCrossingField != null &&
                _routeDoorField != null &&
                _stopDistanceField != null &&
                _runField != null &&
                _moveAndAvoidMethod != null &&
                _moveTowardsMethod != null)
            {
                harmony.Patch(walkTheRoute,
                    prefix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(WalkTheRoutePrefix), BindingFlags.NonPublic | BindingFlags.Static)),
                    postfix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(WalkTheRoutePostfix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            else
            {
                _log.LogWarning("[DOOR] Could not bind the complete open-door crossing steering surface; frame-axis fix can still run.");
            }

            // Installed whether or not the WalkTheRoute patch bound, so the clearance wait can run
            // on its own.
            InstallDoorSettleHooks(harmony);

            VerboseLogBridge.LogVerbose(_log,
                "[DOOR] Open-door routing fix enabled: already-open doors use the stationary frame axis; when an ordinary/recovery route actually crosses an open persistent gateway, movement recentres on that Door and commits straight through its portal at walking speed instead of following a hinge-side corner.");
            if (_doorSettleEnabled != null && _doorSettleEnabled.Value)
                VerboseLogBridge.LogVerbose(_log,
                    "[DOOR-SETTLE] Shut-door opening now waits for the animated leaf to physically clear the resident body corridor, with a " +
                    _doorSettleTimeout.Value.ToString("0.00") + "s safety timeout. This intentional wait does not count as stuck/repath time.");
            VerboseLogBridge.LogVerbose(_log,
                "[DOOR-COMMIT] After a confirmed door crossing, an immediate physical recovery route that crosses back through the same threshold is suppressed for 1.5s so the resumed destination gets control first.");
        }

        /// <summary>
        /// False until Initialize has bound _enabled; it also follows the plugin-wide switch, so
        /// turning either off makes every patch fall through to the original code.
        /// </summary>
        private static bool Active
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// Reads the door's shared integer state from its ZDO; any non-zero value counts as open,
        /// and a missing or invalid ZNetView counts as shut.
        /// </summary>
        private static bool DoorIsOpen(Door door)
        {
            if (door == null) return false;
            ZNetView zNetView = door.GetComponent<ZNetView>();
            if (zNetView == null || !zNetView.IsValid()) return false;
            ZDO zdo = zNetView.GetZDO();
            return zdo != null && zdo.GetInt(ZDOVars.s_state, 0) != 0;
        }

        /// <summary>
        /// When the persistent link layer reports that it replaces the legacy search, returning
        /// false skips TryBeginDoorRoute and __result false tells its caller that no door route
        /// began.
        /// </summary>
        private static bool LegacyDoorSearchPrefix(object __instance, ref bool __result)
        {
            if (!Active || !PersistentGatewayLinksTuning.ReplacesLegacyDoorSearch)
                return true;
            // Replacement state: a persistent doorway link owns the threshold,
            // so the stock radius/candidate door search is bypassed.
            __result = false;
            return false;
        }

        /// <summary>
        /// For an open door only, the original normals are replaced by one flattened forward axis;
        /// shut doors and a null door keep the original result.
        /// </summary>
        private static void DoorPortalNormalsPostfix(Door __0, ref IEnumerable<Vector3> __result)
        {
            if (!Active) return;
            if (!DoorIsOpen(__0)) return;

            // An open door's visual panel is displaced to one side of its pivot,
            // so the door object's forward axis is the stationary doorway plane;
            // the panel's world position is a transient animation detail.
            Vector3 stableDoorwayAxis = __0.transform.forward;
            stableDoorwayAxis.y = 0f;
            // A squared length under 0.01 means the horizontal part is under 0.1 m, too short to
            // normalise well, so the original normals are kept.
            if (stableDoorwayAxis.sqrMagnitude < 0.01f) return;
            stableDoorwayAxis.Normalize();
            __result = new Vector3[] { stableDoorwayAxis };
        }

        // Patch Solbero.SettlerAI.WalkTheRoute(dt, target, stopDistance).
        //
        // When the walk crosses an open persistent door, steer through the
        // stationary doorway centre instead of the route's corner.
        private static bool WalkTheRoutePrefix(object __instance, float __0, Vector3 __1, float __2, out WalkRouteState __state)
        {
            // Set before every early return so the postfix always sees WasCrossing false unless a
            // crossing was recorded below.
            __state = new WalkRouteState();
            if (!Active || __instance == null || _moveAndAvoidMethod == null) return true;

            try
            {
                // A cast failure here throws into the catch below, which lets the original
                // WalkTheRoute run.
                float stopDistance = _stopDistanceField != null ? (float)_stopDistanceField.GetValue(__instance) : 0.4f;
                // Short walks are left alone: with _stopDistance 0.3 and a requested stop of 0.4,
                // 0.4 <= max(0.3, 0.4) and the original runs unchanged.
                if (__2 <= Mathf.Max(stopDistance, 0.4f)) return true;

                object route = _doorRouteField != null ? _doorRouteField.GetValue(__instance) : null;
                bool crossing = false;
                Door crossingDoor = null;
                if (route != null && _routeCrossingField != null && _routeDoorField != null)
                {
                    // Unboxes the route's Crossing flag; the door is read only while a crossing is
                    // in progress.
                    crossing = (bool)_routeCrossingField.GetValue(route);
                    if (crossing) crossingDoor = _routeDoorField.GetValue(route) as Door;
                }

                if (crossing && crossingDoor != null)
                {
                    Vector3 axis = crossingDoor.transform.forward;
                    axis.y = 0f;
                    if (axis.sqrMagnitude < 0.01f) axis = Vector3.forward;
                    else axis.Normalize();

                    // Remember the crossing door so the postfix can record the
                    // completed crossing.
                    __state = new WalkRouteState
                    {
                        WasCrossing = true,
                        Door = crossingDoor,
                        DoorPosition = crossingDoor.transform.position,
                        DoorAxis = axis,
                    };
                }

                // The AI must be a Component to read its position; otherwise the original walk
                // runs.
                Component moverComponent = __instance as Component;
                if (moverComponent != null)
                {
                    Door centeredDoor;
                    Vector3 commitTarget;
                    bool straightThrough;
                    // The route's own door is offered as the explicit candidate only while the
                    // route is crossing it; nearby doors are scored either way.
                    if (TryGetDoorCenterCommit(moverComponent, __1, crossing ? crossingDoor : null, out centeredDoor, out commitTarget, out straightThrough))
                    {
                        // Cleared while steering through a doorway, so that step is not also
                        // flagged as a failing path.
                        if (_pathFailingField != null) _pathFailingField.SetValue(__instance, false);
                        Vector3 delta = commitTarget - moverComponent.transform.position;
                        delta.y = 0f;
                        // Within 1 cm horizontally no move call is made, yet the original walk is
                        // still skipped this frame because the method returns false below.
                        if (delta.sqrMagnitude > 0.0001f)
                        {
                            // A straight commit steers by direction with MoveTowards; a re-centre
                            // approach uses MoveAndAvoid toward the point with a 0.18 m stop
                            // distance.
                            if (straightThrough)
                                _moveTowardsMethod.Invoke(__instance, new object[] { delta.normalized, false });
                            else
                                _moveAndAvoidMethod.Invoke(__instance, new object[] { __0, commitTarget, 0.18f, false });
                        }
                        LogDoorCenterCommit(__instance, centeredDoor, commitTarget, straightThrough);
                        // Skips the original WalkTheRoute; Harmony still runs the postfix, which
                        // compares the route state against __state.
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                // Any reflection or cast failure falls back to the original walk.
                return true;
            }
        }

        /// <summary>
        /// Scores the explicit door, then each door found within 3.6 m of the mover, keeping the
        /// lowest score from ConsiderDoorForCenterCommit, and turns the winner into a target point
        /// on one side of its doorway.
        /// </summary>
        private static bool TryGetDoorCenterCommit(Component mover, Vector3 routeTarget, Door explicitDoor, out Door door, out Vector3 commitTarget, out bool straightThrough)
        {
            door = null;
            commitTarget = routeTarget;
            straightThrough = false;
            if (mover == null) return false;

            Vector3 start = mover.transform.position;
            start.y = 0f;
            Vector3 target = routeTarget;
            target.y = 0f;
            Vector3 motion = target - start;
            // A route target within 0.1 m horizontally gives no direction to judge a crossing, so
            // no commit is made.
            if (motion.sqrMagnitude < 0.01f) return false;

            Door bestDoor = null;
            Vector3 bestCenter = default(Vector3);
            Vector3 bestAxis = default(Vector3);
            Vector3 bestTangent = default(Vector3);
            float bestHalfWidth = 0f;
            float bestCurrentSide = 0f;
            float bestTargetSide = 0f;
            // Starts at float.MaxValue so the first candidate that passes every filter becomes the
            // best.
            float bestScore = float.MaxValue;

            if (explicitDoor != null)
                ConsiderDoorForCenterCommit(mover, routeTarget, explicitDoor, ref bestDoor, ref bestCenter, ref bestAxis, ref bestTangent, ref bestHalfWidth, ref bestCurrentSide, ref bestTargetSide, ref bestScore);

            // Also consider other open persistent doors near the mover.
            int doorCount = 0;
            try
            {
                // All layers are queried and triggers ignored; an exception leaves the count at
                // zero so only the explicit door counts.
                doorCount = Physics.OverlapSphereNonAlloc(mover.transform.position, 3.6f,
                    NearbyDoorColliders, ~0, QueryTriggerInteraction.Ignore);
            }
            catch
            {
                doorCount = 0;
            }
            // The Min keeps the loop inside the 24-slot buffer.
            int resultCount = Mathf.Min(doorCount, NearbyDoorColliders.Length);
            for (int i = 0; i < resultCount; i++)
            {
                Collider near = NearbyDoorColliders[i];
                // Each slot is nulled as it is read, so the buffer holds no references after this
                // call.
                NearbyDoorColliders[i] = null;
                if (near == null) continue;
                // A door with several colliders is found and scored more than once; the strict
                // score check keeps the first of equal scores.
                Door candidate = near.GetComponentInParent<Door>();
                // The explicit door was already scored above and is skipped here.
                if (candidate == null || candidate == explicitDoor) continue;
                ConsiderDoorForCenterCommit(mover, routeTarget, candidate, ref bestDoor, ref bestCenter, ref bestAxis, ref bestTangent,
                    ref bestHalfWidth, ref bestCurrentSide, ref bestTargetSide, ref bestScore);
            }
            for (int i = resultCount; i < NearbyDoorColliders.Length; i++)
                NearbyDoorColliders[i] = null;

            if (bestDoor == null) return false;

            // ConsiderDoorForCenterCommit stores only currentSide values of magnitude 0.08 or
            // more, so side comes out as the sign of the mover's offset along the door axis.
            float side = Mathf.Abs(bestCurrentSide) >= 0.08f
                ? Mathf.Sign(bestCurrentSide)
                : Mathf.Abs(bestTargetSide) >= 0.08f
                    ? -Mathf.Sign(bestTargetSide)
                    : 1f;
            Vector3 currentToCenter = mover.transform.position - bestCenter;
            currentToCenter.y = 0f;
            // Splits the mover's flat offset from the doorway centre into distance across the
            // plane (axis) and distance along the mouth (tangent).
            float currentAlongAxis = Vector3.Dot(currentToCenter, bestAxis);
            float currentAlongTangent = Vector3.Dot(currentToCenter, bestTangent);

            // A mover well off to the side of the mouth and away from the
            // threshold is first re-centred in front of the doorway.
            if (Mathf.Abs(currentAlongTangent) > 0.24f && Mathf.Abs(currentAlongAxis) > 0.38f)
            {
                // Example: side +1 gives a point 0.78 m in front of the centre on the mover's own
                // side, which MoveAndAvoid approaches before the crossing.
                commitTarget = bestCenter + bestAxis * (side * 0.78f);
                straightThrough = false;
            }
            else
            {
                // Commit to a point 1.35m beyond the doorway centre.
                commitTarget = bestCenter - bestAxis * (side * 1.35f);
                // Example: the mover at 1.0 m along the axis and 0.1 m along the tangent fails the
                // 0.24 m tangent test, so the target is 1.35 m past the centre on the far side,
                // reached by direction only.
                straightThrough = true;
            }
            door = bestDoor;
            return true;
        }

        /// <summary>
        /// Accepts only an open persistent door with known doorway geometry whose plane lies
        /// between mover and route target, where the straight segment passes within tolerance of
        /// the doorway centre and the door is at most 3.8 m away; it overwrites the best values
        /// only on a strictly lower score.
        /// </summary>
        private static void ConsiderDoorForCenterCommit(Component mover, Vector3 routeTarget, Door candidate,
            ref Door bestDoor, ref Vector3 bestCenter, ref Vector3 bestAxis, ref Vector3 bestTangent,
            ref float bestHalfWidth, ref float bestCurrentSide, ref float bestTargetSide, ref float bestScore)
        {
            if (candidate == null || !DoorIsOpen(candidate) || !PersistentGatewayLinksTuning.IsPersistentDoor(candidate))
                return;
            Vector3 center;
            Vector3 axis;
            Vector3 tangent;
            float halfWidth;
            if (!PersistentGatewayLinksTuning.TryGetDoorwayGeometry(candidate, out center, out axis, out tangent, out halfWidth))
                return;

            Vector3 start = mover.transform.position;
            Vector3 target = routeTarget;
            // Both ends are levelled to the doorway centre's height, so only horizontal offsets
            // count.
            start.y = center.y;
            target.y = center.y;
            Vector3 fromCenter = start - center;
            Vector3 toTargetFromCenter = target - center;
            // Signed distances across the doorway plane; opposite signs mean the segment crosses
            // it.
            float currentSide = Vector3.Dot(fromCenter, axis);
            float targetSide = Vector3.Dot(toTargetFromCenter, axis);
            // A mover standing on the centreline counts as being on the side
            // opposite the target.
            if (Mathf.Abs(currentSide) < 0.08f)
                currentSide = -Mathf.Sign(targetSide == 0f ? 1f : targetSide) * 0.08f;

            // Only routes whose target lies on the other side of the threshold.
            if (Mathf.Abs(targetSide) < 0.08f ||
                Mathf.Sign(currentSide) == Mathf.Sign(targetSide))
                return;

            float denom = currentSide - targetSide;
            if (Mathf.Abs(denom) < 0.001f) return;
            // The fraction of the segment at which it meets the plane: currentSide 1.0 and
            // targetSide -3.0 give denom 4 and crossT 0.25, a quarter of the way from mover to
            // target.
            float crossT = currentSide / denom;
            if (crossT < -0.05f || crossT > 1.05f) return;

            Vector3 segmentPoint = Vector3.Lerp(start, target, Mathf.Clamp01(crossT));
            // How far along the mouth, from the doorway centre, the segment passes through the
            // plane.
            float threshold = Mathf.Abs(Vector3.Dot(segmentPoint - center, tangent));
            // Tight tolerance: this branch must describe the walk actually
            // crossing the stationary frame.
            float thresholdTolerance = Mathf.Max(0.55f, halfWidth + 0.2f);
            if (threshold > thresholdTolerance) return;

            // Prefer a door close to the mover and close to the crossing point.
            Vector3 fromMover = center - start;
            fromMover.y = 0f;
            float distance = fromMover.magnitude;
            if (distance > 3.8f) return;
            // Lateral miss counts four times as much as distance: threshold 0.1 and distance 2
            // give 2.4, while threshold 0.5 at 1 m gives 3.0.
            float score = threshold * 4f + distance;
            // Equal scores keep the earlier candidate, so the explicit door, scored first, wins
            // ties.
            if (score >= bestScore) return;

            bestScore = score;
            bestDoor = candidate;
            bestCenter = center;
            bestAxis = axis;
            bestTangent = tangent;
            bestHalfWidth = halfWidth;
            bestCurrentSide = currentSide;
            bestTargetSide = targetSide;
        }

        /// <summary>
        /// Logs a centre commit at most once per 2 s of unscaled time per mover.
        /// </summary>
        private static void LogDoorCenterCommit(object ai, Door door, Vector3 target, bool straightThrough)
        {
            if (_log == null || ai == null || door == null) return;
            Component c = ai as Component;
            if (c == null) return;
            int id = c.gameObject.GetInstanceID();
            float now = Time.unscaledTime;
            float after;
            if (DoorCenterCommitLogAfter.TryGetValue(id, out after) && now < after) return;
            DoorCenterCommitLogAfter[id] = now + 2f;
            VerboseLogBridge.LogVerbose(_log,
                "[DOOR-CENTER] " + c.gameObject.name + (straightThrough ? " committed straight through " : " re-centred before ") + door.gameObject.name +
                " toward (" + target.x.ToString("0.00") + "," + target.y.ToString("0.00") + "," + target.z.ToString("0.00") + ").");
        }

        /// <summary>
        /// Drives the mover through the centre of a specific open persistent
        /// door, re-centring in front of it first when the mover is well off to
        /// the side. Returns false when the door does not apply or no movement
        /// is needed.
        /// </summary>
        internal static bool TryDriveSpecificOpenPersistentDoorCenter(object aiObject, float dt, Door door, float startingSide)
        {
            if (!Active || aiObject == null || door == null || _moveAndAvoidMethod == null || _moveTowardsMethod == null ||
                !DoorIsOpen(door) || !PersistentGatewayLinksTuning.IsPersistentDoor(door))
                return false;
            try
            {
                Component c = aiObject as Component;
                Vector3 center, axis, tangent;
                float halfWidth;
                if (c == null || !PersistentGatewayLinksTuning.TryGetDoorwayGeometry(door, out center, out axis, out tangent, out halfWidth))
                    return false;
                Vector3 fromCenter = c.transform.position - center;
                fromCenter.y = 0f;
                float mouthDistance = Vector3.Dot(fromCenter, tangent);
                float axisDistance = Vector3.Dot(fromCenter, axis);

                // A non-zero startingSide fixes the side by its sign; otherwise the mover's own
                // side is used once it is at least 0.05 m off the plane, else +1.
                float side = startingSide == 0f
                    ? (Mathf.Abs(axisDistance) >= 0.05f
                        ? Mathf.Sign(axisDistance) : 1f)
                    : Mathf.Sign(startingSide);
                // Do not pull a just-exited crossing back across its start.
                if (Mathf.Abs(axisDistance) > 0.65f && Mathf.Sign(axisDistance) != side) return false;

                Vector3 target;
                bool straight;
                // Same re-centre and commit geometry as TryGetDoorCenterCommit, but the side comes
                // from the caller's startingSide.
                if (Mathf.Abs(mouthDistance) > 0.24f && Mathf.Abs(axisDistance) > 0.38f)
                {
                    target = center + axis * (side * 0.78f);
                    straight = false;
                }
                else
                {
                    // Commit to a point past the doorway centre.
                    target = center - axis * (side * 1.35f);
                    straight = true;
                }
                // Cleared before the 1 cm check, so it is also cleared when the method then
                // returns false.
                if (_pathFailingField != null) _pathFailingField.SetValue(aiObject, false);
                Vector3 delta = target - c.transform.position;
                delta.y = 0f;
                if (delta.sqrMagnitude <= 0.0001f) return false;
                if (straight)
                    _moveTowardsMethod.Invoke(aiObject, new object[] { delta.normalized, false });
                else
                    _moveAndAvoidMethod.Invoke(aiObject, new object[] { dt, target, 0.18f, false });
                LogDoorCenterCommit(aiObject, door, target, straight);
                return true;
            }
            catch
            {
                // Any reflection failure reports that the door was not driven, letting the caller
                // use its own movement.
                return false;
            }
        }

        /// <summary>
        /// Runs after the original WalkTheRoute or after the prefix skipped it; once the route is
        /// no longer crossing the recorded door, it stores which side of that door the mover ended
        /// on.
        /// </summary>
        private static void WalkTheRoutePostfix(object __instance, WalkRouteState __state)
        {
            if (!Active || !__state.WasCrossing || __instance == null) return;

            try
            {
                object route = _doorRouteField.GetValue(__instance);
                bool stillCrossing = false;
                Door stillDoor = null;
                if (route != null)
                {
                    stillCrossing = (bool)_routeCrossingField.GetValue(route);
                    stillDoor = _routeDoorField.GetValue(route) as Door;
                }

                // Same crossing still in progress - nothing to remember yet.
                if (stillCrossing && stillDoor == __state.Door) return;

                Component moverComponent = __instance as Component;
                if (moverComponent == null) return;
                Vector3 here = moverComponent.transform.position - __state.DoorPosition;
                here.y = 0f;
                // 25 is 5 m squared; the distance is measured on the ground plane from the door
                // position saved before the step.
                if (here.sqrMagnitude > 25f) return; // made it well away; no memory needed

                float along = Vector3.Dot(here, __state.DoorAxis);
                // Within 0.15 m of the plane the side is unclear, so nothing is stored and a later
                // call may record it.
                if (Mathf.Abs(along) < 0.15f) return;

                int id = moverComponent.gameObject.GetInstanceID();
                // Replaces any earlier entry for this mover; it lasts 1.5 s of unscaled time.
                RecentDoorCrossings[id] = new RecentDoorCrossing
                {
                    DoorPosition = __state.DoorPosition,
                    DoorAxis = __state.DoorAxis,
                    Side = Mathf.Sign(along),
                    Until = Time.unscaledTime + 1.5f,
                    DoorName = __state.Door != null ? __state.Door.gameObject.name : "door",
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// TryOpenDoor gets a high-priority prefix and a Priority.Last postfix, so the postfix sees
        /// the result after other postfixes; then each BaseAI movement entry point gets a
        /// high-priority hold prefix.
        /// </summary>
        private static void InstallDoorSettleHooks(Harmony harmony)
        {
            if (_tryOpenDoorMethod == null)
            {
                _log.LogWarning("[DOOR-SETTLE] Could not bind SettlerAI.TryOpenDoor(Door); physical door-open clearance wait unavailable.");
                return;
            }

            harmony.Patch(
                _tryOpenDoorMethod,
                prefix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(TryOpenDoorPrefix), BindingFlags.NonPublic | BindingFlags.Static))
                { priority = Priority.High },
                postfix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(TryOpenDoorPostfix), BindingFlags.NonPublic | BindingFlags.Static))
                { priority = Priority.Last });

            MethodInfo moveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            MethodInfo moveAndAvoidMethod = AccessTools.Method(typeof(BaseAI), "MoveAndAvoid", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            MethodInfo moveTowardsMethod = AccessTools.Method(typeof(BaseAI), "MoveTowards", new[] { typeof(Vector3), typeof(bool) });

            // MoveTo gets the prefix that also sets __result false; MoveAndAvoid and MoveTowards
            // share one that leaves __result untouched.
            if (moveToMethod != null)
                harmony.Patch(moveToMethod,
                    prefix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(BaseAiMoveToDoorSettlePrefix), BindingFlags.NonPublic | BindingFlags.Static))
                    { priority = Priority.High });
            if (moveAndAvoidMethod != null)
                harmony.Patch(moveAndAvoidMethod,
                    prefix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(BaseAiMoveDoorSettlePrefix), BindingFlags.NonPublic | BindingFlags.Static))
                    { priority = Priority.High });
            if (moveTowardsMethod != null)
                harmony.Patch(moveTowardsMethod,
                    prefix: new HarmonyMethod(typeof(DoorRoutingTuning).GetMethod(nameof(BaseAiMoveDoorSettlePrefix), BindingFlags.NonPublic | BindingFlags.Static))
                    { priority = Priority.High });
            // Only MoveTo and MoveAndAvoid are checked for this warning; a missing MoveTowards is
            // silent.
            if (moveToMethod == null || moveAndAvoidMethod == null)
                _log.LogWarning("[DOOR-SETTLE] BaseAI movement bindings incomplete; door-open state is detected but same-frame movement suppression may be incomplete.");
        }

        /// <summary>
        /// Records whether the door was shut and its pose before TryOpenDoor runs; a door already
        /// open leaves WasShut false, so the postfix starts no settle.
        /// </summary>
        private static void TryOpenDoorPrefix(object __instance, Door __0, out DoorOpenAttemptState __state)
        {
            __state = new DoorOpenAttemptState();
            if (!DoorSettleActive || __instance == null || __0 == null) return;
            if (DoorIsOpen(__0)) return;
            bool interactionDue = false;
            if (_nextDoorTryField != null)
            {
                // A cast failure counts as not due.
                try { interactionDue = Time.time >= (float)_nextDoorTryField.GetValue(__instance); }
                catch { interactionDue = false; }
            }
            Vector3 axis = __0.transform.forward;
            axis.y = 0f;
            if (axis.sqrMagnitude < 0.01f) axis = Vector3.forward;
            else axis.Normalize();
            __state = new DoorOpenAttemptState
            {
                WasShut = true,
                InteractionDue = interactionDue,
                DoorPosition = __0.transform.position,
                DoorAxis = axis,
            };
        }

        /// <summary>
        /// Starts a settle only when the door was shut, TryOpenDoor returned true, and either the
        /// door-try timer was due beforehand or the door now reads open; a new settle replaces any
        /// existing one for the mover.
        /// </summary>
        private static void TryOpenDoorPostfix(object __instance, Door __0, bool __result, DoorOpenAttemptState __state)
        {
            if (!DoorSettleActive || !__state.WasShut || !__result || __instance == null || __0 == null) return;
            if (!__state.InteractionDue && !DoorIsOpen(__0)) return;
            Component c = __instance as Component;
            if (c == null) return;
            int id = c.gameObject.GetInstanceID();
            float now = Time.unscaledTime;
            // Clamped again to 0.4–2.5 s whatever the config holds.
            float timeout = Mathf.Clamp(_doorSettleTimeout.Value, 0.4f, 2.5f);
            DoorSettles[id] = new DoorSettleState
            {
                Door = __0,
                DoorPosition = __state.DoorPosition,
                DoorAxis = __state.DoorAxis,
                OpenedAt = now,
                Until = now + timeout,
                DoorName = __0.gameObject.name,
                DoorColliders = SafeDoorColliders(__0),
                BodyRadius = ResidentBodyRadius(c),
                NextClearanceProbeAt = 0f,
                CorridorBlocked = true,
                CombatAtOpen = NormalJobRecoveryTuning.HasHostileTarget(__instance),
            };
            NormalJobRecoveryTuning.PauseWatchdog(__instance);
            // Pruning runs only here, when a settle is added, and only once the table is large.
            PruneDoorSettles(now);
        }

        /// <summary>
        /// While holding, MoveTo is skipped and reports false to its caller.
        /// </summary>
        private static bool BaseAiMoveToDoorSettlePrefix(BaseAI __instance, ref bool __result)
        {
            if (!ShouldHoldForOpeningDoor(__instance)) return true;
            HoldStill(__instance);
            __result = false;
            return false;
        }

        private static bool BaseAiMoveDoorSettlePrefix(BaseAI __instance)
        {
            if (!ShouldHoldForOpeningDoor(__instance)) return true;
            HoldStill(__instance);
            return false;
        }

        /// <summary>
        /// Release checks run in order: a hostile target that appeared after opening, a destroyed
        /// door or a mover more than 4.25 m from the recorded door position, a clear corridor once
        /// 0.08 s have passed, then the timeout; each release removes the entry, and otherwise the
        /// mover is held.
        /// </summary>
        private static bool ShouldHoldForOpeningDoor(BaseAI ai)
        {
            if (!DoorSettleActive || ai == null || _settlerAiType == null || !_settlerAiType.IsInstanceOfType(ai)) return false;
            Component c = ai as Component;
            if (c == null) return false;
            int id = c.gameObject.GetInstanceID();
            DoorSettleState state;
            if (!DoorSettles.TryGetValue(id, out state) || state == null) return false;
            float now = Time.unscaledTime;
            // A target present at opening time does not release the wait; only one that appeared
            // after it does.
            if (NormalJobRecoveryTuning.HasHostileTarget(ai) && !state.CombatAtOpen)
            {
                DoorSettles.Remove(id);
                return false;
            }
            // Covers a door destroyed since the settle began, which Unity's null check reports as
            // null.
            if (state.Door == null || Vector3.Distance(c.transform.position, state.DoorPosition) > 4.25f)
            {
                DoorSettles.Remove(id);
                return false;
            }
            float age = now - state.OpenedAt;
            // Give the door a brief moment before judging whether the leaf has
            // cleared the body corridor.
            if (age >= 0.08f && DoorBodyCorridorClear(c, state))
            {
                DoorSettles.Remove(id);
                if (age >= 0.1f)
                    LogDoorSettle(id, "[DOOR-SETTLE] " + c.gameObject.name + " resumed through " + state.DoorName + " after the moving leaf cleared (" + age.ToString("0.00") + "s).");
                return false;
            }
            // Checked after clearance, so a corridor that clears exactly at the deadline is logged
            // as cleared rather than as timed out.
            if (now >= state.Until)
            {
                DoorSettles.Remove(id);
                LogDoorSettle(id, "[DOOR-SETTLE] " + c.gameObject.name + " released the wait at " + state.DoorName + " after the " +
                    Mathf.Clamp(_doorSettleTimeout.Value, 0.4f, 2.5f).ToString("0.00") +
                    "s safety timeout; the centred doorway commit will finish the crossing.");
                return false;
            }
            NormalJobRecoveryTuning.PauseWatchdog(ai);
            return true;
        }

        /// <summary>
        /// Returns true when the door's own solid colliders are away from a set of probe points on
        /// the door's axis, probing at most every 0.04 s; without colliders it treats the first 0.3
        /// s after opening as blocked.
        /// </summary>
        private static bool DoorBodyCorridorClear(Component mover, DoorSettleState state)
        {
            if (mover == null || state == null || state.Door == null) return true;
            float now = Time.unscaledTime;
            if (now < state.NextClearanceProbeAt) return !state.CorridorBlocked;
            state.NextClearanceProbeAt = now + 0.04f;

            Collider[] doorColliders = state.DoorColliders;
            if (doorColliders == null || doorColliders.Length == 0)
            {
                state.CorridorBlocked = now - state.OpenedAt < 0.3f;
                return !state.CorridorBlocked;
            }

            // Probe nine points along the door axis at three heights; any solid
            // collider of this door within the body radius of a probe point
            // blocks the corridor.
            float residentRadius = state.BodyRadius + 0.06f;
            float residentRadiusSqr = residentRadius * residentRadius;
            float baseY = mover.transform.position.y;
            // side runs from -4 to 4, giving nine points 0.22 m apart, up to 0.88 m either side of
            // the door position along its axis.
            for (int side = -4; side <= 4; side++)
            {
                Vector3 test = state.DoorPosition + state.DoorAxis * (side * 0.22f);
                for (int height = 0; height < 3; height++)
                {
                    // Heights of 0.55, 0.95 and 1.35 m above the mover's feet, so 27 probe points
                    // are tested against each collider.
                    test.y = baseY + (height == 1 ? 0.95f : (height == 0 ? 0.55f : 1.35f));
                    for (int i = 0; i < doorColliders.Length; i++)
                    {
                        Collider collider = doorColliders[i];
                        if (collider == null || !collider.enabled || collider.isTrigger) continue;
                        // Skips colliders that belong to a different Door nested under this one.
                        if (collider.GetComponentInParent<Door>() != state.Door) continue;
                        Vector3 closest;
                        // A collider whose ClosestPoint call throws is skipped rather than counted
                        // as blocking.
                        try { closest = collider.ClosestPoint(test); }
                        catch { continue; }
                        // The first hit ends the probe, stores blocked and returns false.
                        if ((closest - test).sqrMagnitude < residentRadiusSqr)
                        {
                            state.CorridorBlocked = true;
                            return false;
                        }
                    }
                }
            }
            state.CorridorBlocked = false;
            return true;
        }

        /// <summary>
        /// Includes inactive children; null on failure makes DoorBodyCorridorClear use its 0.3 s
        /// time-only rule.
        /// </summary>
        private static Collider[] SafeDoorColliders(Door door)
        {
            if (door == null) return null;
            try { return door.GetComponentsInChildren<Collider>(true); }
            catch { return null; }
        }

        private static float ResidentBodyRadius(Component mover)
        {
            // Start from a 0.34m baseline, grow to the widest scaled solid
            // capsule and clamp to a sane range.
            float radius = 0.34f;
            try
            {
                CapsuleCollider[] capsules = mover.GetComponentsInChildren<CapsuleCollider>(true);
                if (capsules != null)
                {
                    for (int i = 0; i < capsules.Length; i++)
                    {
                        CapsuleCollider capsule = capsules[i];
                        if (capsule == null || capsule.isTrigger) continue;
                        Vector3 scale = capsule.transform.lossyScale;
                        // The larger horizontal scale is used: capsule radius 0.3 with lossyScale
                        // x 1.2 gives 0.36, which beats the 0.34 baseline.
                        float scaleAxis = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                        radius = Mathf.Max(radius, capsule.radius * scaleAxis);
                    }
                }
            }
            catch
            {
            }
            // Clamped to 0.24–0.58 m, so a capsule of radius 0.8 yields 0.58.
            return Mathf.Clamp(radius, 0.24f, 0.58f);
        }

        /// <summary>
        /// Zeroes the Character's move direction; StopMoving is used only when there is no
        /// Character or the call threw.
        /// </summary>
        private static void HoldStill(BaseAI ai)
        {
            try
            {
                Character character = ai.GetComponent<Character>();
                if (character != null)
                {
                    character.SetMoveDir(Vector3.zero);
                    return;
                }
            }
            catch
            {
            }
            try { ai.StopMoving(); }
            catch { }
        }

        /// <summary>
        /// Logs at most one settle line per mover every 3 s of unscaled time.
        /// </summary>
        private static void LogDoorSettle(int id, string message)
        {
            if (_log == null || string.IsNullOrEmpty(message)) return;
            float now = Time.unscaledTime;
            float after;
            if (DoorSettleLogAfter.TryGetValue(id, out after) && now < after) return;
            DoorSettleLogAfter[id] = now + 3f;
            VerboseLogBridge.LogVerbose(_log, message);
        }

        /// <summary>
        /// Runs only at 96 or more entries; removes entries more than 2 s past their deadline or
        /// whose door is gone, gathering keys first because removing during enumeration would
        /// throw.
        /// </summary>
        private static void PruneDoorSettles(float now)
        {
            if (DoorSettles.Count < 96) return;
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, DoorSettleState> pair in DoorSettles)
            {
                DoorSettleState state = pair.Value;
                if (state == null || now > state.Until + 2f || state.Door == null) stale.Add(pair.Key);
            }
            for (int i = 0; i < stale.Count; i++) DoorSettles.Remove(stale[i]);
        }

        /// <summary>
        /// Needs the routing feature, the settle switch and a bound timeout entry, so the settle
        /// hooks stay idle before Initialize.
        /// </summary>
        private static bool DoorSettleActive
        {
            get
            {
                return Active && _doorSettleEnabled != null && _doorSettleEnabled.Value && _doorSettleTimeout != null;
            }
        }

        /// <summary>
        /// After a door has just been crossed, reject only an immediate recovery
        /// route that steps straight back through the same threshold. The first
        /// few path points are the useful test: legitimate longer routes may
        /// still use this door later, while an immediate recovery rebuild cannot
        /// redirect a companion back through the door it just crossed.
        /// </summary>
        internal static bool RejectImmediateRecoveryBacktrack(Transform mover, string actor,
            Vector3 start, List<Vector3> path)
        {
            // Only actors whose label contains "(recovery", in any case, are checked; every other
            // path is accepted.
            if (!Active || mover == null || path == null || path.Count == 0 ||
                string.IsNullOrEmpty(actor) || actor.IndexOf("(recovery", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            int id;
            try { id = mover.gameObject.GetInstanceID(); }
            catch { return false; }
            RecentDoorCrossing crossing;
            if (!RecentDoorCrossings.TryGetValue(id, out crossing) || crossing == null) return false;
            // An expired record is removed and the path is accepted.
            if (Time.unscaledTime > crossing.Until) { RecentDoorCrossings.Remove(id); return false; }

            Vector3 startFromDoor = start - crossing.DoorPosition;
            startFromDoor.y = 0f;
            // 36 is 6 m squared; a path starting farther from the door forgets the record.
            if (startFromDoor.sqrMagnitude > 36f) { RecentDoorCrossings.Remove(id); return false; }
            float currentAlongAxis = Vector3.Dot(startFromDoor, crossing.DoorAxis);
            // The side is taken from the path start when it is 0.15 m or more off the plane, else
            // from the recorded side.
            float currentSide = Mathf.Abs(currentAlongAxis) >= 0.15f ? Mathf.Sign(currentAlongAxis) : crossing.Side;
            // Only the first four points are checked, so a longer route may still pass back
            // through this door later on.
            int samples = Math.Min(path.Count, 4);
            for (int i = 0; i < samples; i++)
            {
                Vector3 pointFromDoor = path[i] - crossing.DoorPosition;
                pointFromDoor.y = 0f;
                if (pointFromDoor.sqrMagnitude > 25f) continue;
                float pointAlongAxis = Vector3.Dot(pointFromDoor, crossing.DoorAxis);
                // Points more than 5 m away or within 0.15 m of the plane prove nothing and are
                // skipped.
                if (Mathf.Abs(pointAlongAxis) < 0.15f) continue;
                // Example: recorded Side +1, start at +0.9 along the axis, and path[1] at -0.6
                // gives opposite signs, so the path is rejected.
                if (Mathf.Sign(pointAlongAxis) != Mathf.Sign(currentSide))
                {
                    if (_log != null)
                        VerboseLogBridge.LogVerbose(_log, "[DOOR-COMMIT] rejected immediate " + actor +
                            " path that crossed back through " + crossing.DoorName +
                            " after a completed doorway crossing.");
                    return true;
                }
            }
            // The record is kept after an accepted path, so later recovery paths are still checked
            // until it expires.
            return false;
        }
    }
}
