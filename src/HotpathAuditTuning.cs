/*
 * Times a fixed set of methods, located by type and method name, through Harmony prefix/postfix
 * pairs, and periodically logs a compact summary of the heaviest ones. Initialize binds the
 * settings, registers one MethodMetric per bound overload in the shared Methods dictionary and
 * installs the hooks. For each timed call, the prefix stores a Stopwatch timestamp in Harmony's
 * per-call state, and TimingPostfix adds the elapsed time to the metric and may write a
 * rate-limited slow-call warning with caller and actor context. Tick is meant to be called
 * repeatedly: it polls scene-cache counters and, once per interval, LogSummary writes the top
 * methods and resets the counters. All state is static and no locking is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>Developer-only profiler for Solbero's recurring settler/physics work; this class never changes gameplay decisions.</summary>
    internal static class HotpathAuditTuning
    {
        /// <summary>
        /// Per-method accumulator keyed by the patched MethodBase. Calls, TotalMs, MaxMs, MaxActor
        /// and SlowCalls are reset after each summary, while LastSlowLog persists so slow-line rate
        /// limiting spans summary windows.
        /// </summary>
        private sealed class MethodMetric
        {
            internal MethodBase Method;
            internal string Label;
            internal long Calls;
            internal double TotalMs;
            internal double MaxMs;
            /// <summary>
            /// Actor name of the call that set MaxMs; null when that instance had no usable name.
            /// </summary>
            internal string MaxActor;
            internal long SlowCalls;
            /// <summary>
            /// Time.unscaledTime of the last slow line for this method. It starts at 0, so no slow
            /// line is written before unscaled time reaches 2 seconds.
            /// </summary>
            internal float LastSlowLog;
        }

        /// <summary>
        /// Harmony passes this from prefix to postfix as __state. A default value (null Metric,
        /// Started 0) means the call was not timed, for example because the audit was inactive when
        /// the prefix ran.
        /// </summary>
        private struct TimingState { internal MethodMetric Metric; internal long Started; internal object Instance; }
        /// <summary>
        /// Tracks one generic cache entry's static fields through reflection. A refresh is counted
        /// when RefreshedAt differs from LastSeenRefreshedAt, and LastCount is the Items array
        /// length at the last observation.
        /// </summary>
        private sealed class SceneMetric
        {
            internal Type Type;
            internal string Label;
            internal FieldInfo Items;
            internal FieldInfo RefreshedAt;
            internal FieldInfo Initialized;
            /// <summary>
            /// False until the entry is first seen initialized; that first sighting only records a
            /// baseline and is not counted as a refresh.
            /// </summary>
            internal bool HasBaseline;
            internal float LastSeenRefreshedAt;
            internal long Refreshes;
            internal int LastCount;
        }

        private static readonly Dictionary<MethodBase, MethodMetric> Methods = new Dictionary<MethodBase, MethodMetric>();
        private static readonly List<SceneMetric> Scenes = new List<SceneMetric>();
        /// <summary>
        /// Caches the PanelName PropertyInfo per runtime type, including null for types without
        /// one, so the reflection lookup runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> PanelNameProperties = new Dictionary<Type, PropertyInfo>();
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _summarySeconds;
        private static ConfigEntry<float> _slowMilliseconds;
        /// <summary>
        /// Unscaled time at which Tick emits the next summary.
        /// </summary>
        private static float _nextSummary;
        /// <summary>
        /// Milliseconds per Stopwatch tick. With a 10,000,000 Hz frequency this is 0.0001, so
        /// 25,000 ticks become 2.5 ms.
        /// </summary>
        private static double _ticksToMs;
        /// <summary>
        /// Set only after every hook was installed without an exception; Active requires it.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// When HotpathAuditEnabled is false, this returns before the other two settings are bound,
        /// leaving them null. That is why Tick and TimingPostfix fall back to 10 s and 2 ms.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Diagnostics", "HotpathAuditEnabled", false, "Enable the developer [HOTPATH]/[HOTPATH-SLOW]/[FARM-AUDIT] profiler. Disabled by default. Changing this setting requires a restart; when off, its timing Harmony hooks are not installed.");
            // Returning here installs no patches, so turning the setting on later cannot start
            // timing without a restart. Active still reads the value, so turning it off at runtime
            // stops new measurements.
            if (!_enabled.Value) { _ready = false; return; }
            _summarySeconds = config.Bind("Diagnostics", "HotpathAuditSummarySeconds", 10f, "Seconds between compact [HOTPATH] summaries while the hotpath audit is enabled.");
            _slowMilliseconds = config.Bind("Diagnostics", "HotpathAuditSlowMilliseconds", 2f, "A measured Solbero job/discovery call at or above this many milliseconds may emit a rate-limited [HOTPATH-SLOW] line.");
            _ticksToMs = 1000.0 / Stopwatch.Frequency;
            // Any exception while binding or patching leaves _ready false. Hooks already installed
            // stay in place, but BeginTiming then returns without measuring.
            try
            {
                // Scene metrics are bound before patching so caches that are already initialized
                // have baselines before any timed call polls them.
                BindSceneMetrics();
                // A missing type or method only logs a warning; the remaining targets are still
                // patched. The last argument is the label shown in every log line.
                PatchNamed(harmony, "Solbero.SettlerController", "RunJob", "job.RunJob");
                PatchNamed(harmony, "Solbero.CivilPathPlanner", "HasRoute", "nav.HasRouteSync");
                PatchNamed(harmony, "Solbero.SettlerController", "TryFindStoragePost", "storage.FindPost");
                PatchNamed(harmony, "Solbero.SettlerController", "CanReachStorage", "storage.CanReach");
                PatchNamed(harmony, "Solbero.SettlerController", "TryFindChopTarget", "search.Chop");
                PatchNamed(harmony, "Solbero.SettlerController", "TryFindMineTarget", "search.Mine");
                PatchNamed(harmony, "Solbero.SettlerController", "TryFindForageTarget", "search.Forage");
                PatchNamed(harmony, "Solbero.SettlerController", "TryFindPrey", "search.Prey");
                PatchNamed(harmony, "Solbero.SettlerController", "FindNearestCaretakerDrop", "search.CaretakerDrop");
                PatchNamed(harmony, "Solbero.SettlerController", "CollectNearbyWhere", "physics.CollectNearby");
                PatchNamed(harmony, "Solbero.SettlerAI", "TryOpenDoorAhead", "physics.DoorProbe");
                PatchNamed(harmony, "Solbero.Jobs.LumberjackJob", "Tick", "lumber.Tick");
                PatchNamed(harmony, "Solbero.Jobs.LumberjackJob", "FindTree", "lumber.FindTree");
                PatchNamed(harmony, "Solbero.Jobs.LumberjackJob", "GatherLoose", "lumber.GatherLoose");
                PatchNamed(harmony, "Solbero.Jobs.LumberjackJob", "Chop", "lumber.Chop");
                PatchNamed(harmony, "Solbero.Jobs.LumberjackJob", "Rest", "lumber.Rest");
                PatchNamed(harmony, "Solbero.SettlerSeats", "WaitAtSeat", "seat.WaitAtSeat");
                PatchNamed(harmony, "Solbero.SettlerSeats", "WalkToSeat", "seat.WalkToSeat");
                PatchNamed(harmony, "Solbero.SettlerSeats", "StopWaitingSit", "seat.StopWaitingSit");
                PatchNamed(harmony, "Solbero.SettlerController", "ReturnHomeIfIdle", "move.ReturnHomeIfIdle");
                PatchNamed(harmony, "Solbero.SettlerController", "Hold", "move.Hold");
                PatchNamed(harmony, "Solbero.SettlerController", "HaulToStorage", "storage.Haul");
                PatchNamed(harmony, "Solbero.SettlerController", "GoTo", "move.GoTo");
                PatchNamed(harmony, "Solbero.SettlerController", "GoToChecked", "move.GoToChecked");
                PatchNamed(harmony, "Solbero.SettlerAI", "MoveTo", "move.MoveTo");
                PatchNamed(harmony, "Solbero.Jobs.SettlementStorage", "Managed", "storage.Managed");
                PatchNamed(harmony, "Solbero.Jobs.SettlementStorage", "HasSupply", "storage.HasSupply");
                PatchNamed(harmony, "Solbero.Jobs.CaretakerJob", "Survey", "caretaker.Survey");
                PatchNamed(harmony, "Solbero.Jobs.CaretakerJob", "ConsiderTidying", "caretaker.ConsiderTidying");
                PatchNamed(harmony, "Solbero.Jobs.CaretakerJob", "FindSortingOffer", "caretaker.FindSortingOffer");
                PatchNamed(harmony, "Solbero.ItemDrawerBridge", "FindTargets", "drawer.FindTargets");
                PatchNamed(harmony, "Solbero.Jobs.CookJob", "Survey", "cook.Survey");
                PatchNamed(harmony, "Solbero.Jobs.FarmerJob", "CropsInGround", "farm.CropsInGround");
                PatchNamed(harmony, "Solbero.Jobs.FarmerJob", "StandingNear", "farm.StandingNear");
                PatchNamed(harmony, "Solbero.Jobs.FarmerJob", "FindRipest", "farm.FindRipest");
                PatchNamed(harmony, "Solbero.Jobs.FarmerJob", "HasGameGrowSpace", "farm.GrowSpace");
                PatchNamed(harmony, "Solbero.StructureRepair", "Worst", "repair.Worst");
                PatchNamed(harmony, "Solbero.StructureRepair", "Building", "repair.Building");
                PatchNamed(harmony, "Solbero.ItemDrawerBridge", "CanReach", "physics.DrawerCanReach");
                PatchNamed(harmony, "Solbero.SettlerSeats", "ReserveBestSeat", "seat.ReserveBest");
                PatchNamed(harmony, "Solbero.SettlerRest", "EnsureBed", "bed.Ensure");
                PatchNamed(harmony, "Solbero.Jobs.HunterJob", "SomethingFellAt", "scene.RagdollScan");
                // The first summary is due at least 3 seconds after setup even if the setting is
                // smaller; a setting of 1 gives 3 s.
                _nextSummary = Time.unscaledTime + Mathf.Max(3f, _summarySeconds.Value);
                _ready = true;
                // The threshold shown here applies the same 0.25 ms floor that TimingPostfix uses.
                VerboseLogBridge.LogVerbose(_log, "[HOTPATH] Compact scene/physics/job audit enabled: remaining stock Solbero SceneObjectCache refreshes are counted when any exist; selected discovery/survey helpers are timed; calls >=" + Mathf.Max(.25f,_slowMilliseconds.Value).ToString("0.00") + "ms are rate-limited as [HOTPATH-SLOW]. RunJob/lumberjack/farmer FindRipest calls >=50ms also report resident status/navigation context. The audit itself does not change AI decisions; r54 live scene registries are reported separately.");
            }
            catch (Exception ex) { _ready = false; _log.LogWarning("[HOTPATH] Audit setup failed; gameplay patches remain active. " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Polls scene caches on every call without a builder, so refreshes are counted but not
        /// listed. The next deadline is measured from now rather than from the previous deadline,
        /// so a late call pushes later summaries back instead of producing a burst.
        /// </summary>
        internal static void Tick()
        {
            if (!Active) return;
            DetectSceneRefreshes(null);
            float now = Time.unscaledTime;
            if (now < _nextSummary) return;
            // _summarySeconds is null when Initialize returned early; the 3 s floor matches the
            // one in Initialize.
            float interval = Mathf.Max(3f, _summarySeconds == null ? 10f : _summarySeconds.Value);
            _nextSummary = now + interval;
            LogSummary(interval);
        }

        /// <summary>
        /// Evaluated on every call, so disabling either Plugin.Enabled or HotpathAuditEnabled at
        /// runtime stops new measurements without removing patches.
        /// </summary>
        private static bool Active { get { return _ready && Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value; } }
        /// <summary>
        /// Exposes the same condition to callers outside this class.
        /// </summary>
        internal static bool RoleAuditActive { get { return Active; } }

        /// <summary>
        /// Binds every non-abstract, non-generic method with the given name that is declared
        /// directly on the type. When there are several overloads, each gets its own metric with a
        /// 1-based suffix in reflection order, so two RunJob overloads become job.RunJob#1 and
        /// job.RunJob#2.
        /// </summary>
        private static void PatchNamed(Harmony harmony, string typeName, string methodName, string label)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null) { _log.LogWarning("[HOTPATH] Could not bind type " + typeName + " for " + label + "."); return; }
            // DeclaredOnly excludes inherited methods, so a target that exists only on a base type
            // is not found and is reported as unbound.
            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(method => method.Name == methodName && !method.IsAbstract && !method.ContainsGenericParameters).ToArray();
            if (methods.Length == 0) { _log.LogWarning("[HOTPATH] Could not bind " + typeName + "." + methodName + " for " + label + "."); return; }
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                string localLabel = methods.Length == 1 ? label : label + "#" + (index + 1).ToString();
                MethodMetric metric = new MethodMetric { Method = method, Label = localLabel };
                // The indexer overwrites, so a method bound twice keeps only the latest metric.
                Methods[method] = metric;
                // Static methods get the prefix without an __instance parameter and are timed with
                // a null actor.
                HarmonyMethod prefix = new HarmonyMethod(typeof(HotpathAuditTuning), method.IsStatic ? "TimingStaticPrefix" : "TimingInstancePrefix");
                HarmonyMethod postfix = new HarmonyMethod(typeof(HotpathAuditTuning), "TimingPostfix");
                // The prefix runs at VeryHigh priority (Priority.First would be earlier) and the
                // postfix as late as possible, so the measured span also covers the other Harmony
                // patches on the same method, not only the original body.
                prefix.priority = Priority.VeryHigh; postfix.priority = Priority.Last;
                // Each bound method gets its own prefix/postfix pair; the postfix finds the metric
                // again through the state.
                harmony.Patch(method, prefix: prefix, postfix: postfix);
            }
        }

        /// <summary>
        /// Harmony injects the patched method and holds __state for this call, handing the same
        /// value to TimingPostfix.
        /// </summary>
        private static void TimingStaticPrefix(MethodBase __originalMethod, out TimingState __state)
        {
            BeginTiming(__originalMethod, null, out __state);
        }

        /// <summary>
        /// Same as the static prefix, but it also keeps the instance so the postfix can name the
        /// actor and read its context.
        /// </summary>
        private static void TimingInstancePrefix(MethodBase __originalMethod, object __instance, out TimingState __state)
        {
            BeginTiming(__originalMethod, __instance, out __state);
        }

        /// <summary>
        /// Leaves state at its default whenever the audit is inactive or the method has no metric,
        /// which makes TimingPostfix a no-op for that call. The timestamp is taken last so the
        /// dictionary lookup is not part of the measured span.
        /// </summary>
        private static void BeginTiming(MethodBase method, object instance, out TimingState state)
        {
            state = new TimingState();
            if (!Active || method == null) return;
            MethodMetric metric; if (!Methods.TryGetValue(method, out metric)) return;
            state.Metric = metric; state.Instance = instance; state.Started = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Every timed call updates the call count, the total and the maximum, and ActorName runs
        /// for every such call before the threshold check. Only calls at or above the threshold
        /// count as slow. At most one slow line per method is written per 2 seconds of unscaled
        /// time.
        /// </summary>
        private static void TimingPostfix(TimingState __state)
        {
            MethodMetric metric = __state.Metric;
            // An untimed call arrives with a null metric and a zero timestamp and is ignored.
            if (metric == null || __state.Started == 0) return;
            double ms = (Stopwatch.GetTimestamp() - __state.Started) * _ticksToMs;
            string actor = ActorName(__state.Instance);
            metric.Calls++; metric.TotalMs += ms;
            if (ms > metric.MaxMs) { metric.MaxMs = ms; metric.MaxActor = actor; }
            // The threshold never goes below 0.25 ms, so a setting of 0.1 behaves like 0.25. The 2
            // ms default applies when the setting was never bound.
            double threshold = Math.Max(.25, _slowMilliseconds == null ? 2f : _slowMilliseconds.Value);
            if (ms < threshold) return;
            metric.SlowCalls++;
            float now = Time.unscaledTime;
            // Slow calls inside the 2-second window still increment SlowCalls and show up in the
            // summary, even though no line is written for them.
            if (now - metric.LastSlowLog < 2f) return;
            metric.LastSlowLog = now;
            StringBuilder changed = new StringBuilder();
            // Refreshes found here are counted and their baselines advanced, so Tick will not
            // count them again. Each changed cache is listed as Label[count].
            DetectSceneRefreshes(changed);
            string caller = SlowCaller(metric.Method);
            string context = string.Empty;
            // Context is read only for calls of at least 50 ms whose label equals one of these
            // three exactly; a label with an overload suffix does not match.
            if (ms >= 50d && (string.Equals(metric.Label, "job.RunJob", StringComparison.Ordinal) || string.Equals(metric.Label, "lumber.Tick", StringComparison.Ordinal) || string.Equals(metric.Label, "farm.FindRipest", StringComparison.Ordinal))) context = ActorContext(__state.Instance);
            _log.LogWarning("[HOTPATH-SLOW] " + metric.Label + " " + ms.ToString("0.00") + "ms" + (string.IsNullOrEmpty(actor) ? string.Empty : " actor=\"" + actor + "\"") + context + (string.IsNullOrEmpty(caller) ? string.Empty : " caller=" + caller) + (changed.Length == 0 ? string.Empty : "; scene refresh=" + changed));
        }

        /// <summary>
        /// Reads CurrentRole, CurrentStatusText and the NavigationState of Ai by reflection on
        /// every call, without caching, which limits it to the rare slow path. Missing properties
        /// or empty values are omitted, and any exception yields an empty string, giving text such
        /// as ' role=X status="..." nav=Y'.
        /// </summary>
        private static string ActorContext(object instance)
        {
            if (instance == null) return string.Empty;
            try
            {
                Type type = instance.GetType();
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                PropertyInfo roleProperty = type.GetProperty("CurrentRole", flags);
                PropertyInfo statusProperty = type.GetProperty("CurrentStatusText", flags);
                PropertyInfo aiProperty = type.GetProperty("Ai", flags);
                string role = roleProperty == null ? null : Convert.ToString(roleProperty.GetValue(instance, null));
                string status = statusProperty == null ? null : Convert.ToString(statusProperty.GetValue(instance, null));
                string navigation = null;
                object ai = aiProperty == null ? null : aiProperty.GetValue(instance, null);
                if (ai != null) { PropertyInfo navigationProperty = ai.GetType().GetProperty("NavigationState", flags); if (navigationProperty != null) navigation = Convert.ToString(navigationProperty.GetValue(ai, null)); }
                StringBuilder builder = new StringBuilder();
                if (!string.IsNullOrEmpty(role)) builder.Append(" role=").Append(role);
                // Double quotes inside the status become single quotes so the quoted field in the
                // log line stays delimited.
                if (!string.IsNullOrEmpty(status)) builder.Append(" status=\"").Append(status.Replace("\"", "'")).Append('"');
                if (!string.IsNullOrEmpty(navigation)) builder.Append(" nav=").Append(navigation);
                return builder.ToString();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Takes a stack trace without file information and returns Type.Method for the first frame
        /// whose declaring namespace starts with the prefix checked below. It returns null if there
        /// is no such frame or if capturing the trace fails.
        /// </summary>
        private static string SlowCaller(MethodBase measured)
        {
            try
            {
                StackFrame[] frames = new StackTrace(false).GetFrames();
                if (frames == null) return null;
                for (int index = 0; index < frames.Length; index++)
                {
                    MethodBase candidate = frames[index].GetMethod();
                    Type declaring = candidate == null ? null : candidate.DeclaringType;
                    // Frames from the measured method itself, from this profiler and from methods
                    // without a declaring type are skipped, so the first Solbero frame found is
                    // the real caller.
                    if (declaring == null || candidate == measured || declaring == typeof(HotpathAuditTuning)) continue;
                    // A null namespace is treated as empty and never matches.
                    if ((declaring.Namespace ?? string.Empty).StartsWith("Solbero", StringComparison.Ordinal)) return declaring.Name + "." + candidate.Name;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns a non-empty PanelName string first, then the GameObject name when the instance
        /// is a Unity Component. It returns null otherwise, or when reflection or the Unity access
        /// throws.
        /// </summary>
        private static string ActorName(object instance)
        {
            if (instance == null) return null;
            try
            {
                Type type = instance.GetType();
                PropertyInfo property;
                // The lookup result is cached even when it is null, so types without PanelName
                // skip the reflection lookup afterwards.
                if (!PanelNameProperties.TryGetValue(type, out property)) { property = type.GetProperty("PanelName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); PanelNameProperties[type] = property; }
                if (property != null) { string val = property.GetValue(instance, null) as string; if (!string.IsNullOrEmpty(val)) return val; }
                // The comparison with null uses Unity's overloaded operator, so a destroyed
                // component falls through to null.
                Component component = instance as Component; if (component != null && component.gameObject != null) return component.gameObject.name;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// For each tracked type, closes the nested generic cache entry over that type and reads
        /// its static Items, RefreshedAt and Initialized fields. An entry missing any of the three
        /// is skipped, and an entry that is already initialized gets its baseline immediately.
        /// </summary>
        private static void BindSceneMetrics()
        {
            Type cacheType = AccessTools.TypeByName("Solbero.SceneObjectCache");
            // Entry`1 is the reflection name of a nested generic type with one type parameter.
            Type entryType = cacheType == null ? null : cacheType.GetNestedType("Entry`1", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (entryType == null) { _log.LogWarning("[HOTPATH] Solbero SceneObjectCache.Entry<T> unavailable; method timings remain active but global scene refresh counters are unavailable."); return; }
            Type[] tracked = new Type[] { };
            for (int index = 0; index < tracked.Length; index++)
            {
                Type type = tracked[index];
                try
                {
                    Type entry = entryType.MakeGenericType(new Type[] { type });
                    SceneMetric metric = new SceneMetric { Type = type, Label = type.Name, Items = entry.GetField("Items", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static), RefreshedAt = entry.GetField("RefreshedAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static), Initialized = entry.GetField("Initialized", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) };
                    if (metric.Items == null || metric.RefreshedAt == null || metric.Initialized == null) continue;
                    // Reading the baseline now means a refresh that happened before setup is not
                    // counted later.
                    if ((bool)metric.Initialized.GetValue(null)) { metric.LastSeenRefreshedAt = (float)metric.RefreshedAt.GetValue(null); metric.HasBaseline = true; Array values = metric.Items.GetValue(null) as Array; metric.LastCount = values == null ? 0 : values.Length; }
                    Scenes.Add(metric);
                }
                catch (Exception ex) { _log.LogWarning("[HOTPATH] Could not inspect SceneObjectCache<" + type.Name + ">: " + ex.GetType().Name + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Compares each cache's current RefreshedAt with the last value seen. An uninitialized
        /// cache is skipped, and the first initialized sighting only sets the baseline. Any later
        /// change counts as one refresh, however many happened between polls. Failures on one cache
        /// are swallowed and the loop moves on.
        /// </summary>
        private static void DetectSceneRefreshes(StringBuilder changed)
        {
            for (int index = 0; index < Scenes.Count; index++)
            {
                SceneMetric metric = Scenes[index];
                try
                {
                    if (!(bool)metric.Initialized.GetValue(null)) continue;
                    float refreshedAt = (float)metric.RefreshedAt.GetValue(null);
                    if (!metric.HasBaseline) { metric.HasBaseline = true; metric.LastSeenRefreshedAt = refreshedAt; Array initial = metric.Items.GetValue(null) as Array; metric.LastCount = initial == null ? 0 : initial.Length; continue; }
                    // The 0.00001 tolerance treats tiny float differences as no change: 12.5
                    // against 12.5 is skipped, while 12.5 against 13.0 counts.
                    if (Mathf.Abs(refreshedAt - metric.LastSeenRefreshedAt) <= .00001f) continue;
                    metric.LastSeenRefreshedAt = refreshedAt; metric.Refreshes++;
                    Array values = metric.Items.GetValue(null) as Array;
                    metric.LastCount = values == null ? 0 : values.Length;
                    if (changed != null) { if (changed.Length > 0) changed.Append(", "); changed.Append(metric.Label).Append('[').Append(metric.LastCount).Append(']'); }
                }
                catch { }
            }
        }

        /// <summary>
        /// Takes up to 10 methods with at least one call, ordered by total time and then by
        /// maximum, plus every cache with refreshes, ordered by refresh count and then by item
        /// count. When both lists are empty, nothing is logged and the reset below is skipped.
        /// </summary>
        private static void LogSummary(float interval)
        {
            List<MethodMetric> methods = Methods.Values.Where(metric => metric.Calls > 0).OrderByDescending(metric => metric.TotalMs).ThenByDescending(metric => metric.MaxMs).Take(10).ToList();
            List<SceneMetric> scenes = Scenes.Where(metric => metric.Refreshes > 0).OrderByDescending(metric => metric.Refreshes).ThenByDescending(metric => metric.LastCount).ToList();
            if (methods.Count == 0 && scenes.Count == 0) return;
            StringBuilder builder = new StringBuilder();
            // The interval is printed rounded to whole seconds, so 10 gives '[HOTPATH] 10s '.
            builder.Append("[HOTPATH] ").Append(interval.ToString("0")).Append("s ");
            if (methods.Count > 0)
            {
                builder.Append("methods: ");
                for (int index = 0; index < methods.Count; index++)
                {
                    if (index > 0) builder.Append(" | ");
                    MethodMetric metric = methods[index];
                    // Each entry reads like 'job.RunJob 120x total=35.4ms max=4.20ms@Name slow=3'.
                    builder.Append(metric.Label).Append(' ').Append(metric.Calls).Append("x total=").Append(metric.TotalMs.ToString("0.0")).Append("ms max=").Append(metric.MaxMs.ToString("0.00")).Append("ms");
                    if (!string.IsNullOrEmpty(metric.MaxActor)) builder.Append('@').Append(metric.MaxActor);
                    if (metric.SlowCalls > 0) builder.Append(" slow=").Append(metric.SlowCalls);
                }
            }
            if (scenes.Count > 0)
            {
                if (methods.Count > 0) builder.Append(" || ");
                builder.Append("scene refreshes: ");
                for (int index = 0; index < scenes.Count; index++)
                {
                    if (index > 0) builder.Append(", ");
                    SceneMetric metric = scenes[index];
                    // Each cache reads like 'Label 3x[42]': refreshes in this window and the item
                    // count after the latest one.
                    builder.Append(metric.Label).Append(' ').Append(metric.Refreshes).Append("x[").Append(metric.LastCount).Append(']');
                }
            }
            VerboseLogBridge.LogVerbose(_log, builder.ToString());
            // Every metric is reset, including those outside the top 10, so each summary covers
            // only its own window. LastSlowLog is kept.
            foreach (MethodMetric metric in Methods.Values) { metric.Calls = 0; metric.TotalMs = 0; metric.MaxMs = 0; metric.MaxActor = null; metric.SlowCalls = 0; }
            // LastCount and the baselines are kept so that refresh detection continues across
            // windows.
            for (int index = 0; index < Scenes.Count; index++) Scenes[index].Refreshes = 0;
        }
    }
}
