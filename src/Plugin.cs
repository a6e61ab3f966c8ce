/*
 * Hosts a BepInEx plugin that reads the loaded Solbero assembly version and picks one of three
 * modes. Solbero 0.2.0 gets only data-restore ticks, any version other than 0.1.9 turns the
 * component off, and 0.1.9 gets every tuning class plus this class's own Harmony patches. Those
 * patches stop a dedicated server from taking ordinary objects away from players, turn Solbero's
 * StationClaim into an ownership-free lease on pure player clients, and log owner changes while
 * diagnostics are on. On a client a claim lives in two keys on the station ZDO and in a local
 * shadow-lease dictionary, and releases wait in a grace queue that Update flushes. Most shared
 * state is static: config entries, counters for the periodic summary, and the lease and
 * pending-release dictionaries, which are cleared whenever the client has no live local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// The hard dependency makes BepInEx refuse to load this plugin when that plugin is absent. The
    /// soft one only orders loading when it is present.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.yololo.solbero", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.chestcategories.valheim", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.jalvatec.galmerex";
        public const string Name = "GalmeRex";
        public const string Version = "1.0.12";
        public const string BuildVersion = "1.0.12-r158";

        /// <summary>
        /// Static so that the static Harmony patch methods below can log; it is assigned at the
        /// start of Awake.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Measured on the XZ plane only, so height differences never count;
        /// OwnershipTakeViewPrefix is its only reader here.
        /// </summary>
        internal static ConfigEntry<float> HandoffRadius;
        internal static ConfigEntry<bool> ProtectConnectedPeerOwnership;
        internal static ConfigEntry<bool> Diagnostics;
        /// <summary>
        /// Update clamps this to at least 2 seconds before scheduling the next summary.
        /// </summary>
        internal static ConfigEntry<float> SummarySeconds;
        internal static ConfigEntry<bool> ShareStorageBetweenCaretakers;
        internal static ConfigEntry<bool> RestoreSolbero019Data;

        /// <summary>
        /// Created only on the 0.1.9 path. In restore-only and unsupported modes it stays null,
        /// which OnDestroy handles with a null-conditional call.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Unscaled-time deadline for the next summary. It starts at 0, so the first summary prints
        /// on the first frame where diagnostics are on.
        /// </summary>
        private float _nextSummary;
        /// <summary>
        /// True while a pure client has no live local player; it only makes the suspend and resume
        /// messages print once per transition.
        /// </summary>
        private static bool _clientGameplaySuspended;
        private bool _supportedSolbero019;
        private bool _restoreOnlySolbero020;
        /// <summary>
        /// Both types are resolved by name near the end of Awake. If either is null, the ownership
        /// and station patches are not installed.
        /// </summary>
        private static Type _ownershipType;
        private static Type _stationClaimType;
        /// <summary>
        /// Reflection handle for the ZDO's m_uid field, looked up on first use by GetZdoId and then
        /// reused.
        /// </summary>
        private static FieldInfo _zdoUidField;
        /// <summary>
        /// m_uid field of the peer type. IsConnectedPeerSession looks it up again whenever a peer's
        /// runtime type differs from the field's declaring type.
        /// </summary>
        private static FieldInfo _peerUidField;
        /// <summary>
        /// Counters shown only in the diagnostic summary line; nothing resets them.
        /// </summary>
        private static long _blockedObjectTakeovers;
        private static long _serverSolberoClaims;
        private static long _clientSolberoClaims;
        private static long _interestingOwnerChanges;

        /// <summary>
        /// Every pure client registers a handler under this name, and lease requests are sent under
        /// it, so sender and receiver must use the same string.
        /// </summary>
        private const string StationLeaseRpcName = "InnOwnFix_StationLease_022";
        /// <summary>
        /// The claimant id and its expiry are read and written directly on the station ZDO under
        /// these keys. The expiry holds UTC DateTime ticks; a missing expiry reads as 0 and so
        /// counts as already expired.
        /// </summary>
        private const string StationClaimKey = "inn_station_claim";
        private const string StationClaimUntilKey = "inn_station_claim_until";
        /// <summary>
        /// A Take or Renew writes a new lease only when the current one has this many seconds or
        /// fewer left. 15 s is 150,000,000 ticks.
        /// </summary>
        private const float StationRenewLeadSeconds = 15f;
        /// <summary>
        /// Delay between a Release call and the clearing write, so the same claimant can take the
        /// station again right away without the claim being dropped first.
        /// </summary>
        private const float StationReleaseCoalesceSeconds = 1f;

        /// <summary>
        /// Client station-lease counters; like the counters above, they appear only in the summary.
        /// </summary>
        private static long _remoteStationTakes;
        private static long _remoteStationRenews;
        private static long _remoteStationReleases;
        private static long _stationLeaseRpcApplied;
        private static long _stationOwnershipStealsAvoided;
        private static long _stationRenewSuppressed;
        private static long _stationLocalRenewWrites;
        private static long _stationTakeDeduped;
        private static long _stationLocalTakes;
        private static long _stationLocalReleases;
        private static long _stationReleaseScheduled;
        private static long _stationReleaseCancelled;
        private static long _stationReleaseDeduped;
        private static long _stationUnexpectedClaimsBlocked;

        /// <summary>
        /// Count of blocked takeovers per prefab name; the summary prints the six largest.
        /// </summary>
        private static readonly Dictionary<string, long> BlockedByPrefab = new Dictionary<string, long>();
        /// <summary>
        /// Shadow leases keyed by StationKey, the station ZDO's uid text. They let this client
        /// treat a claim as held before the write reaches the ZDO, and they expire by UTC ticks.
        /// </summary>
        private static readonly Dictionary<string, ClientStationLease> ClientStationLeases = new Dictionary<string, ClientStationLease>();
        /// <summary>
        /// Releases waiting for their grace window, at most one per station key;
        /// FlushPendingStationReleases carries them out.
        /// </summary>
        private static readonly Dictionary<string, PendingStationRelease> PendingStationReleases = new Dictionary<string, PendingStationRelease>();

        /// <summary>
        /// Reads false until Awake has bound the entry, so callers running before Awake see
        /// rollback mode as off.
        /// </summary>
        internal static bool Restore019Active
        {
            get { return RestoreSolbero019Data != null && RestoreSolbero019Data.Value; }
        }

        /// <summary>
        /// Binds every config entry first, because the tuning classes and patches read them. It
        /// then detects the Solbero contract and returns early in restore-only or unsupported mode,
        /// before any Harmony patch exists.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Enable the Solbero station-lease, JIT object-ownership guard and settler replication fixes on this peer.");
            HandoffRadius = Config.Bind("General", "HandoffRadius", 128f, "XZ radius used by the dedicated-server ordinary-object JIT ownership guard. Nearby players protect an ownerless object from an Solbero Ownership.Take claim. It does not affect settler ownership.");
            ProtectConnectedPeerOwnership = Config.Bind("General", "ProtectConnectedPeerOwnership", true, "Prevent Solbero on the dedicated server from taking an ordinary ZNetView currently owned by a connected client. Settler ownership itself is not patched.");
            Diagnostics = Config.Bind("Diagnostics", "Enabled", false, "Write ownership diagnostics to this peer's log. Disabled by default; enable manually when troubleshooting.");
            SummarySeconds = Config.Bind("Diagnostics", "SummarySeconds", 10f, "Seconds between diagnostic summaries.");
            ShareStorageBetweenCaretakers = Config.Bind("Storage", "ShareStorageBetweenCaretakers", true, "Do not use Solbero StationClaim as an exclusive lock on chests or item drawers. This applies to all settlers: multiple residents may target the same storage while Solbero's item/count/capacity reservations and the storage API arbitrate the actual transfer. Machines, cooking stations, build sites and other stations keep their normal exclusive claims.");
            RestoreSolbero019Data = Config.Bind("Compatibility", "RestoreSolbero019Data", false, "Manual uninstall/rollback mode for stock Solbero 0.1.9. While enabled on 0.1.9, data previously compacted or moved by this patch is copied back into stock resident ZDO fields and future stock writes remain there. Solbero 0.2.0 automatically enters restore-only mode regardless of this setting. Compact backup fields are intentionally retained.");

            // versionText receives the assembly version string, or a marker when none can be read,
            // for use in the log lines below.
            SolberoContract contract = DetectSolberoContract(out string versionText);
            if (contract == SolberoContract.V020)
            {
                _restoreOnlySolbero020 = true;
                // Both restore initializers run before either result is checked, so one incomplete
                // set of bindings does not stop the other from being set up.
                bool residentRestoreReady = CompactResidentStateTuning.InitializeRestoreOnly(Logger);
                bool assignmentRestoreReady = FrithResidentAssignmentTuning.InitializeRestoreOnly(Logger);
                Logger.LogWarning("[020-RESTORE] Solbero 0.2.0.x detected (assembly " + versionText + "). This plugin is loaded in migration-restore-only mode: NO Harmony/gameplay patches are installed. Previously migrated resident/assignment/chest-rule data will be copied back into stock fields automatically as the corresponding objects load. Compact backup fields are retained.");
                if (!residentRestoreReady)
                    Logger.LogError("[020-RESTORE] Resident restore bindings are incomplete; compact resident status/morale/last-food data cannot be automatically restored on this Solbero build.");
                if (!assignmentRestoreReady)
                    Logger.LogWarning("[020-RESTORE] Frith assignment restore bindings are incomplete; farmer/guard assignment backups will be retried only if the expected 0.1.9-compatible Frith API is present.");
                // Returning here leaves _harmony null and _supportedSolbero019 false. Update then
                // runs only the two restore ticks, and OnDestroy skips the Shutdown calls.
                return;
            }

            // Only the exact 0.1.9 contract reaches the full patch set below.
            _supportedSolbero019 = contract == SolberoContract.V019;
            if (!_supportedSolbero019)
            {
                Logger.LogError("[COMPAT] GalmeRex r158 patches Solbero 0.1.9.x only. Loaded Solbero assembly version=" + versionText + ". No gameplay patches or migration writes were installed.");
                // Clearing MonoBehaviour.enabled stops Unity from calling Update on this
                // component, so no tick or lease work runs at all.
                enabled = false;
                return;
            }

            Logger.LogInfo("[COMPAT] Solbero 0.1.9.x contract confirmed (assembly " + versionText + "). Full r158 patch set enabled.");
            // Rollback mode does not change which patches install. Update also runs the
            // integration's restore tick each frame while it is on.
            if (Restore019Active)
                Logger.LogWarning("[019-RESTORE] Manual rollback mode is ENABLED. Stock 0.1.9 resident fields will be repopulated and kept authoritative. Load every settlement/resident that must be restored, save the world, then stop and remove this patch. Do not turn rollback mode off before the final save.");

            // One Harmony instance under the plugin GUID is shared by every tuning class, so
            // OnDestroy's UnpatchAll for this id removes all of their patches at once.
            _harmony = new Harmony(Guid);
            // Any Initialize call outside a try block that throws ends Awake there. The later
            // tunings and this class's own ownership and station patches are then not installed.
            PerformanceTuning.Initialize(Config, Logger, _harmony);
            HotpathAuditTuning.Initialize(Config, Logger, _harmony);
            FarmerCropFamilyTuning.Initialize(Logger, _harmony);
            FarmerBiomeAgnosticTuning.Initialize(Logger, _harmony);
            FarmerHotpathTuning.Initialize(Logger, _harmony);
            FarmerCargoTuning.Initialize(Logger, _harmony);
            FarmerMenuVisualTuning.Initialize(Logger, _harmony);
            FarmSowDiagnosticsTuning.Initialize(Logger, _harmony);
            FarmMarkerInteractionTuning.Initialize(Logger, _harmony);
            FarmFieldStatusTuning.Initialize(Logger, _harmony);
            FiddleheadCleanupTuning.Initialize(Logger, _harmony);
            FarmPlacementWildCleanupTuning.Initialize(Logger, _harmony);
            FarmStaleRenewableHarvestTuning.Initialize(Logger, _harmony);
            LumberjackAxeSelectionTuning.Initialize(Logger, _harmony);
            LumberjackFlowRepairTuning.Initialize(Config, Logger, _harmony);
            LumberjackPickupHotpathTuning.Initialize(Config, Logger, _harmony);
            LumberjackPathPlantingTuning.Initialize(Logger, _harmony);
            PlannerBudgetTuning.Initialize(Config, Logger, _harmony);
            WorkAreaAnchorCacheTuning.Initialize(Config, Logger, _harmony);
            ForagerChaseTuning.Initialize(Config, Logger, _harmony);
            ForagerStockTargetTuning.Initialize(Logger, _harmony);
            FishermanWaterTuning.Initialize(Logger, _harmony);
            // Exceptions from this and the other wrapped initializers are logged as warnings, and
            // Awake carries on with the next tuning.
            try
            {
                FishermanHotpathTuning.Initialize(Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[FISH-PERF] Fisherman hotpath tuning failed to initialize; stock Fisherman scan behavior retained. " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                FishermanReturnTuning.Initialize(Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[FISH-DOCK] Fisherman dock-return tuning failed to initialize; stock return/dismount behavior retained. " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                FishermanHelmTuning.Initialize(Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[FISH-HELM] Fisherman helm-turn tuning failed to initialize; Solbero's stock settler helm handling retained. " + ex.GetType().Name + ": " + ex.Message);
            }
            SettlerSyncThrottle.Initialize(Config, Logger, _harmony);
            NormalPathWaypointTuning.Initialize(Config, Logger, _harmony);
            FullDistanceSimulationTuning.Initialize(Logger, _harmony);
            OverlayDistanceTuning.Initialize(Logger, _harmony);
            StockCensusInUseTuning.Initialize(Logger, _harmony);
            BodyAwarePathTuning.Initialize(Config, Logger, _harmony);
            RouteContainmentTuning.Initialize(Logger, _harmony);
            HunterCombatRoutingTuning.Initialize(Config, Logger, _harmony);
            CombatApproachRoutingTuning.Initialize(Config, Logger, _harmony);
            DoorRoutingTuning.Initialize(Config, Logger, _harmony);
            PersistentGatewayLinksTuning.Initialize(Config, Logger, _harmony);
            NormalNavPathSmoothingTuning.Initialize(Config, Logger, _harmony);
            GuardPatrolRoutingTuning.Initialize(Config, Logger, _harmony);
            CivilianPaceTuning.Initialize(Config, Logger, _harmony);
            NormalJobRecoveryTuning.Initialize(Config, Logger, _harmony);
            HealthyRouteReuseTuning.Initialize(Config, Logger, _harmony);
            PlayerYieldCommitTuning.Initialize(Config, Logger, _harmony);
            EmergencyRescueProgressTuning.Initialize(Config, Logger, _harmony);
            CombatTargetTuning.Initialize(Config, Logger, _harmony);
            StorageApproachTuning.Initialize(Config, Logger, _harmony);
            SeatApproachTuning.Initialize(Config, Logger, _harmony);
            InteractionGestureTuning.Initialize(Config, Logger, _harmony);
            MealFoodVisualTuning.Initialize(Config, Logger, _harmony);
            BedExitPositionTuning.Initialize(Logger, _harmony);
            CookPreparedRecipeTuning.Initialize(Logger, _harmony);
            CompactResidentStateTuning.Initialize(Logger, _harmony);
            FrithResidentAssignmentTuning.Initialize(Logger, _harmony);
            FavouriteFoodTuning.Initialize(Logger, _harmony);
            CombatGearCleanupTuning.Initialize(Config, Logger, _harmony);
            StrictRangedWeaponModeTuning.Initialize(Config, Logger, _harmony);
            StorageBehaviorTuning.Initialize(Config, Logger, _harmony);
            CaretakerSortingScanCache.Initialize(Config, Logger, _harmony);
            CaretakerSurveyHotpathTuning.Initialize(Config, Logger, _harmony);
            DrawerTargetFrameCacheTuning.Initialize(Config, Logger, _harmony);
            BetterOrganisationFavoriteTuning.Initialize(Config, Logger, _harmony);
            LooseTransientMetadataTuning.Initialize(Config, Logger, _harmony);
            CaretakerItemReservationTuning.Initialize(Config, Logger, _harmony);
            CaretakerBehaviorTuning.Initialize(Config, Logger, _harmony);
            try
            {
                CaretakerWindmillFlourTuning.Initialize(Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[CARETAKER-MILL] Flour/windmill compatibility hooks failed to initialize; stock behavior retained. " + ex.GetType().Name + ": " + ex.Message);
            }
            ChestSortUiTuning.Initialize(Config, Logger, _harmony);
            BetterOrganisationIntegration.Initialize(Config, Logger, _harmony);
            try
            {
                FrithDrawerCraftingTuning.Initialize(Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[FRITH-CRAFT] Crafting/drawer hooks failed to initialize; core Solbero lag/path/storage fixes will continue. " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                BedStationManagementTuning.Initialize(Config, Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[MANAGE] Bed/station management hooks failed to initialize; core Solbero lag/path/storage fixes will continue. " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                CaretakerCraftingTuning.Initialize(Config, Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[CARETAKER-CRAFT] Caretaker bench crafting failed to initialize; stock Caretaker behavior will continue. " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                TreeNeverCutTuning.Initialize(Config, Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[NEVER-CUT] Tree management hooks failed to initialize; core Solbero lag/path/storage fixes will continue. " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                FrithStationsTabTuning.Initialize(Logger, _harmony);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[STATIONS-TAB] Frith Stations tab failed to initialize; core Solbero lag/path/storage fixes will continue. " + ex.GetType().Name + ": " + ex.Message);
            }
            CaretakerLooseDropTuning.Initialize(Config, Logger, _harmony);
            LumberjackTargetTuning.Initialize(Config, Logger, _harmony);

            // TypeByName returns null when no loaded type has that name.
            _ownershipType = AccessTools.TypeByName("Solbero.Ownership");
            _stationClaimType = AccessTools.TypeByName("Solbero.StationClaim");
            // Without both Solbero types none of the ownership or station patches can bind, so
            // none are applied.
            if (_ownershipType == null || _stationClaimType == null)
            {
                Logger.LogError(" Could not find Solbero 0.1.9 Ownership/StationClaim internals; no ownership/station patches applied.");
                return;
            }

            // The exact parameter lists pick the overloads to patch. When a method is not found,
            // Patch logs an error and skips only that prefix.
            MethodInfo ownershipTake = AccessTools.Method(_ownershipType, "Take", new[] { typeof(ZNetView) });
            Patch(ownershipTake, nameof(OwnershipTakeViewPrefix), true);
            Patch(AccessTools.Method(_stationClaimType, "IsFree", new[] { typeof(ZNetView), typeof(ZDOID) }), nameof(StationIsFreePrefix), true);
            Patch(AccessTools.Method(_stationClaimType, "Take", new[] { typeof(ZNetView), typeof(ZDOID), typeof(float) }), nameof(StationTakePrefix), true);
            Patch(AccessTools.Method(_stationClaimType, "Renew", new[] { typeof(ZNetView), typeof(ZDOID), typeof(float) }), nameof(StationRenewPrefix), true);
            Patch(AccessTools.Method(_stationClaimType, "Holds", new[] { typeof(ZNetView), typeof(ZDOID) }), nameof(StationHoldsPrefix), true);
            Patch(AccessTools.Method(_stationClaimType, "Release", new[] { typeof(ZNetView), typeof(ZDOID) }), nameof(StationReleasePrefix), true);

            // The ZNetView.Awake postfix registers the lease RPC on pure clients as each network
            // object spawns, so a client owning a station can receive lease requests for it.
            MethodInfo viewAwake = AccessTools.Method(typeof(ZNetView), "Awake");
            if (viewAwake != null)
                _harmony.Patch(viewAwake, postfix: new HarmonyMethod(typeof(Plugin), nameof(ZNetViewAwakePostfix)));

            // The prefix can block a StationClaim-driven ownership claim on a client. The prefix
            // and postfix together log Solbero-caused owner changes.
            MethodInfo claimOwnership = AccessTools.Method(typeof(ZNetView), "ClaimOwnership", Type.EmptyTypes);
            if (claimOwnership != null)
                _harmony.Patch(claimOwnership, new HarmonyMethod(typeof(Plugin), nameof(ClaimOwnershipPrefix)), new HarmonyMethod(typeof(Plugin), nameof(ClaimOwnershipPostfix)));

            // Only the SetOwner overload with a single long parameter is patched; other overloads
            // are left untouched.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ZDO)).Where(m => m.Name == "SetOwner"))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(long))
                    _harmony.Patch(method, new HarmonyMethod(typeof(Plugin), nameof(SetOwnerPrefix)), new HarmonyMethod(typeof(Plugin), nameof(SetOwnerPostfix)));
            }

            Logger.LogInfo("v1.0.12-r158");
            VerboseLogBridge.LogVerbose(Logger, " Settler simulation/ownership uses Solbero and Valheim default behavior.");
            VerboseLogBridge.LogVerbose(Logger, " PLAYER CLIENTS: local/remote-player StationClaim is ownership-free; reservation/pathing never steals the station ZDO.");
            VerboseLogBridge.LogVerbose(Logger, " PLAYER CLIENTS: StationClaim.Take is deduped, Renew is <=15s-only, and Release has a 1s same-station retake grace window.");
            VerboseLogBridge.LogVerbose(Logger, " OWNERSHIP TIMING: Solbero's existing Ownership.Take calls remain at the real write callsites; the dedicated-server ordinary-object guard only prevents taking authority from a connected/nearby player.");
            VerboseLogBridge.LogVerbose(Logger, " STORAGE SHARING: settlers do not use chest/drawer StationClaim locks; fine-grained item/capacity reservations still apply to chests, and actual drawer API transfers decide remaining capacity.");
            VerboseLogBridge.LogVerbose(Logger, " For remote-player-owned station leases, install v0.3.6 on both player clients. The integrated sync throttle applies only where this peer currently owns an Solbero settler.");
            VerboseLogBridge.LogVerbose(Logger, " CLIENT RESPAWN SAFETY: client-side lease overrides and settler sync throttling suspend while there is no live local player.");
        }

        private static SolberoContract DetectSolberoContract(out string versionText)
        {
            versionText = "missing";
            try
            {
                Assembly assembly = AccessTools.TypeByName("Solbero.SettlerController")?.Assembly;
                Version version = assembly == null ? null : assembly.GetName()?.Version;
                if (version == null) return SolberoContract.Unsupported;
                versionText = version.ToString();
                if (version.Major == 0 && version.Minor == 1 && version.Build == 9) return SolberoContract.V019;
                if (version.Major == 0 && version.Minor == 2 && version.Build == 0) return SolberoContract.V020;
                return SolberoContract.Unsupported;
            }
            catch (Exception ex)
            {
                versionText = "unreadable (" + ex.GetType().Name + ")";
                return SolberoContract.Unsupported;
            }
        }

        /// <summary>
        /// Restore-only mode runs just its two restore ticks. On 0.1.9 the tuning ticks run every
        /// frame whatever Enabled says, and only the client lease work and the summary below depend
        /// on Enabled and a live ZNet.
        /// </summary>
        private void Update()
        {
            // Restore ticks run every frame, because migrated data is copied back as each object
            // loads.
            if (_restoreOnlySolbero020)
            {
                CompactResidentStateTuning.RestoreMigratedData020Tick();
                BetterOrganisationIntegration.RestoreMigratedDataOnlyTick();
                return;
            }
            if (!_supportedSolbero019) return;

            PlannerBudgetTuning.Tick();
            SettlerSyncThrottle.Tick();
            BodyAwarePathTuning.Tick();
            BetterOrganisationIntegration.Tick();
            if (Restore019Active) BetterOrganisationIntegration.RestoreMigratedDataOnlyTick();
            BedStationManagementTuning.Tick();
            HotpathAuditTuning.Tick();
            FarmPlacementWildCleanupTuning.Tick();

            // Without a ZNet instance there is no session, so lease flushing and the summary wait
            // until one exists.
            if (!FixEnabled() || ZNet.instance == null) return;
            // Checked every frame, so respawning or dying clears lease state on each frame until a
            // living local player exists again.
            if (PlayerClientGameplayUnavailable())
            {
                SuspendClientGameplayWork();
                return;
            }
            if (_clientGameplaySuspended)
            {
                _clientGameplaySuspended = false;
                if (Diag()) VerboseLogBridge.LogVerbose(Log, "[CLIENT-READY] live local player exists; client lease/throttle work resumed.");
            }

            // Flushing happens before the summary check, so due releases go out even when
            // diagnostics are off.
            FlushPendingStationReleases();

            if (!Diag() || Time.unscaledTime < _nextSummary) return;
            // For example, SummarySeconds 0.5 gives a 2 s interval and 10 gives 10 s.
            _nextSummary = Time.unscaledTime + Mathf.Max(2f, SummarySeconds.Value);
            // Sorts prefab block counts in descending order and keeps the top six as "name=count"
            // pairs.
            string blockedTop = string.Join(", ", BlockedByPrefab.OrderByDescending(kv => kv.Value).Take(6).Select(kv => kv.Key + "=" + kv.Value.ToString()));
            Log.LogWarning("[SUMMARY][" + PeerKind() + "] stockSettlerOwnership=true " +
                string.Format("blockedObjectTakeovers={0} serverSolberoClaims={1} ", _blockedObjectTakeovers, _serverSolberoClaims) +
                string.Format("clientSolberoClaims={0} interestingOwnerChanges={1} ", _clientSolberoClaims, _interestingOwnerChanges) +
                string.Format("stationRemoteTakes={0} stationRemoteRenews={1} ", _remoteStationTakes, _remoteStationRenews) +
                string.Format("stationRemoteReleases={0} stationLeaseRpcApplied={1} ", _remoteStationReleases, _stationLeaseRpcApplied) +
                string.Format("stationOwnershipStealsAvoided={0} ", _stationOwnershipStealsAvoided) +
                string.Format("stationRenewSuppressed={0} stationLocalRenewWrites={1} ", _stationRenewSuppressed, _stationLocalRenewWrites) +
                string.Format("stationTakeDeduped={0} stationLocalTakes={1} ", _stationTakeDeduped, _stationLocalTakes) +
                string.Format("stationLocalReleases={0} stationReleaseScheduled={1} ", _stationLocalReleases, _stationReleaseScheduled) +
                string.Format("stationReleaseCancelled={0} stationReleaseDeduped={1} ", _stationReleaseCancelled, _stationReleaseDeduped) +
                string.Format("stationUnexpectedClaimsBlocked={0}", _stationUnexpectedClaimsBlocked) +
                (blockedTop.Length > 0 ? " blockedTop=[" + blockedTop + "]" : string.Empty));
        }

        /// <summary>
        /// The three Shutdown calls run only on the 0.1.9 path, because only there were those
        /// classes initialized.
        /// </summary>
        private void OnDestroy()
        {
            if (_supportedSolbero019)
            {
                SettlerSyncThrottle.Shutdown();
                BodyAwarePathTuning.Shutdown();
                BetterOrganisationIntegration.Shutdown();
            }
            // Exceptions from unpatching are swallowed so teardown finishes.
            try { _harmony?.UnpatchAll(_harmony.Id); } catch { }
        }

        /// <summary>
        /// Wraps a single-prefix or single-postfix Harmony patch. A null target, meaning a method
        /// that was not found, is logged as an error and skipped so Awake can continue.
        /// </summary>
        private void Patch(MethodInfo target, string patchMethod, bool prefix)
        {
            if (target == null)
            {
                Logger.LogError(" Missing Solbero method for patch " + patchMethod);
                return;
            }
            HarmonyMethod method = new HarmonyMethod(typeof(Plugin), patchMethod);
            if (prefix) _harmony.Patch(target, prefix: method);
            else _harmony.Patch(target, postfix: method);
            VerboseLogBridge.LogVerbose(Logger, " Patched " + target.DeclaringType.FullName + "." + target.Name);
        }

        /// <summary>
        /// Returning false with __result false skips Solbero's Ownership.Take and reports failure
        /// without changing ownership. It acts only on a dedicated server with both settings on and
        /// when this peer does not already own the view. It blocks when the current owner is a
        /// connected peer, or when the object has no owner and some player stands within
        /// HandoffRadius.
        /// </summary>
        private static bool OwnershipTakeViewPrefix(ZNetView view, ref bool __result)
        {
            if (!ServerFixActive() || ProtectConnectedPeerOwnership == null || !ProtectConnectedPeerOwnership.Value) return true;
            if (view == null || !view.IsValid()) return true;
            if (view.IsOwner()) return true;
            ZDO zdo = view.GetZDO();
            if (zdo == null || !zdo.IsValid()) return true;

            // A failed owner read counts as 0, meaning ownerless, so it can reach the
            // nearby-player check below.
            long owner = SafeOwner(zdo);
            if (owner != 0L && IsConnectedPeerSession(owner))
            {
                _blockedObjectTakeovers++;
                string prefab = PrefabName(zdo, view);
                Increment(BlockedByPrefab, prefab);
                if (Diag())
                    Log.LogWarning("[BLOCK] Solbero server object takeover prefab=" + prefab + " id=" + GetZdoId(zdo) + " " + string.Format("owner={0} is a connected peer; caller={1}", owner, SolberoCaller()));
                __result = false;
                return false;
            }
            // With the default radius of 128, an ownerless object whose nearest player is 90 m
            // away on XZ is blocked, while one 130 m away lets Solbero take it.
            if (owner == 0L && TryFindNearestPlayer(zdo.GetPosition(), HandoffRadius.Value, out Player nearest, out float distance))
            {
                _blockedObjectTakeovers++;
                string prefab = PrefabName(zdo, view);
                Increment(BlockedByPrefab, prefab);
                if (Diag())
                    Log.LogWarning("[BLOCK] Solbero server claim of ownerless object prefab=" + prefab + " id=" + GetZdoId(zdo) + " " + string.Format("nearPlayer={0} dist={1:0.0}m; caller={2}", SafePlayerId(nearest), distance, SolberoCaller()));
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True on a connected client but not on a host or dedicated server. Any exception counts
        /// as not a client.
        /// </summary>
        private static bool IsPurePlayerClientPeer()
        {
            try { return ZNet.instance != null && !ZNet.instance.IsServer(); }
            catch { return false; }
        }

        /// <summary>
        /// All three conditions must hold; otherwise every station prefix falls through to
        /// Solbero's own code.
        /// </summary>
        private static bool ClientStationLeaseMode()
        {
            return FixEnabled() && IsPurePlayerClientPeer() && HasLiveLocalPlayer();
        }

        /// <summary>
        /// A dead local player counts as absent, which covers the respawn period.
        /// </summary>
        internal static bool HasLiveLocalPlayer()
        {
            try
            {
                Player player = Player.m_localPlayer;
                return player != null && !player.IsDead();
            }
            catch { return false; }
        }

        /// <summary>
        /// Lease work and settler sync throttling both consult this to pause while a client has no
        /// living player.
        /// </summary>
        internal static bool PlayerClientGameplayUnavailable()
        {
            try { return IsPurePlayerClientPeer() && !HasLiveLocalPlayer(); }
            catch { return false; }
        }

        /// <summary>
        /// Runs every frame while gameplay is unavailable. Pending releases are discarded rather
        /// than flushed, shadow leases are dropped, and the message is logged only on the first
        /// frame of the pause.
        /// </summary>
        private static void SuspendClientGameplayWork()
        {
            SettlerSyncThrottle.SuspendClient();
            if (PendingStationReleases.Count > 0) PendingStationReleases.Clear();
            if (ClientStationLeases.Count > 0) ClientStationLeases.Clear();
            if (_clientGameplaySuspended) return;
            _clientGameplaySuspended = true;
            if (Diag()) VerboseLogBridge.LogVerbose(Log, "[CLIENT-SUSPEND] no live local player; client lease overrides, deferred releases and settler sync throttling are suspended.");
        }

        /// <summary>
        /// Reads the server peer's m_uid by reflection. If GetServerPeer is missing or yields
        /// nothing, it takes the m_uid of the first non-null connected peer, and it returns 0 when
        /// neither works.
        /// </summary>
        private static long ServerPeerUid()
        {
            if (ZNet.instance == null) return 0L;
            try
            {
                object serverPeer = AccessTools.Method(ZNet.instance.GetType(), "GetServerPeer", Type.EmptyTypes)?.Invoke(ZNet.instance, null);
                if (serverPeer != null)
                {
                    object uid = AccessTools.Field(serverPeer.GetType(), "m_uid")?.GetValue(serverPeer);
                    if (uid != null) return Convert.ToInt64(uid);
                }
            }
            catch { }
            // Fallback used when the server-peer lookup threw or found no uid.
            try
            {
                IEnumerable peers = ZNet.instance.GetConnectedPeers();
                if (peers != null)
                {
                    foreach (object peer in peers)
                    {
                        if (peer == null) continue;
                        object uid = AccessTools.Field(peer.GetType(), "m_uid")?.GetValue(peer);
                        if (uid != null) return Convert.ToInt64(uid);
                    }
                }
            }
            catch { }
            return 0L;
        }

        /// <summary>
        /// An owner counts as a remote player when it is non-zero, is not this session and is not
        /// the server's uid. If the server uid cannot be found (0), any owner other than this
        /// session counts.
        /// </summary>
        private static bool RemotePlayerOwnsStation(ZNetView station, out long owner)
        {
            owner = 0L;
            if (!ClientStationLeaseMode() || station == null || !station.IsValid()) return false;
            ZDO zdo = station.GetZDO();
            if (zdo == null || !zdo.IsValid()) return false;
            owner = SafeOwner(zdo);
            if (owner == 0L || owner == SafeSessionId()) return false;
            long serverUid = ServerPeerUid();
            if (serverUid != 0L && owner == serverUid) return false;
            return true;
        }

        /// <summary>
        /// True when this client owns the station or a remote player does. Ownerless and
        /// server-owned stations return false and so keep Solbero's stock StationClaim behaviour.
        /// </summary>
        private static bool SupportedClientStation(ZNetView station, out ZDO zdo, out long owner, out bool localOwner, out bool remotePlayerOwner)
        {
            zdo = null;
            owner = 0L;
            localOwner = false;
            remotePlayerOwner = false;
            if (!ClientStationLeaseMode() || station == null || !station.IsValid()) return false;
            zdo = station.GetZDO();
            if (zdo == null || !zdo.IsValid()) return false;
            owner = SafeOwner(zdo);
            // If IsOwner throws, local ownership falls back to comparing the ZDO owner with this
            // session id.
            try { localOwner = station.IsOwner(); }
            catch { localOwner = owner == SafeSessionId(); }
            if (localOwner) return true;
            remotePlayerOwner = RemotePlayerOwnsStation(station, out owner);
            return remotePlayerOwner;
        }

        /// <summary>
        /// Runs only on pure clients with the fix enabled. The handler captures the view so
        /// StationLeaseRpc knows which station to apply to, and any failure to register is ignored.
        /// </summary>
        private static void EnsureStationLeaseRpc(ZNetView view)
        {
            if (!FixEnabled() || !IsPurePlayerClientPeer() || view == null) return;
            try
            {
                view.Register<ZDOID, long>(StationLeaseRpcName, (sender, claimant, expiresTicks) => StationLeaseRpc(view, sender, claimant, expiresTicks));
            }
            catch { }
        }

        private static void ZNetViewAwakePostfix(ZNetView __instance)
        {
            EnsureStationLeaseRpc(__instance);
        }

        /// <summary>
        /// Applies a lease on the station's owning peer only. An expiry of 0 or less is a release,
        /// which clears the claim only when it names the given claimant; otherwise it does nothing
        /// but still returns true. A take succeeds when the slot is empty, already this claimant's,
        /// or expired, and it writes only the keys whose values differ.
        /// </summary>
        private static bool ApplyOwnedStationLease(ZNetView station, ZDOID claimant, long expiresTicks)
        {
            if (station == null || !station.IsValid() || !station.IsOwner()) return false;
            ZDO zdo = station.GetZDO();
            if (zdo == null || !zdo.IsValid()) return false;
            ZDOID current = zdo.GetZDOID(StationClaimKey);
            long until = zdo.GetLong(StationClaimUntilKey, 0L);
            // Release example: when the ZDO names claimant B and A asks for a release, nothing is
            // written and true is returned.
            if (expiresTicks <= 0L)
            {
                if (current != claimant) return true;
                if (current != ZDOID.None) zdo.Set(StationClaimKey, ZDOID.None);
                if (until != 0L) zdo.Set(StationClaimUntilKey, 0L);
                return true;
            }
            // Take example: B's lease ended one tick ago, so A's take overwrites it. If B's lease
            // runs another 30 s, A's take returns false.
            bool free = current == ZDOID.None || current == claimant || DateTime.UtcNow.Ticks > until;
            if (!free) return false;
            if (current != claimant) zdo.Set(StationClaimKey, claimant);
            if (until != expiresTicks) zdo.Set(StationClaimUntilKey, expiresTicks);
            return true;
        }

        /// <summary>
        /// The sender is ignored. Ownership is checked again because it may have moved while the
        /// request was in flight. No reply is sent, so the requester never learns whether the lease
        /// was applied.
        /// </summary>
        private static void StationLeaseRpc(ZNetView station, long sender, ZDOID claimant, long expiresTicks)
        {
            if (!ClientStationLeaseMode() || station == null || !station.IsValid() || !station.IsOwner()) return;
            if (ApplyOwnedStationLease(station, claimant, expiresTicks)) _stationLeaseRpcApplied++;
        }

        /// <summary>
        /// Dictionary key for a station: its ZDO uid text, or "?" when it cannot be read.
        /// </summary>
        private static string StationKey(ZNetView station)
        {
            try { return GetZdoId(station != null && station.IsValid() ? station.GetZDO() : null); }
            catch { return "?"; }
        }

        /// <summary>
        /// Reads only the ZDO keys. The station is free when no claimant is stored, when it stores
        /// this claimant, or when the stored expiry has passed.
        /// </summary>
        private static bool AuthoritativeStationIsFree(ZNetView station, ZDOID claimant)
        {
            if (station == null || !station.IsValid()) return false;
            ZDO zdo = station.GetZDO();
            if (zdo == null) return false;
            ZDOID current = zdo.GetZDOID(StationClaimKey);
            if (current == ZDOID.None || current == claimant) return true;
            return DateTime.UtcNow.Ticks > zdo.GetLong(StationClaimUntilKey, 0L);
        }

        /// <summary>
        /// A missing shadow lease or one past its expiry counts as free, and an expired one is
        /// removed. Otherwise the station is free only for the claimant already in the shadow
        /// lease.
        /// </summary>
        private static bool ShadowStationIsFree(string key, ZDOID claimant)
        {
            if (!ClientStationLeases.TryGetValue(key, out ClientStationLease lease)) return true;
            if (DateTime.UtcNow.Ticks > lease.ExpiresTicks)
            {
                ClientStationLeases.Remove(key);
                return true;
            }
            return lease.Claimant == claimant;
        }

        /// <summary>
        /// Returns the shadow lease only when it belongs to this claimant and has not expired. An
        /// expired entry is removed whoever holds it, while an unexpired entry of another claimant
        /// is kept.
        /// </summary>
        private static bool TryGetValidShadowLease(string key, ZDOID claimant, out ClientStationLease lease)
        {
            if (ClientStationLeases.TryGetValue(key, out lease) && lease.Claimant == claimant && DateTime.UtcNow.Ticks <= lease.ExpiresTicks)
                return true;
            if (lease != null && DateTime.UtcNow.Ticks > lease.ExpiresTicks)
                ClientStationLeases.Remove(key);
            lease = null;
            return false;
        }

        /// <summary>
        /// Replaces any earlier shadow lease for the key.
        /// </summary>
        private static void RememberShadowLease(string key, ZDOID claimant, long expiresTicks)
        {
            ClientStationLeases[key] = new ClientStationLease { Claimant = claimant, ExpiresTicks = expiresTicks, LastRequestAt = Time.unscaledTime };
        }

        /// <summary>
        /// With a local owner it writes straight to the ZDO and returns the result of the free
        /// check. With a remote player owner it sends the RPC and returns true at once, without
        /// confirmation. With any other owner it returns false.
        /// </summary>
        private static bool WriteSupportedStationLease(ZNetView station, ZDOID claimant, long expiresTicks, bool localOwner, bool remotePlayerOwner)
        {
            if (localOwner) return ApplyOwnedStationLease(station, claimant, expiresTicks);
            if (!remotePlayerOwner) return false;
            EnsureStationLeaseRpc(station);
            // ZNetView.InvokeRPC with no target delivers to the object's owner, whose registered
            // handler applies the lease.
            station.InvokeRPC(StationLeaseRpcName, claimant, expiresTicks);
            return true;
        }

        /// <summary>
        /// Called from Take so that a same-claimant retake within the grace window cancels the
        /// queued release and the claim is never cleared.
        /// </summary>
        private static void CancelPendingReleaseIfRetaken(string key, ZDOID claimant)
        {
            if (!PendingStationReleases.TryGetValue(key, out PendingStationRelease pending) || pending == null || pending.Claimant != claimant) return;
            PendingStationReleases.Remove(key);
            _stationReleaseCancelled++;
        }

        /// <summary>
        /// Sends a release, expiry 0, for each pending entry whose due time has passed. The shadow
        /// lease for that key is always removed, even when no write was needed.
        /// </summary>
        private static void FlushPendingStationReleases()
        {
            if (!ClientStationLeaseMode() || PendingStationReleases.Count == 0) return;
            float now = Time.unscaledTime;
            // Due keys are collected into a list first because the loop removes entries from the
            // dictionary.
            List<string> dueKeys = PendingStationReleases.Where(kv => kv.Value == null || now >= kv.Value.DueAt).Select(kv => kv.Key).ToList();
            foreach (string key in dueKeys)
            {
                if (!PendingStationReleases.TryGetValue(key, out PendingStationRelease pending)) continue;
                PendingStationReleases.Remove(key);
                if (pending == null || pending.Station == null || !pending.Station.IsValid())
                {
                    ClientStationLeases.Remove(key);
                    continue;
                }
                if (!SupportedClientStation(pending.Station, out ZDO zdo, out long owner, out bool localOwner, out bool remotePlayerOwner))
                {
                    ClientStationLeases.Remove(key);
                    continue;
                }
                // The release is sent only while the ZDO still names the claimant or a shadow
                // entry for that claimant exists, whatever its expiry. A station already taken by
                // someone else is left alone.
                if (zdo.GetZDOID(StationClaimKey) == pending.Claimant ||
                    (ClientStationLeases.TryGetValue(key, out ClientStationLease lease) && lease.Claimant == pending.Claimant))
                {
                    WriteSupportedStationLease(pending.Station, pending.Claimant, 0L, localOwner, remotePlayerOwner);
                    if (localOwner) _stationLocalReleases++;
                    else _remoteStationReleases++;
                }
                ClientStationLeases.Remove(key);
            }
        }

        /// <summary>
        /// Drops the local shadow lease and any queued release for the station without writing to
        /// its ZDO.
        /// </summary>
        internal static void ForgetStationLease(ZNetView station)
        {
            if (station == null) return;
            try
            {
                string key = StationKey(station);
                ClientStationLeases.Remove(key);
                PendingStationReleases.Remove(key);
            }
            catch { }
        }

        /// <summary>
        /// Counts chests, found as a Container on the object or a parent, and drawers recognized by
        /// StorageApproachTuning as shareable. For these every claim call succeeds without locking,
        /// while the sharing setting is on.
        /// </summary>
        private static bool ShareableStorageStation(ZNetView station)
        {
            if (!FixEnabled() || ShareStorageBetweenCaretakers == null || !ShareStorageBetweenCaretakers.Value || station == null || !station.IsValid()) return false;
            try
            {
                if (station.GetComponent<Container>() != null || station.GetComponentInParent<Container>() != null) return true;
                return StorageApproachTuning.IsDrawer(station.gameObject);
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks run in the same order as in the other station prefixes: ignored stations are
        /// never free, shared storage always is, and supported client stations must be free in both
        /// the ZDO and the shadow lease. Other stations run Solbero's original.
        /// </summary>
        private static bool StationIsFreePrefix(ZNetView station, ZDOID claimant, ref bool __result)
        {
            if (BedStationManagementTuning.IsStationIgnored(station))
            {
                __result = false;
                return false;
            }
            if (ShareableStorageStation(station))
            {
                __result = true;
                return false;
            }
            if (!SupportedClientStation(station, out _, out _, out _, out _)) return true;
            string key = StationKey(station);
            __result = AuthoritativeStationIsFree(station, claimant) && ShadowStationIsFree(key, claimant);
            return false;
        }

        /// <summary>
        /// On supported client stations the claim never changes station ownership. It is written to
        /// the owner's ZDO directly or through the RPC. A claim with more than 15 s left is reused
        /// without any write.
        /// </summary>
        private static bool StationTakePrefix(ZNetView station, ZDOID claimant, float seconds, ref bool __result)
        {
            if (BedStationManagementTuning.IsStationIgnored(station))
            {
                __result = false;
                return false;
            }
            if (ShareableStorageStation(station))
            {
                __result = true;
                return false;
            }
            if (!SupportedClientStation(station, out ZDO zdo, out long owner, out bool localOwner, out bool remotePlayerOwner)) return true;
            string key = StationKey(station);
            // Runs before the free checks so that a retake within the grace window cancels the
            // queued release. The ZDO still names this claimant, so the station reads as free.
            CancelPendingReleaseIfRetaken(key, claimant);
            if (!AuthoritativeStationIsFree(station, claimant) || !ShadowStationIsFree(key, claimant))
            {
                __result = false;
                return false;
            }

            // Dedupe example: the lease in force runs until now plus 40 s, and 40 s is more than
            // the 15 s lead, so true is returned without a write. At 10 s left, a new lease is
            // written.
            long nowTicks = DateTime.UtcNow.Ticks;
            long leadTicks = TimeSpan.FromSeconds(StationRenewLeadSeconds).Ticks;
            long authoritativeUntil = zdo.GetZDOID(StationClaimKey) == claimant ? zdo.GetLong(StationClaimUntilKey, 0L) : 0L;
            bool hasShadow = TryGetValidShadowLease(key, claimant, out ClientStationLease shadow);
            long shadowUntil = hasShadow ? shadow.ExpiresTicks : 0L;
            long until = Math.Max(authoritativeUntil, shadowUntil);
            // When the lease came only from the ZDO, a shadow copy with the same expiry is stored
            // so later checks can succeed locally.
            if (until - nowTicks > leadTicks)
            {
                if (!hasShadow) RememberShadowLease(key, claimant, until);
                _stationTakeDeduped++;
                __result = true;
                return false;
            }

            // Lease length has a floor of one second, so a request for 0.3 s gets a 1 s lease.
            long expiresTicks = DateTime.UtcNow.AddSeconds(Mathf.Max(1f, seconds)).Ticks;
            RememberShadowLease(key, claimant, expiresTicks);
            // If the direct write finds the slot held, the shadow lease just stored is removed so
            // this client does not believe it holds the station.
            if (!WriteSupportedStationLease(station, claimant, expiresTicks, localOwner, remotePlayerOwner))
            {
                ClientStationLeases.Remove(key);
                __result = false;
                return false;
            }
            if (localOwner)
            {
                _stationLocalTakes++;
            }
            else
            {
                _remoteStationTakes++;
                _stationOwnershipStealsAvoided++;
            }
            if (Diag())
                Log.LogWarning("[STATION-TAKE][CLIENT] reservation-only prefab=" + PrefabName(zdo, station) + " " + string.Format("id={0} owner={1} claimant={2} lease={3:0}s localOwner={4}", key, owner, claimant, seconds, localOwner));
            __result = true;
            return false;
        }

        /// <summary>
        /// Once past the ignored and storage checks, a supported client station always skips
        /// Solbero's Renew. A write happens only when this claimant holds a lease with 15 s or less
        /// left. For example, a renew at 20 s remaining is suppressed, while one at 12 s writes a
        /// fresh lease.
        /// </summary>
        private static bool StationRenewPrefix(ZNetView station, ZDOID claimant, float seconds)
        {
            if (BedStationManagementTuning.IsStationIgnored(station))
            {
                ForgetStationLease(station);
                return false;
            }
            if (ShareableStorageStation(station)) return false;
            if (!SupportedClientStation(station, out ZDO zdo, out _, out bool localOwner, out bool remotePlayerOwner)) return true;
            string key = StationKey(station);

            long nowTicks = DateTime.UtcNow.Ticks;
            long leadTicks = TimeSpan.FromSeconds(StationRenewLeadSeconds).Ticks;
            long authoritativeUntil = zdo.GetZDOID(StationClaimKey) == claimant ? zdo.GetLong(StationClaimUntilKey, 0L) : 0L;
            bool hasShadow = TryGetValidShadowLease(key, claimant, out ClientStationLease shadow);
            long shadowUntil = hasShadow ? shadow.ExpiresTicks : 0L;
            // A claimant with no ZDO claim and no shadow lease renews nothing, so a lost claim is
            // not recreated by Renew.
            if (authoritativeUntil == 0L && !hasShadow) return false;
            // Math.Max lets whichever record expires later, ZDO or shadow, decide whether the
            // renew can be skipped.
            if (Math.Max(authoritativeUntil, shadowUntil) - nowTicks > leadTicks)
            {
                _stationRenewSuppressed++;
                return false;
            }

            long expiresTicks = DateTime.UtcNow.AddSeconds(Mathf.Max(1f, seconds)).Ticks;
            RememberShadowLease(key, claimant, expiresTicks);
            if (WriteSupportedStationLease(station, claimant, expiresTicks, localOwner, remotePlayerOwner))
            {
                if (localOwner)
                {
                    _stationLocalRenewWrites++;
                }
                else
                {
                    _remoteStationRenews++;
                    _stationOwnershipStealsAvoided++;
                }
            }
            return false;
        }

        /// <summary>
        /// Held means the ZDO names this claimant with an unexpired expiry, or this claimant has a
        /// valid shadow lease. The shadow lease covers the gap before a write sent through the RPC
        /// shows up in the ZDO.
        /// </summary>
        private static bool StationHoldsPrefix(ZNetView station, ZDOID claimant, ref bool __result)
        {
            if (BedStationManagementTuning.IsStationIgnored(station))
            {
                __result = false;
                return false;
            }
            if (ShareableStorageStation(station))
            {
                __result = true;
                return false;
            }
            if (!SupportedClientStation(station, out ZDO zdo, out _, out _, out _)) return true;
            long nowTicks = DateTime.UtcNow.Ticks;
            // An expiry of exactly now still counts as held, to match the strict "greater than"
            // test in the free checks.
            bool held = zdo.GetZDOID(StationClaimKey) == claimant && nowTicks <= zdo.GetLong(StationClaimUntilKey, 0L);
            bool shadowHeld = TryGetValidShadowLease(StationKey(station), claimant, out _);
            __result = held || shadowHeld;
            return false;
        }

        /// <summary>
        /// On supported client stations a release is never applied at once. It is queued for the
        /// grace window, and Solbero's original always skips.
        /// </summary>
        private static bool StationReleasePrefix(ZNetView station, ZDOID claimant)
        {
            if (BedStationManagementTuning.IsStationIgnored(station))
            {
                ForgetStationLease(station);
                return false;
            }
            if (ShareableStorageStation(station)) return false;
            if (!SupportedClientStation(station, out ZDO zdo, out long owner, out _, out _)) return true;
            string key = StationKey(station);
            bool shadowHeld = TryGetValidShadowLease(key, claimant, out _);
            bool claimed = zdo.GetZDOID(StationClaimKey) == claimant;
            // A release from a claimant that holds neither a shadow lease nor the ZDO claim is
            // ignored.
            if (!shadowHeld && !claimed) return false;
            // A repeat release keeps the first due time, so repeated calls cannot keep pushing the
            // release later.
            if (PendingStationReleases.TryGetValue(key, out PendingStationRelease pending) && pending != null && pending.Claimant == claimant)
            {
                _stationReleaseDeduped++;
                return false;
            }
            // A pending release for a different claimant on the same station is replaced by this
            // one.
            PendingStationReleases[key] = new PendingStationRelease { Station = station, Claimant = claimant, DueAt = Time.unscaledTime + StationReleaseCoalesceSeconds };
            _stationReleaseScheduled++;
            if (Diag())
                Log.LogWarning("[STATION-RELEASE-PENDING][CLIENT] prefab=" + PrefabName(zdo, station) + " " + string.Format("id={0} owner={1} claimant={2} grace={3:0.0}s", key, owner, claimant, StationReleaseCoalesceSeconds));
            return false;
        }

        /// <summary>
        /// Does nothing unless a Solbero frame is on the stack. It blocks ClaimOwnership when the
        /// Solbero caller is StationClaim code and the station is owned by this client or a remote
        /// player, so a reservation can never move the station's ZDO.
        /// </summary>
        private static bool ClaimOwnershipPrefix(ZNetView __instance, ref ClaimState __state)
        {
            if (!FixEnabled()) return true;
            string caller = SolberoCaller();
            if (string.IsNullOrEmpty(caller)) return true;
            ZDO zdo = null;
            try
            {
                if (__instance != null && __instance.IsValid()) zdo = __instance.GetZDO();
            }
            catch { }
            // Claim state is captured only with diagnostics on; the postfix then logs owner
            // changes made on behalf of Solbero.
            if (Diag())
                __state = new ClaimState { Solbero = true, Before = SafeOwner(zdo), Prefab = PrefabName(zdo, __instance), Id = GetZdoId(zdo), Caller = caller };

            // Plain text match on the caller name from SolberoCaller, so any method of that class
            // triggers the block.
            if (caller.IndexOf("Solbero.StationClaim", StringComparison.Ordinal) >= 0 &&
                SupportedClientStation(__instance, out ZDO stationZdo, out long owner, out _, out _))
            {
                _stationUnexpectedClaimsBlocked++;
                _stationOwnershipStealsAvoided++;
                if (Diag())
                    Log.LogWarning("[STATION-CLAIM-BLOCK][CLIENT] blocked unexpected reservation ClaimOwnership prefab=" + PrefabName(stationZdo, __instance) + " id=" + GetZdoId(stationZdo) + " " + string.Format("owner={0} caller={1}", owner, caller));
                return false;
            }
            return true;
        }

        /// <summary>
        /// __state is null whenever diagnostics were off during the prefix. The claim is counted
        /// only when the owner actually changed, per server or client peer kind.
        /// </summary>
        private static void ClaimOwnershipPostfix(ZNetView __instance, ClaimState __state)
        {
            if (__state == null || !__state.Solbero) return;
            ZDO zdo = null;
            try
            {
                if (__instance != null && __instance.IsValid()) zdo = __instance.GetZDO();
            }
            catch { }
            long after = SafeOwner(zdo);
            if (__state.Before == after) return;
            if (IsDedicatedServer()) _serverSolberoClaims++;
            else _clientSolberoClaims++;
            VerboseLogBridge.LogVerbose(Log, "[CLAIM][" + PeerKind() + "] Solbero ClaimOwnership prefab=" + __state.Prefab + " id=" + __state.Id + " " + string.Format("owner={0}->{1} caller={2}", __state.Before, after, __state.Caller));
        }

        /// <summary>
        /// Records the owner before the change only with diagnostics on and only for changes of
        /// interest; __state stays null for all others, so the postfix logs nothing.
        /// </summary>
        private static void SetOwnerPrefix(ZDO __instance, long uid, ref OwnerState __state)
        {
            if (!FixEnabled() || !Diag() || __instance == null) return;
            string prefab = PrefabName(__instance, null);
            string solberoCaller = SolberoCaller();
            string caller = !string.IsNullOrEmpty(solberoCaller) ? solberoCaller : CallerSummary();
            // Settler ownership changes are always of interest; on a dedicated server, ovens,
            // chests, drawers and any Solbero-initiated change are too.
            bool interesting = prefab == "Solbero_Settler" ||
                (IsDedicatedServer() &&
                 (prefab.IndexOf("oven", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  prefab.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  prefab.IndexOf("drawer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  !string.IsNullOrEmpty(solberoCaller)));
            if (!interesting) return;
            // Requested is the uid passed to SetOwner; the postfix logs it next to the owner that
            // actually resulted.
            __state = new OwnerState { Before = SafeOwner(__instance), Requested = uid, Interesting = true, Prefab = prefab, Id = GetZdoId(__instance), Caller = caller };
        }

        /// <summary>
        /// No-op changes, where the owner is the same before and after, are not counted or logged.
        /// </summary>
        private static void SetOwnerPostfix(ZDO __instance, OwnerState __state)
        {
            if (__state == null || !__state.Interesting || __instance == null) return;
            long after = SafeOwner(__instance);
            if (__state.Before == after) return;
            _interestingOwnerChanges++;
            VerboseLogBridge.LogVerbose(Log, string.Format("[OWNER][{0}] {1} id={2} {3}->{4} ", PeerKind(), __state.Prefab, __state.Id, __state.Before, after) +
                string.Format("requested={0} caller={1}", __state.Requested, string.IsNullOrEmpty(__state.Caller) ? "<unknown>" : __state.Caller));
        }

        /// <summary>
        /// Reads false before Awake binds the entry, so patches running that early leave stock
        /// behaviour in place.
        /// </summary>
        private static bool FixEnabled()
        {
            return Enabled != null && Enabled.Value;
        }

        private static bool ServerFixActive()
        {
            return FixEnabled() && IsDedicatedServer();
        }

        private static bool Diag()
        {
            return Diagnostics != null && Diagnostics.Value;
        }

        /// <summary>
        /// A listen-server host is a server but not dedicated, so it gets false and never runs the
        /// server ownership guard.
        /// </summary>
        private static bool IsDedicatedServer()
        {
            try { return ZNet.instance != null && ZNet.instance.IsDedicated() && ZNet.instance.IsServer(); }
            catch { return false; }
        }

        /// <summary>
        /// Picks the closest player within the radius by XZ distance. If the player list throws
        /// part way, whatever nearest player was found so far is returned.
        /// </summary>
        private static bool TryFindNearestPlayer(Vector3 position, float radius, out Player target, out float distance)
        {
            target = null;
            distance = float.MaxValue;
            try
            {
                List<Player> players = Player.GetAllPlayers();
                if (players == null) return false;
                foreach (Player player in players)
                {
                    if (player == null) continue;
                    float d = DistanceXZ(player.transform.position, position);
                    if (d <= radius && d < distance)
                    {
                        target = player;
                        distance = d;
                    }
                }
            }
            catch { }
            return target != null;
        }

        /// <summary>
        /// Horizontal distance only; for example, points at (0,50,0) and (3,0,4) are 5 apart.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static long SafePlayerId(Player player)
        {
            try { return player != null ? player.GetPlayerID() : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// Prefers the ZDOMan session id and falls back to ZNet.GetUID, then to 0 if both throw.
        /// </summary>
        private static long SafeSessionId()
        {
            try { return ZDOMan.GetSessionID(); }
            catch
            {
                try { return ZNet.GetUID(); }
                catch { return 0L; }
            }
        }

        private static long SafeOwner(ZDO zdo)
        {
            try { return zdo != null ? zdo.GetOwner() : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// This peer's own session id counts as connected. Other ids are matched against the m_uid
        /// of every connected peer.
        /// </summary>
        private static bool IsConnectedPeerSession(long uid)
        {
            if (uid == 0L) return false;
            if (uid == SafeSessionId()) return true;
            try
            {
                IEnumerable peers = ZNet.instance?.GetConnectedPeers();
                if (peers == null) return false;
                foreach (object peer in peers)
                {
                    if (peer == null) continue;
                    // The cached field is reused only while peers keep the same runtime type.
                    if (_peerUidField == null || _peerUidField.DeclaringType != peer.GetType())
                        _peerUidField = AccessTools.Field(peer.GetType(), "m_uid");
                    object value = _peerUidField?.GetValue(peer);
                    if (value != null && Convert.ToInt64(value) == uid) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Used as the id in logs and as the dictionary key for station leases.
        /// </summary>
        private static string GetZdoId(ZDO zdo)
        {
            if (zdo == null) return "?";
            try
            {
                if (_zdoUidField == null) _zdoUidField = AccessTools.Field(typeof(ZDO), "m_uid");
                object value = _zdoUidField?.GetValue(zdo);
                if (value != null) return value.ToString();
            }
            catch { }
            // Fallback when the m_uid field is missing: the ZDO object's hash code in eight hex
            // digits.
            return zdo.GetHashCode().ToString("X8");
        }

        /// <summary>
        /// Prefers the scene's registered prefab for the ZDO's prefab hash and falls back to the
        /// view's GameObject name.
        /// </summary>
        private static string PrefabName(ZDO zdo, ZNetView view)
        {
            try
            {
                if (zdo != null && ZNetScene.instance != null)
                {
                    int prefabHash = zdo.GetPrefab();
                    // A hash of 0 skips the scene lookup. A non-zero hash with no registered
                    // prefab is logged as "hash:" followed by the number.
                    if (prefabHash != 0)
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
                        if (prefab != null) return Clean(prefab.name);
                        return "hash:" + prefabHash.ToString();
                    }
                }
            }
            catch { }
            try
            {
                if (view != null && view.gameObject != null) return Clean(view.gameObject.name);
            }
            catch { }
            return "<unknown>";
        }

        /// <summary>
        /// Strips the 7-character "(Clone)" suffix Unity adds to instances, so "piece_chest(Clone)"
        /// becomes "piece_chest". Null or empty names become "&lt;unknown&gt;".
        /// </summary>
        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "<unknown>";
            if (!name.EndsWith("(Clone)", StringComparison.Ordinal)) return name;
            return name.Substring(0, name.Length - 7);
        }

        /// <summary>
        /// Log label: SERVER for a dedicated server, HOST for a non-dedicated server, CLIENT
        /// otherwise.
        /// </summary>
        private static string PeerKind()
        {
            if (IsDedicatedServer()) return "SERVER";
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer()) return "HOST";
            }
            catch { }
            return "CLIENT";
        }

        /// <summary>
        /// Skips two frames, this method and the patch calling it. It then returns the first frame
        /// outside this assembly and outside HarmonyLib, MonoMod and System namespaces, as
        /// "assembly:Type.Method", or an empty string.
        /// </summary>
        private static string CallerSummary()
        {
            try
            {
                foreach (System.Diagnostics.StackFrame frame in new System.Diagnostics.StackTrace(2, false).GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>())
                {
                    MethodBase method = frame.GetMethod();
                    Type type = method != null ? method.DeclaringType : null;
                    if (type == null) continue;
                    string assemblyName = type.Assembly?.GetName().Name ?? string.Empty;
                    string ns = type.Namespace ?? string.Empty;
                    if (!assemblyName.Equals("GalmeRex", StringComparison.OrdinalIgnoreCase) &&
                        !ns.StartsWith("HarmonyLib", StringComparison.Ordinal) &&
                        !ns.StartsWith("MonoMod", StringComparison.Ordinal) &&
                        !ns.StartsWith("System", StringComparison.Ordinal))
                        return assemblyName + ":" + type.FullName + "." + method.Name;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Used both to label log lines and, through ClaimOwnershipPrefix, to decide whether a
        /// claim gets blocked.
        /// </summary>
        private static string SolberoCaller()
        {
            try
            {
                // Returns the first frame from the Solbero assembly or namespace, or an empty
                // string when Solbero is not on the stack.
                foreach (System.Diagnostics.StackFrame frame in new System.Diagnostics.StackTrace(2, false).GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>())
                {
                    // Maps frames of Harmony-patched methods back to their original MethodBase so
                    // a patched Solbero method still reports its own declaring type.
                    MethodBase method = Harmony.GetOriginalMethodFromStackframe(frame);
                    Type type = method != null ? method.DeclaringType : null;
                    if (type == null) continue;
                    if ((type.Assembly?.GetName().Name ?? string.Empty).Equals("Solbero", StringComparison.OrdinalIgnoreCase) ||
                        (type.Namespace != null && type.Namespace.StartsWith("Solbero", StringComparison.Ordinal)))
                        return type.FullName + "." + method.Name;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Null or empty keys are counted under "&lt;unknown&gt;"; a missing key starts at 0.
        /// </summary>
        private static void Increment(Dictionary<string, long> dict, string key)
        {
            if (string.IsNullOrEmpty(key)) key = "<unknown>";
            dict.TryGetValue(key, out long count);
            dict[key] = count + 1L;
        }

        /// <summary>
        /// A client-side copy of a station claim. ExpiresTicks holds UTC DateTime ticks, the same
        /// clock as the ZDO expiry key.
        /// </summary>
        private sealed class ClientStationLease
        {
            public ZDOID Claimant;
            public long ExpiresTicks;
            public float LastRequestAt;
        }

        /// <summary>
        /// A queued release. DueAt is in Time.unscaledTime seconds, not ticks, and is compared only
        /// with unscaled time in FlushPendingStationReleases.
        /// </summary>
        private sealed class PendingStationRelease
        {
            public ZNetView Station;
            public ZDOID Claimant;
            public float DueAt;
        }

        /// <summary>
        /// Harmony __state passed from ClaimOwnershipPrefix to its postfix, holding the owner
        /// before the claim and the labels to log.
        /// </summary>
        private sealed class ClaimState
        {
            public bool Solbero;
            public long Before;
            public string Prefab;
            public string Id;
            public string Caller;
        }

        /// <summary>
        /// Harmony __state carried from SetOwnerPrefix to SetOwnerPostfix for changes chosen as
        /// interesting.
        /// </summary>
        private sealed class OwnerState
        {
            public long Before;
            public long Requested;
            public bool Interesting;
            public string Prefab;
            public string Id;
            public string Caller;
        }

        /// <summary>
        /// Result of DetectSolberoContract; Awake picks full patching, restore-only mode or
        /// self-disable from it.
        /// </summary>
        private enum SolberoContract
        {
            Unsupported = 0,
            V019 = 1,
            V020 = 2,
        }
    }
}
