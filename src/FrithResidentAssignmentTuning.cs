/*
 * Moves settler farmer-marker, guard-route and farmer-target assignment data off each resident's
 * ZDO and onto the ZDO of the Frithstone that FindFor resolves for that resident, keyed by the
 * resident's inn_identity string. Harmony hooks on the resident owner tick copy any resident-side
 * values across, verify them and only then delete the resident copies. ZDO.GetBool/Set prefixes
 * and the TryReadString/MirrorResidentStringWrite entry points answer and mirror reads and writes
 * of the relocated keys in the meantime. On the Frith, each identity's data is preferably one
 * compact byte[] record, with per-field isl_ entries as the fallback whenever encoding, decoding
 * or verification fails. A client that does not own the Frith forwards its write to the owner
 * through a registered RPC and retries after RetrySeconds, and the Restore methods copy Frith data
 * back onto the resident ZDO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// All state is static and shared by every resident and Frith in the process; each hook and
    /// entry point returns early, leaving stock behaviour, while _available is false.
    /// </summary>
    internal static class FrithResidentAssignmentTuning
    {
        /// <summary>
        /// Resident ZDO keys used by the settler code. IsRelocatedStringKey accepts the three data
        /// keys and IsRelocatedBoolKey the two configured keys; these are the only keys served from
        /// the Frith.
        /// </summary>
        private const string FarmerMarkersKey = "inn_farmer_markers";
        private const string FarmerMarkersConfiguredKey = "inn_farmer_markers_configured";
        private const string FarmerTargetsKey = "inn_farmer_stock_targets";
        private const string GuardRouteKey = "inn_guard_patrol_route";
        private const string GuardConfiguredKey = "inn_guard_patrol_configured";
        /// <summary>
        /// Per-field Frith keys are one of these prefixes plus the resident identity, giving each
        /// resident five possible fields on the shared Frith ZDO. WriteLegacyFrith writes them, and
        /// CleanupLegacyFrithFields removes them once the compact record holds their content.
        /// </summary>
        private const string FarmerDataPrefix = "isl_fm_";
        private const string FarmerConfigPrefix = "isl_fc_";
        private const string FarmerTargetsPrefix = "isl_ft_";
        private const string GuardDataPrefix = "isl_gr_";
        private const string GuardConfigPrefix = "isl_gc_";
        /// <summary>
        /// Compact record field name, also prefix plus identity, holding the byte[] produced by
        /// TryEncodeRecord.
        /// </summary>
        private const string CompactPrefix = "isl_ra_";
        /// <summary>
        /// First byte of every compact blob; TryDecodeRecord rejects any other value, so a blob in
        /// another layout is treated as unreadable.
        /// </summary>
        private const byte CompactVersion = 1;
        /// <summary>
        /// Bit flags packed into the second blob byte. Each is a distinct power of two so they
        /// combine, e.g. a configured farmer with a target backup and no guard section is 1|2|16 =
        /// 19.
        /// </summary>
        private const byte FlagFarmerPresent = 1;
        private const byte FlagFarmerConfigured = 2;
        private const byte FlagGuardPresent = 4;
        private const byte FlagGuardConfigured = 8;
        private const byte FlagTargetsPresent = 16;
        /// <summary>
        /// Mode byte meaning one shared UserID or creator is written once ahead of the entries;
        /// mode 0 means each entry carries its own 8-byte value.
        /// </summary>
        private const byte ModeCommonValue = 1;
        /// <summary>
        /// Cap on markers and guard points per record. It keeps each count within the single byte
        /// the encoder writes for it, and the text decoders and encoders clamp their counts to it.
        /// </summary>
        private const int MaxEntries = 64;
        /// <summary>
        /// Every point of a guard-route text must carry this prefab for the route to be compacted;
        /// the compact form drops the name and EncodeGuardString writes it back.
        /// </summary>
        private const string PatrolPointPrefab = "Solbero_PatrolPoint";
        /// <summary>
        /// RPC name registered on each Frith view by FrithAwakePostfix and invoked by
        /// RequestFrithWrite.
        /// </summary>
        private const string RpcName = "isl_FrithResidentAssign";
        /// <summary>
        /// Sentinel defaults passed to the raw getters so an absent field can be told apart from an
        /// empty string or a zero flag; MissingInt is int.MinValue.
        /// </summary>
        private const string MissingString = "\x0001isl_missing_assignment\x0001";
        private const int MissingInt = -2147483648;
        /// <summary>
        /// Delay before the owner tick works on a resident again after a step was left waiting on
        /// the Frith owner or on verification.
        /// </summary>
        private const float RetrySeconds = 1f;

        /// <summary>
        /// Per resident ZDOID, the Time.time before which RunOwnerTickPostfix skips that resident;
        /// the entry is removed once a tick finishes with nothing pending.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> RetryAfter =
            new Dictionary<ZDOID, float>();
        /// <summary>
        /// Unity instance IDs of Frith views that already have the RPC registered, so Awake running
        /// again for the same view does not register a second handler.
        /// </summary>
        private static readonly HashSet<int> RegisteredFriths = new HashSet<int>();
        /// <summary>
        /// Residents already logged for resident-side migration and for compaction, so each message
        /// appears at most once per resident while these static sets live.
        /// </summary>
        private static readonly HashSet<ZDOID> LoggedInitialMigration =
            new HashSet<ZDOID>();
        private static readonly HashSet<ZDOID> LoggedCompactMigration =
            new HashSet<ZDOID>();
        /// <summary>
        /// Keys of failures already reported, shared by LogOnce and LogWarningOnce; ordinal
        /// comparison matches keys exactly.
        /// </summary>
        private static readonly HashSet<string> LoggedErrors =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Reflection handles bound by Initialize or InitializeRestoreOnly. _available gates every
        /// hook and entry point, and _nativeBlobCleanup chooses how StoreCompactBlob clears an
        /// empty record.
        /// </summary>
        private static ManualLogSource _log;
        private static bool _available;
        private static bool _nativeBlobCleanup;
        private static Type _frithType;
        private static MethodInfo _frithFindFor;
        private static PropertyInfo _frithNet;
        private static FieldInfo _controllerNview;
        private static PropertyInfo _controllerPanelName;
        private static FieldInfo _followerSettler;

        /// <summary>
        /// Binds only Frithstone.FindFor and Net, without patching anything, so the Restore methods
        /// and readers can resolve a resident's Frith. Frithstone is looked up in the assembly that
        /// defines SettlerController; if SettlerController is absent, both bindings stay null.
        /// Returns false and sets _available false when either binding is missing.
        /// </summary>
        internal static bool InitializeRestoreOnly(ManualLogSource log)
        {
            _log = log;
            Type controllerType = AccessTools.TypeByName("Solbero.SettlerController");
            _frithType = controllerType?.Assembly.GetType(
                "Solbero.Frithstone", false);
            _frithFindFor = _frithType != null
                ? AccessTools.Method(
                    _frithType,
                    "FindFor",
                    new[] { typeof(Vector3), typeof(long) })
                : null;
            _frithNet = _frithType != null
                ? AccessTools.Property(_frithType, "Net")
                : null;
            if (_frithFindFor == null || _frithNet == null)
            {
                _available = false;
                _log?.LogWarning("[020-RESTORE] Expected Frithstone.FindFor/Net bindings are unavailable; no methods were patched and assignment rollback cannot run until a compatible Frith API is present.");
                return false;
            }
            _available = true;
            if (_log != null)
            {
                VerboseLogBridge.LogVerbose(_log, "[020-RESTORE] Reflection-only Frith assignment restore bindings ready; no methods were patched.");
            }
            return true;
        }

        /// <summary>
        /// Binds the Solbero types and the ZDO accessors, then installs the hooks. Any missing
        /// required binding, including raw-int removal support in CompactResidentStateTuning,
        /// returns before patching, so resident fields keep their stock storage.
        /// </summary>
        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            Type controllerType = AccessTools.TypeByName("Solbero.SettlerController");
            _frithType = AccessTools.TypeByName("Solbero.Frithstone");
            _frithFindFor = _frithType != null
                ? AccessTools.Method(
                    _frithType, "FindFor", new[] { typeof(Vector3), typeof(long) })
                : null;
            _frithNet = _frithType != null
                ? AccessTools.Property(_frithType, "Net")
                : null;
            // _nview yields the resident's ZNetView for ownership checks; PanelName is only used
            // for log text, so it may stay null.
            _controllerNview = controllerType != null
                ? AccessTools.Field(controllerType, "_nview")
                : null;
            _controllerPanelName = controllerType != null
                ? AccessTools.Property(controllerType, "PanelName")
                : null;
            // The follower type and its _settler field are optional; without them only the Vanish
            // cleanup hook is skipped.
            Type followerType = AccessTools.TypeByName(
                "Solbero.SettlerFollower");
            _followerSettler = followerType != null
                ? AccessTools.Field(followerType, "_settler")
                : null;

            MethodInfo ownerTick = controllerType != null
                ? AccessTools.Method(
                    controllerType,
                    "RunOwnerTick",
                    Type.EmptyTypes)
                : null;
            MethodInfo frithAwake = _frithType != null
                ? AccessTools.Method(_frithType, "Awake", Type.EmptyTypes)
                : null;
            MethodInfo followerVanish = followerType != null
                ? AccessTools.Method(
                    followerType,
                    "Vanish",
                    Type.EmptyTypes)
                : null;
            // Exact overloads are selected so the prefixes receive (string, bool) arguments.
            // GetByteArray and Set(string, byte[]) are only checked for presence here, not
            // patched.
            MethodInfo zdoGetBool = AccessTools.Method(
                typeof(ZDO), "GetBool", new[] { typeof(string), typeof(bool) });
            MethodInfo zdoSetBool = AccessTools.Method(
                typeof(ZDO),
                "Set",
                new[] { typeof(string), typeof(bool) });
            MethodInfo zdoGetBytes = AccessTools.Method(
                typeof(ZDO),
                "GetByteArray",
                new[] { typeof(string), typeof(byte[]) });
            MethodInfo zdoSetBytes = AccessTools.Method(
                typeof(ZDO),
                "Set",
                new[] { typeof(string), typeof(byte[]) });

            // Without raw-int removal SyncPair could not delete the resident flag after moving it,
            // so that capability is treated as required.
            if (_frithFindFor == null || _frithNet == null ||
                _controllerNview == null || ownerTick == null ||
                frithAwake == null || zdoGetBool == null ||
                zdoSetBool == null || zdoGetBytes == null ||
                zdoSetBytes == null || !CompactResidentStateTuning.RawIntRemovalAvailable)
            {
                _log.LogWarning("[FRITH-ASSIGN] Required Solbero/Valheim bindings unavailable; resident farmer/guard assignment storage remains stock.");
                return;
            }
            // Decided once here; when false, StoreCompactBlob clears an empty record by writing a
            // zero-length array instead of removing the field.
            _nativeBlobCleanup = CompactResidentStateTuning
                .RawByteArrayRemovalAvailable;

            try
            {
                // Postfixes run last so they see resident and Frith state after other postfixes
                // have acted; the ZDO prefixes run first so they answer or mirror before other
                // prefixes.
                harmony.Patch(
                    ownerTick,
                    postfix: new HarmonyMethod(
                        typeof(FrithResidentAssignmentTuning),
                        nameof(RunOwnerTickPostfix)) { priority = Priority.Last });
                harmony.Patch(
                    frithAwake,
                    postfix: new HarmonyMethod(
                        typeof(FrithResidentAssignmentTuning),
                        nameof(FrithAwakePostfix)) { priority = Priority.Last });
                harmony.Patch(
                    zdoGetBool,
                    prefix: new HarmonyMethod(
                        typeof(FrithResidentAssignmentTuning),
                        nameof(GetBoolPrefix)) { priority = Priority.First });
                harmony.Patch(
                    zdoSetBool,
                    prefix: new HarmonyMethod(
                        typeof(FrithResidentAssignmentTuning),
                        nameof(SetBoolPrefix)) { priority = Priority.First });
                // Vanish cleanup is installed only when both follower bindings resolved.
                if (followerVanish != null && _followerSettler != null)
                {
                    harmony.Patch(
                        followerVanish,
                        prefix: new HarmonyMethod(
                            typeof(FrithResidentAssignmentTuning),
                            nameof(FollowerVanishPrefix)) { priority = Priority.First });
                }
                // _available is set only after every Patch call has returned. If one throws, this
                // line is skipped, so any hooks already installed keep returning early while it is
                // false.
                _available = true;
                VerboseLogBridge.LogVerbose(_log, "[FRITH-ASSIGN] Resident farmer/guard assignments remain Frithstone-hosted. r104 stores each resident as one native compact byte[]: marker ZDOIDs share a common UserID when possible, guard routes omit the fixed patrol prefab and share a common creator when possible, and configured flags/target backup share the same record. r103 Frith strings migrate only after exact logical round-trip verification.");
                if (!_nativeBlobCleanup)
                {
                    _log.LogWarning("[FRITH-ASSIGN] ZDOExtraData byte-array removal binding is unavailable; cleared compact records fall back to a zero-length byte[] field instead of removing that field entirely.");
                }
            }
            catch (Exception ex)
            {
                _log.LogError("[FRITH-ASSIGN] Failed to install Frith resident-assignment hooks; stock resident fields remain authoritative. " + ex);
            }
        }

        /// <summary>
        /// Answers a read of one of the three relocated string keys from the Frith once the
        /// resident ZDO no longer holds it. Returns false, so the caller keeps its own value, when
        /// the resident still has the raw field, no Frith resolves, or nothing is stored; per-field
        /// Frith strings are consulted before the compact record.
        /// </summary>
        internal static bool TryReadString(
            ZDO resident,
            string key,
            string fallback,
            out string value)
        {
            value = null;
            if (!_available || resident == null || !IsRelocatedStringKey(key))
            {
                return false;
            }
            try
            {
                // A raw resident value still present means the owner tick has not moved it yet, so
                // the resident copy stays authoritative.
                if (CompactResidentStateTuning.RawGetString(
                        resident, key, MissingString) != MissingString)
                {
                    return false;
                }
                // Identity and Frith come from TryResidentContext; frithView is unused on this
                // read path.
                string identity;
                ZNetView frithView;
                ZDO frith;
                if (!TryResidentContext(resident, out identity, out frithView, out frith))
                {
                    return false;
                }
                // r103 strings are read as a fallback and are not migrated or
                // promoted by the read path.
                if (TryReadLegacyFrithString(frith, identity, key, out string legacy))
                {
                    value = legacy;
                    return true;
                }
                if (!TryReadCompactRecord(frith, identity, out AssignmentRecord record))
                {
                    return false;
                }
                if (key == FarmerTargetsKey)
                {
                    if (!record.TargetsPresent)
                    {
                        return false;
                    }
                    value = record.FarmerTargets ?? string.Empty;
                    return true;
                }
                // Markers and routes are rebuilt into the base64 ZPackage text the key normally
                // holds, via EncodeMarkerString and EncodeGuardString.
                if (key == FarmerMarkersKey)
                {
                    if (!record.FarmerPresent)
                    {
                        return false;
                    }
                    value = EncodeMarkerString(record.FarmerMarkers);
                    return true;
                }
                // Any key reaching this point is the guard route key, since IsRelocatedStringKey
                // admitted only three keys.
                if (!record.GuardPresent)
                {
                    return false;
                }
                value = EncodeGuardString(record.GuardRoute);
                return true;
            }
            catch (Exception ex)
            {
                LogOnce("read-string:" + key, ex);
                // On an exception value becomes the caller's fallback, but false is still
                // returned.
                value = fallback;
                return false;
            }
        }

        /// <summary>
        /// Copies a write of a relocated string key onto the Frith so both sides agree before the
        /// owner tick removes the resident copy. The configured flag sent along comes from the
        /// resident's own flag when present, else from the Frith, else false, so mirroring data
        /// does not reset a configured state that only the Frith still holds.
        /// </summary>
        internal static void MirrorResidentStringWrite(
            ZDO resident,
            string key,
            string value)
        {
            // While Plugin.Restore019Active is set, writes stay on the resident only.
            if (!_available ||
                Plugin.Restore019Active || resident == null ||
                !IsRelocatedStringKey(key))
            {
                return;
            }
            try
            {
                if (!TryResidentContext(
                        resident,
                        out string identity,
                        out ZNetView frithView,
                        out ZDO frith))
                {
                    return;
                }
                if (key == FarmerTargetsKey)
                {
                    // Target backups have no configured flag; false is passed and ignored for that
                    // kind.
                    MirrorToFrith(
                        frithView,
                        frith,
                        identity,
                        AssignmentKind.FarmerTargets,
                        false,
                        value ?? string.Empty);
                    return;
                }
                // The remaining two keys map to Farmer or Guard; the matching configured key is
                // chosen so the pair is written whole.
                AssignmentKind kind = key == FarmerMarkersKey
                    ? AssignmentKind.Farmer
                    : AssignmentKind.Guard;
                string configuredKey = kind == AssignmentKind.Farmer
                    ? FarmerMarkersConfiguredKey
                    : GuardConfiguredKey;
                // Read through GetInt with the int sentinel so an absent flag is distinguished
                // from a stored false.
                int resident019Flag = resident.GetInt(configuredKey, MissingInt);
                bool configured;
                if (resident019Flag != MissingInt)
                {
                    configured = resident019Flag != 0;
                }
                else if (!TryReadStoredConfigured(
                             frith, identity, kind, out configured))
                {
                    configured = false;
                }
                MirrorToFrith(
                    frithView,
                    frith,
                    identity,
                    kind,
                    configured,
                    value ?? string.Empty);
            }
            catch (Exception ex)
            {
                LogOnce("mirror-string:" + key, ex);
            }
        }

        /// <summary>
        /// Mirrors a Set(string, bool) of a configured key onto the Frith, pairing the flag with
        /// the current data so the section is written whole. It always returns true, so the
        /// original Set still stores the flag on the resident until the owner tick moves it.
        /// </summary>
        private static bool SetBoolPrefix(ZDO __instance, object[] __args)
        {
            if (Plugin.Restore019Active)
            {
                return true;
            }
            // Only the two configured keys with a string name and a bool value are handled; any
            // other Set passes through untouched.
            if (!_available || __instance == null ||
                __args == null || __args.Length < 2 ||
                !(__args[0] is string key) || !(__args[1] is bool configured) ||
                !IsRelocatedBoolKey(key))
            {
                return true;
            }
            try
            {
                if (!TryResidentContext(
                        __instance,
                        out string identity,
                        out ZNetView frithView,
                        out ZDO frith))
                {
                    return true;
                }
                AssignmentKind kind = key == FarmerMarkersConfiguredKey
                    ? AssignmentKind.Farmer
                    : AssignmentKind.Guard;
                string legacyDataKey = kind == AssignmentKind.Farmer
                    ? FarmerMarkersKey
                    : GuardRouteKey;
                // Data source order: resident raw string, then Frith stored string, then empty.
                string resident019Data = CompactResidentStateTuning.RawGetString(
                    __instance, legacyDataKey, MissingString);
                if (resident019Data == MissingString &&
                    !TryReadStoredString(frith, identity, kind, out resident019Data))
                {
                    resident019Data = string.Empty;
                }
                MirrorToFrith(
                    frithView,
                    frith,
                    identity,
                    kind,
                    configured,
                    resident019Data);
            }
            catch (Exception ex)
            {
                LogOnce("mirror-bool:" + key, ex);
            }
            return true;
        }

        /// <summary>
        /// Answers GetBool for a configured key from the Frith once the resident no longer stores
        /// it; returning false skips the original and hands back __result. If the resident still
        /// has the flag, or nothing is stored for the identity, the original runs and returns the
        /// caller's default.
        /// </summary>
        private static bool GetBoolPrefix(
            ZDO __instance,
            ref bool __result,
            object[] __args)
        {
            if (!_available || __instance == null ||
                __args == null || __args.Length < 1 ||
                !(__args[0] is string key) || !IsRelocatedBoolKey(key))
            {
                return true;
            }
            try
            {
                // The int check comes first so a resident that still carries the flag is read
                // natively without resolving the Frith.
                if (__instance.GetInt(key, MissingInt) != MissingInt ||
                    !TryResidentContext(
                        __instance,
                        out string identity,
                        out _,
                        out ZDO frith))
                {
                    return true;
                }
                AssignmentKind kind = key == FarmerMarkersConfiguredKey
                    ? AssignmentKind.Farmer
                    : AssignmentKind.Guard;
                if (!TryReadStoredConfigured(frith, identity, kind, out bool configured))
                {
                    return true;
                }
                __result = configured;
                return false;
            }
            catch (Exception ex)
            {
                LogOnce("read-bool:" + key, ex);
                return true;
            }
        }

        /// <summary>
        /// Before a follower vanishes, the owner of its settler clears all three sections for that
        /// identity on the Frith. When all three clears go through the compact path, the record
        /// becomes Empty and StoreCompactBlob drops the blob.
        /// </summary>
        private static void FollowerVanishPrefix(object __instance)
        {
            if (!_available || Plugin.Restore019Active || __instance == null ||
                _followerSettler == null)
            {
                return;
            }
            try
            {
                object settler = _followerSettler.GetValue(__instance);
                if (settler == null)
                {
                    return;
                }
                // The settler's view is read through the controller's _nview binding; a null or
                // invalid view ends the cleanup.
                ZNetView nview = _controllerNview.GetValue(settler) as ZNetView;
                // Only the owner of the settler ZDO performs the clearing.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() ||
                    !TryResidentContext(
                        nview.GetZDO(),
                        out string identity,
                        out ZNetView frithView,
                        out ZDO frith))
                {
                    return;
                }
                MirrorToFrith(
                    frithView,
                    frith,
                    identity,
                    AssignmentKind.Farmer,
                    false,
                    string.Empty);
                MirrorToFrith(
                    frithView,
                    frith,
                    identity,
                    AssignmentKind.Guard,
                    false,
                    string.Empty);
                MirrorToFrith(
                    frithView,
                    frith,
                    identity,
                    AssignmentKind.FarmerTargets,
                    false,
                    string.Empty);
            }
            catch (Exception ex)
            {
                LogOnce("vanish-cleanup", ex);
            }
        }

        /// <summary>
        /// Registers the assignment RPC on each Frith view once; the handler captures this view, so
        /// every call it receives is applied to this Frith's ZDO.
        /// </summary>
        private static void FrithAwakePostfix(object __instance)
        {
            if (!_available || __instance == null)
            {
                return;
            }
            try
            {
                ZNetView nview = _frithNet.GetValue(__instance, null) as ZNetView;
                // GetInstanceID keys registration per Unity object, so Add returning false means
                // this view already has the handler.
                if (nview == null || !nview.IsValid() ||
                    nview.GetZDO() == null ||
                    !RegisteredFriths.Add(nview.GetInstanceID()))
                {
                    return;
                }
                nview.Register(
                    RpcName,
                    new Action<long, string>(
                        (sender, payload) => ApplyRemoteAssignment(
                            nview,
                            sender,
                            payload)));
            }
            catch (Exception ex)
            {
                LogOnce("frith-rpc-register", ex);
            }
        }

        /// <summary>
        /// RPC handler: only the Frith's owner applies a parsed payload, through the same
        /// WriteFrith path a local owner uses. Non-owners and malformed payloads do nothing, and
        /// the sender argument is not used.
        /// </summary>
        private static void ApplyRemoteAssignment(
            ZNetView nview,
            long sender,
            string payload)
        {
            if (Plugin.Restore019Active)
            {
                return;
            }
            try
            {
                if (nview == null || !nview.IsValid() || !nview.IsOwner() ||
                    !TryParsePayload(
                        payload,
                        out AssignmentKind kind,
                        out string identity,
                        out bool configured,
                        out string data))
                {
                    return;
                }
                // The ZDO is fetched here rather than captured at registration, so the write
                // targets whatever ZDO the view holds now.
                ZDO frith = nview.GetZDO();
                if (frith == null)
                {
                    return;
                }
                WriteFrith(frith, identity, kind, configured, data);
            }
            catch (Exception ex)
            {
                LogOnce("frith-rpc-apply", ex);
            }
        }

        /// <summary>
        /// Runs after each resident owner tick: moves resident-side assignment fields to the Frith,
        /// compacts any per-field Frith entries for the identity, and schedules a retry when a step
        /// is still waiting. The three sync steps run before compaction so data moved this tick is
        /// already on the Frith when the record is rebuilt.
        /// </summary>
        private static void RunOwnerTickPostfix(object __instance)
        {
            if (!_available || Plugin.Restore019Active || __instance == null)
            {
                return;
            }
            try
            {
                ZNetView nview = _controllerNview.GetValue(__instance) as ZNetView;
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }
                ZDO resident = nview.GetZDO();
                if (resident == null)
                {
                    return;
                }
                // Rate limit: after a pending result the resident is skipped until RetrySeconds
                // have passed, e.g. a pending tick at Time.time 10.2 means nothing more happens
                // until 11.2.
                if (RetryAfter.TryGetValue(resident.m_uid, out float retryAfter) &&
                    Time.time < retryAfter)
                {
                    return;
                }
                if (!TryResidentContext(
                        resident,
                        out string identity,
                        out ZNetView frithView,
                        out ZDO frith))
                {
                    return;
                }

                // Each sync step reports separately whether it removed resident fields and whether
                // it is still pending, so farmer, guard and targets can settle on different ticks.
                bool farmerChanged = SyncPair(
                    resident,
                    frithView,
                    frith,
                    identity,
                    AssignmentKind.Farmer,
                    FarmerMarkersConfiguredKey,
                    FarmerMarkersKey,
                    out bool farmerPending);
                bool guardChanged = SyncPair(
                    resident,
                    frithView,
                    frith,
                    identity,
                    AssignmentKind.Guard,
                    GuardConfiguredKey,
                    GuardRouteKey,
                    out bool guardPending);
                bool targetsChanged = SyncTargets(
                    resident,
                    frithView,
                    frith,
                    identity,
                    out bool targetsPending);

                bool migrationPending = false;
                // Compaction runs on every tick that gets this far, not only when a sync step
                // changed something, so per-field entries written by the fallback path are retried
                // too.
                bool migrated = MigrateR103FrithRecord(
                    frithView,
                    frith,
                    identity,
                    out int oldBytes,
                    out int compactBytes,
                    out migrationPending);
                // Any step still waiting keeps a retry time; a fully settled tick forgets the
                // resident so the next tick does not wait.
                bool pending = farmerPending || guardPending || targetsPending ||
                               migrationPending;
                if (pending)
                {
                    RetryAfter[resident.m_uid] = Time.time + RetrySeconds;
                }
                else
                {
                    RetryAfter.Remove(resident.m_uid);
                }

                // PanelName is fetched only when a log line will be written; it defaults to
                // "resident" when unbound or not a string.
                string panel = null;
                if ((farmerChanged || guardChanged || targetsChanged) &&
                    LoggedInitialMigration.Add(resident.m_uid))
                {
                    panel = _controllerPanelName?.GetValue(__instance, null)
                        as string ?? "resident";
                    VerboseLogBridge.LogVerbose(_log,
                        "[FRITH-ASSIGN] Migrated " + panel + " off the resident ZDO:" +
                        (farmerChanged ? " farmer-fields" : string.Empty) +
                        (guardChanged ? " guard-route" : string.Empty) +
                        (targetsChanged ? " farmer-target-backup" : string.Empty) + ".");
                }
                if (migrated && LoggedCompactMigration.Add(resident.m_uid))
                {
                    if (panel == null)
                    {
                        panel = _controllerPanelName?.GetValue(__instance, null)
                            as string ?? "resident";
                    }
                    VerboseLogBridge.LogVerbose(_log,
                        string.Format(
                            "[FRITH-COMPACT] {0} Frith assignment record: r103 payload ~{1}B -> native compact {2}B (field-table/key overhead excluded).",
                            panel, oldBytes, compactBytes));
                }
            }
            catch (Exception ex)
            {
                LogOnce("owner-sync", ex);
            }
        }

        /// <summary>
        /// Copies Frith-stored assignments back onto the resident ZDO, overwriting resident values
        /// that differ. resolved reports that the Frith lookup succeeded and the compact blob, if
        /// any, was readable; the return value reports whether any resident field changed, with
        /// restoredFields naming them space-separated, e.g. "farmer-assignments guard-route".
        /// </summary>
        internal static bool RestoreLegacy020Assignments(
            ZDO resident,
            out string restoredFields,
            out bool resolved)
        {
            restoredFields = string.Empty;
            resolved = false;
            if (!_available || resident == null)
            {
                return false;
            }
            try
            {
                if (!TryResidentContext(
                        resident,
                        out string identity,
                        out _,
                        out ZDO frith))
                {
                    return false;
                }
                // An unreadable non-empty blob stops the restore with resolved false, so the
                // resident is not repopulated from per-field entries alone while the compact copy
                // cannot be read.
                byte[] compact = frith.GetByteArray(
                    CompactField(identity), null);
                if (compact != null && compact.Length != 0 &&
                    !TryReadCompactRecord(
                        frith, identity, out _))
                {
                    return false;
                }
                resolved = true;
                List<string> fields = new List<string>();
                if (RestorePair020(
                        resident,
                        frith,
                        identity,
                        AssignmentKind.Farmer,
                        FarmerMarkersConfiguredKey,
                        FarmerMarkersKey))
                {
                    fields.Add("farmer-assignments");
                }
                if (RestorePair020(
                        resident,
                        frith,
                        identity,
                        AssignmentKind.Guard,
                        GuardConfiguredKey,
                        GuardRouteKey))
                {
                    fields.Add("guard-route");
                }
                if (RestoreTargets020(resident, frith, identity))
                {
                    fields.Add("farmer-target-backup");
                }
                if (fields.Count == 0)
                {
                    return false;
                }
                restoredFields = string.Join(" ", fields);
                return true;
            }
            catch (Exception ex)
            {
                LogOnce("restore-020", ex);
                // An exception resets resolved even if it was already set, so callers never treat
                // a half-finished restore as resolved.
                resolved = false;
                return false;
            }
        }

        /// <summary>
        /// Writes the stored flag and data onto the resident only where they differ. An absent
        /// resident flag reads as MissingInt, which never equals 0 or 1, so a stored flag is always
        /// written in that case.
        /// </summary>
        private static bool RestorePair020(
            ZDO resident,
            ZDO frith,
            string identity,
            AssignmentKind kind,
            string configuredKey,
            string dataKey)
        {
            bool changed = false;
            if (TryReadStoredConfigured(frith, identity, kind, out bool configured))
            {
                int wanted = configured ? 1 : 0;
                if (resident.GetInt(configuredKey, MissingInt) != wanted)
                {
                    resident.Set(configuredKey, configured);
                    changed = true;
                }
            }
            // A section absent on the Frith leaves the resident's data untouched rather than
            // clearing it.
            if (TryReadStoredString(frith, identity, kind, out string data))
            {
                string value = data ?? string.Empty;
                if (!string.Equals(
                        CompactResidentStateTuning.RawGetString(
                            resident,
                            dataKey,
                            MissingString),
                        value,
                        StringComparison.Ordinal))
                {
                    CompactResidentStateTuning.RawSetString(
                        resident, dataKey, value);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Returns true only when the resident's raw target string was absent or different and has
        /// been overwritten with the stored one; nothing stored means no change.
        /// </summary>
        private static bool RestoreTargets020(
            ZDO resident,
            ZDO frith,
            string identity)
        {
            if (!TryReadStoredTargets(frith, identity, out string targets))
            {
                return false;
            }
            string value = targets ?? string.Empty;
            if (string.Equals(
                    CompactResidentStateTuning.RawGetString(
                        resident, FarmerTargetsKey, MissingString),
                    value,
                    StringComparison.Ordinal))
            {
                return false;
            }
            CompactResidentStateTuning.RawSetString(
                resident, FarmerTargetsKey, value);
            return true;
        }

        /// <summary>
        /// Fills in only resident fields that are absent, never overwriting values the resident
        /// already has. Each fill is confirmed by reading the field back, and restoredFields lists
        /// the kinds that took.
        /// </summary>
        internal static bool RestoreLegacy019Assignments(
            ZDO resident,
            out string restoredFields)
        {
            restoredFields = string.Empty;
            if (!_available || resident == null)
            {
                return false;
            }
            try
            {
                if (!TryResidentContext(
                        resident,
                        out string identity,
                        out _,
                        out ZDO frith))
                {
                    return false;
                }
                List<string> fields = new List<string>();
                if (RestorePair019(
                        resident,
                        frith,
                        identity,
                        AssignmentKind.Farmer,
                        FarmerMarkersConfiguredKey,
                        FarmerMarkersKey))
                {
                    fields.Add("farmer-assignments");
                }
                if (RestorePair019(
                        resident,
                        frith,
                        identity,
                        AssignmentKind.Guard,
                        GuardConfiguredKey,
                        GuardRouteKey))
                {
                    fields.Add("guard-route");
                }
                if (RestoreTargets019(resident, frith, identity))
                {
                    fields.Add("farmer-target-backup");
                }
                if (fields.Count == 0)
                {
                    return false;
                }
                restoredFields = string.Join(" ", fields);
                return true;
            }
            catch (Exception ex)
            {
                LogOnce("restore-019", ex);
                return false;
            }
        }

        /// <summary>
        /// Flag and data are restored independently, each only when the resident lacks it; changed
        /// comes from a read-back, so a write that does not take reports no change.
        /// </summary>
        private static bool RestorePair019(
            ZDO resident,
            ZDO frith,
            string identity,
            AssignmentKind kind,
            string configuredKey,
            string dataKey)
        {
            bool changed = false;
            int residentFlag = resident.GetInt(configuredKey, MissingInt);
            string residentData = CompactResidentStateTuning.RawGetString(
                resident, dataKey, MissingString);
            if (residentFlag == MissingInt &&
                TryReadStoredConfigured(frith, identity, kind, out bool configured))
            {
                resident.Set(configuredKey, configured);
                changed = resident.GetInt(configuredKey, MissingInt) != MissingInt;
            }
            if (residentData == MissingString &&
                TryReadStoredString(frith, identity, kind, out string data))
            {
                CompactResidentStateTuning.RawSetString(
                    resident, dataKey, data ?? string.Empty);
                if (CompactResidentStateTuning.RawGetString(
                        resident, dataKey, MissingString) != MissingString)
                {
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Same fill-if-absent rule for the target backup, confirmed by reading the raw string
        /// back.
        /// </summary>
        private static bool RestoreTargets019(
            ZDO resident,
            ZDO frith,
            string identity)
        {
            if (CompactResidentStateTuning.RawGetString(
                    resident, FarmerTargetsKey, MissingString) != MissingString)
            {
                return false;
            }
            if (!TryReadStoredTargets(frith, identity, out string targets))
            {
                return false;
            }
            CompactResidentStateTuning.RawSetString(
                resident, FarmerTargetsKey, targets ?? string.Empty);
            return CompactResidentStateTuning.RawGetString(
                resident,
                FarmerTargetsKey,
                MissingString) != MissingString;
        }

        /// <summary>
        /// Moves one resident flag/data pair to the Frith. The Frith is written first, directly as
        /// owner or else through the RPC, and the resident fields are removed only after
        /// FrithMatches confirms the Frith holds the same values, so a failed or pending write
        /// never loses data. Returns whether a resident field was removed; pending is true when the
        /// Frith has not caught up yet.
        /// </summary>
        private static bool SyncPair(
            ZDO resident,
            ZNetView frithView,
            ZDO frithZdo,
            string identity,
            AssignmentKind kind,
            string legacyConfiguredKey,
            string legacyDataKey,
            out bool pending)
        {
            pending = false;
            int residentFlag = resident.GetInt(legacyConfiguredKey, MissingInt);
            string residentData = CompactResidentStateTuning.RawGetString(
                resident, legacyDataKey, MissingString);
            // Either field alone triggers migration; the missing half is taken from the Frith so a
            // half stored there is not overwritten with defaults.
            bool migrateFlag = residentFlag != MissingInt;
            bool migrateData = residentData != MissingString;
            if (!migrateFlag && !migrateData)
            {
                return false;
            }
            bool configured;
            if (migrateFlag)
            {
                configured = residentFlag != 0;
            }
            else if (!TryReadStoredConfigured(
                         frithZdo,
                         identity,
                         kind,
                         out configured))
            {
                configured = false;
            }
            // Example: the resident holds only the flag 1 and the Frith holds marker text M; the
            // pair written and checked is (true, M).
            string data = migrateData
                ? residentData
                : TryReadStoredString(
                      frithZdo,
                      identity,
                      kind,
                      out string frithData)
                    ? frithData
                    : string.Empty;
            if (!FrithMatches(frithZdo, identity, kind, configured, data))
            {
                if (frithView.IsOwner())
                {
                    WriteFrith(frithZdo, identity, kind, configured, data);
                }
                else
                {
                    RequestFrithWrite(
                        frithView,
                        identity,
                        kind,
                        configured,
                        data);
                    // After an RPC request the Frith cannot match yet, so removal waits for a
                    // later tick.
                    pending = true;
                    return false;
                }
            }
            // Checked again after a local write, because the stored form read back can differ from
            // the text written, e.g. marker decoding drops ZDOID.None and repeated ids; while they
            // differ the resident fields stay.
            if (!FrithMatches(frithZdo, identity, kind, configured, data))
            {
                pending = true;
                return false;
            }
            bool residentChanged = false;
            // Data is removed before the flag; each Remove call reports whether it changed the
            // resident, and either change makes the result true.
            if (migrateData)
            {
                residentChanged |= CompactResidentStateTuning.RemoveRawString(
                    resident, legacyDataKey);
            }
            if (migrateFlag)
            {
                residentChanged |= CompactResidentStateTuning.RemoveRawInt(
                    resident, legacyConfiguredKey);
            }
            return residentChanged;
        }

        /// <summary>
        /// Same write-verify-remove order as SyncPair for the farmer target backup, which has no
        /// flag. Returns whether the resident string was removed, with pending set while the Frith
        /// does not yet hold the same text.
        /// </summary>
        private static bool SyncTargets(
            ZDO resident,
            ZNetView frithView,
            ZDO frithZdo,
            string identity,
            out bool pending)
        {
            pending = false;
            string residentData = CompactResidentStateTuning.RawGetString(
                resident, FarmerTargetsKey, MissingString);
            if (residentData == MissingString)
            {
                return false;
            }
            if (!StoredTargetsMatch(frithZdo, identity, residentData))
            {
                if (frithView.IsOwner())
                {
                    WriteFrith(
                        frithZdo,
                        identity,
                        AssignmentKind.FarmerTargets,
                        false,
                        residentData);
                }
                else
                {
                    RequestFrithWrite(
                        frithView,
                        identity,
                        AssignmentKind.FarmerTargets,
                        false,
                        residentData);
                    pending = true;
                    return false;
                }
            }
            if (!StoredTargetsMatch(frithZdo, identity, residentData))
            {
                pending = true;
                return false;
            }
            return CompactResidentStateTuning.RemoveRawString(
                resident, FarmerTargetsKey);
        }

        /// <summary>
        /// Folds any per-field Frith entries for this identity into the compact record. As Frith
        /// owner it builds the merged record, round-trips it through encode and decode, stores it,
        /// reads it back and only then deletes the per-field entries; otherwise it forwards each
        /// present kind to the owner and reports pending. oldBytes and compactBytes only feed the
        /// log line.
        /// </summary>
        private static bool MigrateR103FrithRecord(
            ZNetView frithView,
            ZDO frith,
            string identity,
            out int oldBytes,
            out int compactBytes,
            out bool pending)
        {
            oldBytes = 0;
            compactBytes = 0;
            pending = false;
            if (frith == null || string.IsNullOrEmpty(identity) ||
                !HasLegacyFrithFields(frith, identity))
            {
                return false;
            }
            // Measured before anything changes so the log can compare the per-field size with the
            // compact size.
            oldBytes = ApproxLegacyBytes(frith, identity);
            if (!frithView.IsOwner())
            {
                RequestLegacyKindsToOwner(frithView, frith, identity);
                pending = true;
                return false;
            }
            // A merged record that cannot be built, such as per-field text that does not decode,
            // is left as it is and not reported as pending.
            if (!TryLoadMergedRecord(frith, identity, out AssignmentRecord record))
            {
                return false;
            }
            // A record that does not survive encode then decode unchanged stays in per-field form
            // rather than being stored with different content.
            if (!TryEncodeRecord(record, out byte[] encoded) ||
                !TryDecodeRecord(encoded, out AssignmentRecord roundTrip) ||
                !RecordsEqual(record, roundTrip))
            {
                return false;
            }
            StoreCompactBlob(frith, identity, encoded, record.Empty);
            // A read-back mismatch keeps the per-field entries and marks the step pending so the
            // owner tick tries again.
            if (!CompactRecordStoredMatches(frith, identity, record))
            {
                pending = true;
                return false;
            }
            CleanupLegacyFrithFields(frith, identity);
            // An empty merged record removes the blob, so its compact size is reported as 0.
            compactBytes = record.Empty ? 0 : encoded.Length;
            return true;
        }

        /// <summary>
        /// Sends one RPC per kind that has any per-field entry. A kind with only a flag sends empty
        /// data and one with only data sends configured false, e.g. a lone farmer flag 1 becomes
        /// (Farmer, true, ""). The owner's WriteFrith then compacts the record and removes the
        /// per-field entries when that succeeds.
        /// </summary>
        private static void RequestLegacyKindsToOwner(
            ZNetView frithView,
            ZDO frith,
            string identity)
        {
            int farmerConfigured = frith.GetInt(FarmerConfigField(identity), MissingInt);
            string farmerData = CompactResidentStateTuning.RawGetString(
                frith, FarmerDataField(identity), MissingString);
            if (farmerConfigured != MissingInt || farmerData != MissingString)
            {
                RequestFrithWrite(
                    frithView,
                    identity,
                    AssignmentKind.Farmer,
                    farmerConfigured != MissingInt && farmerConfigured != 0,
                    farmerData == MissingString ? string.Empty : farmerData);
            }
            int guardConfigured = frith.GetInt(GuardConfigField(identity), MissingInt);
            string guardData = CompactResidentStateTuning.RawGetString(
                frith, GuardDataField(identity), MissingString);
            if (guardConfigured != MissingInt || guardData != MissingString)
            {
                RequestFrithWrite(
                    frithView,
                    identity,
                    AssignmentKind.Guard,
                    guardConfigured != MissingInt && guardConfigured != 0,
                    guardData == MissingString ? string.Empty : guardData);
            }
            string targets = CompactResidentStateTuning.RawGetString(
                frith, FarmerTargetsField(identity), MissingString);
            if (targets != MissingString)
            {
                RequestFrithWrite(
                    frithView,
                    identity,
                    AssignmentKind.FarmerTargets,
                    false,
                    targets);
            }
        }

        /// <summary>
        /// Writes directly when this client owns the Frith, otherwise asks the owner by RPC; an
        /// invalid view or missing ZDO does nothing.
        /// </summary>
        private static void MirrorToFrith(
            ZNetView frithView,
            ZDO frithZdo,
            string identity,
            AssignmentKind kind,
            bool configured,
            string data)
        {
            if (frithView == null || !frithView.IsValid() || frithZdo == null)
            {
                return;
            }
            if (frithView.IsOwner())
            {
                WriteFrith(frithZdo, identity, kind, configured, data);
                return;
            }
            RequestFrithWrite(frithView, identity, kind, configured, data);
        }

        /// <summary>
        /// Replaces one kind's section for an identity. It loads the merged record, replaces that
        /// section, and stores the compact blob only if the record round-trips equal and reads back
        /// equal, then removes every per-field entry for the identity. Any failure along the way
        /// writes this kind to its per-field entries instead, which the stored-value readers
        /// consult first.
        /// </summary>
        private static void WriteFrith(
            ZDO frith,
            string identity,
            AssignmentKind kind,
            bool configured,
            string data)
        {
            if (frith == null || string.IsNullOrEmpty(identity))
            {
                return;
            }
            if (!TryLoadMergedRecord(frith, identity, out AssignmentRecord record))
            {
                // Never discard an unrecognizable stock/old payload on a write.
                WriteLegacyFrith(frith, identity, kind, configured, data);
                // The r103 fields now hold this section, so a readable compact copy of it is
                // dropped and cannot resurface.
                ClearCompactSection(frith, identity, kind);
                return;
            }
            if (kind == AssignmentKind.FarmerTargets)
            {
                // Targets count as present only when non-empty, so writing an empty string clears
                // the section.
                record.FarmerTargets = data ?? string.Empty;
                record.TargetsPresent = record.FarmerTargets.Length != 0;
            }
            else if (kind == AssignmentKind.Farmer)
            {
                // Marker text that does not parse as a ZPackage is kept as text in the per-field
                // entry, and the compact record is not touched.
                if (!TryDecodeMarkerString(data ?? string.Empty, out List<ZDOID> decoded))
                {
                    WriteLegacyFrith(frith, identity, kind, configured, data);
                    return;
                }
                // A section is present if it is configured or has data; (false, "") marks it
                // absent, which is how FollowerVanishPrefix empties it.
                record.FarmerPresent = configured || !string.IsNullOrEmpty(data);
                record.FarmerConfigured = configured;
                record.FarmerMarkers.Clear();
                record.FarmerMarkers.AddRange(decoded);
            }
            else
            {
                // Guard text with another version or a non-patrol prefab cannot be compacted and
                // is kept as text in the per-field entry.
                if (!TryDecodeGuardString(data ?? string.Empty, out List<GuardEntry> decoded))
                {
                    WriteLegacyFrith(frith, identity, kind, configured, data);
                    return;
                }
                record.GuardPresent = configured || !string.IsNullOrEmpty(data);
                record.GuardConfigured = configured;
                record.GuardRoute.Clear();
                record.GuardRoute.AddRange(decoded);
            }
            if (!TryEncodeRecord(record, out byte[] encoded) ||
                !TryDecodeRecord(encoded, out AssignmentRecord roundTrip) ||
                !RecordsEqual(record, roundTrip))
            {
                WriteLegacyFrith(frith, identity, kind, configured, data);
                return;
            }
            StoreCompactBlob(frith, identity, encoded, record.Empty);
            // Read-back catches a Set that did not take; the per-field write then holds the value
            // so it is not lost.
            if (!CompactRecordStoredMatches(frith, identity, record))
            {
                WriteLegacyFrith(frith, identity, kind, configured, data);
                return;
            }
            // Only successful compact path removes stock/r103 storage.
            CleanupLegacyFrithFields(frith, identity);
        }

        /// <summary>
        /// Drops one kind from a readable compact record while keeping the other two sections. It
        /// does nothing when the blob is absent or unreadable, and leaves the blob unchanged if
        /// re-encoding fails.
        /// </summary>
        private static void ClearCompactSection(
            ZDO frith,
            string identity,
            AssignmentKind kind)
        {
            if (!TryReadCompactRecord(frith, identity, out AssignmentRecord compact))
            {
                return;
            }
            if (kind == AssignmentKind.FarmerTargets)
            {
                compact.TargetsPresent = false;
                compact.FarmerTargets = string.Empty;
            }
            else if (kind == AssignmentKind.Farmer)
            {
                compact.FarmerPresent = false;
                compact.FarmerConfigured = false;
                compact.FarmerMarkers.Clear();
            }
            else
            {
                compact.GuardPresent = false;
                compact.GuardConfigured = false;
                compact.GuardRoute.Clear();
            }
            if (TryEncodeRecord(compact, out byte[] encoded))
            {
                StoreCompactBlob(frith, identity, encoded, compact.Empty);
            }
        }

        /// <summary>
        /// Writes one kind to its per-field entries: the flag as an int 1 or 0 and the data as a
        /// raw string. An unconfigured section with no data removes both fields instead of storing
        /// a false flag, and empty data or empty targets remove that string field, so an empty
        /// value is stored as absence.
        /// </summary>
        private static void WriteLegacyFrith(
            ZDO frith,
            string identity,
            AssignmentKind kind,
            bool configured,
            string data)
        {
            if (kind == AssignmentKind.FarmerTargets)
            {
                string key = FarmerTargetsField(identity);
                if (string.IsNullOrEmpty(data))
                {
                    CompactResidentStateTuning.RemoveRawString(frith, key);
                }
                else
                {
                    CompactResidentStateTuning.RawSetString(frith, key, data);
                }
                return;
            }
            string configuredKey = kind == AssignmentKind.Farmer
                ? FarmerConfigField(identity)
                : GuardConfigField(identity);
            string dataKey = kind == AssignmentKind.Farmer
                ? FarmerDataField(identity)
                : GuardDataField(identity);
            if (!configured && string.IsNullOrEmpty(data))
            {
                CompactResidentStateTuning.RemoveRawInt(frith, configuredKey);
                CompactResidentStateTuning.RemoveRawString(frith, dataKey);
                return;
            }
            // The flag uses the int Set, matching how every reader here fetches it through GetInt
            // with the sentinel.
            frith.Set(configuredKey, configured ? 1 : 0);
            if (string.IsNullOrEmpty(data))
            {
                CompactResidentStateTuning.RemoveRawString(frith, dataKey);
            }
            else
            {
                CompactResidentStateTuning.RawSetString(frith, dataKey, data);
            }
        }

        /// <summary>
        /// Nothing stored counts as a match only for an empty wanted string: wanted "" with no
        /// entry gives true, wanted "x" with no entry gives false.
        /// </summary>
        private static bool StoredTargetsMatch(
            ZDO frith,
            string identity,
            string wanted)
        {
            wanted = wanted ?? string.Empty;
            if (!TryReadStoredTargets(frith, identity, out string current))
            {
                return wanted.Length == 0;
            }
            return string.Equals(wanted, current ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares wanted values with what readers see on the Frith, per-field entries first and
        /// then compact. A fully absent section matches an unconfigured empty request; otherwise
        /// the flag must exist and be equal, and the data must match ordinally, with absent data
        /// read as empty.
        /// </summary>
        private static bool FrithMatches(
            ZDO frith,
            string identity,
            AssignmentKind kind,
            bool configured,
            string data)
        {
            string wanted = data ?? string.Empty;
            if (kind == AssignmentKind.FarmerTargets)
            {
                return TryReadStoredTargets(frith, identity, out string current)
                    ? string.Equals(current, wanted, StringComparison.Ordinal)
                    : wanted.Length == 0;
            }
            bool found = TryReadStoredConfigured(frith, identity, kind, out bool currentConfigured);
            bool foundData = TryReadStoredString(frith, identity, kind, out string currentData);
            if (!configured && wanted.Length == 0 && !found && !foundData)
            {
                return true;
            }
            // Example: a stored flag 1 with no data matches (true, ""), while a stored flag 0
            // never matches (true, anything).
            if (!found || currentConfigured != configured)
            {
                return false;
            }
            if (!foundData)
            {
                currentData = string.Empty;
            }
            return string.Equals(currentData, wanted, StringComparison.Ordinal);
        }

        /// <summary>
        /// For an empty record the check passes when the field is absent or zero-length; otherwise
        /// the stored blob must decode to a record equal to the wanted one.
        /// </summary>
        private static bool CompactRecordStoredMatches(
            ZDO frith,
            string identity,
            AssignmentRecord wanted)
        {
            if (wanted == null)
            {
                return false;
            }
            if (wanted.Empty)
            {
                byte[] raw = frith.GetByteArray(CompactField(identity), null);
                return raw == null || raw.Length == 0;
            }
            return TryReadCompactRecord(frith, identity, out AssignmentRecord current) &&
                RecordsEqual(wanted, current);
        }

        /// <summary>
        /// Per-field int first, then compact record; returns false when the kind's section is
        /// absent in both, so callers apply their own default. Any kind other than Farmer reads the
        /// guard fields.
        /// </summary>
        private static bool TryReadStoredConfigured(
            ZDO frith,
            string identity,
            AssignmentKind kind,
            out bool configured)
        {
            configured = false;
            string key = kind == AssignmentKind.Farmer
                ? FarmerConfigField(identity)
                : GuardConfigField(identity);
            int raw = frith.GetInt(key, MissingInt);
            if (raw != MissingInt)
            {
                configured = raw != 0;
                return true;
            }
            if (!TryReadCompactRecord(frith, identity, out AssignmentRecord record))
            {
                return false;
            }
            if (kind == AssignmentKind.Farmer)
            {
                if (!record.FarmerPresent)
                {
                    return false;
                }
                configured = record.FarmerConfigured;
                return true;
            }
            if (!record.GuardPresent)
            {
                return false;
            }
            configured = record.GuardConfigured;
            return true;
        }

        /// <summary>
        /// Same precedence as TryReadStoredConfigured. Compact sections are turned back into base64
        /// ZPackage text, so a present farmer section with no markers yields an empty string while
        /// a present guard section always yields a non-empty package.
        /// </summary>
        private static bool TryReadStoredString(
            ZDO frith,
            string identity,
            AssignmentKind kind,
            out string data)
        {
            data = string.Empty;
            string key = kind == AssignmentKind.Farmer
                ? FarmerDataField(identity)
                : GuardDataField(identity);
            string raw = CompactResidentStateTuning.RawGetString(
                frith, key, MissingString);
            if (raw != MissingString)
            {
                data = raw;
                return true;
            }
            if (!TryReadCompactRecord(frith, identity, out AssignmentRecord record))
            {
                return false;
            }
            if (kind == AssignmentKind.Farmer)
            {
                if (!record.FarmerPresent)
                {
                    return false;
                }
                data = EncodeMarkerString(record.FarmerMarkers);
                return true;
            }
            if (!record.GuardPresent)
            {
                return false;
            }
            data = EncodeGuardString(record.GuardRoute);
            return true;
        }

        /// <summary>
        /// Per-field target string first, then the compact record; a record without TargetsPresent
        /// counts as nothing stored.
        /// </summary>
        private static bool TryReadStoredTargets(
            ZDO frith,
            string identity,
            out string data)
        {
            data = string.Empty;
            string raw = CompactResidentStateTuning.RawGetString(
                frith, FarmerTargetsField(identity), MissingString);
            if (raw != MissingString)
            {
                data = raw;
                return true;
            }
            if (!TryReadCompactRecord(frith, identity, out AssignmentRecord record) ||
                !record.TargetsPresent)
            {
                return false;
            }
            data = record.FarmerTargets ?? string.Empty;
            return true;
        }

        /// <summary>
        /// Looks only at per-field entries. For markers and routes a per-field flag without data
        /// still returns true with an empty value, so a configured-but-empty assignment is answered
        /// without consulting the compact record.
        /// </summary>
        private static bool TryReadLegacyFrithString(
            ZDO frith,
            string identity,
            string logicalKey,
            out string value)
        {
            value = string.Empty;
            string key;
            if (logicalKey == FarmerTargetsKey)
            {
                key = FarmerTargetsField(identity);
            }
            else if (logicalKey == FarmerMarkersKey)
            {
                key = FarmerDataField(identity);
            }
            else
            {
                key = GuardDataField(identity);
            }
            string raw = CompactResidentStateTuning.RawGetString(
                frith, key, MissingString);
            if (raw != MissingString)
            {
                value = raw;
                return true;
            }
            if (logicalKey == FarmerMarkersKey &&
                frith.GetInt(FarmerConfigField(identity), MissingInt) != MissingInt)
            {
                return true;
            }
            if (logicalKey == GuardRouteKey &&
                frith.GetInt(GuardConfigField(identity), MissingInt) != MissingInt)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the full logical record by decoding the compact blob, or starting empty, and
        /// overlaying each per-field entry field by field, so per-field values replace compact ones
        /// as the readers would. Returns false on an undecodable blob or per-field text that cannot
        /// be compacted, which sends WriteFrith to its per-field fallback.
        /// </summary>
        private static bool TryLoadMergedRecord(
            ZDO frith,
            string identity,
            out AssignmentRecord record)
        {
            record = new AssignmentRecord();
            byte[] raw = frith.GetByteArray(CompactField(identity), null);
            // An absent or zero-length blob keeps the fresh empty record; otherwise record becomes
            // the decoded one.
            if (raw != null && raw.Length != 0 && !TryDecodeRecord(raw, out record))
            {
                LogWarningOnce(
                    "bad-compact:" + identity,
                    "[FRITH-ASSIGN] Invalid compact Frith assignment blob retained; r103 fields remain fallback for this resident.");
                return false;
            }
            int farmerConfigured = frith.GetInt(FarmerConfigField(identity), MissingInt);
            string farmerData = CompactResidentStateTuning.RawGetString(
                frith, FarmerDataField(identity), MissingString);
            if (farmerConfigured != MissingInt || farmerData != MissingString)
            {
                record.FarmerPresent = true;
            }
            // A per-field flag alone replaces the configured bit but keeps the compact markers;
            // per-field data alone replaces the markers but keeps the compact flag.
            if (farmerConfigured != MissingInt)
            {
                record.FarmerConfigured = farmerConfigured != 0;
            }
            if (farmerData != MissingString)
            {
                if (!TryDecodeMarkerString(farmerData, out List<ZDOID> markers))
                {
                    return false;
                }
                record.FarmerMarkers.Clear();
                record.FarmerMarkers.AddRange(markers);
            }
            int guardConfigured = frith.GetInt(GuardConfigField(identity), MissingInt);
            string guardData = CompactResidentStateTuning.RawGetString(
                frith, GuardDataField(identity), MissingString);
            if (guardConfigured != MissingInt || guardData != MissingString)
            {
                record.GuardPresent = true;
            }
            if (guardConfigured != MissingInt)
            {
                record.GuardConfigured = guardConfigured != 0;
            }
            if (guardData != MissingString)
            {
                if (!TryDecodeGuardString(guardData, out List<GuardEntry> route))
                {
                    return false;
                }
                record.GuardRoute.Clear();
                record.GuardRoute.AddRange(route);
            }
            // A per-field target string is taken as present even when empty.
            string targets = CompactResidentStateTuning.RawGetString(
                frith, FarmerTargetsField(identity), MissingString);
            if (targets != MissingString)
            {
                record.TargetsPresent = true;
                record.FarmerTargets = targets;
            }
            return true;
        }

        /// <summary>
        /// Returns the decoded record, or false for an absent, zero-length or undecodable blob; a
        /// bad blob is warned about once per identity and is not rewritten here.
        /// </summary>
        private static bool TryReadCompactRecord(
            ZDO frith,
            string identity,
            out AssignmentRecord record)
        {
            record = null;
            if (frith == null || string.IsNullOrEmpty(identity))
            {
                return false;
            }
            byte[] raw = frith.GetByteArray(CompactField(identity), null);
            if (raw == null || raw.Length == 0)
            {
                return false;
            }
            if (TryDecodeRecord(raw, out record))
            {
                return true;
            }
            LogWarningOnce(
                "bad-compact:" + identity,
                "[FRITH-ASSIGN] Invalid compact Frith assignment blob ignored; r103 fields remain fallback where present.");
            return false;
        }

        /// <summary>
        /// Layout: version, flags, marker count, marker mode, optional shared UserID (long), then
        /// per marker an optional UserID and a 4-byte ID; then guard count, guard mode, optional
        /// shared creator, per point three floats and an optional creator; then a ushort target
        /// byte length and the UTF-8 target bytes. BinaryWriter writes little-endian. Example:
        /// three markers sharing one UserID and no guards or targets take 4+8+3×4+2+2 = 28 bytes.
        /// </summary>
        private static bool TryEncodeRecord(AssignmentRecord record, out byte[] blob)
        {
            blob = null;
            // Counts over MaxEntries, or targets over 65535 UTF-8 bytes, would not fit their byte
            // or ushort length fields, so the record is refused.
            if (record == null || record.FarmerMarkers.Count > MaxEntries ||
                record.GuardRoute.Count > MaxEntries)
            {
                return false;
            }
            byte[] targetBytes = Encoding.UTF8.GetBytes(record.FarmerTargets ?? string.Empty);
            if (targetBytes.Length > ushort.MaxValue)
            {
                return false;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
                    {
                        writer.Write(CompactVersion);
                        byte flags = 0;
                        if (record.FarmerPresent) flags |= FlagFarmerPresent;
                        if (record.FarmerConfigured) flags |= FlagFarmerConfigured;
                        if (record.GuardPresent) flags |= FlagGuardPresent;
                        if (record.GuardConfigured) flags |= FlagGuardConfigured;
                        if (record.TargetsPresent) flags |= FlagTargetsPresent;
                        writer.Write(flags);
                        writer.Write((byte)record.FarmerMarkers.Count);
                        // Shared mode needs at least one marker; with zero markers mode 0 is
                        // written and no UserID follows, which makes an empty record exactly 8
                        // bytes.
                        bool commonUid = record.FarmerMarkers.Count > 0;
                        long commonUserId = commonUid ? record.FarmerMarkers[0].UserID : 0L;
                        for (int i = 1;
                             i < record.FarmerMarkers.Count && commonUid;
                             i++)
                        {
                            commonUid = record.FarmerMarkers[i].UserID == commonUserId;
                        }
                        writer.Write(commonUid ? ModeCommonValue : (byte)0);
                        if (commonUid)
                        {
                            writer.Write(commonUserId);
                        }
                        for (int i = 0; i < record.FarmerMarkers.Count; i++)
                        {
                            ZDOID marker = record.FarmerMarkers[i];
                            if (!commonUid)
                            {
                                writer.Write(marker.UserID);
                            }
                            writer.Write(marker.ID);
                        }
                        writer.Write((byte)record.GuardRoute.Count);
                        // Same sharing test for guard creators; when every point has one creator
                        // it is written once, saving 8 bytes for each point after the first.
                        bool commonCreator = record.GuardRoute.Count > 0;
                        long commonValue = commonCreator
                            ? record.GuardRoute[0].Creator
                            : 0L;
                        for (int i = 1; i < record.GuardRoute.Count && commonCreator; i++)
                        {
                            commonCreator = record.GuardRoute[i].Creator == commonValue;
                        }
                        writer.Write(commonCreator ? ModeCommonValue : (byte)0);
                        if (commonCreator)
                        {
                            writer.Write(commonValue);
                        }
                        for (int i = 0; i < record.GuardRoute.Count; i++)
                        {
                            GuardEntry entry = record.GuardRoute[i];
                            writer.Write(entry.Position.x);
                            writer.Write(entry.Position.y);
                            writer.Write(entry.Position.z);
                            if (!commonCreator)
                            {
                                writer.Write(entry.Creator);
                            }
                        }
                        // The target length is written even when zero so the decoder can check
                        // that exactly that many bytes remain.
                        writer.Write((ushort)targetBytes.Length);
                        if (targetBytes.Length != 0)
                        {
                            writer.Write(targetBytes);
                        }
                        writer.Flush();
                        blob = stream.ToArray();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogOnce("encode-compact", ex);
                blob = null;
                return false;
            }
        }

        /// <summary>
        /// Inverse of TryEncodeRecord that rejects rather than repairs: a wrong version,
        /// configured-without-present flags, entries in an absent section, counts over MaxEntries,
        /// unknown mode bytes, or a length mismatch or trailing bytes all fail, and a read past the
        /// end throws and also yields false.
        /// </summary>
        private static bool TryDecodeRecord(byte[] blob, out AssignmentRecord record)
        {
            record = null;
            // Eight bytes is the size of an empty record, so anything shorter cannot be valid;
            // over 65536 bytes is refused before parsing.
            if (blob == null || blob.Length < 8 || blob.Length > 65536)
            {
                return false;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(blob, false))
                {
                    using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                    {
                        if (reader.ReadByte() != CompactVersion)
                        {
                            return false;
                        }
                        byte flags = reader.ReadByte();
                        AssignmentRecord parsed = new AssignmentRecord
                        {
                            FarmerPresent = (flags & FlagFarmerPresent) != 0,
                            FarmerConfigured = (flags & FlagFarmerConfigured) != 0,
                            GuardPresent = (flags & FlagGuardPresent) != 0,
                            GuardConfigured = (flags & FlagGuardConfigured) != 0,
                            TargetsPresent = (flags & FlagTargetsPresent) != 0
                        };
                        if (parsed.FarmerConfigured && !parsed.FarmerPresent)
                        {
                            return false;
                        }
                        if (parsed.GuardConfigured && !parsed.GuardPresent)
                        {
                            return false;
                        }
                        int markerCount = reader.ReadByte();
                        if (markerCount > MaxEntries ||
                            (markerCount > 0 && !parsed.FarmerPresent))
                        {
                            return false;
                        }
                        byte markerMode = reader.ReadByte();
                        if (markerMode != 0 && markerMode != ModeCommonValue)
                        {
                            return false;
                        }
                        // The shared UserID is read only when markers follow, mirroring the
                        // encoder, which writes it only when the count is non-zero.
                        long markerUid = markerCount > 0 &&
                                         markerMode == ModeCommonValue
                            ? reader.ReadInt64()
                            : 0L;
                        for (int i = 0; i < markerCount; i++)
                        {
                            long userId = markerMode == ModeCommonValue
                                ? markerUid
                                : reader.ReadInt64();
                            uint id = reader.ReadUInt32();
                            parsed.FarmerMarkers.Add(
                                new ZDOID(userId, id));
                        }
                        int guardCount = reader.ReadByte();
                        if (guardCount > MaxEntries ||
                            (guardCount > 0 && !parsed.GuardPresent))
                        {
                            return false;
                        }
                        byte guardMode = reader.ReadByte();
                        if (guardMode != 0 && guardMode != ModeCommonValue)
                        {
                            return false;
                        }
                        long commonCreator = guardCount > 0 &&
                                             guardMode == ModeCommonValue
                            ? reader.ReadInt64()
                            : 0L;
                        for (int i = 0; i < guardCount; i++)
                        {
                            GuardEntry entry = new GuardEntry
                            {
                                Position = new Vector3(
                                    reader.ReadSingle(),
                                    reader.ReadSingle(),
                                    reader.ReadSingle()),
                                Creator = guardMode == ModeCommonValue
                                    ? commonCreator
                                    : reader.ReadInt64()
                            };
                            parsed.GuardRoute.Add(entry);
                        }
                        // The remaining byte count must equal the target length exactly, so
                        // truncated or padded blobs fail.
                        int targetCount = reader.ReadUInt16();
                        if (targetCount < 0 ||
                            stream.Length - stream.Position != targetCount)
                        {
                            return false;
                        }
                        parsed.FarmerTargets = targetCount == 0
                            ? string.Empty
                            : Encoding.UTF8.GetString(reader.ReadBytes(targetCount));
                        if (!parsed.TargetsPresent && targetCount != 0)
                        {
                            return false;
                        }
                        // A targets flag with zero bytes is normalized to absent, matching
                        // WriteFrith, which marks targets present only when non-empty.
                        if (parsed.TargetsPresent && targetCount == 0)
                        {
                            parsed.TargetsPresent = false;
                        }
                        if (stream.Position != stream.Length)
                        {
                            return false;
                        }
                        record = parsed;
                        return true;
                    }
                }
            }
            catch
            {
                record = null;
                return false;
            }
        }

        /// <summary>
        /// Field-by-field equality including list order. Positions are compared per component with
        /// float equality; Write and ReadSingle keep the 4-byte value, so a round-tripped point
        /// compares equal.
        /// </summary>
        private static bool RecordsEqual(AssignmentRecord a, AssignmentRecord b)
        {
            if (a == null || b == null ||
                a.FarmerPresent != b.FarmerPresent ||
                a.FarmerConfigured != b.FarmerConfigured ||
                a.GuardPresent != b.GuardPresent ||
                a.GuardConfigured != b.GuardConfigured ||
                a.TargetsPresent != b.TargetsPresent ||
                !string.Equals(
                    a.FarmerTargets ?? string.Empty,
                    b.FarmerTargets ?? string.Empty,
                    StringComparison.Ordinal) ||
                a.FarmerMarkers.Count != b.FarmerMarkers.Count ||
                a.GuardRoute.Count != b.GuardRoute.Count)
            {
                return false;
            }
            for (int i = 0; i < a.FarmerMarkers.Count; i++)
            {
                if (a.FarmerMarkers[i] != b.FarmerMarkers[i])
                {
                    return false;
                }
            }
            for (int i = 0; i < a.GuardRoute.Count; i++)
            {
                GuardEntry left = a.GuardRoute[i];
                GuardEntry right = b.GuardRoute[i];
                if (left.Creator != right.Creator ||
                    left.Position.x != right.Position.x ||
                    left.Position.y != right.Position.y ||
                    left.Position.z != right.Position.z)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Parses base64 ZPackage text of an int count followed by ZDOIDs. Empty text is an empty
        /// list, and malformed text returns false with an empty list.
        /// </summary>
        private static bool TryDecodeMarkerString(
            string encoded,
            out List<ZDOID> ids)
        {
            ids = new List<ZDOID>();
            if (string.IsNullOrEmpty(encoded))
            {
                return true;
            }
            try
            {
                ZPackage package = new ZPackage(encoded);
                // Clamping means a stored count above 64 reads only the first 64 ids and a
                // negative count reads none.
                int count = Mathf.Clamp(package.ReadInt(), 0, MaxEntries);
                for (int i = 0; i < count; i++)
                {
                    ZDOID marker = package.ReadZDOID();
                    // ZDOID.None and repeated ids are dropped, so the result can be shorter than
                    // the count, e.g. ids A, A, B give A, B.
                    if (marker != ZDOID.None && !ids.Contains(marker))
                    {
                        ids.Add(marker);
                    }
                }
                return true;
            }
            catch
            {
                ids.Clear();
                return false;
            }
        }

        /// <summary>
        /// Text form for at most MaxEntries ids; an empty or null list gives an empty string rather
        /// than a package holding a zero count.
        /// </summary>
        private static string EncodeMarkerString(List<ZDOID> ids)
        {
            ZPackage package = new ZPackage();
            int count = ids == null ? 0 : Mathf.Min(MaxEntries, ids.Count);
            if (count == 0) return string.Empty;
            package.Write(count);
            for (int i = 0; i < count; i++)
            {
                package.Write(ids[i]);
            }
            return package.GetBase64();
        }

        /// <summary>
        /// Parses base64 ZPackage text of version 1, a count clamped to 0..MaxEntries, then per
        /// point three floats, a prefab name and a creator long. Any other version fails with an
        /// empty list; empty text is an empty route.
        /// </summary>
        private static bool TryDecodeGuardString(
            string encoded,
            out List<GuardEntry> route)
        {
            route = new List<GuardEntry>();
            if (string.IsNullOrEmpty(encoded))
            {
                return true;
            }
            try
            {
                ZPackage package = new ZPackage(encoded);
                int version = package.ReadInt();
                if (version != 1)
                {
                    return false;
                }
                int count = Mathf.Clamp(package.ReadInt(), 0, MaxEntries);
                for (int i = 0; i < count; i++)
                {
                    Vector3 position = new Vector3(
                        package.ReadSingle(),
                        package.ReadSingle(),
                        package.ReadSingle());
                    string prefab = package.ReadString();
                    long creator = package.ReadLong();
                    // Routes with any other prefab are not compacted and stay
                    // in their original form.
                    if (!string.Equals(
                            prefab,
                            PatrolPointPrefab,
                            StringComparison.Ordinal))
                    {
                        route.Clear();
                        return false;
                    }
                    route.Add(new GuardEntry
                    {
                        Position = position,
                        Creator = creator
                    });
                }
                return true;
            }
            catch
            {
                route.Clear();
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the version-1 text, reinserting the patrol prefab name on every point. Unlike
        /// markers, an empty or null route still encodes a package holding the version and a zero
        /// count.
        /// </summary>
        private static string EncodeGuardString(List<GuardEntry> route)
        {
            ZPackage package = new ZPackage();
            package.Write(1);
            int count = route == null ? 0 : Mathf.Min(MaxEntries, route.Count);
            package.Write(count);
            for (int i = 0; i < count; i++)
            {
                GuardEntry entry = route[i];
                package.Write(entry.Position.x);
                package.Write(entry.Position.y);
                package.Write(entry.Position.z);
                package.Write(PatrolPointPrefab);
                package.Write(entry.Creator);
            }
            return package.GetBase64();
        }

        /// <summary>
        /// Stores the blob only when its bytes differ from what is already there, so unchanged
        /// records cause no Set; an empty record is cleared instead of stored.
        /// </summary>
        private static void StoreCompactBlob(
            ZDO frith,
            string identity,
            byte[] blob,
            bool empty)
        {
            string key = CompactField(identity);
            if (empty)
            {
                // When native removal is unavailable or fails, fall back to a
                // zero-length byte[] field; absent and zero-length are
                // equivalent to readers.
                if (!_nativeBlobCleanup ||
                    !CompactResidentStateTuning.RemoveRawByteArray(frith, key))
                {
                    // A zero-length array is written only over non-empty contents, so an already
                    // absent or empty field is left alone.
                    byte[] old = frith.GetByteArray(key, null);
                    if (old != null && old.Length != 0)
                    {
                        frith.Set(key, Array.Empty<byte>());
                    }
                }
                return;
            }
            if (!BytesEqual(frith.GetByteArray(key, null), blob))
            {
                frith.Set(key, blob);
            }
        }

        /// <summary>
        /// Byte comparison that tolerates nulls: two nulls or the same reference are equal, while a
        /// null and a non-null array are not.
        /// </summary>
        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == b)
            {
                return true;
            }
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the two flag ints and three strings for the identity through the raw removal
        /// helpers; the compact blob field is not touched.
        /// </summary>
        private static void CleanupLegacyFrithFields(ZDO frith, string identity)
        {
            CompactResidentStateTuning.RemoveRawInt(frith, FarmerConfigField(identity));
            CompactResidentStateTuning.RemoveRawString(frith, FarmerDataField(identity));
            CompactResidentStateTuning.RemoveRawInt(frith, GuardConfigField(identity));
            CompactResidentStateTuning.RemoveRawString(frith, GuardDataField(identity));
            CompactResidentStateTuning.RemoveRawString(frith, FarmerTargetsField(identity));
        }

        /// <summary>
        /// True if any of the five per-field entries exists for the identity, which is what makes
        /// the owner tick attempt compaction.
        /// </summary>
        private static bool HasLegacyFrithFields(ZDO frith, string identity)
        {
            return frith.GetInt(FarmerConfigField(identity), MissingInt) != MissingInt ||
                   CompactResidentStateTuning.RawGetString(
                       frith, FarmerDataField(identity), MissingString) != MissingString ||
                   frith.GetInt(GuardConfigField(identity), MissingInt) != MissingInt ||
                   CompactResidentStateTuning.RawGetString(
                       frith, GuardDataField(identity), MissingString) != MissingString ||
                   CompactResidentStateTuning.RawGetString(
                       frith, FarmerTargetsField(identity), MissingString) != MissingString;
        }

        /// <summary>
        /// Counts 4 bytes per present flag plus the UTF-8 length of each present string, e.g. a
        /// farmer flag with 40 characters of base64 gives 44; field names and table overhead are
        /// not counted.
        /// </summary>
        private static int ApproxLegacyBytes(ZDO frith, string identity)
        {
            int total = 0;
            if (frith.GetInt(FarmerConfigField(identity), MissingInt) != MissingInt) total += 4;
            if (frith.GetInt(GuardConfigField(identity), MissingInt) != MissingInt) total += 4;
            string farmerData = CompactResidentStateTuning.RawGetString(
                frith, FarmerDataField(identity), MissingString);
            string guardData = CompactResidentStateTuning.RawGetString(
                frith, GuardDataField(identity), MissingString);
            string targets = CompactResidentStateTuning.RawGetString(
                frith, FarmerTargetsField(identity), MissingString);
            if (farmerData != MissingString) total += Encoding.UTF8.GetByteCount(farmerData);
            if (guardData != MissingString) total += Encoding.UTF8.GetByteCount(guardData);
            if (targets != MissingString) total += Encoding.UTF8.GetByteCount(targets);
            return total;
        }

        /// <summary>
        /// Builds the payload kind|identity|flag|data; data goes last so it may itself contain the
        /// separator. ApplyRemoteAssignment acts on it only where the receiving view owns the
        /// Frith.
        /// </summary>
        private static void RequestFrithWrite(
            ZNetView frithView,
            string identity,
            AssignmentKind kind,
            bool configured,
            string data)
        {
            if (frithView == null || !frithView.IsValid())
            {
                return;
            }
            string payload = ((int)kind) + "|" +
                             (identity ?? string.Empty) + "|" +
                             (configured ? "1" : "0") + "|" +
                             (data ?? string.Empty);
            frithView.InvokeRPC(RpcName, payload);
        }

        /// <summary>
        /// Splits on the first three separators only; kind must be 1 to 3, identity 1 to 96
        /// characters and data at most 65536 characters. Tracing "2|res7|0|": separators at 1, 6
        /// and 8 give kind Guard, identity "res7", configured false and empty data.
        /// </summary>
        private static bool TryParsePayload(
            string payload,
            out AssignmentKind kind,
            out string identity,
            out bool configured,
            out string data)
        {
            kind = (AssignmentKind)0;
            identity = string.Empty;
            configured = false;
            data = string.Empty;
            if (string.IsNullOrEmpty(payload))
            {
                return false;
            }
            int first = payload.IndexOf('|');
            // first <= 0 rejects an empty kind, and second <= first + 1 below rejects an empty
            // identity.
            if (first <= 0)
            {
                return false;
            }
            int second = payload.IndexOf('|', first + 1);
            if (second <= first + 1)
            {
                return false;
            }
            int third = payload.IndexOf('|', second + 1);
            if (third < 0)
            {
                return false;
            }
            if (!int.TryParse(payload.Substring(0, first), out int numericKind) ||
                numericKind < 1 || numericKind > 3)
            {
                return false;
            }
            identity = payload.Substring(first + 1, second - first - 1);
            if (identity.Length == 0 || identity.Length > 96)
            {
                return false;
            }
            // Only the exact text "1" means configured; any other flag text reads as false.
            configured = payload.Substring(second + 1, third - second - 1) == "1";
            data = payload.Substring(third + 1);
            if (data.Length > 65536)
            {
                return false;
            }
            kind = (AssignmentKind)numericKind;
            return true;
        }

        /// <summary>
        /// Resolves the Frith for a resident: identity from inn_identity, search centre from
        /// inn_home, falling back to the resident's position, and owner from inn_owner, passed to
        /// Frithstone.FindFor. It fails without an identity, since every Frith field is keyed by
        /// it, or without a valid Frith view and ZDO.
        /// </summary>
        private static bool TryResidentContext(
            ZDO resident,
            out string identity,
            out ZNetView frithView,
            out ZDO frithZdo)
        {
            identity = string.Empty;
            frithView = null;
            frithZdo = null;
            if (resident == null || _frithFindFor == null || _frithNet == null)
            {
                return false;
            }
            identity = CompactResidentStateTuning.RawGetString(
                resident, "inn_identity", string.Empty);
            if (string.IsNullOrEmpty(identity))
            {
                return false;
            }
            Vector3 center = resident.GetVec3(
                "inn_home", resident.GetPosition());
            long ownerId = resident.GetLong("inn_owner", 0L);
            // Invoke with a null target calls FindFor as a static method.
            object frith = _frithFindFor.Invoke(null, new object[] { center, ownerId });
            if (frith == null)
            {
                return false;
            }
            frithView = _frithNet.GetValue(frith, null) as ZNetView;
            if (frithView == null || !frithView.IsValid())
            {
                return false;
            }
            frithZdo = frithView.GetZDO();
            return frithZdo != null;
        }

        private static bool IsRelocatedStringKey(string key)
        {
            return key == FarmerMarkersKey || key == GuardRouteKey ||
                   key == FarmerTargetsKey;
        }

        private static bool IsRelocatedBoolKey(string key)
        {
            return key == FarmerMarkersConfiguredKey || key == GuardConfiguredKey;
        }

        /// <summary>
        /// Frith field names are a per-kind prefix plus the resident identity, so residents sharing
        /// one Frith keep separate fields.
        /// </summary>
        private static string CompactField(string identity) => CompactPrefix + identity;
        private static string FarmerDataField(string identity) => FarmerDataPrefix + identity;
        private static string FarmerConfigField(string identity) => FarmerConfigPrefix + identity;
        private static string FarmerTargetsField(string identity) => FarmerTargetsPrefix + identity;
        private static string GuardDataField(string identity) => GuardDataPrefix + identity;
        private static string GuardConfigField(string identity) => GuardConfigPrefix + identity;

        /// <summary>
        /// Logs a message only the first time its key is seen; keys such as "bad-compact:" plus
        /// identity make that once per identity.
        /// </summary>
        private static void LogWarningOnce(string key, string message)
        {
            if (_log == null || !LoggedErrors.Add(key))
            {
                return;
            }
            _log.LogWarning(message);
        }

        /// <summary>
        /// Keys are per operation, so each failing operation is reported once in total no matter
        /// how many residents hit it; only the exception type and message are logged.
        /// </summary>
        private static void LogOnce(string key, Exception ex)
        {
            if (_log == null || !LoggedErrors.Add(key))
            {
                return;
            }
            _log.LogWarning("[FRITH-ASSIGN] " + key + " failed; legacy resident/r103 Frith data is retained where necessary. " +
                            ex.GetType().Name + ": " + ex.Message);
        }

        /// <summary>
        /// The numeric values travel in the RPC payload, where TryParsePayload accepts only 1 to 3.
        /// </summary>
        private enum AssignmentKind
        {
            Farmer = 1,
            Guard = 2,
            FarmerTargets = 3
        }

        /// <summary>
        /// One patrol point; no prefab is stored because only routes made entirely of patrol points
        /// are compacted.
        /// </summary>
        private struct GuardEntry
        {
            internal Vector3 Position;
            internal long Creator;
        }

        /// <summary>
        /// Logical per-identity contents of a compact blob. A configured bit has meaning only with
        /// its Present bit, which TryDecodeRecord enforces, and an Empty record is removed rather
        /// than stored.
        /// </summary>
        private sealed class AssignmentRecord
        {
            internal bool FarmerPresent;
            internal bool FarmerConfigured;
            internal bool GuardPresent;
            internal bool GuardConfigured;
            internal bool TargetsPresent;
            internal bool Empty => !FarmerPresent && !GuardPresent && !TargetsPresent;
            internal readonly List<ZDOID> FarmerMarkers = new List<ZDOID>();
            internal readonly List<GuardEntry> GuardRoute = new List<GuardEntry>();
            internal string FarmerTargets = string.Empty;
        }
    }
}
