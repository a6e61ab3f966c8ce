/*
 * Patches a lumberjack job through Harmony, with every game member bound by reflection in
 * Initialize, which must run before any patch fires. Each Chop call raises a thread-static depth
 * counter, and while it is raised, ClosestPoint on a standing-tree target returns a point on a
 * chosen trunk collider instead of the stock result. Before Chop runs, a distant felled log may be
 * given up as unreachable, and the axe is made the current weapon. Before GatherLoose runs, an
 * unreachable loose drop may be abandoned and a no-longer-valid tree's last position marked as a
 * harvest site. The job is then recorded so that Collectable can admit drops that lie inside that
 * job's sites.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace GalmeRex
{
    /// Repairs the Chop/GatherLoose lifecycle of the lumberjack job.
    /// For standing trees the chop distance/aim uses a rooted trunk collider
    /// instead of the target's own closest point.  Drops inside this
    /// lumberjack's recorded HarvestSite rectangles are admitted by the
    /// Collectable check while GatherLoose runs; ordinary shared drop
    /// reservations remain intact.
    /// A felled trunk or loose-wood target is abandoned once nearby NavMesh
    /// proves a lower walkable ground under it, either after a dwell at that
    /// ground or after 10 seconds of the same proven elevated geometry; the
    /// exact target is dropped and the normal lumberjack scan resumes.  The axe
    /// is made current at the actual Chop call sites when another weapon was
    /// already equipped.
    internal static class LumberjackFlowRepairTuning
    {
        /// <summary>
        /// Per-feature switch, checked together with the plugin-wide switch in Active at every
        /// patch entry, so turning it off restores stock behaviour without removing the patches.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        /// <summary>
        /// Reflection handles resolved once in Initialize. The core set gates patching, while the
        /// guard-only handles and _forceChopScanMethod and _panelNameProperty may stay null, in
        /// which case the methods that need them return early or fall back.
        /// </summary>
        private static Type _settlerType;
        private static Type _jobType;
        private static Type _chopTargetType;
        private static MethodInfo _chopMethod;
        private static MethodInfo _gatherLooseMethod;
        private static MethodInfo _collectableMethod;
        private static MethodInfo _closestPointMethod;
        private static MethodInfo _coversMethod;
        private static MethodInfo _markSiteMethod;
        private static MethodInfo _targetIsValidMethod;
        private static MethodInfo _forceDropScanMethod;
        private static MethodInfo _forceChopScanMethod;
        private static MethodInfo _blacklistDropMethod;
        private static MethodInfo _holdMethod;
        private static MethodInfo _giveUpOnTreeMethod;
        private static FieldInfo _sitesField;
        private static FieldInfo _treeField;
        private static FieldInfo _treeLastSeenAtField;
        private static FieldInfo _targetTreeField;
        private static FieldInfo _bodyField;
        private static FieldInfo _looseField;
        private static PropertyInfo _isLogProperty;
        private static PropertyInfo _centerProperty;
        private static PropertyInfo _panelNameProperty;
        /// <summary>
        /// Elevation timers keyed by job instance with weak keys, so an entry goes away with its
        /// job object; the chop and loose halves of one entry are tracked independently.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ElevatedTargetState> ElevatedTargets =
            new ConditionalWeakTable<object, ElevatedTargetState>();
        /// <summary>
        /// Nesting count of Chop calls on this thread. ClosestPointPrefix substitutes trunk points
        /// only while it is above zero, so ClosestPoint calls made outside Chop keep the stock
        /// result.
        /// </summary>
        [ThreadStatic] private static int _chopDepth;
        /// <summary>
        /// Job whose GatherLoose is running on this thread, read by CollectablePrefix;
        /// GatherLooseFinalizer clears it even when GatherLoose throws.
        /// </summary>
        [ThreadStatic] private static object _gatherLooseJob;
        /// <summary>
        /// Trunk collider cached by tree GameObject instance ID; once it holds more than 512
        /// entries it is cleared all at once rather than evicted entry by entry.
        /// </summary>
        private static readonly Dictionary<int, Collider> TrunkColliders = new Dictionary<int, Collider>();
        /// <summary>
        /// Tree IDs whose trunk choice has already been logged, so each tree logs once until the
        /// set passes 512 entries and is cleared.
        /// </summary>
        private static readonly HashSet<int> LoggedTrees = new HashSet<int>();
        /// <summary>
        /// Seconds the settler must stay on the proven lower ground before the target is dropped.
        /// </summary>
        private const float ElevatedTargetDwellSeconds = 2.5f;
        /// <summary>
        /// Seconds of continuous proof of the same elevated target after which it is dropped even
        /// if the settler never reached the lower ground.
        /// </summary>
        private const float ElevatedTargetRemoteGiveUpSeconds = 10f;
        /// <summary>
        /// Largest horizontal offset between the target and the found lower ground for that ground
        /// to count as beneath or beside the target.
        /// </summary>
        private const float ElevatedGroundProbeRadius = 3.0f;
        /// <summary>
        /// Lower bound of the wide NavMesh sample radius used once the target has no walkable
        /// surface within its required gap.
        /// </summary>
        private const float ElevatedGroundWideProbeRadius = 12.0f;
        /// <summary>
        /// Horizontal distance from the lower ground within which the settler counts as arrived; it
        /// must also be within 1.5 m vertically.
        /// </summary>
        private const float ElevatedGroundArrivalRadius = 1.8f;
        /// <summary>
        /// If the target's anchor moves farther than this (compared squared), the target counts as
        /// new and both of its timers restart.
        /// </summary>
        private const float ElevatedTargetMovementReset = 0.55f;
        /// <summary>
        /// At or under this distance from the settler to the log's closest point, the elevation
        /// guard does nothing and resets.
        /// </summary>
        private const float FelledSwingRange = 3.5f;
        /// <summary>
        /// Pickup distance for loose drops; plus 0.25 it also gives the 2.75 m vertical gap the
        /// loose guard requires.
        /// </summary>
        private const float LoosePickupRange = 2.5f;
        /// <summary>
        /// Per-job elevation record. A Since value of 0 means the timer has not started; the guard
        /// stores Time.time values and reads them back with &lt;= 0 as "unset".
        /// </summary>
        private sealed class ElevatedTargetState
        {
            internal object ChopTarget;
            internal Vector3 ChopAnchor;
            internal float ChopNearGroundSince;
            internal float ChopProvenElevatedSince;
            internal ItemDrop LooseTarget;
            internal Vector3 LooseAnchor;
            internal float LooseNearGroundSince;
            internal float LooseProvenElevatedSince;
        }
        /// <summary>
        /// Next unscaled time at which an own-drop message may be logged; PrimeDeadTreeHarvestSite
        /// and CollectablePrefix share this 3 s throttle.
        /// </summary>
        private static float _nextOwnDropLog;
        private static float _nextAxeFailureLog;
        private static float _nextElevatedTargetLog;
        /// <summary>
        /// Set by the first runtime failure so that LogFailure warns once per session.
        /// </summary>
        private static bool _loggedFailure;
        /// <summary>
        /// True only after all four core patches have been applied.
        /// </summary>
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Binds the config entry, resolves types and members by name, and patches. It returns
        /// without patching if any core type or binding is missing. The elevated-target guard
        /// bindings are checked only after patching, so the trunk, pickup and axe repairs can be
        /// active without the guard.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind(
                "Lumberjack", "RepairStandingTreeFlow", true,
                "Use the standing tree's rooted trunk collider for lumberjack approach/aim, allow GatherLoose to reclaim drops from this lumberjack's own felling sites even inside the settlement collection area, and ensure the axe is the current weapon at the actual chop call. Felled logs and stumps keep stock approach behavior.");

            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _jobType = AccessTools.TypeByName("Solbero.Jobs.LumberjackJob");
            _chopTargetType = AccessTools.TypeByName("Solbero.ChopTarget");
            if (_settlerType == null || _jobType == null || _chopTargetType == null)
            {
                _log?.LogWarning("[LUMBER-FLOW] Lumberjack flow types not found; trunk/pickup/axe repair disabled.");
                return;
            }

            _chopMethod = AccessTools.Method(_jobType, "Chop",
                new Type[] { _settlerType, typeof(ItemDrop.ItemData) });
            _gatherLooseMethod = AccessTools.Method(_jobType, "GatherLoose",
                new Type[] { _settlerType });
            _collectableMethod = AccessTools.Method(_settlerType, "Collectable",
                new Type[] { typeof(ItemDrop), typeof(bool) });
            _closestPointMethod = AccessTools.Method(_chopTargetType, "ClosestPoint",
                new Type[] { typeof(Vector3) });
            _sitesField = AccessTools.Field(_jobType, "_sites");
            _treeField = AccessTools.Field(_jobType, "_tree");
            _treeLastSeenAtField = AccessTools.Field(_jobType, "_treeLastSeenAt");
            _targetTreeField = AccessTools.Field(_chopTargetType, "_tree");
            _bodyField = AccessTools.Field(_settlerType, "_body");
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            _targetIsValidMethod = AccessTools.Method(_chopTargetType, "IsValid", Type.EmptyTypes);
            _forceDropScanMethod = AccessTools.Method(_settlerType, "ForceDropScan", Type.EmptyTypes);
            _forceChopScanMethod = AccessTools.Method(_settlerType, "ForceChopScan", Type.EmptyTypes);
            _blacklistDropMethod = AccessTools.Method(_settlerType, "BlacklistDrop", new Type[] { typeof(ItemDrop) });
            _holdMethod = AccessTools.Method(_settlerType, "Hold", Type.EmptyTypes);
            _giveUpOnTreeMethod = AccessTools.Method(_jobType, "GiveUpOnTree", new Type[] { _settlerType });
            _looseField = AccessTools.Field(_jobType, "_loose");
            _isLogProperty = AccessTools.Property(_chopTargetType, "IsLog");
            _centerProperty = AccessTools.Property(_chopTargetType, "Center");
            // Covers and Mark are looked up on the declared type of the _sites field, not on the
            // runtime type of its value.
            if (_sitesField != null)
            {
                _coversMethod = AccessTools.Method(_sitesField.FieldType, "Covers", new Type[] { typeof(Vector3) });
                _markSiteMethod = AccessTools.Method(_sitesField.FieldType, "Mark", new Type[] { typeof(Vector3) });
            }

            if (_chopMethod == null || _gatherLooseMethod == null || _collectableMethod == null ||
                _closestPointMethod == null || _sitesField == null || _coversMethod == null ||
                _markSiteMethod == null || _treeField == null || _treeLastSeenAtField == null ||
                _targetIsValidMethod == null || _forceDropScanMethod == null || _targetTreeField == null ||
                _bodyField == null)
            {
                _log?.LogWarning("[LUMBER-FLOW] Bindings incomplete: " +
                    "Chop=" + Ok(_chopMethod) + ", GatherLoose=" + Ok(_gatherLooseMethod) +
                    ", Collectable=" + Ok(_collectableMethod) + ", ClosestPoint=" + Ok(_closestPointMethod) +
                    ", Sites=" + Ok(_sitesField) + ", Covers=" + Ok(_coversMethod) + ", Mark=" + Ok(_markSiteMethod) +
                    ", JobTree=" + Ok(_treeField) + ", LastSeen=" + Ok(_treeLastSeenAtField) +
                    ", TargetValid=" + Ok(_targetIsValidMethod) + ", ForceDropScan=" + Ok(_forceDropScanMethod) +
                    ", TargetTree=" + Ok(_targetTreeField) + ", Body=" + Ok(_bodyField) + "; repair disabled.");
                return;
            }

            // The prefix runs first and the finalizer last among Chop patches, so the depth
            // counter brackets any other patches on Chop.
            harmony.Patch(_chopMethod,
                prefix: new HarmonyMethod(typeof(LumberjackFlowRepairTuning), nameof(ChopPrefix)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(LumberjackFlowRepairTuning), nameof(ChopFinalizer)) { priority = Priority.Last });
            harmony.Patch(_closestPointMethod,
                prefix: new HarmonyMethod(typeof(LumberjackFlowRepairTuning), nameof(ClosestPointPrefix)) { priority = Priority.First });
            harmony.Patch(_gatherLooseMethod,
                prefix: new HarmonyMethod(typeof(LumberjackFlowRepairTuning), nameof(GatherLoosePrefix)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(LumberjackFlowRepairTuning), nameof(GatherLooseFinalizer)) { priority = Priority.Last });
            harmony.Patch(_collectableMethod,
                prefix: new HarmonyMethod(typeof(LumberjackFlowRepairTuning), nameof(CollectablePrefix)) { priority = Priority.First });

            Ready = true;
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, "[LUMBER-FLOW] Standing-tree approach/aim now uses a rooted trunk collider during LumberjackJob.Chop; logs/stumps remain stock. An invalid just-felled target primes its stock tree-center HarvestSite before GatherLoose scans, and only drops in recorded felling sites are treated as own work inside the settlement collection area, so they still use shared drop reservations. Axe is reasserted at the actual Chop call if another equipped weapon is current.");
            // This check only chooses a log message; each guard method tests its own bindings
            // before doing anything.
            if (_looseField != null && _isLogProperty != null && _centerProperty != null &&
                _blacklistDropMethod != null && _holdMethod != null && _giveUpOnTreeMethod != null)
            {
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[LUMBER-FLOW] Unreachable elevated timber guard active: a felled trunk or loose wood drop is abandoned only when nearby NavMesh proves the stable target is vertically beyond chop/pickup reach; it gives up after 2.5s at that lower walkable ground or after 10s of the same proven elevated geometry. The exact target is blacklisted and normal target selection resumes; ordinary door/obstacle recovery is unchanged.");
            }
            else
            {
                _log?.LogWarning("[LUMBER-FLOW] Elevated-target guard bindings incomplete: " +
                    "Loose=" + Ok(_looseField) + ", IsLog=" + Ok(_isLogProperty) + ", Center=" + Ok(_centerProperty) +
                    ", BlacklistDrop=" + Ok(_blacklistDropMethod) + ", Hold=" + Ok(_holdMethod) +
                    ", GiveUpOnTree=" + Ok(_giveUpOnTreeMethod) + "; existing r145 lumberjack flow remains active without the new terminal-elevation guard.");
            }
        }

        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value &&
            _enabled != null && _enabled.Value;

        private static string Ok(object value) { return value != null ? "OK" : "missing"; }

        /// <summary>
        /// Raises the depth before the Active check so that ChopFinalizer's decrement always has a
        /// matching increment. Returning false skips Chop when the elevated-log guard gives up on
        /// the target. An exception here is logged and Chop still runs.
        /// </summary>
        private static bool ChopPrefix(object __instance, object __0, ItemDrop.ItemData __1)
        {
            _chopDepth++;
            if (!Active) return true;
            try
            {
                if (TryAbandonElevatedFelledTarget(__instance, __0))
                {
                    // Chop is skipped on this path, so the depth taken on entry is dropped here;
                    // the guard keeps the counter from going negative.
                    if (_chopDepth > 0) _chopDepth--;
                    return false;
                }

                EnsureAxeCurrent(__0, __1);
            }
            catch (Exception ex) { LogFailure(ex); }
            return true;
        }

        /// <summary>
        /// Runs after Chop returns or throws; returning __exception passes any exception on
        /// unchanged.
        /// </summary>
        private static Exception ChopFinalizer(Exception __exception)
        {
            if (_chopDepth > 0) _chopDepth--;
            return __exception;
        }

        /// <summary>
        /// Acts only inside Chop and only when the target's _tree field holds a TreeBase; other
        /// targets keep the stock ClosestPoint. Returning false makes __result the trunk point.
        /// </summary>
        private static bool ClosestPointPrefix(object __instance, Vector3 __0, ref Vector3 __result)
        {
            if (!Active || _chopDepth <= 0 || __instance == null) return true;
            try
            {
                TreeBase tree = _targetTreeField.GetValue(__instance) as TreeBase;
                if (tree == null) return true;
                Vector3 trunkPoint;
                Collider chosen;
                if (!TryTrunkPoint(tree, __0, out trunkPoint, out chosen)) return true;
                __result = trunkPoint;
                int id = tree.gameObject.GetInstanceID();
                if (!LoggedTrees.Contains(id))
                {
                    // Clearing the set lets trees log again; it only keeps the set from growing
                    // without limit.
                    if (LoggedTrees.Count > 512) LoggedTrees.Clear();
                    LoggedTrees.Add(id);
                    if (_log != null)
                        VerboseLogBridge.LogVerbose(_log, "[LUMBER-FLOW] Standing tree " + tree.gameObject.name +
                            " uses trunk approach collider=" + (chosen != null ? chosen.name : "tree root fallback") +
                            " point=(" + trunkPoint.x.ToString("0.0") + "," + trunkPoint.y.ToString("0.0") +
                            "," + trunkPoint.z.ToString("0.0") + ").");
                }
                return false;
            }
            catch (Exception ex) { LogFailure(ex); return true; }
        }

        /// <summary>
        /// Returns a point on the tree's trunk facing the caller's position. The collider is taken
        /// from the cache while it is still enabled and solid, and found again otherwise. With no
        /// collider, the point is 1.1 m above the tree root.
        /// </summary>
        private static bool TryTrunkPoint(TreeBase tree, Vector3 from, out Vector3 point, out Collider chosen)
        {
            point = Vector3.zero;
            chosen = null;
            if (tree == null) return false;
            int id = tree.gameObject.GetInstanceID();
            // A cached collider that was destroyed, disabled or turned into a trigger fails this
            // test and is replaced below.
            if (TrunkColliders.TryGetValue(id, out chosen) && chosen != null && chosen.enabled && !chosen.isTrigger)
            {
                // Reuse the cached trunk collider while it remains active.
            }
            else
            {
                TrunkColliders.Remove(id);
                chosen = FindRootedTrunkCollider(tree);
                if (chosen != null)
                {
                    if (TrunkColliders.Count > 512) TrunkColliders.Clear();
                    TrunkColliders[id] = chosen;
                }
            }

            Vector3 root = tree.transform.position;
            if (chosen == null)
            {
                point = new Vector3(root.x, root.y + 1.1f, root.z);
                return Finite(point);
            }

            Bounds bounds = chosen.bounds;
            // Sample the collider surface at roughly chest height above the
            // root (1.1 m), clamped into the collider's vertical extent.
            float chestMin = bounds.min.y + 0.05f;
            float chestMax = bounds.max.y - 0.05f;
            float chestY = root.y + 1.1f;
            // Example: root y = 10 and bounds 9.8 to 14 give a range of 9.85 to 13.95, so the
            // probe height is 11.1. Bounds 9.8 to 10.0 clamp it to 9.95. Bounds no taller than 0.1
            // m leave no range, so the bounds centre height is used.
            float y = chestMax > chestMin ? Mathf.Clamp(chestY, chestMin, chestMax) : bounds.center.y;
            // The probe keeps the caller's horizontal position, so the returned point lies on the
            // trunk side facing the caller.
            Vector3 probe = new Vector3(from.x, y, from.z);
            MeshCollider mesh = chosen as MeshCollider;
            // Collider.ClosestPoint supports only convex mesh colliders among mesh colliders, so a
            // non-convex mesh uses the nearest point on its bounds box.
            point = mesh != null && !mesh.convex ? chosen.ClosestPointOnBounds(probe) : chosen.ClosestPoint(probe);
            if (!Finite(point)) return false;

            // Keep the returned trunk surface attached to the standing root:
            // a point more than 4 m away horizontally falls back to the root axis.
            float dx = point.x - root.x;
            float dz = point.z - root.z;
            // Example: a point 5 m from the root in x gives 25 > 16, so it is moved onto the root
            // axis at the probe height.
            if (dx * dx + dz * dz > 4.0f * 4.0f)
            {
                point = new Vector3(root.x, y, root.z);
            }
            return Finite(point);
        }

        /// <summary>
        /// Scores each enabled, non-trigger collider on the tree and its active children that sits
        /// vertically and laterally around the root. Tall, thin, centred colliders starting near
        /// root height are preferred.
        /// </summary>
        private static Collider FindRootedTrunkCollider(TreeBase tree)
        {
            Vector3 root = tree.transform.position;
            Collider[] colliders = tree.GetComponentsInChildren<Collider>(false);
            Collider best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider c = colliders[i];
                if (c == null || c.isTrigger || !c.enabled) continue;
                Bounds b = c.bounds;
                Vector3 size = b.size;
                if (!Finite(b.center) || !Finite(size) || size.y <= 0.05f) continue;
                // The collider's bottom must be no higher than 2.25 m above the root and its top
                // at least 0.25 m above it.
                bool spansRoot = b.min.y <= root.y + 2.25f && b.max.y >= root.y + 0.25f;
                // The root must fall within the collider's horizontal bounds widened by 0.75 m on
                // each side.
                bool lateralOverlap = root.x >= b.min.x - 0.75f && root.x <= b.max.x + 0.75f &&
                    root.z >= b.min.z - 0.75f && root.z <= b.max.z + 0.75f;
                if (!spansRoot || !lateralOverlap) continue;
                // The 0.25 m floor keeps slenderness bounded for colliders that are very thin
                // horizontally.
                float horizontal = Mathf.Max(0.25f, Mathf.Max(size.x, size.z));
                float slenderness = size.y / horizontal;
                float dx = b.center.x - root.x;
                float dz = b.center.z - root.z;
                float offset = Mathf.Sqrt(dx * dx + dz * dz);
                float rootDistance = Mathf.Abs(b.min.y - root.y);
                // Example: a trunk of size (0.6, 6, 0.6) centred on the root and starting at root
                // height scores 6 / 0.6 = 10. A canopy of size (4, 3, 4), offset 0.5 m and
                // starting 2 m up, scores 0.75 - 0.375 - 0.4 = -0.025, so the trunk wins.
                float score = slenderness - offset * 0.75f - rootDistance * 0.2f;
                if (score > bestScore) { best = c; bestScore = score; }
            }
            if (best != null) return best;

            // No collider spans the root: take the enabled collider nearest to it.
            float bestDistance = float.MaxValue;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider c = colliders[i];
                if (c == null || c.isTrigger || !c.enabled) continue;
                Bounds b = c.bounds;
                Vector3 size = b.size;
                if (!Finite(b.center) || !Finite(size)) continue;
                float dx = b.center.x - root.x;
                float dz = b.center.z - root.z;
                // In this fallback, horizontal offset counts twice as much as the gap between the
                // collider's bottom and the root.
                float distance = Mathf.Sqrt(dx * dx + dz * dz) * 2f + Mathf.Abs(b.min.y - root.y);
                if (distance < bestDistance) { best = c; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>
        /// Returns void, so GatherLoose always runs after it. The abandon check comes first, so a
        /// dropped loose target is already cleared before the harvest site is primed. The job is
        /// recorded last, for the Collectable calls made during GatherLoose.
        /// </summary>
        private static void GatherLoosePrefix(object __instance, object __0)
        {
            if (!Active) return;
            TryAbandonElevatedLooseDrop(__instance, __0);
            PrimeDeadTreeHarvestSite(__instance, __0);
            _gatherLooseJob = __instance;
        }

        /// <summary>
        /// Guards only job targets whose IsLog is true; no target or a non-log target resets the
        /// chop timers. Returns true after giving up on the log, which makes ChopPrefix skip Chop.
        /// </summary>
        private static bool TryAbandonElevatedFelledTarget(object job, object settler)
        {
            if (job == null || settler == null || _treeField == null || _isLogProperty == null ||
                _centerProperty == null || _giveUpOnTreeMethod == null || _holdMethod == null) return false;
            object target = _treeField.GetValue(job);
            if (target == null) { ResetChopElevationState(job); return false; }
            object isLogValue = _isLogProperty.GetValue(target, null);
            if (!(isLogValue is bool) || !(bool)isLogValue) { ResetChopElevationState(job); return false; }
            Component c = settler as Component;
            if (c == null) return false;
            object centerValue = _centerProperty.GetValue(target, null);
            if (!(centerValue is Vector3)) return false;
            Vector3 targetCenter = (Vector3)centerValue;
            if (!Finite(targetCenter)) return false;
            // This call runs while the Chop depth is already raised, so it goes through
            // ClosestPointPrefix like any call made inside Chop.
            object closestValue = _closestPointMethod.Invoke(target, new object[] { c.transform.position });
            if (!(closestValue is Vector3)) return false;
            Vector3 closest = (Vector3)closestValue;
            if (!Finite(closest)) return false;
            Vector3 resident = c.transform.position;
            if (Vector3.Distance(resident, closest) <= FelledSwingRange)
            {
                ResetChopElevationState(job);
                return false;
            }

            // Creates the job's state on first use; later calls get the same instance.
            ElevatedTargetState state = ElevatedTargets.GetValue(job,
                _ => new ElevatedTargetState());
            // A different target object or an anchor moved more than 0.55 m restarts both timers;
            // otherwise only the anchor follows the target.
            if (!ReferenceEquals(state.ChopTarget, target) ||
                (state.ChopAnchor - targetCenter).sqrMagnitude > ElevatedTargetMovementReset * ElevatedTargetMovementReset)
            {
                state.ChopTarget = target;
                state.ChopAnchor = targetCenter;
                state.ChopNearGroundSince = 0f;
                state.ChopProvenElevatedSince = 0f;
            }
            else state.ChopAnchor = targetCenter;

            NavMeshHit lowGround;
            // No lower walkable ground more than 3.65 m below the log means the elevation is not
            // proven, so both timers reset and Chop proceeds.
            if (!TryGetLowNavGround(closest, 3.65f,
                    out lowGround)) { state.ChopNearGroundSince = 0f; state.ChopProvenElevatedSince = 0f; return false; }

            float now = Time.time;
            if (state.ChopProvenElevatedSince <= 0f) state.ChopProvenElevatedSince = now;
            // Example: if proof starts at t = 100 and the settler reaches the lower ground at t =
            // 103, the dwell is met at t = 105.5. If the settler never arrives, the target is
            // dropped at t = 110.
            if (Mathf.Abs(resident.y - lowGround.position.y) <= 1.5f &&
                HorizontalDistance(resident, lowGround.position) <= ElevatedGroundArrivalRadius)
            {
                if (state.ChopNearGroundSince <= 0f) state.ChopNearGroundSince = now;
            }
            else state.ChopNearGroundSince = 0f;

            bool nearSafeDwell = state.ChopNearGroundSince > 0f &&
                now - state.ChopNearGroundSince >= ElevatedTargetDwellSeconds;
            bool remoteProvenBlockage = now - state.ChopProvenElevatedSince >=
                ElevatedTargetRemoteGiveUpSeconds;
            if (!nearSafeDwell && !remoteProvenBlockage) return false;

            // Gives up in this order: stop the settler, give up on the tree, request a new chop
            // scan if that method was bound, then clear the timers so the next target starts
            // fresh.
            _holdMethod.Invoke(settler, null);
            _giveUpOnTreeMethod.Invoke(job, new object[] { settler });
            if (_forceChopScanMethod != null) _forceChopScanMethod.Invoke(settler, null);
            ResetChopElevationState(job);
            LogElevatedTargetAbandon(settler, "felled timber", closest, resident);
            return true;
        }

        /// <summary>
        /// Counterpart of the felled-log guard for the job's loose ItemDrop. It requires a vertical
        /// gap of 2.75 m. A drop that is missing, has no valid ZNetView, or is within pickup range
        /// resets the loose timers.
        /// </summary>
        private static void TryAbandonElevatedLooseDrop(object job, object settler)
        {
            if (job == null || settler == null || _looseField == null || _blacklistDropMethod == null ||
                _holdMethod == null || _forceDropScanMethod == null) return;
            ItemDrop drop = _looseField.GetValue(job) as ItemDrop;
            if (drop == null) { ResetLooseElevationState(job); return; }
            ZNetView nview = drop.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) { ResetLooseElevationState(job); return; }
            Component c = settler as Component;
            if (c == null) return;
            Vector3 resident = c.transform.position;
            Vector3 target = drop.transform.position;
            if (!Finite(target) || Vector3.Distance(resident, target) <= LoosePickupRange)
            {
                ResetLooseElevationState(job);
                return;
            }

            ElevatedTargetState state = ElevatedTargets.GetValue(job,
                _ => new ElevatedTargetState());
            if (!ReferenceEquals(state.LooseTarget, drop) ||
                (state.LooseAnchor - target).sqrMagnitude > ElevatedTargetMovementReset * ElevatedTargetMovementReset)
            {
                state.LooseTarget = drop;
                state.LooseAnchor = target;
                state.LooseNearGroundSince = 0f;
                state.LooseProvenElevatedSince = 0f;
            }
            else state.LooseAnchor = target;

            NavMeshHit lowGround;
            if (!TryGetLowNavGround(target, LoosePickupRange + 0.25f,
                    out lowGround)) { state.LooseNearGroundSince = 0f; state.LooseProvenElevatedSince = 0f; return; }

            float now = Time.time;
            if (state.LooseProvenElevatedSince <= 0f) state.LooseProvenElevatedSince = now;
            if (Mathf.Abs(resident.y - lowGround.position.y) <= 1.5f &&
                HorizontalDistance(resident, lowGround.position) <= ElevatedGroundArrivalRadius)
            {
                if (state.LooseNearGroundSince <= 0f) state.LooseNearGroundSince = now;
            }
            else state.LooseNearGroundSince = 0f;

            bool nearSafeDwell = state.LooseNearGroundSince > 0f &&
                now - state.LooseNearGroundSince >= ElevatedTargetDwellSeconds;
            bool remoteProvenBlockage = now - state.LooseProvenElevatedSince >=
                ElevatedTargetRemoteGiveUpSeconds;
            if (!nearSafeDwell && !remoteProvenBlockage) return;

            _holdMethod.Invoke(settler, null);
            _blacklistDropMethod.Invoke(settler, new object[] { drop });
            // Clearing _loose here means GatherLoose runs next with no loose target, after the
            // drop has been blacklisted and a new drop scan requested.
            _looseField.SetValue(job, null);
            _forceDropScanMethod.Invoke(settler, null);
            ResetLooseElevationState(job);
            LogElevatedTargetAbandon(settler, "loose wood drop", target, resident);
        }

        /// <summary>
        /// True only when the target has no NavMesh within requiredVerticalGap, but walkable ground
        /// exists within the wide radius that lies more than that gap below the target and within 3
        /// m horizontally. Example with a gap of 3.65 and target y = 20: ground at y = 15, 2 m
        /// aside, qualifies; ground at y = 17 does not.
        /// </summary>
        private static bool TryGetLowNavGround(Vector3 targetPoint, float requiredVerticalGap,
            out NavMeshHit lowGround)
        {
            lowGround = default(NavMeshHit);

            // A target with NavMesh within the required gap is reachable; only
            // then search a wider radius for lower walkable ground.
            NavMeshHit comparableGround;
            if (NavMesh.SamplePosition(targetPoint, out comparableGround,
                    requiredVerticalGap, NavMesh.AllAreas)) return false;

            // The wide radius is at least 12 m; with a gap of 3.65 it is max(6.65, 12) = 12.
            float wideRadius = Mathf.Max(requiredVerticalGap + 3f, ElevatedGroundWideProbeRadius);
            if (!NavMesh.SamplePosition(targetPoint, out lowGround, wideRadius, NavMesh.AllAreas))
                return false;
            // There must be a concrete lower walkable surface beneath or beside
            // the target before the settler abandons it.
            if (targetPoint.y - lowGround.position.y <= requiredVerticalGap) return false;
            return HorizontalDistance(targetPoint, lowGround.position) <=
                ElevatedGroundProbeRadius;
        }

        /// <summary>
        /// Clears only the chop half of an existing entry; a job that has no entry is left without
        /// one.
        /// </summary>
        private static void ResetChopElevationState(object job)
        {
            ElevatedTargetState state;
            if (job == null || !ElevatedTargets.TryGetValue(job, out state)) return;
            state.ChopTarget = null;
            state.ChopAnchor = Vector3.zero;
            state.ChopNearGroundSince = 0f;
            state.ChopProvenElevatedSince = 0f;
        }

        private static void ResetLooseElevationState(object job)
        {
            ElevatedTargetState state;
            if (job == null || !ElevatedTargets.TryGetValue(job, out state)) return;
            state.LooseTarget = null;
            state.LooseAnchor = Vector3.zero;
            state.LooseNearGroundSince = 0f;
            state.LooseProvenElevatedSince = 0f;
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Throttled to one message per second of unscaled time across all settlers; the throttle
        /// advances even when no logger is set.
        /// </summary>
        private static void LogElevatedTargetAbandon(object settler, string kind,
            Vector3 target, Vector3 resident)
        {
            if (Time.unscaledTime < _nextElevatedTargetLog) return;
            _nextElevatedTargetLog = Time.unscaledTime + 1f;
            if (_log == null) return;
            VerboseLogBridge.LogVerbose(_log, "[LUMBER-FLOW] " + SettlerName(settler) +
                " abandoned unreachable elevated " + kind + " instead of escalating recovery toward the Frith" +
                " (targetY=" + target.y.ToString("0.0") + ", residentY=" + resident.y.ToString("0.0") + ").");
        }

        /// <summary>
        /// When the job still holds a tree target whose IsValid is not true, this marks its
        /// last-seen position in the job's sites and forces a drop scan. It repeats on each
        /// GatherLoose entry for as long as that target stays, so drops near the former tree pass
        /// Covers in CollectablePrefix.
        /// </summary>
        private static void PrimeDeadTreeHarvestSite(object job, object settler)
        {
            if (job == null || settler == null) return;
            try
            {
                object tree = _treeField.GetValue(job);
                if (tree == null) return;
                // Valid trunk and log targets keep stock felling-site bookkeeping.
                object valid = _targetIsValidMethod.Invoke(tree, null);
                // A non-bool result from IsValid does not return here, so it is treated like an
                // invalid target.
                if (valid is bool && (bool)valid) return;
                object lastSeenValue = _treeLastSeenAtField.GetValue(job);
                if (!(lastSeenValue is Vector3)) return;
                Vector3 lastSeen = (Vector3)lastSeenValue;
                if (!Finite(lastSeen)) return;
                object sites = _sitesField.GetValue(job);
                if (sites == null) return;
                _markSiteMethod.Invoke(sites, new object[] { lastSeen });
                _forceDropScanMethod.Invoke(settler, null);
                if (Time.unscaledTime >= _nextOwnDropLog)
                {
                    _nextOwnDropLog = Time.unscaledTime + 3f;
                    if (_log != null)
                        VerboseLogBridge.LogVerbose(_log, "[LUMBER-FLOW] Primed dead tree's stock center as a HarvestSite before GatherLoose; own-felling drops get the lumberjack's first shared-reservation scan.");
                }
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
        }

        private static Exception GatherLooseFinalizer(Exception __exception)
        {
            _gatherLooseJob = null;
            return __exception;
        }

        /// <summary>
        /// Only ever raises the bool argument from false to true, and only for drops whose position
        /// the running job's sites report as covered. It never lowers the argument, and the
        /// original Collectable still runs with the new value.
        /// </summary>
        private static void CollectablePrefix(ItemDrop __0, ref bool __1)
        {
            // Only classify drops while this lumberjack's GatherLoose runs.
            if (!Active || _gatherLooseJob == null || __1 || __0 == null) return;
            try
            {
                object sites = _sitesField.GetValue(_gatherLooseJob);
                if (sites == null) return;
                Vector3 point = __0.transform.position;
                object covered = _coversMethod.Invoke(sites, new object[] { point });
                if (!(covered is bool) || !(bool)covered) return;
                __1 = true;
                if (Time.unscaledTime >= _nextOwnDropLog)
                {
                    _nextOwnDropLog = Time.unscaledTime + 3f;
                    if (_log != null)
                        VerboseLogBridge.LogVerbose(_log, "[LUMBER-FLOW] GatherLoose admitted an own-felling drop at recorded harvest site; stock reach/capacity checks and shared drop reservation still apply.");
                }
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
        }

        /// <summary>
        /// If another weapon is current, it is unequipped and the axe equipped, at most twice.
        /// Success is logged each time; failure warns at most every 5 s.
        /// </summary>
        private static void EnsureAxeCurrent(object settler, ItemDrop.ItemData axe)
        {
            if (settler == null || axe == null || _bodyField == null) return;
            Humanoid body = _bodyField.GetValue(settler) as Humanoid;
            if (body == null) return;
            ItemDrop.ItemData before = body.GetCurrentWeapon();
            if (SameItem(before, axe)) return;

            // The current weapon is removed first so that the axe can take its slot when it is
            // equipped.
            if (before != null) body.UnequipItem(before, false);
            body.EquipItem(axe, false);
            ItemDrop.ItemData after = body.GetCurrentWeapon();
            if (!SameItem(after, axe) && after != null)
            {
                // Another weapon is still current: unequip it and try once more.
                body.UnequipItem(after, false);
                body.EquipItem(axe, false);
                after = body.GetCurrentWeapon();
            }

            if (SameItem(after, axe))
            {
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[LUMBER-FLOW] " + SettlerName(settler) +
                        " switched from " + ItemName(before) + " to axe " + ItemName(axe) + " at Chop.");
            }
            else if (Time.unscaledTime >= _nextAxeFailureLog)
            {
                _nextAxeFailureLog = Time.unscaledTime + 5f;
                _log?.LogWarning("[LUMBER-FLOW] " + SettlerName(settler) +
                    " could not make axe " + ItemName(axe) + " current at Chop; current=" + ItemName(after) + ".");
            }
        }

        /// <summary>
        /// Reference equality covers the same item instance; the name match below handles separate
        /// instances of one item.
        /// </summary>
        private static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.m_shared == null || b.m_shared == null) return false;
            // Different instances count as the same item when the shared names
            // match and one of them is equipped.
            return a.m_shared.m_name == b.m_shared.m_name && (b.m_equipped || a.m_equipped);
        }

        private static string ItemName(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null
                ? item.m_shared.m_name ?? "unnamed" : "none";
        }

        /// <summary>
        /// Uses PanelName when it is bound and non-empty, then the component's name, then a fixed
        /// label; any error reading PanelName falls through to those fallbacks.
        /// </summary>
        private static string SettlerName(object settler)
        {
            try
            {
                string name = _panelNameProperty != null ? _panelNameProperty.GetValue(settler, null) as string : null;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch { }
            Component component = settler as Component;
            return component != null ? component.name : "lumberjack";
        }

        /// <summary>
        /// True only when no component is NaN or infinite; checked before any computed position is
        /// stored or returned.
        /// </summary>
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) &&
                !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Only the first exception is reported, with its type and message; every later failure is
        /// silent while the patched call keeps its stock result.
        /// </summary>
        private static void LogFailure(Exception ex)
        {
            if (_loggedFailure || ex == null) return;
            _loggedFailure = true;
            _log?.LogWarning("[LUMBER-FLOW] Runtime repair failed once; stock behavior remains for that call: " +
                ex.GetType().Name + ": " + ex.Message);
        }
    }
}
