/*
 * Uses Harmony hooks on the settler controller and settler AI to make settlers approach chests,
 * item drawers, smelters, fires and cooking stations from a side they can actually reach.
 * Initialize resolves the host types, private fields and methods by reflection and installs
 * prefixes, postfixes, finalizers and a transpiler; a hook whose bindings are missing is not
 * installed or stands aside, and every hook returns to stock behaviour while Active is false. A
 * chest post search runs through SearchStoragePostPrefix, the host SearchStoragePost, whose
 * candidates StoragePostCandidatesPrefix narrows, and SearchStoragePostPostfix, which may replace
 * the result with its own 36-candidate ring search; the prefix and finalizer share a thread-static
 * active settler. Failed searches and rejected posts live in keyed dictionaries with time-based
 * expiry, and the DriveAI prefix feeds posts it gives up on back into later searches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class StorageApproachTuning
    {
        /// <summary>
        /// Per-feature switch from the Movement config section; Active combines it with the
        /// plugin-wide switch, so either one turns every hook back into a pass-through.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;

        /// <summary>
        /// Any of these handles is null when the host assembly lacks the type; SettlerController is
        /// required, the others only disable the features that use them.
        /// </summary>
        private static Type _settlerControllerType;
        private static Type _itemDrawerBridgeType;
        private static Type _drawerComponentType;
        /// <summary>
        /// Set on the first lookup even when nothing is found, so a missing drawer type is resolved
        /// once rather than on every IsDrawer call.
        /// </summary>
        private static bool _drawerComponentTypeResolved;
        private static Type _civilPathPlannerType;
        private static Type _settlerAiType;

        /// <summary>
        /// Reflection handles to host members; each may be null, and the readiness flags plus
        /// per-hook null checks decide which features run.
        /// </summary>
        private static PropertyInfo _storageReachProperty;
        private static PropertyInfo _storageVerticalReachProperty;
        private static PropertyInfo _panelNameProperty;
        private static PropertyInfo _aiProperty;
        private static FieldInfo _drawerComponentTypeField;
        private static FieldInfo _pathAgentTypeField;
        private static FieldInfo _aiControllerField;
        private static FieldInfo _aiRequestedTargetField;
        private static FieldInfo _aiDoorRouteField;
        private static FieldInfo _aiRecoveryRouteField;
        private static FieldInfo _storagePostField;
        private static FieldInfo _storagePostTargetField;
        private static FieldInfo _storagePostValidField;
        private static FieldInfo _storagePostExpiresField;
        /// <summary>
        /// ApproachStorage is both the redirect target of ApproachPrefix and the method whose
        /// nesting depth _approachStorageDepth tracks.
        /// </summary>
        private static MethodInfo _approachStorageMethod;
        private static MethodInfo _canInteractFromMethod;
        private static MethodInfo _postAllowedMethod;
        private static MethodInfo _goToCheckedMethod;
        private static MethodInfo _tryProjectWalkPointMethod;
        private static MethodInfo _hasRouteMethod;
        private static MethodInfo _canReachStorageMethod;
        private static MethodInfo _baseMoveAndAvoidMethod;
        /// <summary>
        /// Written by DrawerCanReachTranspiler while harmony.Patch runs, so Initialize can already
        /// report the result in its log lines.
        /// </summary>
        private static bool _drawerDistancePatchInstalled;
        private static int _drawerDistanceCallsReplaced;

        // Repeated dead-end chest searches are cached for the same settler/container/position so the full
        // candidate and route search is not re-run every frame for an unreachable chest. Moving the settler
        // more than 0.8m or the chest more than 0.2m clears the cache.
        private const float FailedStorageSearchBaseSeconds = 4f;
        /// <summary>
        /// Ceiling for the failed-search backoff; with a 4s base step it is reached on the third
        /// consecutive failure.
        /// </summary>
        private const float FailedStorageSearchMaxSeconds = 12f;
        /// <summary>
        /// One remembered failed full search for a settler/container pair, plus the positions that
        /// must stay unchanged for the cached failure to be reused.
        /// </summary>
        private sealed class FailedStorageSearchCache
        {
            /// <summary>
            /// Held weakly so the entry does not keep the container object reachable; the prefix
            /// also compares it with the current storage before trusting the entry.
            /// </summary>
            internal WeakReference<GameObject> Target;
            internal Vector3 SettlerPosition;
            internal Vector3 TargetPosition;
            /// <summary>
            /// Time.time until which the host search is skipped outright for the unchanged pair.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Kept between 1 and 3 by the postfix; multiplies the 4s base to give 4s, 8s or 12s of
            /// backoff.
            /// </summary>
            internal int ConsecutiveFailures;
        }

        /// <summary>
        /// Keyed by StorageSearchKey; cleared wholesale once it holds more than 2048 entries.
        /// </summary>
        private static readonly Dictionary<long, FailedStorageSearchCache> FailedStorageSearches =
            new Dictionary<long, FailedStorageSearchCache>();

        // Settler whose SearchStoragePost is currently running; StoragePostCandidates reads it to
        // place its candidates on the settler's level.
        [ThreadStatic] private static object _activeStorageSearchSettler;

        /// <summary>
        /// Carried by Harmony from SearchStoragePostPrefix to the postfix and finalizer of the same
        /// call.
        /// </summary>
        private sealed class StoragePostSearchState
        {
            /// <summary>
            /// Active settler seen before this call, restored by the finalizer so a nested search
            /// on the same thread gives the outer search its settler back.
            /// </summary>
            internal object PreviousActive;
            /// <summary>
            /// True when the prefix skipped the host search from the cache; the postfix then leaves
            /// the result untouched and records nothing.
            /// </summary>
            internal bool CachedFailure;
            /// <summary>
            /// Failure count of the still-valid cache entry, used by the postfix to step the
            /// backoff up.
            /// </summary>
            internal int PreviousFailures;
        }

        // Exact final approach. A validated chest standing post should take only the short remaining hop to
        // the container. If terminal pathing stops short, keep moving directly to that exact validated post
        // instead of immediately invalidating it and searching a different side.
        private static readonly ConditionalWeakTable<object, PreciseStorageState> PreciseStorage =
            new ConditionalWeakTable<object, PreciseStorageState>();

        /// <summary>
        /// A standing post rejected by the final-leg logic, with the Time.time at which the
        /// rejection lapses.
        /// </summary>
        private struct FailedStoragePost
        {
            internal Vector3 Post;
            internal float Until;
        }

        /// <summary>
        /// Per-SettlerAI progress tracking for the final hop; kept in a ConditionalWeakTable, so an
        /// entry lives only as long as its AI object.
        /// </summary>
        private sealed class PreciseStorageState
        {
            internal Vector3 Post;
            /// <summary>
            /// Smallest remaining XZ distance to the post seen so far; ProgressAt only advances
            /// when this improves by more than 0.10m.
            /// </summary>
            internal float BestDistance;
            internal float ProgressAt;
            /// <summary>
            /// After a post is invalidated the prefix stands aside until this time, giving the host
            /// 0.75s to choose a new post.
            /// </summary>
            internal float CooldownUntil;
            /// <summary>
            /// False after an invalidation, which forces the next matching frame to start tracking
            /// afresh.
            /// </summary>
            internal bool Valid;
        }

        // Rejected standing posts are remembered so the next SearchStoragePost call chooses a different
        // reachable side rather than oscillating at the blocked nearest side.
        private static readonly Dictionary<long, List<FailedStoragePost>> FailedStoragePosts =
            new Dictionary<long, List<FailedStoragePost>>();

        /// <summary>
        /// Entry point; must run once before any hook fires, since every handle and both readiness
        /// flags are filled here.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            // Defaults to enabled; the description text is what the config file shows users.
            _enabled = config.Bind(
                "Movement",
                "ImprovedStorageApproach",
                true,
                "Use reachable interaction-side standing points for ordinary chests and caretaker machines. " +
                "ItemDrawers keep Solbero native direct Approach/collider interaction geometry so stacked/elevated drawers retain their front-of-drawer standing goal; drawer interaction still uses configured StorageReach/StorageVerticalReach. Smelters/fires/cooking stations are approached from a reachable interaction side instead of through walls.");

            _settlerControllerType = AccessTools.TypeByName("Solbero.SettlerController");
            _itemDrawerBridgeType = AccessTools.TypeByName("Solbero.ItemDrawerBridge");
            _civilPathPlannerType = AccessTools.TypeByName("Solbero.CivilPathPlanner");
            _settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            // Returning here leaves every hook uninstalled, so the host runs entirely stock.
            if (_settlerControllerType == null)
            {
                _log.LogError("[STORAGE] Could not find Solbero.SettlerController; storage approach tuning disabled.");
                return;
            }

            _storageReachProperty = AccessTools.Property(_settlerControllerType, "StorageReach");
            _storageVerticalReachProperty = AccessTools.Property(_settlerControllerType, "StorageVerticalReach");
            _panelNameProperty = AccessTools.Property(_settlerControllerType, "PanelName");
            _aiProperty = AccessTools.Property(_settlerControllerType, "Ai");
            // Read from the settler's BaseAI and handed to the planner's HasRoute in
            // HasPhysicalRouteShared.
            _pathAgentTypeField = AccessTools.Field(typeof(BaseAI), "m_pathAgentType");
            _storagePostField = AccessTools.Field(_settlerControllerType, "_storagePost");
            _storagePostTargetField = AccessTools.Field(_settlerControllerType, "_storagePostTarget");
            _storagePostValidField = AccessTools.Field(_settlerControllerType, "_storagePostValid");
            _storagePostExpiresField = AccessTools.Field(_settlerControllerType, "_storagePostExpires");
            _canReachStorageMethod = AccessTools.Method(
                _settlerControllerType, "CanReachStorage", new Type[] { typeof(GameObject) });
            // These SettlerAI members are used only by the precise final leg, which checks all of
            // them before patching DriveAI.
            if (_settlerAiType != null)
            {
                _aiControllerField = AccessTools.Field(_settlerAiType, "_controller");
                _aiRequestedTargetField = AccessTools.Field(_settlerAiType, "_requestedTarget");
                _aiDoorRouteField = AccessTools.Field(_settlerAiType, "_doorRoute");
                _aiRecoveryRouteField = AccessTools.Field(_settlerAiType, "_recoveryRoute");
                _baseMoveAndAvoidMethod = AccessTools.Method(
                    typeof(BaseAI), "MoveAndAvoid",
                    new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            }
            _approachStorageMethod = AccessTools.Method(
                _settlerControllerType, "ApproachStorage", new Type[] { typeof(GameObject), typeof(bool) });
            _canInteractFromMethod = AccessTools.Method(
                _settlerControllerType, "CanInteractFrom",
                new Type[] { typeof(Vector3), typeof(GameObject), typeof(float), typeof(float), typeof(bool) });
            _postAllowedMethod = AccessTools.Method(
                _settlerControllerType, "PostAllowed", new Type[] { typeof(Vector3), typeof(Vector3) });
            _goToCheckedMethod = AccessTools.Method(
                _settlerControllerType, "GoToChecked", new Type[] { typeof(Vector3), typeof(float), typeof(bool) });
            // Planner methods must be bound before the readiness flags below are computed, since
            // both flags depend on them.
            BindPlannerMethods();

            // Harmony runs the transpiler inside PatchDrawerReach, so
            // _drawerDistancePatchInstalled is already known when the logs at the end of this
            // method are written.
            PatchStoragePosts(harmony);
            PatchDrawerReach(harmony);
            PatchApproachRouting(harmony);
            PatchPreciseStorageFinalLeg(harmony);
            // Requires every member that TryFindReachableInteractionPost and
            // HasPhysicalRouteShared invoke; without it the postfix never replaces a host result.
            _fullPostSearchReady =
                _tryProjectWalkPointMethod != null &&
                _hasRouteMethod != null &&
                _canInteractFromMethod != null &&
                _postAllowedMethod != null &&
                _aiProperty != null &&
                _pathAgentTypeField != null;
            // Machine routing also needs GoToChecked, which ApproachPrefix calls to walk to the
            // chosen post.
            _machinePostSearchReady = _fullPostSearchReady && _goToCheckedMethod != null;
            VerboseLogBridge.LogVerbose(_log, "[STORAGE] ItemDrawers use their direct approach instead of the generalized storage-post solver or Solbero nearest-collider InteractionPoint; " +
                "every drawer Approach goes directly to drawer X/Z on the settler floor with a 0.45m stop.");
            VerboseLogBridge.LogVerbose(_log, "[STORAGE] Drawer reach still uses configured horizontal StorageReach + vertical StorageVerticalReach; storage-post rotation remains for ordinary chests/machines only.");
            VerboseLogBridge.LogVerbose(_log, "[STORAGE] Ordinary chest approaches use a precise final 1.2m MoveAndAvoid leg to the validated interaction post when nav pathing stops short; " +
                "a terminal post that still fails CanReach or makes no progress for 1.5s is remembered for 10s so the next search must rotate to another interaction side.");
            VerboseLogBridge.LogVerbose(_log, "[STORAGE-CACHE] Repeated failed full 36-post chest searches back off 4s -> 8s -> 12s while the settler and chest stay in the same place; " +
                "movement or any successful route resets the backoff.");
            // Logged after patching because the flag is only known once the planner bindings and
            // readiness checks are done.
            if (_machinePostSearchReady)
            {
                VerboseLogBridge.LogVerbose(_log, "[STORAGE] Smelter/fire/cooking-station approaches now choose a physically reachable interaction side before using Solbero's direct machine approach fallback.");
            }
            else
            {
                _log.LogWarning("[STORAGE] Machine interaction-post bindings incomplete; smelter/fire/cooking-station approach remains stock Solbero behavior.");
            }
            if (_itemDrawerBridgeType != null)
            {
                if (_drawerDistancePatchInstalled)
                {
                    VerboseLogBridge.LogVerbose(_log, string.Format("[STORAGE] Drawer reach now follows StorageReach horizontally + StorageVerticalReach vertically ({0} distance call(s) patched).", _drawerDistanceCallsReplaced));
                }
                else
                {
                    _log.LogWarning("[STORAGE] Solbero.ItemDrawerBridge was found, but its CanReach distance calculation was not patched; drawer reach remains stock Solbero behavior.");
                }
            }
        }

        /// <summary>
        /// Read on every hook call, so toggling either config entry takes effect immediately
        /// without repatching.
        /// </summary>
        private static bool Active
        {
            get
            {
                return _enabled != null && _enabled.Value && Plugin.Enabled != null && Plugin.Enabled.Value;
            }
        }

        /// <summary>
        /// Both flags are computed once in Initialize and never change afterwards.
        /// </summary>
        private static bool _fullPostSearchReady;
        private static bool _machinePostSearchReady;

        /// <summary>
        /// True only while the feature is enabled and every binding machine routing needs was
        /// found.
        /// </summary>
        internal static bool CookStationPhysicalApproachReady
        {
            get { return Active && _machinePostSearchReady; }
        }

        /// <summary>
        /// Scans the planner's methods by signature rather than by name alone, so an overload with
        /// a different parameter list is not picked; the first match wins.
        /// </summary>
        private static void BindPlannerMethods()
        {
            if (_civilPathPlannerType == null) return;
            foreach (MethodInfo method in _civilPathPlannerType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (method.Name == "TryProjectWalkPoint" && method.ReturnType == typeof(bool))
                {
                    ParameterInfo[] p = method.GetParameters();
                    // Expected shape is (Vector3 desired, Transform mover, ref/out Vector3 result,
                    // bool); TryProjectWalkPointShared builds its argument array in that order.
                    if (_tryProjectWalkPointMethod == null &&
                        p.Length == 4 && p[0].ParameterType == typeof(Vector3) &&
                        p[1].ParameterType == typeof(Transform) && p[2].ParameterType.IsByRef &&
                        p[2].ParameterType.GetElementType() == typeof(Vector3) && p[3].ParameterType == typeof(bool))
                    {
                        _tryProjectWalkPointMethod = method;
                    }
                }
                else if (method.Name == "HasRoute" && method.ReturnType == typeof(bool))
                {
                    ParameterInfo[] p = method.GetParameters();
                    // Only the first two parameters are checked; the third receives the path-agent
                    // value read from BaseAI.
                    if (_hasRouteMethod == null &&
                        p.Length == 3 && p[0].ParameterType == typeof(Vector3) && p[1].ParameterType == typeof(Vector3))
                    {
                        _hasRouteMethod = method;
                    }
                }
            }
        }

        /// <summary>
        /// The search prefix, postfix and finalizer go on together; installing only some of them
        /// would leave _activeStorageSearchSettler set or unrestored.
        /// </summary>
        private static void PatchStoragePosts(Harmony harmony)
        {
            MethodInfo searchPost = AccessTools.Method(_settlerControllerType, "SearchStoragePost");
            MethodInfo candidates = AccessTools.Method(
                _settlerControllerType, "StoragePostCandidates", new Type[] { typeof(Vector3), typeof(float) });
            if (searchPost == null || candidates == null)
            {
                _log.LogError("[STORAGE] Could not find SearchStoragePost/StoragePostCandidates; storage standing-post expansion disabled.");
            }
            else
            {
                harmony.Patch(
                    searchPost,
                    prefix: new HarmonyMethod(typeof(StorageApproachTuning), nameof(SearchStoragePostPrefix)),
                    postfix: new HarmonyMethod(typeof(StorageApproachTuning), nameof(SearchStoragePostPostfix)),
                    finalizer: new HarmonyMethod(typeof(StorageApproachTuning), nameof(SearchStoragePostFinalizer)));
                // The candidates hook relies on the search prefix having set the active settler
                // and does nothing when none is set.
                harmony.Patch(
                    candidates,
                    prefix: new HarmonyMethod(typeof(StorageApproachTuning), nameof(StoragePostCandidatesPrefix)));
            }

            // Installed independently of the post hooks, since ApproachPrefix needs the depth
            // counter whenever ApproachStorage exists.
            if (_approachStorageMethod != null)
            {
                harmony.Patch(
                    _approachStorageMethod,
                    prefix: new HarmonyMethod(typeof(StorageApproachTuning), nameof(ApproachStorageScopePrefix)),
                    finalizer: new HarmonyMethod(typeof(StorageApproachTuning), nameof(ApproachStorageScopeFinalizer)));
            }
        }

        /// <summary>
        /// Number of ApproachStorage calls running on this thread; restored from saved state rather
        /// than decremented, so an exception cannot leave it raised.
        /// </summary>
        [ThreadStatic]
        private static int _approachStorageDepth;

        /// <summary>
        /// Cached IsDrawer answer, weakly tied to the object it was computed for so a reused
        /// instance ID is detected.
        /// </summary>
        private sealed class DrawerLookup
        {
            public WeakReference<GameObject> Target;
            public bool IsDrawer;
        }

        /// <summary>
        /// Keyed by GameObject instance ID and cleared wholesale past 2048 entries.
        /// </summary>
        private static readonly Dictionary<int, DrawerLookup> DrawerLookupCache =
            new Dictionary<int, DrawerLookup>();

        /// <summary>
        /// Finds the static three-argument CanReach on the drawer bridge and rewrites its distance
        /// calls through DrawerCanReachTranspiler.
        /// </summary>
        private static void PatchDrawerReach(Harmony harmony)
        {
            if (_itemDrawerBridgeType == null)
            {
                VerboseLogBridge.LogVerbose(_log, "[STORAGE] Solbero.ItemDrawerBridge not present; drawer-specific reach hook skipped.");
                return;
            }

            _drawerComponentTypeField = AccessTools.Field(_itemDrawerBridgeType, "_drawerComponentType");
            MethodInfo canReach = null;
            foreach (MethodInfo method in _itemDrawerBridgeType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (canReach == null && method.Name == "CanReach" && method.ReturnType == typeof(bool))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // The third parameter being a float matters: the transpiler loads argument
                    // index 2 as the reach it forwards to DrawerReachMetric.
                    if (parameters.Length == 3 && parameters[2].ParameterType == typeof(float)) canReach = method;
                }
            }
            if (canReach == null)
            {
                _log.LogWarning("[STORAGE] Could not find Solbero.ItemDrawerBridge.CanReach.");
                return;
            }

            try
            {
                harmony.Patch(
                    canReach,
                    transpiler: new HarmonyMethod(typeof(StorageApproachTuning), nameof(DrawerCanReachTranspiler)));
            }
            catch (Exception ex)
            {
                _log.LogError("[STORAGE] Failed to patch ItemDrawerBridge.CanReach: " + ex);
            }
        }

        /// <summary>
        /// Without Approach bound, drawers, chests and machines all keep the host approach routing.
        /// </summary>
        private static void PatchApproachRouting(Harmony harmony)
        {
            MethodInfo approach = AccessTools.Method(
                _settlerControllerType, "Approach", new Type[] { typeof(GameObject), typeof(float), typeof(bool) });
            if (approach == null)
            {
                _log.LogWarning("[STORAGE] Could not find SettlerController.Approach; direct storage/machine approach routing disabled.");
                return;
            }
            harmony.Patch(
                approach,
                prefix: new HarmonyMethod(typeof(StorageApproachTuning), nameof(ApproachPrefix)));
        }

        /// <summary>
        /// Every field and method read or invoked by PreciseStorageDrivePrefix is checked here, so
        /// the prefix itself only guards against null instances and values.
        /// </summary>
        private static void PatchPreciseStorageFinalLeg(Harmony harmony)
        {
            if (_settlerAiType == null || _aiControllerField == null ||
                _aiRequestedTargetField == null || _aiDoorRouteField == null ||
                _aiRecoveryRouteField == null || _storagePostField == null ||
                _storagePostTargetField == null || _storagePostValidField == null ||
                _storagePostExpiresField == null || _canReachStorageMethod == null ||
                _baseMoveAndAvoidMethod == null)
            {
                _log.LogWarning("[STORAGE] Precise final chest-approach bindings incomplete; validated posts still use normal path terminal behavior.");
                return;
            }

            MethodInfo drive = AccessTools.Method(_settlerAiType, "DriveAI", new Type[] { typeof(float) });
            if (drive == null)
            {
                _log.LogWarning("[STORAGE] Could not bind SettlerAI.DriveAI; precise final chest approach unavailable.");
                return;
            }
            harmony.Patch(
                drive,
                // Runs early inside DriveAI so the final short hop to an already validated chest post
                // becomes direct MoveAndAvoid(0.25m) movement.
                prefix: new HarmonyMethod(typeof(StorageApproachTuning), nameof(PreciseStorageDrivePrefix))
                { priority = Priority.VeryHigh });
        }

        /// <summary>
        /// Takes over DriveAI only for the last 1.2m to a validated non-drawer chest post while
        /// CanReachStorage still fails. When it moves the settler itself it sets __result to true
        /// and returns false to skip DriveAI; whenever a condition is not met, or on any exception,
        /// it returns true and DriveAI runs normally.
        /// </summary>
        private static bool PreciseStorageDrivePrefix(object __instance, float __0, ref bool __result)
        {
            if (!Active || __instance == null) return true;
            try
            {
                // An active door or recovery route takes precedence, so those detours are never
                // short-circuited.
                if (_aiDoorRouteField.GetValue(__instance) != null ||
                    _aiRecoveryRouteField.GetValue(__instance) != null)
                {
                    return true;
                }
                object controller = _aiControllerField.GetValue(__instance);
                if (controller == null || !(bool)_storagePostValidField.GetValue(controller)) return true;
                GameObject target = _storagePostTargetField.GetValue(controller) as GameObject;
                // Drawers keep the host approach geometry, so they are excluded here as in the
                // post search.
                if (target == null || IsDrawer(target)) return true;
                object requestedObject = _aiRequestedTargetField.GetValue(__instance);
                if (!(requestedObject is Vector3)) return true;
                Vector3 requested = (Vector3)requestedObject;
                Vector3 post = (Vector3)_storagePostField.GetValue(controller);
                // Acts only when the AI's requested target is the stored post: within 0.18m
                // horizontally and 0.4m vertically.
                if (DistanceXZ(requested, post) > 0.18f || Mathf.Abs(requested.y - post.y) > 0.4f) return true;

                Component settler = __instance as Component;
                if (settler == null) return true;
                float remaining = DistanceXZ(settler.transform.position, post);
                // Beyond 1.2m normal pathing still has real distance to cover, so the hop is left
                // to DriveAI.
                if (remaining > 1.2f) return true;
                // Once the chest is in reach there is nothing to correct and stock DriveAI carries
                // on with the interaction.
                if (System.Convert.ToBoolean(_canReachStorageMethod.Invoke(controller, new object[] { target }))) return true;

                // Tracking restarts when the post changes. Example: first frame 1.0m away sets
                // BestDistance 1.0; a later 0.85m counts as progress (0.15 > 0.10) and moves
                // ProgressAt, while 0.95m does not.
                PreciseStorageState state = PreciseStorage.GetValue(__instance, _ => new PreciseStorageState());
                float now = Time.time;
                if (!state.Valid || DistanceXZ(state.Post, post) > 0.18f ||
                    Mathf.Abs(state.Post.y - post.y) > 0.4f)
                {
                    state.Valid = true;
                    state.Post = post;
                    state.BestDistance = remaining;
                    state.ProgressAt = now;
                    state.CooldownUntil = 0f;
                }
                else if (state.BestDistance - remaining > 0.10f)
                {
                    state.BestDistance = remaining;
                    state.ProgressAt = now;
                }
                // During the cooldown after an invalidation, DriveAI runs stock so the host can
                // search again.
                if (now < state.CooldownUntil) return true;

                // Within 0.35m of the post, or after 1.5s without progress, a CanReach that still fails
                // means another interaction side is needed.
                if (remaining <= 0.35f || now - state.ProgressAt > 1.5f)
                {
                    Component controllerComponent = controller as Component;
                    if (controllerComponent != null)
                    {
                        // Recording the post makes the postfix and candidate filter skip it for
                        // 10s, which forces the next search to another side.
                        MarkStorageInteractionPostFailed(controllerComponent, target, post);
                    }
                    _storagePostValidField.SetValue(controller, false);
                    // Zeroing validity and expiry makes the host treat the post as gone and search
                    // again.
                    _storagePostExpiresField.SetValue(controller, 0f);
                    state.Valid = false;
                    state.CooldownUntil = now + 0.75f;
                    if (_log != null)
                    {
                        string panel = _panelNameProperty != null
                            ? System.Convert.ToString(_panelNameProperty.GetValue(controller, null))
                            : "resident";
                        VerboseLogBridge.LogVerbose(_log, "[STORAGE-FINAL] " + panel + " invalidated a chest standing post after the terminal approach stopped short; another interaction side will be searched.");
                    }
                    return true;
                }

                // The float passed to DriveAI is forwarded as MoveAndAvoid's first argument, with
                // the exact post and a 0.25m stop distance.
                _baseMoveAndAvoidMethod.Invoke(__instance, new object[] { __0, post, 0.25f, false });
                __result = true;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Sets the active settler for StoragePostCandidatesPrefix, then, for a non-drawer chest,
        /// may answer from the failed-search cache. A cache hit returns false so the host search is
        /// skipped and the stored failure result is reported instead.
        /// </summary>
        private static bool SearchStoragePostPrefix(object __instance, GameObject storage, ref Vector3 post, ref bool __result, out StoragePostSearchState __state)
        {
            // The active settler is set before any early return so the finalizer always has a
            // matching PreviousActive to restore.
            __state = new StoragePostSearchState { PreviousActive = _activeStorageSearchSettler, CachedFailure = false, PreviousFailures = 0 };
            _activeStorageSearchSettler = __instance;
            if (!Active || storage == null || __instance == null) return true;
            // Drawers keep Solbero's own candidate geometry, so no settler is active for them.
            if (IsDrawer(storage)) { _activeStorageSearchSettler = null; return true; }
            Component settler = __instance as Component;
            if (settler == null) return true;
            long key = StorageSearchKey(settler, storage);
            FailedStorageSearchCache failed;
            if (FailedStorageSearches.TryGetValue(key, out failed) && failed != null)
            {
                GameObject cachedTarget;
                // The cache only applies to the same live container, a settler within 0.8m of
                // where it failed and a chest within 0.2m of its old position; e.g. a settler that
                // walked 1m away triggers a fresh search.
                bool sameSearch = failed.Target != null && failed.Target.TryGetTarget(out cachedTarget) && cachedTarget == storage &&
                    (settler.transform.position - failed.SettlerPosition).sqrMagnitude <= 0.8f * 0.8f &&
                    (storage.transform.position - failed.TargetPosition).sqrMagnitude <= 0.2f * 0.2f;
                if (sameSearch)
                {
                    // Carried forward even when the backoff has lapsed, so a repeat failure from
                    // the same spot steps to the next backoff level.
                    __state.PreviousFailures = Mathf.Max(0, failed.ConsecutiveFailures);
                    if (Time.time < failed.Until)
                    {
                        // Preserve Solbero's unchanged fallback contract without re-running the expensive
                        // candidate/route search that just failed for this unchanged settler/container pair.
                        post = storage.transform.position;
                        __result = false;
                        __state.CachedFailure = true;
                        return false;
                    }
                }
                else FailedStorageSearches.Remove(key);
            }
            return true;
        }

        /// <summary>
        /// Accepts a usable host result, otherwise searches for a reachable post itself and records
        /// a backoff on total failure. Skipped entirely after a cached failure from the prefix.
        /// </summary>
        private static void SearchStoragePostPostfix(object __instance, GameObject storage, ref Vector3 post, ref bool __result, StoragePostSearchState __state)
        {
            if (__state != null && __state.CachedFailure) return;
            if (!Active || !_fullPostSearchReady || storage == null) return;
            if (IsDrawer(storage)) return;
            Component settler = __instance as Component;
            if (settler == null) return;
            long failedStorageKey = StorageSearchKey(settler, storage);
            // The host post is kept only if it succeeded, was not recently rejected, and has a
            // physical route; success also clears any backoff.
            if (__result && !IsFailedStoragePost(failedStorageKey, post) &&
                HasPhysicalRouteShared(__instance, settler.transform.position, post)) { FailedStorageSearches.Remove(failedStorageKey); return; }

            // Despite its name, this holds the host's result: true means the host picked a post
            // that was then rejected here.
            bool originalFailure = __result;
            // Fallbacks apply when the reach properties are missing or not floats.
            float reach = GetStaticFloat(_storageReachProperty, 3.2f);
            float verticalReach = GetStaticFloat(_storageVerticalReachProperty, 3f);
            Vector3 replacement;
            int tested;
            // Passes true for ignoreContainers and the failed-post key, so rejected sides are
            // skipped during this search.
            if (TryFindReachableInteractionPost(__instance, storage, settler.transform.position.y, reach, verticalReach, true, out replacement, out tested, failedStorageKey))
            {
                post = replacement;
                __result = true;
                LogRouteChoice(__instance, storage, originalFailure ? "replaced Solbero's unreachable nearest storage post" :
                    "found a reachable storage post after Solbero's first pass failed", tested);
                FailedStorageSearches.Remove(failedStorageKey);
                return;
            }

            // The first pass searches around the settler's Y. For a container on a different floor or
            // platform, retry around the storage itself only after the same-floor pass fails.
            if (Mathf.Abs(storage.transform.position.y - settler.transform.position.y) > 0.35f &&
                TryFindReachableInteractionPost(__instance, storage, storage.transform.position.y, reach, verticalReach, true, out replacement, out tested, failedStorageKey))
            {
                post = replacement;
                __result = true;
                LogRouteChoice(__instance, storage, "found a reachable storage post on the storage level", tested);
                FailedStorageSearches.Remove(failedStorageKey);
                return;
            }

            // Reports failure to the host even if the host had succeeded, since its post failed
            // the checks above.
            __result = false;
            if (FailedStorageSearches.Count > 2048) FailedStorageSearches.Clear();
            // Example: no earlier failure gives 1 and 4s, then 2 and 8s, then 3 and 12s; later
            // failures stay clamped at 3 and 12s.
            int nextFailures = Mathf.Clamp((__state != null ? __state.PreviousFailures : 0) + 1, 1, 3);
            float backoff = Mathf.Min(FailedStorageSearchMaxSeconds, FailedStorageSearchBaseSeconds * nextFailures);
            FailedStorageSearches[failedStorageKey] = new FailedStorageSearchCache
            {
                Target = new WeakReference<GameObject>(storage),
                SettlerPosition = settler.transform.position,
                TargetPosition = storage.transform.position,
                Until = Time.time + backoff,
                ConsecutiveFailures = nextFailures
            };
            // Only logged when the host's own post was overridden; a host that already failed
            // needs no note.
            if (originalFailure)
            {
                LogRouteChoice(__instance, storage, IsDrawer(storage) ? "rejected Solbero's invalid/unreachable drawer fallback" : "rejected Solbero's unreachable nearest storage post", 36);
            }
        }

        /// <summary>
        /// Harmony runs this even when the search throws, so the thread-static active settler is
        /// always restored; returning __exception rethrows any original error.
        /// </summary>
        private static Exception SearchStoragePostFinalizer(Exception __exception, StoragePostSearchState __state)
        {
            _activeStorageSearchSettler = __state != null ? __state.PreviousActive : null;
            return __exception;
        }

        /// <summary>
        /// Adds or refreshes a rejected post for a settler/chest pair, lasting
        /// FailedStoragePostSeconds; expired entries are dropped during the scan.
        /// </summary>
        private static void MarkStorageInteractionPostFailed(Component settler, GameObject storage, Vector3 post)
        {
            if (settler == null || storage == null) return;
            long key = StorageSearchKey(settler, storage);
            List<FailedStoragePost> failed;
            if (!FailedStoragePosts.TryGetValue(key, out failed))
            {
                failed = new List<FailedStoragePost>(4);
                FailedStoragePosts[key] = failed;
            }
            float now = Time.time;
            for (int i = failed.Count - 1; i >= 0; i--)
            {
                if (now >= failed[i].Until) { failed.RemoveAt(i); continue; }
                Vector3 delta = failed[i].Post - post;
                delta.y = 0f;
                // A post within 0.45m horizontally and 1m vertically of an existing entry
                // refreshes that entry instead of adding a near-duplicate.
                if (delta.sqrMagnitude <= 0.45f * 0.45f && Mathf.Abs(failed[i].Post.y - post.y) <= 1f)
                {
                    failed[i] = new FailedStoragePost { Post = post, Until = now + FailedStoragePostSeconds };
                    return;
                }
            }
            failed.Add(new FailedStoragePost { Post = post, Until = now + FailedStoragePostSeconds });
            // The cap check follows the insert, so the outer dictionary is cleared wholesale once
            // more than 2048 pairs are tracked.
            if (FailedStoragePosts.Count > 2048) FailedStoragePosts.Clear();
        }

        /// <summary>
        /// Reports whether a post lies within 0.45m horizontally and 1m vertically of an unexpired
        /// rejection for this key.
        /// </summary>
        private static bool IsFailedStoragePost(long key, Vector3 post)
        {
            List<FailedStoragePost> failed;
            if (!FailedStoragePosts.TryGetValue(key, out failed) || failed == null) return false;
            float now = Time.time;
            bool match = false;
            for (int i = failed.Count - 1; i >= 0; i--)
            {
                // The loop keeps going after a match so every expired entry is pruned in the same
                // pass; an emptied list is then dropped from the dictionary.
                if (now >= failed[i].Until) { failed.RemoveAt(i); continue; }
                Vector3 delta = failed[i].Post - post;
                delta.y = 0f;
                if (delta.sqrMagnitude <= 0.45f * 0.45f && Mathf.Abs(failed[i].Post.y - post.y) <= 1f) match = true;
            }
            if (failed.Count == 0) FailedStoragePosts.Remove(key);
            return match;
        }

        private const float FailedStoragePostSeconds = 10f;

        /// <summary>
        /// Settler instance ID fills the high 32 bits and the storage ID, taken as unsigned, the
        /// low 32 bits, so each pair maps to its own key.
        /// </summary>
        private static long StorageSearchKey(Component settler, GameObject storage)
        {
            int settlerId = settler != null ? settler.GetInstanceID() : 0;
            int storageId = storage != null ? storage.GetInstanceID() : 0;
            return ((long)settlerId << 32) ^ (uint)storageId;
        }

        /// <summary>
        /// Adjusts the host candidate generation only while a settler search is active on this
        /// thread; __1 is its second (float) parameter.
        /// </summary>
        private static void StoragePostCandidatesPrefix(ref Vector3 centre, ref float __1)
        {
            if (!Active) return;
            Component settler = _activeStorageSearchSettler as Component;
            if (settler == null) return;
            // Match the settler's current level and only probe candidates which could satisfy the normal
            // StorageReach interaction distance.
            centre.y = settler.transform.position.y;
            float reach = GetStaticFloat(_storageReachProperty, 3.2f);
            // Example: StorageReach 3.2 gives a cap of 1.6, so a host radius of 2.5 becomes 1.6;
            // with reach 1.5 the cap is the 1m minimum.
            __1 = Mathf.Min(__1, Mathf.Max(1f, reach * 0.5f));
        }

        /// <summary>
        /// Saves the prior depth for the finalizer and marks that ApproachStorage is running on
        /// this thread.
        /// </summary>
        private static void ApproachStorageScopePrefix(out int __state)
        {
            __state = _approachStorageDepth;
            _approachStorageDepth++;
        }

        /// <summary>
        /// Restores the saved depth even on exceptions, then rethrows the original exception if
        /// there was one.
        /// </summary>
        private static Exception ApproachStorageScopeFinalizer(Exception __exception, int __state)
        {
            _approachStorageDepth = __state;
            return __exception;
        }

        // Replace the Vector3.Distance calls in Solbero's ItemDrawerBridge.CanReach with a metric that
        // measures horizontal distance against StorageReach and vertical distance against
        // StorageVerticalReach, scaled back to the requested reach.
        private static IEnumerable<CodeInstruction> DrawerCanReachTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Matched by exact MethodInfo, so only the two-Vector3 Vector3.Distance overload is
            // rewritten.
            MethodInfo vectorDistance = AccessTools.Method(
                typeof(Vector3), "Distance", new Type[] { typeof(Vector3), typeof(Vector3) });
            MethodInfo adjustedDistance = AccessTools.Method(
                typeof(StorageApproachTuning), nameof(DrawerReachMetric));
            int replaced = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                // Both call and callvirt forms are accepted; the replacement always becomes a
                // plain call since DrawerReachMetric is static.
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                    instruction.operand is MethodInfo &&
                    (MethodInfo)instruction.operand == vectorDistance)
                {
                    // Load the reach argument as the third metric argument and move any labels and
                    // blocks onto it so every branch into the call still runs it.
                    CodeInstruction loadReach = new CodeInstruction(OpCodes.Ldarg_2);
                    // Labels and exception blocks move to the inserted load, so a jump that
                    // targeted the distance call now lands on the argument push first.
                    instruction.MoveLabelsTo(loadReach);
                    instruction.MoveBlocksTo(loadReach);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = adjustedDistance;
                    yield return loadReach;
                    yield return instruction;
                    replaced++;
                    continue;
                }
                yield return instruction;
            }

            _drawerDistanceCallsReplaced = replaced;
            // The patch is only reported as installed when at least two distance calls were
            // rewritten; with fewer, Initialize warns that drawer reach stays stock.
            _drawerDistancePatchInstalled = replaced >= 2;
        }

        /// <summary>
        /// Returns a distance scaled so comparing it against requestedReach checks horizontal and
        /// vertical reach separately. Example: requested 2, StorageReach 3.2, vertical 3 gives
        /// horizontal limit min(2, 3.2)=2; an offset of 1.5m across and 2.4m up gives max(0.75,
        /// 0.8)×2 = 1.6, at most 2 exactly when both parts fit their limits.
        /// </summary>
        private static float DrawerReachMetric(Vector3 from, Vector3 to, float requestedReach)
        {
            // Inactive, or with a near-zero reach, the original Euclidean distance is returned so
            // the host logic is unchanged.
            if (!Active || requestedReach <= 0.001f) return Vector3.Distance(from, to);
            float horizontalReach = GetStaticFloat(_storageReachProperty, requestedReach);
            float verticalReach = GetStaticFloat(_storageVerticalReachProperty, 3f);
            // The horizontal limit never exceeds the requested reach; both limits are floored at
            // 0.01 to avoid dividing by zero.
            float horizontalLimit = Mathf.Min(requestedReach, Mathf.Max(0.01f, horizontalReach));
            float verticalLimit = Mathf.Max(0.01f, verticalReach);
            float dx = from.x - to.x;
            float dz = from.z - to.z;
            float horizontal = Mathf.Sqrt(dx * dx + dz * dz);
            float vertical = Mathf.Abs(to.y - from.y);
            return Mathf.Max(horizontal / horizontalLimit, vertical / verticalLimit) * requestedReach;
        }

        // Prefix direct calls in Solbero's Approach. Returning false replaces the stock call, but
        // nested ApproachStorage calls are allowed through while preserving Solbero's stock direct
        // call failure fallback for unusual custom targets.
        private static bool ApproachPrefix(object __instance, GameObject target, float stopDistance, bool run)
        {
            // Returning true runs the host Approach; false means this prefix has already started
            // the movement.
            if (!Active || target == null || __instance == null) return true;
            // Approach calls made while ApproachStorage is running pass straight through, so the
            // redirect below cannot re-enter itself.
            if (_approachStorageDepth > 0) return true;

            // Drawer detection comes first because IsStorageTarget also returns true for drawers.
            if (IsDrawer(target) && _goToCheckedMethod != null)
            {
                try
                {
                    Component component = __instance as Component;
                    // For ItemDrawers, always move to the exact drawer X/Z footprint on the settler's
                    // floor with a 0.45m stop, keeping the navigation goal on the ground.
                    Vector3 target_point = target.transform.position;
                    if (component != null)
                    {
                        target_point.y = component.transform.position.y;
                    }
                    // CivilianPaceTuning is notified of the trip before GoToChecked starts it.
                    CivilianPaceTuning.NoteDirectStorageTrip(__instance, target_point, run);
                    _goToCheckedMethod.Invoke(__instance, new object[] { target_point, 0.45f, run });
                    return false;
                }
                catch (TargetInvocationException tie)
                {
                    // Reflection wraps the callee's exception; the inner one is logged, and the
                    // host approach runs as fallback.
                    LogApproachFailure("Direct drawer X/Z approach failed; using Solbero's original drawer approach. ", tie.InnerException ?? tie);
                    return true;
                }
                catch (Exception ex)
                {
                    LogApproachFailure("Direct drawer X/Z approach failed; using Solbero's original drawer approach. ", ex);
                    return true;
                }
            }
            else if (IsStorageTarget(target) && _approachStorageMethod != null)
            {
                try
                {
                    _approachStorageMethod.Invoke(__instance, new object[] { target, run });
                    return false;
                }
                catch (TargetInvocationException tie)
                {
                    LogApproachFailure("Storage ApproachStorage redirect failed; using Solbero's original direct approach. ", tie.InnerException ?? tie);
                    return true;
                }
                catch (Exception ex)
                {
                    LogApproachFailure("Storage ApproachStorage redirect failed; using Solbero's original direct approach. ", ex);
                    return true;
                }
            }
            else if (_machinePostSearchReady && IsMachineInteractionTarget(target))
            {
                // Smelters named like windmills keep the host approach, whether the name is on the
                // smelter object or on the target.
                Smelter smelter = target.GetComponent<Smelter>() ?? target.GetComponentInParent<Smelter>();
                if (smelter != null && (smelter.gameObject.name.IndexOf("windmill", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    target.name.IndexOf("windmill", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
                try
                {
                    Component mover = __instance as Component;
                    if (mover == null) return true;
                    Vector3 post;
                    int tested;
                    // No reachable side found means falling back to the host direct approach.
                    if (!TryGetMachinePost(__instance, target, mover, out post, out tested)) return true;
                    _goToCheckedMethod.Invoke(__instance, new object[] { post, 0.45f, run });
                    LogRouteChoice(__instance, target, "routed machine work to a reachable interaction side", tested);
                    return false;
                }
                catch (TargetInvocationException tie)
                {
                    LogApproachFailure("Machine interaction-side approach failed; using Solbero's original direct approach. ", tie.InnerException ?? tie);
                    return true;
                }
                catch (Exception ex)
                {
                    LogApproachFailure("Machine interaction-side approach failed; using Solbero's original direct approach. ", ex);
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Remembered machine post, success or failure, for a settler/machine pair.
        /// </summary>
        private sealed class MachinePostCache
        {
            public WeakReference<GameObject> Target;
            public Vector3 TargetPosition;
            public Vector3 Post;
            public float Until;
            public bool Valid;
        }

        /// <summary>
        /// Keyed by a mix of settler and target instance IDs; the weak target check guards against
        /// a mismatched object. Cleared wholesale past 2048 entries.
        /// </summary>
        private static readonly Dictionary<int, MachinePostCache> MachinePosts =
            new Dictionary<int, MachinePostCache>();

        /// <summary>
        /// Returns a cached answer while it is fresh and the machine has moved no more than 0.25m;
        /// otherwise searches at the settler's floor, then at the machine's floor. Successes are
        /// cached for 4s and failures for 1.5s, so failed spots are retried sooner.
        /// </summary>
        private static bool TryGetMachinePost(object settlerObject, GameObject target, Component settler, out Vector3 post, out int tested)
        {
            tested = 0;
            post = target.transform.position;
            int key = settler.GetInstanceID() * 397 ^ target.GetInstanceID();
            MachinePostCache cached;
            GameObject cachedTarget;
            if (MachinePosts.TryGetValue(key, out cached) && cached != null &&
                cached.Target != null && cached.Target.TryGetTarget(out cachedTarget) && cachedTarget == target &&
                Vector3.Distance(cached.TargetPosition, target.transform.position) <= 0.25f && Time.time < cached.Until)
            {
                post = cached.Post;
                return cached.Valid;
            }
            // Machines use a fixed 2.8m reach (ring radius 1.4m), vertical reach 0 and
            // ignoreContainers false, and no failed-post filter.
            bool found = TryFindReachableInteractionPost(settlerObject, target, settler.transform.position.y, 2.8f, 0f, false, out post, out tested);
            if (!found && Mathf.Abs(target.transform.position.y - settler.transform.position.y) > 0.35f)
            {
                found = TryFindReachableInteractionPost(settlerObject, target, target.transform.position.y, 2.8f, 0f, false, out post, out tested);
            }
            if (MachinePosts.Count > 2048) MachinePosts.Clear();
            MachinePosts[key] = new MachinePostCache
            {
                Target = new WeakReference<GameObject>(target),
                TargetPosition = target.transform.position,
                Post = post,
                Until = Time.time + (found ? 4f : 1.5f),
                Valid = found
            };
            return found;
        }

        /// <summary>
        /// Checks that a ray from chest height above the post reaches the drawer before any other
        /// collider. No hits, a failed raycast, or a drawer point within 0.1m count as clear.
        /// </summary>
        private static bool HasClearDrawerInteractionLine(object settlerObject, Vector3 post, GameObject target)
        {
            if (target == null) return false;
            Component settler = settlerObject as Component;
            // The settler must have an unobstructed line to the drawer's collider, not merely to the
            // drawer root transform.
            Vector3 drawerPoint = target.transform.position + Vector3.up * 0.5f;
            try
            {
                // The aim point is the first child collider's bounds centre, then a renderer's,
                // then 0.5m above the root.
                Collider drawerCollider = target.GetComponentInChildren<Collider>(true);
                if (drawerCollider != null)
                {
                    drawerPoint = drawerCollider.bounds.center;
                }
                else
                {
                    Renderer r = target.GetComponentInChildren<Renderer>(true);
                    if (r != null)
                    {
                        drawerPoint = r.bounds.center;
                    }
                }
            }
            catch { }

            // The ray starts 1m above the post to stand in for the settler's reach height.
            Vector3 from = post + Vector3.up * 1.0f;
            Vector3 delta = drawerPoint - from;
            float distance = delta.magnitude;
            if (distance <= 0.1f) return true;
            RaycastHit[] hits;
            try
            {
                // Cast 0.15m past the aim point, on all layers, ignoring triggers, so the drawer's
                // own surface is hit.
                hits = Physics.RaycastAll(from, delta / distance, distance + 0.15f, ~0, QueryTriggerInteraction.Ignore);
            }
            catch { return true; }
            if (hits == null || hits.Length == 0) return true;
            // RaycastAll results are unordered, so they are sorted by distance before the first
            // real blocker is found.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null) continue;
                GameObject hit = collider.gameObject;
                if (hit == null) continue;
                // The settler's own colliders are ignored; the first other hit decides: the drawer
                // or a parent or child of it means clear, anything else means blocked.
                if (settler != null && (hit == settler.gameObject || hit.transform.IsChildOf(settler.transform))) continue;
                if (hit == target || hit.transform.IsChildOf(target.transform) || target.transform.IsChildOf(hit.transform)) return true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same check from the settler's current position; false without a settler component or
        /// target.
        /// </summary>
        internal static bool HasClearDrawerLineFromCurrentPosition(object settlerObject, GameObject target)
        {
            Component settler = settlerObject as Component;
            if (settler == null || target == null) return false;
            return HasClearDrawerInteractionLine(settlerObject, settler.transform.position, target);
        }

        /// <summary>
        /// Tests 36 ring candidates nearest-first and returns the first that projects onto walkable
        /// ground, passes PostAllowed, is not a recent rejection, can interact with the target and
        /// has a route. A failedStorageKey of 0 disables the rejection filter; on failure post
        /// stays at the target position.
        /// </summary>
        private static bool TryFindReachableInteractionPost(object settlerObject, GameObject target, float centreY, float reach, float verticalReach, bool ignoreContainers, out Vector3 post, out int tested, long failedStorageKey = 0L)
        {
            post = target.transform.position;
            tested = 0;
            Component settler = settlerObject as Component;
            if (settler == null || target == null || !_fullPostSearchReady) return false;

            // Candidates ring the target at half the interaction reach, at least 1m out.
            float candidateRadius = Mathf.Max(1f, reach * 0.5f);
            Vector3 centre = target.transform.position;
            centre.y = centreY;
            List<Vector3> candidates = BuildPostCandidates(centre, candidateRadius);
            // Sorting by XZ distance from the settler makes the nearest usable side win and keeps
            // route queries short.
            candidates.Sort((left, right) =>
                DistanceXZ(settler.transform.position, left).CompareTo(DistanceXZ(settler.transform.position, right)));

            foreach (Vector3 candidate in candidates)
            {
                Vector3 projected;
                if (!TryProjectWalkPointShared(candidate, settler.transform, out projected)) continue;
                if (!PostAllowed(settlerObject, projected, target.transform.position)) continue;
                if (failedStorageKey != 0L && IsFailedStoragePost(failedStorageKey, projected)) continue;
                if (!CanInteractFrom(settlerObject, projected, target, reach, verticalReach, ignoreContainers)) continue;
                // tested counts posts that passed every check except the route query, which runs
                // last because it is the most expensive.
                tested++;
                if (!HasPhysicalRouteShared(settlerObject, settler.transform.position, projected)) continue;
                post = projected;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces 12 directions at 30° steps, each with points at the full radius, 60% and 35% of
        /// it, for 36 points on the centre's Y.
        /// </summary>
        private static List<Vector3> BuildPostCandidates(Vector3 centre, float radius)
        {
            List<Vector3> ranked = new List<Vector3>(36);
            for (int step = 0; step < 12; step++)
            {
                float angle = step * 30f * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                ranked.Add(centre + direction * radius);
                ranked.Add(centre + direction * (radius * 0.6f));
                ranked.Add(centre + direction * (radius * 0.35f));
            }
            return ranked;
        }

        /// <summary>
        /// Invokes the planner's projection with an argument array; reflection writes the out value
        /// back into slot 2, which is read after the call. Returns false when the method is unbound
        /// or reports failure.
        /// </summary>
        internal static bool TryProjectWalkPointShared(Vector3 desired, Transform mover, out Vector3 point)
        {
            point = desired;
            if (_tryProjectWalkPointMethod == null) return false;
            object[] arguments = new object[] { desired, mover, Vector3.zero, false };
            object result = _tryProjectWalkPointMethod.Invoke(null, arguments);
            if (!(result is bool) || !(bool)result) return false;
            object projected = arguments[2];
            if (projected is Vector3) point = (Vector3)projected;
            return true;
        }

        /// <summary>
        /// Any non-bool result from the host check is treated as not allowed.
        /// </summary>
        private static bool PostAllowed(object settler, Vector3 post, Vector3 targetPosition)
        {
            object result = _postAllowedMethod.Invoke(settler, new object[] { post, targetPosition });
            return result is bool && (bool)result;
        }

        /// <summary>
        /// Forwards both reach values and ignoreContainers to the host check; non-bool results
        /// count as unable to interact.
        /// </summary>
        private static bool CanInteractFrom(object settler, Vector3 post, GameObject target, float reach, float verticalReach, bool ignoreContainers)
        {
            object result = _canInteractFromMethod.Invoke(
                settler, new object[] { post, target, reach, verticalReach, ignoreContainers });
            return result is bool && (bool)result;
        }

        /// <summary>
        /// Points within 0.7m horizontally count as routed without a planner query. Otherwise it
        /// needs the settler's Ai and its path-agent value, and returns false when either is
        /// missing.
        /// </summary>
        internal static bool HasPhysicalRouteShared(object settlerObject, Vector3 from, Vector3 to)
        {
            if (DistanceXZ(from, to) <= 0.7f) return true;
            object ai = _aiProperty != null ? _aiProperty.GetValue(settlerObject, null) : null;
            if (ai == null || _hasRouteMethod == null || _pathAgentTypeField == null) return false;
            object pathAgent = _pathAgentTypeField.GetValue(ai);
            object result = _hasRouteMethod.Invoke(null, new object[] { from, to, pathAgent });
            return result is bool && (bool)result;
        }

        /// <summary>
        /// A Container on the target, a parent or any child (including inactive children) makes it
        /// storage; otherwise drawers count too.
        /// </summary>
        private static bool IsStorageTarget(GameObject target)
        {
            if (target == null) return false;
            try
            {
                if (target.GetComponent<Container>() != null ||
                    target.GetComponentInParent<Container>() != null ||
                    target.GetComponentInChildren<Container>(true) != null)
                {
                    return true;
                }
            }
            catch { }
            return IsDrawer(target);
        }

        /// <summary>
        /// Smelter, Fireplace or CookingStation on the target or a parent marks machine work;
        /// lookup errors count as not a machine.
        /// </summary>
        private static bool IsMachineInteractionTarget(GameObject target)
        {
            if (target == null) return false;
            try
            {
                return target.GetComponent<Smelter>() != null || target.GetComponentInParent<Smelter>() != null ||
                    target.GetComponent<Fireplace>() != null || target.GetComponentInParent<Fireplace>() != null ||
                    target.GetComponent<CookingStation>() != null || target.GetComponentInParent<CookingStation>() != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Scans the target's parents, then its children, for a component of the resolved drawer
        /// type, and caches the answer. False when no drawer type is available or the lookup
        /// throws; a throw is not cached.
        /// </summary>
        internal static bool IsDrawer(GameObject target)
        {
            Type drawerType = ResolveDrawerComponentType();
            if (drawerType == null || target == null) return false;

            int instanceId = target.GetInstanceID();
            DrawerLookup cached;
            GameObject cachedTarget;
            if (DrawerLookupCache.TryGetValue(instanceId, out cached) &&
                cached != null && cached.Target != null &&
                cached.Target.TryGetTarget(out cachedTarget) && cachedTarget == target)
            {
                return cached.IsDrawer;
            }

            bool isDrawer = false;
            try
            {
                Component[] parents = target.GetComponentsInParent<Component>(true);
                for (int i = 0; i < parents.Length && !isDrawer; i++)
                {
                    Component component = parents[i];
                    isDrawer = component != null && drawerType.IsInstanceOfType(component);
                }
                if (!isDrawer)
                {
                    Component[] children = target.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < children.Length && !isDrawer; i++)
                    {
                        Component component = children[i];
                        isDrawer = component != null && drawerType.IsInstanceOfType(component);
                    }
                }
            }
            catch { return false; }

            if (DrawerLookupCache.Count > 2048) DrawerLookupCache.Clear();
            DrawerLookupCache[instanceId] = new DrawerLookup
            {
                Target = new WeakReference<GameObject>(target),
                IsDrawer = isDrawer,
            };
            return isDrawer;
        }

        /// <summary>
        /// Prefers the type the drawer bridge stores in its static field, then falls back to an
        /// assembly-qualified name lookup that returns null rather than throwing.
        /// </summary>
        private static Type ResolveDrawerComponentType()
        {
            if (_drawerComponentTypeResolved) return _drawerComponentType;
            _drawerComponentTypeResolved = true;
            try { _drawerComponentType = _drawerComponentTypeField?.GetValue(null) as Type; }
            catch { _drawerComponentType = null; }
            if (_drawerComponentType == null)
            {
                _drawerComponentType = Type.GetType("kg_ItemDrawers.DrawerComponent, kg_ItemDrawers", false);
            }
            return _drawerComponentType;
        }

        /// <summary>
        /// Per settler/target time before which route choices are not logged again.
        /// </summary>
        private static readonly Dictionary<int, float> NextRouteLog = new Dictionary<int, float>();

        /// <summary>
        /// Throttled to one line per settler/target pair every 8s of unscaled time, so game speed
        /// changes do not alter the rate.
        /// </summary>
        private static void LogRouteChoice(object settler, GameObject target, string action, int tested)
        {
            if (_log == null || target == null) return;
            int key;
            UnityEngine.Object settlerObject = settler as UnityEngine.Object;
            key = ((settlerObject != null ? settlerObject.GetInstanceID() : 0) * 397) ^ target.GetInstanceID();
            float next;
            if (NextRouteLog.TryGetValue(key, out next) && Time.unscaledTime < next) return;
            if (NextRouteLog.Count > 2048) NextRouteLog.Clear();
            NextRouteLog[key] = Time.unscaledTime + 8f;
            VerboseLogBridge.LogVerbose(_log, "[STORAGE] " + PanelName(settler) + " " + action + " at " + target.name +
                " (interaction-valid posts route-tested=" + tested + ").");
        }

        /// <summary>
        /// Falls back to "Settler" when the name property is missing, throws or yields a
        /// non-string.
        /// </summary>
        private static string PanelName(object settler)
        {
            try { return _panelNameProperty?.GetValue(settler, null) as string ?? "Settler"; }
            catch { return "Settler"; }
        }

        /// <summary>
        /// Logs only the first approach failure in the session; later ones still fall back
        /// silently.
        /// </summary>
        private static void LogApproachFailure(string message, Exception ex)
        {
            if (_loggedApproachFailure) return;
            _loggedApproachFailure = true;
            if (_log != null) _log.LogError("[STORAGE] " + message + ex);
        }

        private static bool _loggedApproachFailure;

        /// <summary>
        /// Reads a static property (null instance); returns the fallback when the property is
        /// missing, throws or does not yield a float.
        /// </summary>
        private static float GetStaticFloat(PropertyInfo property, float fallback)
        {
            try
            {
                if (property != null)
                {
                    object val = property.GetValue(null, null);
                    if (val is float) return (float)val;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Ignores height so floor and post Y differences never affect horizontal checks.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
