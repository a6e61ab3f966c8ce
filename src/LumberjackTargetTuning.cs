/*
 * Changes how lumberjack settlers pick trees by binding members of the host's SettlerController,
 * LumberjackJob and ChopTarget types through reflection, then patching them with Harmony.
 * Initialize must run first, because every patch and helper reads the static bindings it fills and
 * returns early on any that stay null. NearestFelled may lose a far felled log when a standing
 * tree is much closer. A NearestStanding scope counter changes what CarriesSomethingBuilt returns.
 * Choppable, HoldingUsableTree and FindTree reject or clear Never Cut trees, and job constructors
 * record jobs in a weak list that NotifyTreeNeverCutChanged walks.
 * IsInsideStrictlyManagedLumberjackWorkArea tests a point against the non-forbidden work areas of
 * lumberjacks that a requester may manage.
 */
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
    // The postfix below is conservative: it only drops a distant felled-timber result when a valid
    // standing tree is much closer, so stock FindTree chooses the final target. Never Cut trees are
    // rejected during lumberjack target selection.
    internal static class LumberjackTargetTuning
    {
        /// <summary>
        /// Feature switch for the felled-log distance preference and the FindTree safety check. It
        /// only counts together with Plugin.Enabled, through Active.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Extra distance in meters that a felled log may be beyond the nearest valid standing tree
        /// and still keep its normal priority.
        /// </summary>
        static ConfigEntry<float> _felledPreferenceMeters;
        static ManualLogSource _log;
        /// <summary>
        /// If any of these three types fails to resolve, Initialize returns before binding anything
        /// else or patching, so every later member stays null and each helper falls back to stock
        /// behaviour.
        /// </summary>
        static Type _settlerType;
        static Type _lumberjackJobType;
        static Type _chopTargetType;
        static MethodInfo _findTreeMethod;
        static MethodInfo _choppableMethod;
        static MethodInfo _holdingUsableTreeMethod;
        static MethodInfo _anchorsMethod;
        static MethodInfo _nearestStandingMethod;
        static MethodInfo _nearestFelledMethod;
        static MethodInfo _carriesSomethingBuiltMethod;
        /// <summary>
        /// Depth counter raised by the NearestStanding prefix and lowered by its finalizer. A value
        /// above zero means a NearestStanding call is on the stack, and nested calls keep it
        /// positive until the outermost one ends.
        /// </summary>
        static int _nearestStandingScope;
        /// <summary>
        /// Stays "missing" unless a WorkArea.Contains overload is matched. It is only read to build
        /// the startup log line.
        /// </summary>
        static string _workAreaBindingSource = "missing";
        static FieldInfo _treeField;
        static FieldInfo _treeLastSeenAtField;
        static PropertyInfo _isLogProperty;
        static PropertyInfo _centerProperty;
        static PropertyInfo _gameObjectProperty;
        /// <summary>
        /// Holds weak references, so the list never keeps a finished job alive. Entries whose
        /// target has been collected are pruned whenever the list is scanned.
        /// </summary>
        static readonly List<WeakReference> ActiveLumberjackJobs = new List<WeakReference>();
        static FieldInfo _settlerInstancesField;
        static PropertyInfo _settlerRoleProperty;
        static PropertyInfo _homePositionProperty;
        static Type _workAreaType;
        static MethodInfo _workAreaContainsMethod;
        static Type _workAnchorType;
        static FieldInfo _workAnchorForbiddenField;
        /// <summary>
        /// Add method of the anchors collection type, used to build a filtered copy that holds only
        /// non-forbidden anchors.
        /// </summary>
        static MethodInfo _anchorsListAddMethod;
        /// <summary>
        /// Once-only flags. They are never reset, so only the first failure of each kind is logged
        /// per run.
        /// </summary>
        static bool _loggedFailure;
        static bool _loggedWorkAreaFailure;

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            // Binding both entries before the type lookups means the settings appear in the config
            // file even when the target types are absent.
            _enabled = config.Bind("Lumberjack", "PreferNearbyTargets", true, "Prevent a distant felled log from unconditionally outranking much closer standing trees. Solbero's normal tree validity, work-area, tool-tier and material filters are preserved.");
            _felledPreferenceMeters = config.Bind("Lumberjack", "FelledTimberPreferenceMeters", 10f,
                new ConfigDescription("How much farther away a felled log may be than the nearest valid standing tree and still keep Solbero's normal felled-timber preference. Example: at 10m, a log 22m away still beats a tree 15m away, but a log 80m away does not.", new AcceptableValueRange<float>(0f, 50f)));
            // Types are looked up by full name at runtime. Missing any one of them disables every
            // patch in this class, including the Never Cut filters.
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _lumberjackJobType = AccessTools.TypeByName("Solbero.Jobs.LumberjackJob");
            _chopTargetType = AccessTools.TypeByName("Solbero.ChopTarget");
            if (_settlerType == null || _lumberjackJobType == null || _chopTargetType == null)
            {
                _log?.LogWarning("[LUMBER] Solbero lumberjack target types not found; nearby-target preference disabled.");
                return;
            }

            _findTreeMethod = AccessTools.Method(_lumberjackJobType, "FindTree");
            // The parameter list pins the (GameObject, int, int) overload, so ChoppablePrefix can
            // rely on its first argument being the GameObject.
            _choppableMethod = AccessTools.Method(_settlerType, "Choppable", new[] { typeof(GameObject), typeof(int), typeof(int) });
            _holdingUsableTreeMethod = AccessTools.Method(_lumberjackJobType, "HoldingUsableTree");
            _anchorsMethod = AccessTools.Method(_settlerType, "Anchors", Type.EmptyTypes);
            _nearestStandingMethod = AccessTools.Method(_settlerType, "NearestStanding");
            _nearestFelledMethod = AccessTools.Method(_settlerType, "NearestFelled");
            _carriesSomethingBuiltMethod = AccessTools.Method(_chopTargetType, "CarriesSomethingBuilt", new[] { typeof(TreeBase) });
            _treeField = AccessTools.Field(_lumberjackJobType, "_tree");
            _treeLastSeenAtField = AccessTools.Field(_lumberjackJobType, "_treeLastSeenAt");
            _isLogProperty = AccessTools.Property(_chopTargetType, "IsLog");
            _centerProperty = AccessTools.Property(_chopTargetType, "Center");
            _gameObjectProperty = AccessTools.Property(_chopTargetType, "GameObject");
            _settlerInstancesField = AccessTools.Field(_settlerType, "Instances");
            // Tries two property names in turn. If both are missing, IsLumberjack reports no
            // settler as a lumberjack.
            _settlerRoleProperty = AccessTools.Property(_settlerType, "CurrentRole") ?? AccessTools.Property(_settlerType, "Role");
            _homePositionProperty = AccessTools.Property(_settlerType, "HomePosition") ?? AccessTools.Property(_settlerType, "Home");
            _workAreaType = AccessTools.TypeByName("Solbero.WorkArea");
            if (_workAreaType != null && _anchorsMethod != null)
            {
                Type anchorsType = _anchorsMethod.ReturnType;
                // Collects every static Contains on WorkArea that returns bool, whatever its
                // visibility, as candidates for the work-area test.
                MethodInfo[] boolAnchorsMethods = _workAreaType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => string.Equals(m.Name, "Contains", StringComparison.Ordinal) && m.ReturnType == typeof(bool)).ToArray();
                // First looks for an exact (Vector3, anchors return type) signature, because
                // PositiveWorkAreaContains passes a collection of that exact runtime type.
                _workAreaContainsMethod = boolAnchorsMethods.FirstOrDefault(m =>
                {
                    ParameterInfo[] parameters = m.GetParameters();
                    return parameters.Length == 2 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType == anchorsType;
                });
                if (_workAreaContainsMethod == null)
                {
                    // Falls back to a second parameter whose type is assignable in either
                    // direction from the anchors type, so a base or derived declaration still
                    // binds.
                    _workAreaContainsMethod = boolAnchorsMethods.FirstOrDefault(m =>
                    {
                        ParameterInfo[] parameters = m.GetParameters();
                        return parameters.Length == 2 && parameters[0].ParameterType == typeof(Vector3) &&
                               (parameters[1].ParameterType.IsAssignableFrom(anchorsType) || anchorsType.IsAssignableFrom(parameters[1].ParameterType));
                    });
                }
                if (_workAreaContainsMethod != null) _workAreaBindingSource = "signature match";
            }
            if (_anchorsMethod != null)
            {
                Type anchorsType = _anchorsMethod.ReturnType;
                // For a generic anchors collection, the first generic argument is taken as the
                // anchor element type whose Forbidden field is read.
                if (anchorsType != null && anchorsType.IsGenericType)
                    _workAnchorType = anchorsType.GetGenericArguments().FirstOrDefault();
                if (_workAnchorType != null)
                    _workAnchorForbiddenField = AccessTools.Field(_workAnchorType, "Forbidden");
                if (anchorsType != null) _anchorsListAddMethod = AccessTools.Method(anchorsType, "Add");
            }
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] Lumberjack work-area binding: Instances=" + (_settlerInstancesField != null ? "OK" : "missing") +
                    ", Role=" + (_settlerRoleProperty != null ? "OK" : "missing") + ", HomePosition=" + (_homePositionProperty != null ? "OK" : "missing") +
                    ", Anchors=" + (_anchorsMethod != null ? "OK" : "missing") + ", WorkArea.Contains=" + (_workAreaContainsMethod != null ? "OK" : "missing") +
                    ", WorkAnchor.Forbidden=" + (_workAnchorForbiddenField != null ? "OK" : "missing") + ", positive-list Add=" + (_anchorsListAddMethod != null ? "OK" : "missing") +
                    ", source=" + _workAreaBindingSource + ", predicate=" + DescribeMethod(_workAreaContainsMethod) + ".");

            // These bindings are needed by the felled-preference and safety postfixes. If any is
            // missing, no method is patched at all, including the Never Cut prefixes further down.
            if (_findTreeMethod == null || _anchorsMethod == null || _nearestStandingMethod == null || _treeField == null ||
                _treeLastSeenAtField == null || _isLogProperty == null || _centerProperty == null)
            {
                _log?.LogWarning("[LUMBER] Lumberjack target bindings incomplete; stock felled-timber priority retained.");
                return;
            }

            ParameterInfo[] standingParameters = _nearestStandingMethod.GetParameters();
            // NearestFelledPostfix calls NearestStanding with four arguments and reads the by-ref
            // tier and squared distance at positions 2 and 3. Any other shape would misread those
            // slots, so patching stops here.
            if (standingParameters.Length != 4 || !standingParameters[2].ParameterType.IsByRef || !standingParameters[3].ParameterType.IsByRef)
            {
                _log?.LogWarning("[LUMBER] Solbero NearestStanding signature changed; stock felled-timber priority retained.");
                return;
            }

            // Only decides whether the felled-preference log line is written later. The other
            // patches do not depend on it.
            bool patchedNearestFelled = false;
            if (_nearestFelledMethod != null)
            {
                try
                {
                    // A failure here is logged and swallowed, so the FindTree, scope and Never Cut
                    // patches below are still applied.
                    harmony.Patch(original: _nearestFelledMethod, postfix: new HarmonyMethod(
                        typeof(LumberjackTargetTuning).GetMethod(nameof(NearestFelledPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                    patchedNearestFelled = true;
                }
                catch (Exception ex) { _log?.LogWarning("[LUMBER] Could not patch NearestFelled preference: " + ex.GetType().Name + ": " + ex.Message); }
            }
            else _log?.LogWarning("[LUMBER] Solbero NearestFelled not found; stock felled-timber priority retained.");

            harmony.Patch(original: _findTreeMethod, postfix: new HarmonyMethod(
                typeof(LumberjackTargetTuning).GetMethod(nameof(FindTreeSafetyPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
            // Both are required because the scope counter only matters to the
            // CarriesSomethingBuilt prefix. Patching one without the other would have no effect.
            if (_nearestStandingMethod != null && _carriesSomethingBuiltMethod != null)
            {
                // A finalizer is used rather than a postfix so the counter is also lowered when
                // NearestStanding throws. Otherwise the override would stay on for every later
                // caller.
                harmony.Patch(original: _nearestStandingMethod,
                    prefix: new HarmonyMethod(typeof(LumberjackTargetTuning).GetMethod(nameof(NearestStandingScopePrefix), BindingFlags.Static | BindingFlags.NonPublic)),
                    finalizer: new HarmonyMethod(typeof(LumberjackTargetTuning).GetMethod(nameof(NearestStandingScopeFinalizer), BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(original: _carriesSomethingBuiltMethod,
                    prefix: new HarmonyMethod(typeof(LumberjackTargetTuning).GetMethod(nameof(CarriesSomethingBuiltPrefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            else _log?.LogWarning("[LUMBER] Built-on-tree exception bindings incomplete; stock player-piece overlap rejection remains for standing trees.");
            if (_choppableMethod != null)
            {
                harmony.Patch(original: _choppableMethod, prefix: new HarmonyMethod(
                    typeof(LumberjackTargetTuning).GetMethod(nameof(ChoppablePrefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            if (_holdingUsableTreeMethod != null && _gameObjectProperty != null)
            {
                harmony.Patch(original: _holdingUsableTreeMethod, prefix: new HarmonyMethod(
                    typeof(LumberjackTargetTuning).GetMethod(nameof(HoldingUsableTreePrefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            // Track jobs as they are constructed so a Never Cut click can clear an existing FindTree commitment.
            foreach (ConstructorInfo ctor in _lumberjackJobType.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                // Failures on individual constructors are ignored. Jobs are still registered
                // lazily from the HoldingUsableTree prefix and the FindTree postfix.
                try
                {
                    harmony.Patch(original: ctor, postfix: new HarmonyMethod(
                        typeof(LumberjackTargetTuning).GetMethod(nameof(LumberjackJobCtorPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                }
                catch { }
            }
            if (patchedNearestFelled && _log != null)
                VerboseLogBridge.LogVerbose(_log, string.Format("[LUMBER] Felled timber keeps a {0:0.#}m distance preference. NearestFelled distance is derived from the returned ChopTarget.Center before stock FindTree chooses stump/standing fallback.", PreferenceMeters));
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, "[LUMBER] _treeLastSeenAt remains stock tree-center state; it is a post-felling harvest-site marker, not a walk destination. FindTree=" + DescribeMethod(_findTreeMethod) + ".");
            if (_nearestStandingMethod != null && _carriesSomethingBuiltMethod != null && _log != null)
                VerboseLogBridge.LogVerbose(_log, "[LUMBER] Standing trees are no longer rejected merely because a player-built Piece overlaps the tree bounds; Never Cut remains the explicit standing-tree protection. This override is scoped only to the lumberjack NearestStanding scan.");
            if (_choppableMethod != null && _holdingUsableTreeMethod != null && _gameObjectProperty != null)
            {
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[LUMBER] Never Cut is a hard standing-tree protection: marked trees are rejected during target selection, post-FindTree is safety-validated, and toggling an already-selected tree clears that job target immediately.");
            }
            else _log?.LogWarning("[LUMBER] Never Cut tree filter bindings incomplete; nearby-target preference still works but Never Cut may not affect lumberjacks.");
        }

        /// <summary>
        /// Gates only the NearestFelled and FindTree postfixes. ChoppablePrefix and
        /// HoldingUsableTreePrefix check no switch, and CarriesSomethingBuiltPrefix checks only
        /// Plugin.Enabled.
        /// </summary>
        static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;
        /// <summary>
        /// Clamped again to 0–50 in case a value outside the declared range reaches the entry.
        /// Falls back to 10 before Initialize binds it.
        /// </summary>
        static float PreferenceMeters => _felledPreferenceMeters == null ? 10f : Mathf.Clamp(_felledPreferenceMeters.Value, 0f, 50f);

        static void NearestStandingScopePrefix() { _nearestStandingScope++; }
        static Exception NearestStandingScopeFinalizer(Exception __exception)
        {
            // The guard keeps the counter from going negative if a finalizer runs without a
            // matching prefix.
            if (_nearestStandingScope > 0) _nearestStandingScope--;
            // Returning the incoming exception leaves the original throw or success unchanged.
            return __exception;
        }
        static bool CarriesSomethingBuiltPrefix(TreeBase __0, ref bool __result)
        {
            // Outside a NearestStanding scan, or with the plugin off, the stock CarriesSomethingBuilt
            // runs unchanged, so other callers keep the player-piece overlap check.
            if (_nearestStandingScope <= 0 || Plugin.Enabled == null || !Plugin.Enabled.Value) return true;
            // __0 is Harmony's positional name for the first parameter, the tree being tested.
            GameObject tree = __0 != null ? __0.gameObject : null;
            // Inside the scan, only a Never Cut tree reports as built-on, so the stock scan
            // rejects it. A player piece overlapping any other tree is ignored. Returning false
            // skips the original method.
            __result = tree != null && TreeNeverCutTuning.IsNeverCut(tree);
            return false;
        }
        static bool ChoppablePrefix(GameObject __0, ref bool __result)
        {
            // Never Cut trees are reported unchoppable and the original is skipped. For every
            // other object the stock check decides.
            if (__0 != null && TreeNeverCutTuning.IsNeverCut(__0)) { __result = false; return false; }
            return true;
        }

        static bool HoldingUsableTreePrefix(object __instance, ref bool __result)
        {
            // Registering here catches jobs created before the constructor patch was applied or
            // whose constructor patch failed.
            RegisterLumberjackJob(__instance);
            if (__instance == null || _treeField == null || _gameObjectProperty == null) return true;
            try
            {
                // If the held target is a Never Cut tree, the job drops it and reports that it is
                // not holding a usable tree, which pushes it back to selection. Any reflection
                // error falls back to the stock method.
                if (!TargetIsNeverCut(_treeField.GetValue(__instance))) return true;
                ClearTreeTarget(__instance);
                __result = false;
                return false;
            }
            catch { return true; }
        }

        static void LumberjackJobCtorPostfix(object __instance) { RegisterLumberjackJob(__instance); }

        static void RegisterLumberjackJob(object job)
        {
            if (job == null || _lumberjackJobType == null || !_lumberjackJobType.IsInstanceOfType(job)) return;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            // Returns at the first live reference to the same job, so each job is listed once.
            for (int i = ActiveLumberjackJobs.Count - 1; i >= 0; i--)
            {
                WeakReference existing = ActiveLumberjackJobs[i];
                object target = existing != null ? existing.Target : null;
                if (target == null) ActiveLumberjackJobs.RemoveAt(i);
                else if (target == job) return;
            }
            ActiveLumberjackJobs.Add(new WeakReference(job));
        }

        static bool TargetIsNeverCut(object target)
        {
            // Reads the target's GameObject through the bound property. Any null or reflection
            // error counts as not Never Cut, so the target is kept.
            if (target == null || _gameObjectProperty == null) return false;
            try
            {
                GameObject tree = _gameObjectProperty.GetValue(target, null) as GameObject;
                return tree != null && TreeNeverCutTuning.IsNeverCut(tree);
            }
            catch { return false; }
        }

        static TreeBase TreeOfTarget(object target)
        {
            if (target == null || _gameObjectProperty == null) return null;
            try
            {
                GameObject gameObject = _gameObjectProperty.GetValue(target, null) as GameObject;
                if (gameObject == null) return null;
                // Searches the object itself, then its parents, then its children including
                // inactive ones, so a target on a child or parent of the TreeBase still resolves.
                return gameObject.GetComponent<TreeBase>() ?? gameObject.GetComponentInParent<TreeBase>() ?? gameObject.GetComponentInChildren<TreeBase>(true);
            }
            catch { return null; }
        }

        static void ClearTreeTarget(object job)
        {
            if (job == null) return;
            // Each field is cleared in its own try, so a failure on one does not stop the other.
            try { _treeField?.SetValue(job, null); } catch { }
            try { _treeLastSeenAtField?.SetValue(job, null); } catch { }
        }

        // Clears the already-committed FindTree reference of active jobs that target a newly marked
        // tree; the filter patches above cover later selection.
        internal static void NotifyTreeNeverCutChanged(TreeBase tree, bool never)
        {
            // Unmarking needs no action, because there is no commitment to undo. Only marking a
            // tree walks the job list.
            if (!never || tree == null || _treeField == null) return;
            int cleared = 0;
            for (int i = ActiveLumberjackJobs.Count - 1; i >= 0; i--)
            {
                WeakReference existing = ActiveLumberjackJobs[i];
                object job = existing != null ? existing.Target : null;
                if (job == null) { ActiveLumberjackJobs.RemoveAt(i); continue; }
                try
                {
                    // Targets are matched by TreeBase reference, so a job aimed at another tree
                    // that shares a GameObject hierarchy is left alone.
                    TreeBase committed = TreeOfTarget(_treeField.GetValue(job));
                    if (committed == null || !object.ReferenceEquals(committed, tree)) continue;
                    ClearTreeTarget(job);
                    cleared++;
                }
                catch { }
            }
            if (cleared > 0 && _log != null) VerboseLogBridge.LogVerbose(_log, "[NEVER-CUT] Immediately abandoned newly marked tree in " + cleared + " active Lumberjack job(s).");
        }

        static void NearestFelledPostfix(object __instance, ref object __result, object[] __args)
        {
            if (!Active || __instance == null || __result == null || __args == null || _nearestStandingMethod == null ||
                _nearestFelledMethod == null || _centerProperty == null)
                return;

            try
            {
                object anchors = null;
                int maxSize = 0;
                ParameterInfo[] felledParameters = _nearestFelledMethod.GetParameters();
                Type anchorType = _anchorsMethod != null ? _anchorsMethod.ReturnType : null;
                // Finds the anchors argument as the first one that is an instance of the Anchors
                // return type. Every later non-ref int overwrites maxSize, so the last such int is
                // used.
                for (int index = 0; index < __args.Length && index < felledParameters.Length; index++)
                {
                    Type parameterType = felledParameters[index].ParameterType;
                    Type value = parameterType.IsByRef ? parameterType.GetElementType() : parameterType;
                    if (anchors == null && anchorType != null && __args[index] != null && anchorType.IsInstanceOfType(__args[index]))
                        anchors = __args[index];
                    else if (value == typeof(int) && !parameterType.IsByRef && __args[index] is int)
                        maxSize = (int)__args[index];
                }
                Component component = __instance as Component;
                // Without anchors or a Component instance there is no position or work area to
                // compare against, so the stock result stands.
                if (anchors == null || component == null) return;

                object felledCenterValue = _centerProperty.GetValue(__result, null);
                if (!(felledCenterValue is Vector3)) return;
                Vector3 felledCenter = (Vector3)felledCenterValue;
                // Measures straight-line distance from the settler's transform to the felled
                // target's Center.
                float felledDistance = Vector3.Distance(component.transform.position, felledCenter);

                ParameterInfo[] standingParameters = _nearestStandingMethod.GetParameters();
                if (standingParameters.Length != 4 || !standingParameters[2].ParameterType.IsByRef || !standingParameters[3].ParameterType.IsByRef)
                    return;
                Type standingTierType = standingParameters[2].ParameterType.GetElementType();
                if (standingTierType == null) return;
                // A default instance of the by-ref tier type fills slot 2. Reflection Invoke
                // writes by-ref outputs back into standingArgs, which is why slot 3 is read after
                // the call.
                object standingTier = Activator.CreateInstance(standingTierType);
                object[] standingArgs = new object[] { anchors, maxSize, standingTier, 0f };
                object standingCandidate = _nearestStandingMethod.Invoke(__instance, standingArgs);
                // With no valid standing tree there is nothing closer to prefer, so the felled
                // result is kept.
                if (standingCandidate == null) return;
                object standingSqrValue = standingArgs[3];
                // A non-float output becomes float.MaxValue. Its square root is so large that the
                // felled log is always kept.
                float standingDistanceSqr = standingSqrValue is float ? (float)standingSqrValue : float.MaxValue;
                float standingDistance = Mathf.Sqrt(standingDistanceSqr);

                // Example: standing tree at 12m with a 10m preference gives a threshold of 22m. A
                // log at 20m is kept, while a log at 30m is dropped.
                if (felledDistance <= standingDistance + PreferenceMeters) return;
                // Nulling the result makes the caller see no felled candidate, so its own fallback
                // chooses the target.
                __result = null;
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, "[LUMBER] Suppressed distant felled candidate (" + felledDistance.ToString("0.0") +
                        "m) because a valid standing tree is " + standingDistance.ToString("0.0") + "m away; stock FindTree will choose the final target.");
            }
            catch (TargetInvocationException ex) { LogFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogFailure(ex); }
        }

        static void FindTreeSafetyPostfix(object __instance, object[] __args)
        {
            // Registers the job and then checks the target that stock FindTree just chose. A Never
            // Cut choice is cleared rather than replaced.
            RegisterLumberjackJob(__instance);
            if (!Active || __instance == null || _treeField == null)
                return;
            try
            {
                if (TargetIsNeverCut(_treeField.GetValue(__instance))) ClearTreeTarget(__instance);
            }
            catch (Exception ex) { LogFailure(ex); }
        }

        static string DescribeMethod(MethodInfo method)
        {
            // Builds a readable signature for log lines and falls back to MethodInfo.ToString if
            // building it throws.
            if (method == null) return "missing";
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                string[] parts = new string[parameters.Length];
                for (int index = 0; index < parameters.Length; index++)
                    parts[index] = parameters[index].ParameterType.FullName + " " + parameters[index].Name;
                return method.ReturnType.FullName + " " + method.DeclaringType.FullName + "." + method.Name + "(" + string.Join(", ", parts) + ")";
            }
            catch { return method.ToString(); }
        }

        static bool PositiveWorkAreaContains(Vector3 point, object anchors)
        {
            // Needs the Contains predicate, the Forbidden field and the Add method. Without any of
            // them no point counts as inside.
            if (anchors == null || _workAreaContainsMethod == null || _workAnchorForbiddenField == null || _anchorsListAddMethod == null) return false;
            IEnumerable anchorValues = anchors as IEnumerable;
            if (anchorValues == null) return false;
            object positiveAnchors;
            // A new, empty instance of the same collection type, created through its parameterless
            // constructor, receives only the permitted anchors.
            try { positiveAnchors = Activator.CreateInstance(anchors.GetType()); }
            catch { return false; }
            int positiveCount = 0;
            foreach (object anchor in anchorValues)
            {
                if (anchor == null) continue;
                bool forbidden;
                try
                {
                    object value = _workAnchorForbiddenField.GetValue(anchor);
                    // A non-bool value counts as not forbidden. An anchor whose field cannot be
                    // read is skipped entirely.
                    forbidden = value is bool && (bool)value;
                }
                catch { continue; }
                if (forbidden) continue;
                // A failed Add means the copy would be incomplete, so the whole test answers false
                // rather than testing a partial area.
                try { _anchorsListAddMethod.Invoke(positiveAnchors, new object[] { anchor }); positiveCount++; }
                catch { return false; }
            }
            // An area made only of forbidden anchors, or an empty one, contains no point.
            if (positiveCount == 0) return false;
            try
            {
                object contains = _workAreaContainsMethod.Invoke(null, new object[] { point, positiveAnchors });
                return contains is bool && (bool)contains;
            }
            catch (TargetInvocationException ex) { LogWorkAreaFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogWorkAreaFailure(ex); }
            return false;
        }

        /// <summary>
        /// Returns true at the first active lumberjack that the requester may strictly manage and
        /// whose permitted work area contains the point. A zero requester id always returns false.
        /// </summary>
        internal static bool IsInsideStrictlyManagedLumberjackWorkArea(Vector3 point, long requesterId)
        {
            if (requesterId == 0L || _settlerInstancesField == null || _anchorsMethod == null || _workAreaContainsMethod == null) return false;
            try
            {
                // Instances is read as a static field, so null is passed as the target.
                IEnumerable settlers = _settlerInstancesField.GetValue(null) as IEnumerable;
                if (settlers == null) return false;
                foreach (object settler in settlers)
                {
                    if (settler == null || !IsLumberjack(settler)) continue;
                    Component settlerComponent = settler as Component;
                    if (settlerComponent == null || settlerComponent.gameObject == null || !settlerComponent.gameObject.activeInHierarchy) continue;
                    // The permission rule belongs to BedStationManagementTuning. Settlers it
                    // rejects are skipped before their anchors are fetched.
                    if (!BedStationManagementTuning.CanRequesterStrictlyManageSettler(settler, requesterId)) continue;
                    object anchors = _anchorsMethod.Invoke(settler, null);
                    if (anchors == null) continue;
                    if (PositiveWorkAreaContains(point, anchors)) return true;
                }
            }
            catch (TargetInvocationException ex) { LogWorkAreaFailure(ex.InnerException ?? ex); }
            catch (Exception ex) { LogWorkAreaFailure(ex); }
            return false;
        }

        static bool IsLumberjack(object settler)
        {
            object role = null;
            try { if (_settlerRoleProperty != null) role = _settlerRoleProperty.GetValue(settler, null); }
            catch { return false; }
            // Compares the role's string form without regard to case, so an enum value or a string
            // role named Lumberjack both match.
            return role != null && string.Equals(role.ToString(), "Lumberjack", StringComparison.OrdinalIgnoreCase);
        }

        static void LogWorkAreaFailure(Exception ex)
        {
            if (_loggedWorkAreaFailure) return;
            _loggedWorkAreaFailure = true;
            // Logged once per run. Later work-area failures still return false, but silently.
            _log?.LogWarning("[NEVER-CUT] Lumberjack work-area permission check failed once; Frith-radius management still works. " + ex.GetType().Name + ": " + ex.Message);
        }

        static void LogFailure(Exception ex)
        {
            if (_loggedFailure) return;
            _loggedFailure = true;
            // Logged once per run. After any failure the stock target is left as it was.
            _log?.LogWarning("[LUMBER] Nearby-target preference failed once; stock target remains. " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
