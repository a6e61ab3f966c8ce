/*
 * Scales each settler's capsule collider to a configured multiple of the radius it had when first
 * seen, and replaces the path planner's fixed 0.34 clearance constant with a per-mover radius
 * lookup. Initialize binds three settings and finds the settler and planner types by name. It then
 * patches settler Awake with a postfix and the two clearance methods with transpilers, and applies
 * the current settings to settlers already listed. Tick reapplies to every listed settler whenever
 * the active state or collider multiplier changes. A weak table holds original radii per collider,
 * and a cache keyed by transform instance ID lets the rewritten planner code find each mover's
 * capsule.
 */
using System;
using System.Collections;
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
    // Keep Solbero's own settler collider and its custom physical planner in sync with the resident's real
    // capsule size. Collider multiplier edits are applied on the next plugin tick to already-loaded settlers;
    // the planner multiplier is read on every route-clearance calculation.
    internal static class BodyAwarePathTuning
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _colliderMultiplier;
        private static ConfigEntry<float> _plannerMultiplier;
        private static ManualLogSource _log;
        /// <summary>
        /// NaN marks "never applied", so the first Tick always runs a full apply pass.
        /// </summary>
        private static float _lastColliderMultiplier = float.NaN;

        private static Type _settlerControllerType;
        private static FieldInfo _instancesField;
        private static FieldInfo _bodyField;
        private static Type _civilPathPlannerType;
        /// <summary>
        /// Keyed by collider, so the stored radius goes away with the collider. Multiplier changes
        /// always scale from this first-seen radius rather than compounding on an already adjusted
        /// one.
        /// </summary>
        private static readonly ConditionalWeakTable<CapsuleCollider, OriginalRadius> OriginalRadii =
            new ConditionalWeakTable<CapsuleCollider, OriginalRadius>();
        /// <summary>
        /// Holds both root and body transforms of each settler. Entries are only overwritten, never
        /// removed, until Shutdown clears the whole map.
        /// </summary>
        private static readonly Dictionary<int, CapsuleCollider> CapsuleByMover = new Dictionary<int, CapsuleCollider>();
        private static bool _lastActive;
        /// <summary>
        /// Limits the verbose radius sample to one line per apply pass; Tick clears it whenever
        /// settings change.
        /// </summary>
        private static bool _loggedSample;
        /// <summary>
        /// Both flags are set by the transpilers while Harmony patches, and Initialize reads them
        /// afterwards to report an incomplete patch.
        /// </summary>
        private static bool _defaultClearancePatchInstalled;
        private static bool _doorClearancePatchInstalled;

        private sealed class OriginalRadius
        {
            internal readonly float Value;
            internal OriginalRadius(float value) => Value = value;
        }

        /// <summary>
        /// Order matters: settings are bound before any patching, and the final apply pass runs
        /// only after the Awake postfix exists. This means settlers spawned later are also covered.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Movement", "BodyAwarePathClearance", true,
                "Keep Solbero settler collision and custom physical-route clearance derived from the resident's real capsule size. Helps prevent routes that shave walls/corners more tightly than the body can physically follow.");
            _colliderMultiplier = config.Bind("Movement", "SettlerColliderRadiusMultiplier", 0.92f,
                new ConfigDescription(
                    "Multiplier applied to an Solbero settler's original CapsuleCollider radius. Applied live to already-loaded settlers and to new settlers as they spawn; no relog/respawn is required. 0.92 turns the stock ~0.49m radius into ~0.45m.",
                    new AcceptableValueRange<float>(0.7f, 1.1f)));
            _plannerMultiplier = config.Bind("Movement", "PlannerRadiusMultiplier", 0.96f,
                new ConfigDescription(
                    "Solbero custom physical-planner radius as a multiplier of the CURRENT adjusted settler collider radius. Evaluated live on every route-clearance calculation. 0.96 with the default collider multiplier gives ~0.43m instead of stock Solbero's hard-coded 0.34m.",
                    new AcceptableValueRange<float>(0.7f, 1.1f)));

            _settlerControllerType = AccessTools.TypeByName("Solbero.SettlerController");
            _civilPathPlannerType = AccessTools.TypeByName("Solbero.CivilPathPlanner");
            // If either type is missing, nothing is patched and the instance field stays null.
            // Later apply passes then find no settlers.
            if (_settlerControllerType == null || _civilPathPlannerType == null)
            {
                _log.LogError("[MOVE-BODY] Could not find Solbero SettlerController/CivilPathPlanner; body-aware path clearance disabled.");
                return;
            }
            _instancesField = AccessTools.Field(_settlerControllerType, "Instances");
            _bodyField = AccessTools.Field(_settlerControllerType, "_body");
            var awake = AccessTools.Method(_settlerControllerType, "Awake", Type.EmptyTypes);
            if (awake != null)
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(BodyAwarePathTuning), nameof(SettlerAwakePostfix)));

            var hasBodyClearance = AccessTools.Method(_civilPathPlannerType, "HasBodyClearance", new[] { typeof(Vector3), typeof(Transform) });
            var blockedOnlyByDoor = AccessTools.Method(_civilPathPlannerType, "BlockedOnlyByDoor", new[] { typeof(Vector3), typeof(Transform) });
            if (hasBodyClearance != null)
                harmony.Patch(hasBodyClearance, transpiler: new HarmonyMethod(typeof(BodyAwarePathTuning), nameof(DefaultClearanceTranspiler)));
            else _log.LogError("[MOVE-BODY] Could not find CivilPathPlanner.HasBodyClearance(Vector3, Transform).");
            if (blockedOnlyByDoor != null)
                harmony.Patch(blockedOnlyByDoor, transpiler: new HarmonyMethod(typeof(BodyAwarePathTuning), nameof(BlockedOnlyByDoorTranspiler)));
            else _log.LogWarning("[MOVE-BODY] Could not find CivilPathPlanner.BlockedOnlyByDoor; doorway-only fallback retains stock 0.34m probe.");

            // Forced so the radius is written even if it already matches the target.
            ApplyLoadedSettlers(force: true);
            VerboseLogBridge.LogVerbose(_log, "[MOVE-BODY] Body-aware path clearance enabled: settler collider = original radius x Movement.SettlerColliderRadiusMultiplier; physical planner = adjusted collider x Movement.PlannerRadiusMultiplier. Both settings apply live.");
            if (!_defaultClearancePatchInstalled)
                _log.LogError("[MOVE-BODY] Stock CivilPathPlanner 0.34m default probe was not replaced; path-clearance fix is incomplete.");
            if (!_doorClearancePatchInstalled)
                _log.LogWarning("[MOVE-BODY] Doorway fallback 0.34m probes were not replaced; normal wall/corner clearance is still patched.");
        }

        /// <summary>
        /// Example: moving the collider setting from 0.92 to 0.90 differs by 0.02, which is more
        /// than 0.0001, so every loaded settler is re-scaled. Toggling either enable switch flips
        /// the active state and also triggers a pass.
        /// </summary>
        internal static void Tick()
        {
            if (_settlerControllerType == null) return;
            var active = Active;
            var collider = ColliderMultiplier;
            if (active != _lastActive || float.IsNaN(_lastColliderMultiplier) || Mathf.Abs(collider - _lastColliderMultiplier) > 0.0001f)
            {
                ApplyLoadedSettlers(force: true);
                _lastActive = active;
                _lastColliderMultiplier = collider;
                _loggedSample = false;
            }
        }

        internal static void Shutdown()
        {
            // Restores only when this feature's own setting is on; the global plugin switch is not
            // consulted here.
            var wasEnabled = _enabled != null && _enabled.Value;
            try { if (wasEnabled) RestoreLoadedSettlers(); }
            catch { }
            CapsuleByMover.Clear();
        }

        /// <summary>
        /// The feature is on only when both the global plugin switch and this feature's setting are
        /// true.
        /// </summary>
        private static bool Active => Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value;
        /// <summary>
        /// Clamped to the same range the setting declares; the default is used if the entry was
        /// never bound.
        /// </summary>
        private static float ColliderMultiplier => Mathf.Clamp(_colliderMultiplier != null ? _colliderMultiplier.Value : 0.92f, 0.7f, 1.1f);
        private static float PlannerMultiplier => Mathf.Clamp(_plannerMultiplier != null ? _plannerMultiplier.Value : 0.96f, 0.7f, 1.1f);

        private static void SettlerAwakePostfix(object __instance)
        {
            if (__instance == null) return;
            ApplySettler(__instance, force: true);
        }

        private static void ApplyLoadedSettlers(bool force)
        {
            object instances = null;
            // Any reflection failure or non-enumerable value leaves nothing to iterate, so the
            // pass silently does nothing.
            try { instances = _instancesField?.GetValue(null); } catch { }
            if (!(instances is IEnumerable enumerable)) return;
            foreach (var settler in enumerable) ApplySettler(settler, force);
        }

        private static void RestoreLoadedSettlers()
        {
            object instances = null;
            try { instances = _instancesField?.GetValue(null); } catch { }
            if (!(instances is IEnumerable enumerable)) return;
            foreach (var settler in enumerable)
            {
                // Passing false keeps restore from adding cache entries.
                var capsule = FindCapsule(settler, false);
                // Colliders never adjusted have no stored original and are left untouched.
                if (capsule == null || !OriginalRadii.TryGetValue(capsule, out var original)) continue;
                if (Mathf.Abs(capsule.radius - original.Value) > 0.0001f) capsule.radius = original.Value;
            }
        }

        /// <summary>
        /// Records the original radius on first sight, then sets the target radius. When the
        /// feature is inactive the target is the original itself, so turning it off undoes the
        /// scaling on the next pass.
        /// </summary>
        private static void ApplySettler(object settler, bool force)
        {
            var capsule = FindCapsule(settler, true);
            if (capsule == null) return;
            if (!OriginalRadii.TryGetValue(capsule, out var original))
            {
                original = new OriginalRadius(capsule.radius);
                try { OriginalRadii.Add(capsule, original); }
                catch
                {
                    // Another thread may have added it between TryGetValue and Add. Use whichever exists.
                    if (!OriginalRadii.TryGetValue(capsule, out original)) return;
                }
            }
            // Example: original 0.49 × 0.92 gives 0.4508 local.
            var target = Active ? original.Value * ColliderMultiplier : original.Value;
            // Outside a forced pass, values within 0.0001 of the target are not rewritten.
            if (force || Mathf.Abs(capsule.radius - target) > 0.0001f) capsule.radius = target;
            if (Active && !_loggedSample)
            {
                // Example: 0.4508 at unit scale × 0.96 gives about 0.433 for the planner.
                var worldRadius = WorldRadius(capsule);
                var plannerRadius = worldRadius * PlannerMultiplier;
                if (_log != null)
                    VerboseLogBridge.LogVerbose(_log, $"[MOVE-BODY] Live radius sample: original={original.Value:0.000} local, collider={capsule.radius:0.000} local/{worldRadius:0.000} world, planner={plannerRadius:0.000}m (collider x{ColliderMultiplier:0.00}, planner x{PlannerMultiplier:0.00}).");
                _loggedSample = true;
            }
        }

        /// <summary>
        /// Looks first on the object held in the settler's _body field, then on the root, then in
        /// any child, including inactive ones.
        /// </summary>
        private static CapsuleCollider FindCapsule(object settler, bool cache)
        {
            // The second check uses Unity's null test, so a destroyed settler yields no collider.
            if (!(settler is Component root) || root == null) return null;
            CapsuleCollider collider = null;
            object body = null;
            try { body = _bodyField?.GetValue(settler); } catch { }
            var bodyComponent = body as Component;
            if (bodyComponent != null) collider = bodyComponent.GetComponent<CapsuleCollider>();
            if (collider == null) collider = root.GetComponent<CapsuleCollider>();
            if (collider == null) collider = root.GetComponentInChildren<CapsuleCollider>(true);
            if (cache && collider != null)
            {
                // Both transforms are cached because planner calls may pass either one as the
                // mover.
                RememberMover(root.transform, collider);
                if (bodyComponent != null) RememberMover(bodyComponent.transform, collider);
            }
            return collider;
        }

        private static void RememberMover(Transform mover, CapsuleCollider capsule)
        {
            if (mover == null || capsule == null) return;
            CapsuleByMover[mover.GetInstanceID()] = capsule;
        }

        /// <summary>
        /// Serves the rewritten planner code. It tries the cache first, then searches the mover
        /// itself, then its children including inactive ones, then its parents, and caches whatever
        /// it finds.
        /// </summary>
        private static CapsuleCollider CapsuleForMover(Transform mover)
        {
            if (mover == null) return null;
            // A cached collider that has since been destroyed fails Unity's null test, so a fresh
            // search replaces the entry.
            if (CapsuleByMover.TryGetValue(mover.GetInstanceID(), out var cached) && cached != null) return cached;
            var found = mover.GetComponent<CapsuleCollider>();
            if (found == null) found = mover.GetComponentInChildren<CapsuleCollider>(true);
            if (found == null) found = mover.GetComponentInParent<CapsuleCollider>();
            if (found != null) RememberMover(mover, found);
            return found;
        }

        /// <summary>
        /// Multiplies the local radius by the larger absolute x or z scale, with a floor of 0.01.
        /// Example: lossy scale (0.5, 2, 1) uses 1 and ignores y. A null capsule falls back to the
        /// stock 0.34.
        /// </summary>
        private static float WorldRadius(CapsuleCollider capsule)
        {
            if (capsule == null) return 0.34f;
            var scale = capsule.transform.lossyScale;
            var horizontal = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            return capsule.radius * Mathf.Max(0.01f, horizontal);
        }

        /// <summary>
        /// Returns the stock 0.34 when inactive or when no capsule is found. Otherwise the result
        /// is clamped to 0.22–0.60; for example, a body scaled 2× giving 0.865 is cut to 0.60.
        /// </summary>
        private static float PlannerRadiusFor(Transform mover)
        {
            if (!Active) return 0.34f;
            var capsule = CapsuleForMover(mover);
            if (capsule == null) return 0.34f;
            return Mathf.Clamp(WorldRadius(capsule) * PlannerMultiplier, 0.22f, 0.60f);
        }

        /// <summary>
        /// Replaces only the first 0.34 constant in the method; any later ones keep the stock
        /// value.
        /// </summary>
        private static IEnumerable<CodeInstruction> DefaultClearanceTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var getRadius = AccessTools.Method(typeof(BodyAwarePathTuning), nameof(PlannerRadiusFor));
            bool replaced = false;
            foreach (var instruction in instructions)
            {
                if (!replaced && IsFloat(instruction, 0.34f))
                {
                    // Replaces the float constant with a call that takes the planner's Transform
                    // argument, so the stack still holds a single float. Arg 1 is the Transform
                    // because the patch matches the static method (Vector3, Transform): arg 0 is
                    // the Vector3 and arg 1 the Transform.
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, getRadius);
                    replaced = true;
                    continue;
                }
                yield return instruction;
            }
            // Runs only once Harmony has enumerated the whole sequence during Patch, which happens
            // before Initialize checks the flag.
            _defaultClearancePatchInstalled = replaced;
        }

        /// <summary>
        /// Replaces every 0.34 constant, relying on the same (Vector3, Transform) argument layout
        /// as the default probe.
        /// </summary>
        private static IEnumerable<CodeInstruction> BlockedOnlyByDoorTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var getRadius = AccessTools.Method(typeof(BodyAwarePathTuning), nameof(PlannerRadiusFor));
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                if (IsFloat(instruction, 0.34f))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, getRadius);
                    replaced++;
                    continue;
                }
                yield return instruction;
            }
            // Fewer than two replacements counts as incomplete, so Initialize warns, though any
            // matches found are still rewritten.
            _doorClearancePatchInstalled = replaced >= 2;
        }

        /// <summary>
        /// Matches only single-precision constant loads whose operand lies within 0.0001 of the
        /// given value.
        /// </summary>
        private static bool IsFloat(CodeInstruction instruction, float value)
            => instruction != null && instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float f && Mathf.Abs(f - value) < 0.0001f;
    }
}
