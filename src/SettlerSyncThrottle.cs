/*
 * Rate-limits the network-object (ZDO) writes made by locally owned settler objects for transform,
 * velocity and animation floats, while the game's own sync methods still run in full. Prefixes on
 * ZSyncTransform.OwnerSync, Character.SyncVelocity and every ZSyncAnimation.SetFloat overload
 * decide, per ZDO and per animation parameter, whether this call is due by rate or by a large
 * enough change. Each prefix then pushes a WriteScope onto a thread-static chain that names the
 * ZDO and says whether to suppress. A shared prefix on the void ZDO
 * Set/SetPosition/InternalSetPosition/SetRotation methods skips writes to the scoped ZDO while
 * suppression is on. Postfix and finalizer restore the previous scope even when the patched method
 * throws. Counters feed the periodic summary in Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;

/// <summary>
/// Offline settler-sync throttle.
///
/// This class keeps the local movement/animation code running, but suppresses a
/// narrow set of scoped ZDO mutations for locally-owned Solbero_Settler views
/// at a configured ordinary replication rate.  Large movement/orientation/state
/// changes immediately flush through the same scoped ZDO-write gate.
/// </summary>
internal static class SettlerSyncThrottle
{
    /// <summary>
    /// One link in a chain of active scopes. Previous holds the scope that was current at install
    /// time, so nested patched calls unwind back to their caller's scope.
    /// </summary>
    public sealed class WriteScope
    {
        public ZDO Zdo;
        public bool Suppress;
        public WriteScope Previous;
        public string Kind;
    }

    /// <summary>
    /// Harmony __state handed from a prefix to its postfix and finalizer. When the prefix bails out
    /// it stays null, so restoring does nothing and the outer scope stays in place.
    /// </summary>
    public sealed class ScopeState
    {
        public bool Installed;
        public WriteScope Previous;
    }

    /// <summary>
    /// Last allowed transform sample per ZDO. Have stays false until the first allowed write, so
    /// the first call for a new ZDO always passes.
    /// </summary>
    private sealed class TransformState
    {
        public bool Have;
        public float LastAllowedAt;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    private sealed class VelocityState
    {
        public bool Have;
        public float LastAllowedAt;
        public Vector3 Velocity;
    }

    /// <summary>
    /// Kept per ZDO and per parameter key, so each animation float has its own timer and baseline.
    /// </summary>
    private sealed class AnimState
    {
        public bool Have;
        public float LastAllowedAt;
        public float Value;
    }

    private static ManualLogSource _log;
    private static Harmony _harmony;

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<bool> _throttleTransform;
    private static ConfigEntry<bool> _throttleVelocity;
    private static ConfigEntry<bool> _throttleAnimation;
    private static ConfigEntry<float> _transformHz;
    private static ConfigEntry<float> _velocityHz;
    private static ConfigEntry<float> _animationHz;
    private static ConfigEntry<float> _transformImmediateDistance;
    private static ConfigEntry<float> _transformImmediateAngle;
    private static ConfigEntry<float> _velocityImmediateDelta;
    private static ConfigEntry<float> _animationImmediateDelta;
    private static ConfigEntry<float> _summarySeconds;

    /// <summary>
    /// Keyed by ZDO reference. Entries are created on first sight and are removed only by Shutdown.
    /// </summary>
    private static readonly Dictionary<ZDO, TransformState> TransformStates = new();
    private static readonly Dictionary<ZDO, VelocityState> VelocityStates = new();
    private static readonly Dictionary<ZDO, Dictionary<string, AnimState>> AnimStates = new();
    /// <summary>
    /// Thread-static, so a scope installed on one thread never affects ZDO writes made on another.
    /// Null means no scope, and then every write passes.
    /// </summary>
    [ThreadStatic]
    private static WriteScope _currentScope;

    /// <summary>
    /// Reflection targets for reading a character's velocity. They are resolved once and then
    /// reused; see TryGetCharacterVelocity.
    /// </summary>
    private static FieldInfo _characterVelocityField;
    private static MethodInfo _characterVelocityGetter;
    private static bool _characterVelocityLookupDone;

    /// <summary>
    /// Plain running totals, reported by Tick and never reset.
    /// </summary>
    private static long _transformAllowed;
    private static long _transformSuppressed;
    private static long _velocityAllowed;
    private static long _velocitySuppressed;
    private static long _animationAllowed;
    private static long _animationSuppressed;
    private static long _zdoWritesBlocked;
    private static float _nextSummaryAt;

    /// <summary>
    /// Binds every config entry before any hook is installed, because the prefixes read these
    /// entries as soon as the patches are live.
    /// </summary>
    internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
    {
        _log = log;
        _enabled = config.Bind(
            "Settler Sync",
            "Enabled",
            true,
            "Enable the Solbero settler replication throttle.");
        _throttleTransform = config.Bind(
            "Settler Sync",
            "ThrottleTransform",
            true,
            "Limit Solbero_Settler transform ZDO writes while still running ZSyncTransform.OwnerSync locally.");
        _throttleVelocity = config.Bind(
            "Settler Sync",
            "ThrottleVelocity",
            true,
            "Limit Solbero_Settler velocity ZDO writes while still running Character.SyncVelocity locally.");
        _throttleAnimation = config.Bind(
            "Settler Sync",
            "ThrottleAnimation",
            true,
            "Limit Solbero_Settler animation-float ZDO writes while still running ZSyncAnimation.SetFloat locally.");

        _transformHz = config.Bind(
            "Settler Sync Rates",
            "TransformHz",
            20f,
            "Maximum ordinary transform replication rate per locally-owned Solbero settler. 20 Hz matches the current world-send cadence in the test setup.");
        _velocityHz = config.Bind(
            "Settler Sync Rates",
            "VelocityHz",
            20f,
            "Maximum ordinary velocity replication rate per locally-owned Solbero settler.");
        _animationHz = config.Bind(
            "Settler Sync Rates",
            "AnimationHz",
            20f,
            "Maximum ordinary replication rate per animation float parameter per locally-owned Solbero settler.");
        _transformImmediateDistance = config.Bind(
            "Settler Sync Immediate",
            "TransformDistanceMetres",
            0.25f,
            "Allow an immediate transform write before the rate timer if the settler moved at least this far since the last allowed sample.");
        _transformImmediateAngle = config.Bind(
            "Settler Sync Immediate",
            "TransformAngleDegrees",
            10f,
            "Allow an immediate transform write before the rate timer if the settler rotated at least this much since the last allowed sample.");
        _velocityImmediateDelta = config.Bind(
            "Settler Sync Immediate",
            "VelocityDelta",
            0.5f,
            "Allow an immediate velocity write before the rate timer when velocity changes by at least this amount.");
        _animationImmediateDelta = config.Bind(
            "Settler Sync Immediate",
            "AnimationFloatDelta",
            0.1f,
            "Allow an immediate animation-float write before the rate timer for a large parameter change.");
        _summarySeconds = config.Bind(
            "Settler Sync Diagnostics",
            "SummarySeconds",
            10f,
            "How often to print throttle counters. Set to 0 to disable summaries.");

        _harmony = harmony;

        // PatchMethod returns 1 when it patches and 0 when the target is not found; the counts
        // only feed the log line below.
        int transformOk = PatchMethod(
            typeof(ZSyncTransform),
            "OwnerSync",
            "OwnerSyncPrefix",
            "SyncScopePostfix",
            "SyncScopeFinalizer");

        int velocityOk = PatchMethod(
            typeof(Character),
            "SyncVelocity",
            "VelocityPrefix",
            "SyncScopePostfix",
            "SyncScopeFinalizer");

        // Every concrete instance overload named SetFloat gets the same prefix. AnimationPrefix
        // reads the raw __args so that it works whatever the signature.
        int animOk = PatchAllMethods(
            typeof(ZSyncAnimation),
            "SetFloat",
            "AnimationPrefix",
            "SyncScopePostfix",
            "SyncScopeFinalizer");

        // Only the write side is hooked here. Whether a write is blocked is decided by whichever
        // sync-method scope is current on the thread.
        int zdoWriteHooks = PatchZdoWriteMethods();

        VerboseLogBridge.LogVerbose(_log, "[SYNC] integrated v0.3.6 throttle loaded. Targets only locally-owned Solbero_Settler ZDO replication.");
        VerboseLogBridge.LogVerbose(_log, $"[SYNC] Hooks: OwnerSync={transformOk}, SyncVelocity={velocityOk}, SetFloat={animOk}, ZDO-write methods={zdoWriteHooks}.");
        VerboseLogBridge.LogVerbose(_log, $"[SYNC] Rates: transform={_transformHz.Value:F1}Hz velocity={_velocityHz.Value:F1}Hz animation={_animationHz.Value:F1}Hz. Local movement/animation methods still run; only selected ZDO writes are suppressed.");
    }

    /// <summary>
    /// _nextSummaryAt starts at 0, so the first call logs at once. The period is clamped to at
    /// least 1 s; with SummarySeconds 0.5, the next summary comes 1 s later.
    /// </summary>
    internal static void Tick()
    {
        if (!VerboseLogBridge.Enabled) return;
        if (_summarySeconds == null || _summarySeconds.Value <= 0f) return;
        float now = Time.unscaledTime;
        if (now < _nextSummaryAt) return;
        _nextSummaryAt = now + Mathf.Max(1f, _summarySeconds.Value);

        VerboseLogBridge.LogVerbose(_log, $"[SYNC][SUMMARY] transform allow={_transformAllowed} suppress={_transformSuppressed} | " +
                                      $"velocity allow={_velocityAllowed} suppress={_velocitySuppressed} | " +
                                      $"anim allow={_animationAllowed} suppress={_animationSuppressed} | " +
                                      $"zdoWritesBlocked={_zdoWritesBlocked}");
    }

    /// <summary>
    /// Does not unpatch. Clearing _currentScope affects only the calling thread, since the field is
    /// thread-static.
    /// </summary>
    internal static void Shutdown()
    {
        TransformStates.Clear();
        VelocityStates.Clear();
        AnimStates.Clear();
        _currentScope = null;
        _log = null;
        _harmony = null;
    }

    /// <summary>
    /// The prefix runs first and the postfix and finalizer run last. As a result, ZDO writes made
    /// by other patches on the same method also fall inside the scope.
    /// </summary>
    private static int PatchMethod(Type type, string methodName, string prefixName, string postfixName, string finalizerName)
    {
        MethodInfo target = AccessTools.Method(type, methodName);
        if (target == null)
        {
            _log.LogWarning($"[SYNC] Could not find {type.Name}.{methodName}.");
            return 0;
        }

        HarmonyMethod prefix = new HarmonyMethod(typeof(SettlerSyncThrottle), prefixName) { priority = Priority.First };
        HarmonyMethod postfix = new HarmonyMethod(typeof(SettlerSyncThrottle), postfixName) { priority = Priority.Last };
        HarmonyMethod finalizer = new HarmonyMethod(typeof(SettlerSyncThrottle), finalizerName) { priority = Priority.Last };
        _harmony.Patch(target, prefix: prefix, postfix: postfix, finalizer: finalizer);
        return 1;
    }

    private static int PatchAllMethods(Type type, string methodName, string prefixName, string postfixName, string finalizerName)
    {
        int ok = 0;
        HarmonyMethod prefix = new HarmonyMethod(typeof(SettlerSyncThrottle), prefixName) { priority = Priority.First };
        HarmonyMethod postfix = new HarmonyMethod(typeof(SettlerSyncThrottle), postfixName) { priority = Priority.Last };
        HarmonyMethod finalizer = new HarmonyMethod(typeof(SettlerSyncThrottle), finalizerName) { priority = Priority.Last };

        // Each overload is patched on its own. A failure is logged and skipped, so one bad
        // overload does not stop the rest.
        foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (method.Name != methodName || method.IsAbstract || method.ContainsGenericParameters) continue;
            try
            {
                _harmony.Patch(method, prefix: prefix, postfix: postfix, finalizer: finalizer);
                ok++;
            }
            catch (Exception e)
            {
                _log.LogWarning($"[SYNC] Could not patch {type.Name}.{methodName}: {e.GetType().Name}: {e.Message}");
            }
        }

        return ok;
    }

    /// <summary>
    /// Overloads that return a value are filtered out. Returning false from the prefix then only
    /// ever skips a write that has no result to supply.
    /// </summary>
    private static int PatchZdoWriteMethods()
    {
        int ok = 0;
        string[] names = { "Set", "SetPosition", "InternalSetPosition", "SetRotation" };
        // A single prefix and no postfix, because scope lifetime is handled by the sync-method
        // patches.
        HarmonyMethod prefix = new HarmonyMethod(typeof(SettlerSyncThrottle), nameof(ZdoWritePrefix)) { priority = Priority.First };

        foreach (MethodInfo method in typeof(ZDO).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!names.Contains(method.Name)) continue;
            if (method.IsAbstract || method.ContainsGenericParameters) continue;
            if (method.ReturnType != typeof(void)) continue;
            try
            {
                _harmony.Patch(method, prefix: prefix);
                ok++;
            }
            catch (Exception e)
            {
                _log.LogWarning($"[SYNC] Could not patch ZDO.{method.Name}: {e.GetType().Name}: {e.Message}");
            }
        }

        return ok;
    }

    // ------------------------------------------------------------------
    // Patches
    // ------------------------------------------------------------------

    public static void OwnerSyncPrefix(ZSyncTransform __instance, out ScopeState __state)
    {
        __state = null;
        // When this returns early, __state stays null and no scope is pushed. Nested writes then
        // run under whatever outer scope is already current.
        if (!Enabled(_throttleTransform) || __instance == null) return;
        if (!TryGetOwnedSettler(__instance, out _, out ZDO zdo)) return;

        float now = Time.unscaledTime;
        if (!TransformStates.TryGetValue(zdo, out TransformState state))
        {
            state = new TransformState();
            TransformStates[zdo] = state;
        }

        Vector3 pos = __instance.transform.position;
        Quaternion rot = __instance.transform.rotation;
        // With TransformHz 20 the interval is 0.05 s. A last allowed write at 1.00 and now at 1.03
        // is not due yet.
        bool allow = !state.Have || Due(now, state.LastAllowedAt, _transformHz.Value);

        // Measured against the last allowed pose, not the previous frame, so small drifts build up
        // until they cross a threshold. Default example: moving 0.3 m, which is at least 0.25, is
        // allowed early. A threshold at or below 0 lets every call through.
        if (!allow && state.Have)
        {
            float moved = Vector3.Distance(state.Position, pos);
            float turned = Quaternion.Angle(state.Rotation, rot);
            if (moved >= Mathf.Max(0f, _transformImmediateDistance.Value) ||
                turned >= Mathf.Max(0f, _transformImmediateAngle.Value))
            {
                allow = true;
            }
        }

        // The baseline and timestamp change only on allowed calls; a suppressed call leaves them
        // unchanged.
        if (allow)
        {
            state.Have = true;
            state.LastAllowedAt = now;
            state.Position = pos;
            state.Rotation = rot;
            _transformAllowed++;
        }
        else
        {
            _transformSuppressed++;
        }

        // A non-suppressing scope is pushed even when the call is allowed. ZdoWritePrefix checks
        // only the top scope, so this also shields nested writes from any outer suppressing scope.
        InstallScope(zdo, !allow, "transform", out __state);
    }

    public static void VelocityPrefix(Character __instance, out ScopeState __state)
    {
        __state = null;
        if (!Enabled(_throttleVelocity) || __instance == null) return;
        if (!TryGetOwnedSettler(__instance, out _, out ZDO zdo)) return;
        // If velocity cannot be read, no scope is installed and the game's velocity writes go
        // through unthrottled.
        if (!TryGetCharacterVelocity(__instance, out Vector3 velocity)) return;

        float now = Time.unscaledTime;
        if (!VelocityStates.TryGetValue(zdo, out VelocityState state))
        {
            state = new VelocityState();
            VelocityStates[zdo] = state;
        }

        bool allow = !state.Have || Due(now, state.LastAllowedAt, _velocityHz.Value);
        if (!allow && state.Have)
        {
            // Example: the last allowed velocity is (1,0,0) and the current one is (1.4,0,0.3).
            // The delta magnitude is 0.5, which meets the default threshold.
            float delta = (velocity - state.Velocity).magnitude;
            if (delta >= Mathf.Max(0f, _velocityImmediateDelta.Value))
                allow = true;
        }

        if (allow)
        {
            state.Have = true;
            state.LastAllowedAt = now;
            state.Velocity = velocity;
            _velocityAllowed++;
        }
        else
        {
            _velocitySuppressed++;
        }

        InstallScope(zdo, !allow, "velocity", out __state);
    }

    /// <summary>
    /// __args is the raw argument array, which lets a single prefix serve every SetFloat overload.
    /// </summary>
    public static void AnimationPrefix(ZSyncAnimation __instance, object[] __args, out ScopeState __state)
    {
        __state = null;
        if (!Enabled(_throttleAnimation) || __instance == null) return;
        if (!TryGetOwnedSettler(__instance, out _, out ZDO zdo)) return;
        // A call with no float argument installs no scope, so its writes pass.
        if (!TryExtractAnimFloat(__args, out string parameter, out float value)) return;

        if (!AnimStates.TryGetValue(zdo, out Dictionary<string, AnimState> byParam))
        {
            byParam = new Dictionary<string, AnimState>();
            AnimStates[zdo] = byParam;
        }

        if (!byParam.TryGetValue(parameter, out AnimState state))
        {
            state = new AnimState();
            byParam[parameter] = state;
        }

        float now = Time.unscaledTime;
        bool allow = !state.Have || Due(now, state.LastAllowedAt, _animationHz.Value);
        // Example: a value going from 0.3 to 0.45 changes by 0.15, which is at least the default
        // 0.1, so it is written before the timer is due.
        if (!allow && state.Have && Mathf.Abs(value - state.Value) >= Mathf.Max(0f, _animationImmediateDelta.Value))
            allow = true;

        if (allow)
        {
            state.Have = true;
            state.LastAllowedAt = now;
            state.Value = value;
            _animationAllowed++;
        }
        else
        {
            _animationSuppressed++;
        }

        InstallScope(zdo, !allow, "animation", out __state);
    }

    /// <summary>
    /// Harmony also runs the finalizer after a normal return. The restore therefore happens twice
    /// and sets the same value both times.
    /// </summary>
    public static void SyncScopePostfix(ScopeState __state)
    {
        RestoreScope(__state);
    }

    /// <summary>
    /// Returns the exception unchanged so that it still propagates; this only guarantees the scope
    /// is restored on the throwing path.
    /// </summary>
    public static Exception SyncScopeFinalizer(Exception __exception, ScopeState __state)
    {
        RestoreScope(__state);
        return __exception;
    }

    /// <summary>
    /// Restores the Previous value recorded at install time instead of popping one link. The result
    /// then does not depend on what changed _currentScope in between.
    /// </summary>
    private static void RestoreScope(ScopeState state)
    {
        if (state == null || !state.Installed) return;
        _currentScope = state.Previous;
    }

    /// <summary>
    /// Drops every scope on the calling thread. Sync calls still in progress later restore their
    /// own recorded Previous value.
    /// </summary>
    internal static void SuspendClient()
    {
        _currentScope = null;
    }

    /// <summary>
    /// Returning false skips the original ZDO method. Only the exact ZDO instance held by a
    /// suppressing top scope is blocked; writes to any other ZDO pass.
    /// </summary>
    public static bool ZdoWritePrefix(ZDO __instance)
    {
        WriteScope scope = _currentScope;
        if (scope == null || !scope.Suppress || __instance == null) return true;
        if (!ReferenceEquals(scope.Zdo, __instance)) return true;

        _zdoWritesBlocked++;
        return false;
    }

    private static void InstallScope(ZDO zdo, bool suppress, string kind, out ScopeState state)
    {
        WriteScope previous = _currentScope;
        _currentScope = new WriteScope
        {
            Zdo = zdo,
            Suppress = suppress,
            Previous = previous,
            Kind = kind
        };
        state = new ScopeState { Installed = true, Previous = previous };
    }

    /// <summary>
    /// Checks the plugin master switch, then this feature's switch, then the per-category switch. A
    /// dedicated server always qualifies; a client needs a live local player. Any exception counts
    /// as disabled.
    /// </summary>
    private static bool Enabled(ConfigEntry<bool> category)
    {
        if (Plugin.Enabled == null || !Plugin.Enabled.Value) return false;
        if (_enabled == null || !_enabled.Value) return false;
        if (category == null || !category.Value) return false;

        try
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsDedicated()) return true;
            return Plugin.HasLiveLocalPlayer();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A rate at or below 0 means no limit. Rates between 0 and 1 are clamped to 1 Hz, so the
    /// interval never exceeds 1 s; for example, 0.5 Hz still gives 1 s.
    /// </summary>
    private static bool Due(float now, float last, float hz)
    {
        if (hz <= 0f) return true;
        float interval = 1f / Mathf.Max(1f, hz);
        return now - last >= interval;
    }

    /// <summary>
    /// The ZNetView is looked for on the component first, then on its parents, and it must be valid
    /// and owned here. Both out values are reset to null on every failure path, including
    /// exceptions.
    /// </summary>
    private static bool TryGetOwnedSettler(Component component, out ZNetView view, out ZDO zdo)
    {
        view = null;
        zdo = null;
        try
        {
            view = component.GetComponent<ZNetView>();
            if (view == null) view = component.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            zdo = view.GetZDO();
            if (zdo == null) return false;

            // Match by instance name first, then fall back to the prefab name.
            string goName = view.gameObject != null ? view.gameObject.name : string.Empty;
            if (!string.IsNullOrEmpty(goName) && goName.StartsWith("Solbero_Settler", StringComparison.OrdinalIgnoreCase))
                return true;

            if (ZNetScene.instance != null)
            {
                // A prefab hash of 0 is treated as unknown and skips the prefab lookup.
                int prefabHash = zdo.GetPrefab();
                if (prefabHash != 0)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
                    if (prefab != null && prefab.name.StartsWith("Solbero_Settler", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        catch
        {
        }
        view = null;
        zdo = null;
        return false;
    }

    /// <summary>
    /// The field candidates are tried in order, then the parameterless GetVelocity. The lookup runs
    /// only once; if nothing matched then, it is never retried.
    /// </summary>
    private static bool TryGetCharacterVelocity(Character character, out Vector3 velocity)
    {
        velocity = Vector3.zero;
        if (character == null) return false;

        try
        {
            if (!_characterVelocityLookupDone)
            {
                _characterVelocityLookupDone = true;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                _characterVelocityField =
                    typeof(Character).GetField("m_currentVel", flags) ??
                    typeof(Character).GetField("m_velocity", flags) ??
                    typeof(Character).GetField("m_vel", flags);

                _characterVelocityGetter = typeof(Character).GetMethod("GetVelocity", flags, null, Type.EmptyTypes, null);
                VerboseLogBridge.LogVerbose(_log, $"[SYNC] Velocity source: field={_characterVelocityField?.Name ?? "none"}, getter={_characterVelocityGetter?.Name ?? "none"}.");
            }

            if (_characterVelocityField != null)
            {
                object raw = _characterVelocityField.GetValue(character);
                // The value is used only if it is a Vector3; any other type falls through to the
                // getter.
                if (raw is Vector3 v)
                {
                    velocity = v;
                    return true;
                }
            }

            if (_characterVelocityGetter != null)
            {
                object raw = _characterVelocityGetter.Invoke(character, null);
                if (raw is Vector3 v)
                {
                    velocity = v;
                    return true;
                }
            }
        }
        catch
        {
            // If missing/changed, velocity throttling stays inactive for that character.
        }

        return false;
    }

    /// <summary>
    /// The first string or int argument becomes the key, and int keys get a "hash:" prefix to keep
    /// them apart from names. The first float becomes the value. Example: ("Speed", 1.5f) gives key
    /// "Speed" and value 1.5.
    /// </summary>
    private static bool TryExtractAnimFloat(object[] args, out string parameter, out float value)
    {
        parameter = null;
        value = 0f;
        if (args == null || args.Length == 0) return false;

        bool haveValue = false;
        foreach (object arg in args)
        {
            if (parameter == null)
            {
                if (arg is string s) parameter = s;
                else if (arg is int hash) parameter = "hash:" + hash;
            }

            if (!haveValue && arg is float f)
            {
                value = f;
                haveValue = true;
            }
        }

        // Calls without a name share a single fallback key and so share one timer.
        if (parameter == null) parameter = "<unknown-param>";
        return haveValue;
    }
}
