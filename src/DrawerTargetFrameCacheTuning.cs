/*
 * Memoizes a bool-returning IsManaged method with a Harmony prefix and postfix. The prefix answers
 * from a two-level dictionary keyed by the first two arguments and skips the original on a hit. On
 * a miss it sets __state so the postfix stores whatever the original produced. Both patches call
 * EnsureFrame before touching the dictionary, so an entry written in one frame is never read in a
 * later frame. Nothing is cached until Initialize has patched the method, because _bound feeds
 * Active.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    // -----------------------------------------------------------------------
    // Per-frame cache of the drawer-managed availability gate.
    //
    // ItemDrawerBridge.IsManaged(settler, drawer) results are memoized per
    // settler/drawer pair for the current Unity frame. The cache is emptied
    // as soon as Time.frameCount changes. Settlers and drawers are compared
    // by reference.
    //
    // Gating: the whole cache is bypassed unless Plugin.Enabled and
    // CacheDrawerManagedChecksPerFrame are set and the patch was bound.
    // -----------------------------------------------------------------------
    internal static class DrawerTargetFrameCacheTuning
    {
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        private static bool _bound;
        [ThreadStatic] private static int _frame;
        /// <summary>
        /// The outer key is the settler argument and the inner key is the drawer argument. Because
        /// the fields are thread-static, each thread starts with a null map and frame 0 and keeps
        /// its own cache. EnsureFrame builds the map on first use.
        /// </summary>
        [ThreadStatic] private static Dictionary<object, Dictionary<object, bool>> _bySettler;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Performance",
                "CacheDrawerManagedChecksPerFrame", true,
                "Cache ItemDrawerBridge.IsManaged(settler, drawer) for the current "
                + "Unity frame so caretaker sorting does not repeat ward/settlement/"
                + "component checks for the same drawers dozens of times in one "
                + "Survey. Cache lifetime is one frame only.");

            var targetType = AccessTools.TypeByName("Solbero.ItemDrawerBridge");
            var isManaged = targetType != null
                ? AccessTools.Method(targetType, "IsManaged")
                : null;
            // The patches treat __result as bool, so only a bool-returning method is patched. If
            // binding fails, nothing is patched and _bound stays false, so every call stays stock.
            if (isManaged == null || isManaged.ReturnType != typeof(bool))
            {
                _log?.LogWarning("[DRAWER-PERF] ItemDrawerBridge.IsManaged binding failed; stock per-call drawer management checks remain.");
                return;
            }

            // With postfix priority Last, the stored value is the result after other postfixes
            // have run. On a cache hit the postfix still runs, but it sees __state false and
            // stores nothing.
            harmony.Patch(isManaged,
                prefix: new HarmonyMethod(typeof(DrawerTargetFrameCacheTuning), nameof(IsManagedPrefix)) { priority = Priority.VeryHigh },
                postfix: new HarmonyMethod(typeof(DrawerTargetFrameCacheTuning), nameof(IsManagedPostfix)) { priority = Priority.Last });
            _bound = true;
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, "[DRAWER-PERF] ItemDrawerBridge managed/ward checks are memoized per settler+drawer for one Unity frame; FindTargets results and real drawer capacity/match checks remain stock.");
        }

        private static bool Active => _bound && Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;

        /// <summary>
        /// Example: the first call for settler A and drawer D in frame 100 misses, runs the
        /// original, and the postfix stores the result. A second call for A and D in frame 100
        /// returns the stored bool without running the original. The first call in frame 101 finds
        /// the map cleared and misses again. Null arguments or an inactive gate pass straight
        /// through and are not cached.
        /// </summary>
        private static bool IsManagedPrefix(object __0, object __1, ref bool __result, out bool __state)
        {
            __state = false;
            if (!Active || __0 == null || __1 == null)
                return true;
            EnsureFrame();
            Dictionary<object, bool> drawers;
            bool cached;
            if (_bySettler != null && _bySettler.TryGetValue(__0, out drawers) && drawers.TryGetValue(__1, out cached))
            {
                __result = cached;
                return false;
            }
            __state = true;
            return true;
        }

        private static void IsManagedPostfix(object __0, object __1, bool __result, bool __state)
        {
            // Active is checked again so that a result is not stored if the gate was switched off
            // while the original ran.
            if (!__state || !Active || __0 == null || __1 == null)
                return;
            EnsureFrame();
            if (_bySettler == null)
                _bySettler = new Dictionary<object, Dictionary<object, bool>>(RefComparer.Instance);
            Dictionary<object, bool> drawers;
            if (!_bySettler.TryGetValue(__0, out drawers))
            {
                drawers = new Dictionary<object, bool>(RefComparer.Instance);
                _bySettler[__0] = drawers;
            }
            drawers[__1] = __result;
        }

        private static void EnsureFrame()
        {
            var frame = Time.frameCount;
            if (_bySettler == null)
            {
                _frame = frame;
                _bySettler = new Dictionary<object, Dictionary<object, bool>>(RefComparer.Instance);
                return;
            }
            if (_frame == frame)
                return;
            _frame = frame;
            // Clear drops every settler's inner map at once and reuses the outer dictionary
            // object.
            _bySettler.Clear();
        }

        private sealed class RefComparer : IEqualityComparer<object>
        {
            internal static readonly RefComparer Instance = new RefComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which matches the
            /// ReferenceEquals test. Two distinct objects that compare equal by value still get
            /// separate entries.
            /// </summary>
            public int GetHashCode(object obj) => obj == null ? 0 : RuntimeHelpers.GetHashCode(obj);
        }
    }
}
