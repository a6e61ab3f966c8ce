/*
 * Connects the ChestCategories integration to Solbero sorting and keeps a short-lived record of
 * Solbero drawer scans. BetterOrganisationIntegration.Initialize detects the assembly once, binds
 * its config entry, then sets up BetterOrganisationRules, the drawer-priority hook and the
 * remaining patches, followed by a full rules refresh. Tick keeps retrying patch installation and
 * refreshes rules incrementally while active, while RestoreMigratedDataOnlyTick and Shutdown
 * restore stock Solbero fields through BetterOrganisationRules. BetterOrganisationDrawerPriority
 * postfixes ItemDrawerBridge.FindTargets to remember, per settlement centre and radius, the item
 * names of valid drawer targets that still have room. MatchingDrawerBeforeBo later answers from
 * that record for a chest's position.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Better Organisation support is advisory and surface-local.
    ///
    /// * BO's registered DestinationRule is authoritative; without one, BO's
    ///   default rejects and Solbero uses its unchanged fallback.
    /// * Better Organisation local material filtering may suppress Solbero
    ///   resource buttons even when a ChestSortRules item exists.
    ///
    /// This class never edits BO save data.
    /// </summary>
    internal static class BetterOrganisationIntegration
    {
        /// <summary>
        /// Bound only when the assembly is present, so Active stays false otherwise.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static Harmony _harmony;
        /// <summary>
        /// Decided once in Initialize from assemblies already loaded; an assembly loading
        /// afterwards is not noticed.
        /// </summary>
        private static bool _present;
        private static bool _rulesInstalled;
        private static bool _uiInstalled;
        /// <summary>
        /// Earliest unscaledTime at which RestoreMigratedDataOnlyTick may scan again.
        /// </summary>
        private static float _nextRestoreOnlyScan;

        /// <summary>
        /// Also used by BetterOrganisationDrawerPriority, which is why Initialize sets it before
        /// calling that class.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }
        internal static bool Active
        {
            get
            {
                // Requires the global plugin toggle, the assembly's presence and this
                // integration's own config entry all at once.
                return Plugin.Enabled != null && Plugin.Enabled.Value && _present &&
                       _enabled != null && _enabled.Value;
            }
        }

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            Log = log;
            _harmony = harmony;
            // BO is also a normal dependency and can initialize before us.

            // Detection is based on loaded-assembly presence only.
            _present = AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                string.Equals(a.GetName().Name, "ChestCategories",
                StringComparison.OrdinalIgnoreCase));
            // Without the assembly, no config entry is created and nothing is patched.
            if (!_present)
                return;

            _enabled = config.Bind("Better Organisation", "IntegrateWithSolbero",
                true,
                "When Better Organisation is installed, use its category/item destination rules " +
                "for Solbero sorting and replace Solbero's redundant chest-rules material picker (Shift+E by default) " +
                "on BO-managed chests with an Open Better Organisation button.");

            // Rules are bound before patching, and the full refresh (argument true) runs only
            // after the patches are in place.
            BetterOrganisationRules.Bind();
            BetterOrganisationDrawerPriority.Initialize(harmony);
            InstallPatches();
            BetterOrganisationRules.Refresh(true);
        }

        internal static void Tick()
        {
            if (!Active)
                return;
            // Called every tick so a failed install is retried; the installed flags stop repeats
            // after success.
            InstallPatches();
            BetterOrganisationRules.RefreshIncremental(4);
        }

        /// <summary>
        /// Activation-independent data preservation.  Existing user mirrors
        /// are restored even when Better Organisation/config state has
        /// switched off the sorter integration; no Better Organisation data
        /// is deleted.
        /// </summary>
        internal static void RestoreMigratedDataOnlyTick()
        {
            // Throttles the scan to once per 5 seconds of unscaled time, for example a scan at
            // 12.0 blocks further scans until 17.0.
            if (Time.unscaledTime < _nextRestoreOnlyScan)
                return;
            _nextRestoreOnlyScan = Time.unscaledTime + 5.0f;
            // Do not bind/register Better Organisation objects when its
            // integration is disabled; only loaded containers are restored.
            int restored = BetterOrganisationRules.RestoreLoadedMirrorsNoBinding();
            if (restored > 0)
            {
                Plugin.Log?.LogWarning("[020-RESTORE] Restored stock Solbero chest sorting fields on " +
                    restored + " loaded container(s); Better Organisation backup keys were retained.");
            }
        }

        internal static void Shutdown()
        {
            // Runs whenever the assembly was present, even if the integration was switched off.
            if (_present)
                BetterOrganisationRules.RestoreAll();
        }

        private static void InstallPatches()
        {
            // While inactive nothing is attempted; each part that returned true is never installed
            // again.
            if (_harmony == null || !Active)
                return;
            if (!_rulesInstalled) _rulesInstalled = BetterOrganisationRules.Install(_harmony);
            if (!_uiInstalled) _uiInstalled = BetterOrganisationChestPanelCompat.Install(_harmony);
        }

        /// <summary>
        /// Unwraps nested TargetInvocationException layers from reflection calls and returns the
        /// innermost exception's full text, or "unknown error" for null.
        /// </summary>
        internal static string Root(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            return e?.ToString() ?? "unknown error";
        }
    }

    // Remembers which item names Solbero's drawer scan found usable near a
    // settlement, so a chest close to that settlement can defer to a
    // matching drawer.
    internal static class BetterOrganisationDrawerPriority
    {
        private static MethodInfo _findTargets;
        private static PropertyInfo _home, _scanRadius, _targetValid, _targetView;
        private static MethodInfo _itemTemplate, _externalTryGetReal, _externalGetFreeSpace;
        /// <summary>
        /// Set only after the FindTargets postfix is applied; MatchingDrawerBeforeBo answers false
        /// until then.
        /// </summary>
        private static bool _installed;

        // Scratch settlement-scan records.  Built once per frame in
        // FindTargetsPostfix when Solbero summarises its targets, instead
        // of reflection-probing every drawer for every comparison.
        private sealed class Query
        {
            /// <summary>
            /// Centre and Radius identify a settlement scan, and Seen (unscaledTime) drives both
            /// expiry and eviction.
            /// </summary>
            internal Vector3 Centre;
            internal float Radius;
            internal float Seen;
            /// <summary>
            /// -1 forces the first rebuild, since no real frame count matches it.
            /// </summary>
            internal int BuiltFrame = -1;
            internal readonly HashSet<string> UsableNames = new HashSet<string>(StringComparer.Ordinal);
        }
        /// <summary>
        /// Pruned of entries older than 3 seconds and capped at 8 on each postfix call.
        /// </summary>
        private static readonly List<Query> Recent = new List<Query>();

        internal static void Initialize(Harmony harmony)
        {
            if (_installed || harmony == null)
                return;
            Type settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            Type bridgeType = AccessTools.TypeByName("Solbero.ItemDrawerBridge");
            // Without both Solbero types the hook is silently skipped and _installed stays false.
            if (settlerType == null || bridgeType == null)
                return;

            _findTargets = AccessTools.Method(bridgeType, "FindTargets");
            _home = AccessTools.Property(settlerType, "Home");
            _scanRadius = AccessTools.Property(settlerType, "SettlementScanRadius");
            // The nested Target type may be non-public, so both visibilities are searched.
            Type targetType = bridgeType.GetNestedType("Target", BindingFlags.NonPublic | BindingFlags.Public);
            if (targetType != null)
            {
                _targetValid = AccessTools.Property(targetType, "IsValid");
                _targetView = AccessTools.Property(targetType, "View");
                _itemTemplate = AccessTools.Method(targetType, "ItemTemplate");
            }

            // The external drawer bridge is optional; without it no free-space check is made.
            Type externalBridge = AccessTools.TypeByName(
                "SolberoBetrValheimDrawerBridge.Bridge");
            if (externalBridge != null)
            {
                _externalTryGetReal = AccessTools.Method(externalBridge, "TryGetReal");
                _externalGetFreeSpace = AccessTools.Method(externalBridge, "GetFreeSpace");
            }

            // View and the external methods may be missing; only these five are required for the
            // hook.
            if (_findTargets == null || _home == null || _scanRadius == null ||
                _targetValid == null || _itemTemplate == null)
            {
                BetterOrganisationIntegration.Log.LogWarning(
                    "[BO] Could not bind Solbero drawer scan context; BO rules still " +
                    "work but transient drawer-first fallback protection is unavailable.");
                return;
            }

            harmony.Patch(_findTargets, postfix: new HarmonyMethod(
                typeof(BetterOrganisationDrawerPriority), nameof(FindTargetsPostfix)));
            _installed = true;
            VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log,
                "[BO] Matching ItemDrawers use virtual priority 2 inside the existing " +
                "BO/Solbero precision comparison: priority 1 may override; priority " +
                "2 ties and larger values yield to the drawer. Usable drawer item names are derived once per " +
                "frame per settlement query instead of reflection-scanning every drawer for every Precision check.");
        }

        /// <summary>
        /// __0 is the settler whose Home and SettlementScanRadius locate the scan; __result is the
        /// target sequence, which is only read.
        /// </summary>
        private static void FindTargetsPostfix(object __0, object __result)
        {
            if (__0 == null)
                return;
            try
            {
                // The cast throws if Home is not a Vector3, and the catch below turns that into a
                // warning.
                Vector3 centre = (Vector3)_home.GetValue(__0, null);
                float radius = Convert.ToSingle(_scanRadius.GetValue(__0, null));
                float now = Time.unscaledTime;
                int frame = Time.frameCount;

                Recent.RemoveAll(q => q == null || now - q.Seen > 3.0f);
                Query slot = null;
                float best = float.MaxValue;
                // Reuses the closest remembered query whose radius differs by under 1 and whose
                // centre lies under 1 unit away. Example: stored (0,0,0) r=30 matches a scan at
                // (0.5,0,0) r=30.4, but one at (2,0,0) gets a new slot.
                for (int i = 0; i < Recent.Count; i++)
                {
                    Query q = Recent[i];
                    if (q == null || Mathf.Abs(q.Radius - radius) >= 1.0f)
                        continue;
                    float d = Vector3.Distance(q.Centre, centre);
                    if (d >= 1.0f || d >= best)
                        continue;
                    slot = q;
                    best = d;
                }
                if (slot == null)
                {
                    slot = new Query();
                    Recent.Add(slot);
                }
                slot.Centre = centre;
                slot.Radius = radius;
                slot.Seen = now;

                // Derive at most once per frame. The source summary is never
                // mutated.
                if (slot.BuiltFrame != frame)
                {
                    slot.BuiltFrame = frame;
                    // If __result is null or not enumerable, the names stay empty for this frame.
                    slot.UsableNames.Clear();
                    IEnumerable targets = __result as IEnumerable;
                    if (targets != null)
                    {
                        foreach (object raw in targets)
                        {
                            if (TryGetUsableTargetName(raw, out string prefab))
                                slot.UsableNames.Add(prefab);
                        }
                    }
                }

                // Drops the query with the smallest Seen until at most 8 remain.
                while (Recent.Count > 8)
                {
                    int oldest = 0; float seen = Recent[0].Seen;
                    for (int i = 1; i < Recent.Count; i++)
                        if (Recent[i].Seen < seen) { oldest = i; seen = Recent[i].Seen; }
                    Recent.RemoveAt(oldest);
                }
            }
            catch (Exception e)
            {
                BetterOrganisationIntegration.Log.LogWarning(
                    "[BO] Could not remember Solbero drawer scan: " +
                    BetterOrganisationIntegration.Root(e));
            }
        }

        /// <summary>
        /// Picks the nearest query seen within the last 2 seconds whose centre is no farther than
        /// its radius plus 10 from the chest, for example 35 units with radius 30. Only that
        /// nearest query's names are checked; a farther one listing the name does not count.
        /// </summary>
        internal static bool MatchingDrawerBeforeBo(Container chest, string sharedName)
        {
            if (!_installed || chest == null || string.IsNullOrEmpty(sharedName))
                return false;
            float now = Time.unscaledTime;
            Query best = null;
            float distance = float.MaxValue;
            Vector3 c = chest.transform.position;
            for (int i = 0; i < Recent.Count; i++)
            {
                Query q = Recent[i];
                if (q == null || now - q.Seen > 2.0f)
                    continue;
                float d = Vector3.Distance(c, q.Centre);
                if (d > q.Radius + 10.0f || d >= distance)
                    continue;
                best = q;
                distance = d;
            }
            return best != null && best.UsableNames.Contains(sharedName);
        }

        /// <summary>
        /// A target counts when IsValid is true and its template has a shared name. When the
        /// external bridge resolves the view to a real drawer with free space of 0 or less, the
        /// target is excluded; if TryGetReal returns false it still counts. Any exception means not
        /// usable.
        /// </summary>
        private static bool TryGetUsableTargetName(object target, out string sharedName)
        {
            sharedName = null;
            if (target == null)
                return false;
            try
            {
                object valid = _targetValid.GetValue(target, null);
                if (!(valid is bool) || !(bool)valid)
                    return false;
                ItemDrop.ItemData template = _itemTemplate.Invoke(target, null) as ItemDrop.ItemData;
                if (template?.m_shared == null || string.IsNullOrEmpty(template.m_shared.m_name))
                    return false;

                if (_externalTryGetReal != null && _externalGetFreeSpace != null &&
                    _targetView != null)
                {
                    ZNetView view = _targetView.GetValue(target, null) as ZNetView;
                    if (view != null)
                    {
                        // The second slot receives TryGetReal's out value after Invoke.
                        object[] args = new object[] { view, null };
                        object ok = _externalTryGetReal.Invoke(null, args);
                        if (ok is bool && (bool)ok && args[1] != null &&
                            Convert.ToInt32(_externalGetFreeSpace.Invoke(null,
                                new object[] { args[1] })) <= 0)
                            return false;
                    }
                }

                sharedName = template.m_shared.m_name;
                return true;
            }
            catch { return false; }
        }
    }
}
