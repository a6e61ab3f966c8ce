/*
 * Stores three per-resident string fields of a networked object (work status, morale reasons and
 * last food eaten) in compact form: a status id, a morale bitmask and a name hash, each with a
 * short escape string for values that don't fit. Initialize installs first-priority Harmony
 * prefixes on the object's two-string getter and setter, so reads of the stock keys are answered
 * from the compact fields and writes go into them. A prefix on the controller's owner tick
 * migrates existing stock strings once per object per session, keeping a string whenever its round
 * trip changes the value. While Plugin.Restore019Active is set, the same hooks instead copy
 * compact values back into empty stock keys. InitializeRestoreOnly and RestoreMigratedData020Tick
 * form a separate copy-back path that patches nothing, while raw helpers bypass the hooks through
 * a thread-static flag and delete entries by reflecting into the game's per-object data tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// All mapping tables, caches and reflection handles are static, so the hooks, the migration
    /// and both restore paths share one view of which keys exist and which objects were already
    /// handled this session.
    /// </summary>
    internal static class CompactResidentStateTuning
    {
        /// <summary>
        /// Stock keys intercepted by the getter and setter hooks; their string values are the
        /// logical form that every compact encoding must reproduce exactly.
        /// </summary>
        internal const string LegacyStatusKey = "inn_status";
        internal const string LegacyMoraleKey = "inn_morale_reasons";
        internal const string LegacyLastFoodKey = "inn_last_food";

        /// <summary>
        /// Integer bitmask of finished string restores: 1 is status, 2 is morale and 4 is
        /// last-food. The scan skips the object once this reads 7.
        /// </summary>
        private const string Auto020StringsRestoredKey = "isl_020_strings_restored_v1";
        /// <summary>
        /// Set only when the assignment restore reports its step complete, so objects that are not
        /// complete are retried on later scans.
        /// </summary>
        private const string Auto020AssignmentsRestoredKey = "isl_020_assignments_restored_v1";
        /// <summary>
        /// Status id: 0 is empty, 1 and up is an index into StatusKeys plus one, and
        /// UnknownStatusId means the text sits in StatusExtraKey.
        /// </summary>
        private const string StatusIdKey = "isl_status_id";
        private const string StatusExtraKey = "isl_status_x";
        /// <summary>
        /// Morale bitmask: bit i stands for MoraleKeys[i] and bit 30 marks a second
        /// meal-interrupted reason. Unlisted reasons are shortened, joined by semicolons and stored
        /// under MoraleExtraKey.
        /// </summary>
        private const string MoraleMaskKey = "isl_morale_mask";
        private const string MoraleExtraKey = "isl_morale_x";
        /// <summary>
        /// Stable hash of the last food name, with 0 meaning empty. When the hash can't be trusted,
        /// int.MaxValue is stored and the shortened name goes to LastFoodExtraKey.
        /// </summary>
        private const string LastFoodHashKey = "isl_last_food_hash";
        private const string LastFoodExtraKey = "isl_last_food_x";
        /// <summary>
        /// Default passed to GetInt so an absent field can be told apart. int.MinValue has only bit
        /// 31 set, so it never equals a mask written by WriteMorale or an id written by
        /// WriteStatus, and WriteLastFood refuses to store it as a hash.
        /// </summary>
        private const int MissingInt = int.MinValue;
        private const int UnknownStatusId = -1;
        /// <summary>
        /// MoraleKeys has 30 entries on bits 0 to 29, so bit 30 is the last bit below the sign bit
        /// and records a duplicate meal-interrupted reason.
        /// </summary>
        private const int SecondMealInterruptedBit = 30;
        /// <summary>
        /// Fallback for raw reads: getting this exact value back means the key was absent, because
        /// a present key returns its stored value instead.
        /// </summary>
        private const string MissingString = "\u0001isl_missing\u0001";
        /// <summary>
        /// The only reason whose duplicate survives encoding; repeats of any other listed reason
        /// collapse into one bit.
        /// </summary>
        private const string MealInterruptedReason = "$inn_reason_meal_interrupted";

        /// <summary>
        /// An entry's position plus one is its stored id, so entries may only be appended;
        /// inserting or reordering would change what ids already stored on objects decode to.
        /// </summary>
        private static readonly string[] StatusKeys = new[]
        {"$inn_doing_alongside_aboard", "$inn_doing_alongside_awaiting_player", "$inn_doing_alongside_boarding", "$inn_doing_alongside_defending", "$inn_doing_alongside_eating_hurt", "$inn_doing_alongside_eating_road", "$inn_doing_alongside_going_home", "$inn_doing_alongside_holding_spot", "$inn_doing_alongside_hurrying", "$inn_doing_alongside_unclaimed", "$inn_doing_alongside_walking", "$inn_doing_asleep", "$inn_doing_back_again", "$inn_doing_back_in", "$inn_doing_caretaker_collect", "$inn_doing_caretaker_collect_more", "$inn_doing_caretaker_fetch", "$inn_doing_caretaker_fire", "$inn_doing_caretaker_fuel", "$inn_doing_caretaker_idle", "$inn_doing_caretaker_input", "$inn_doing_caretaker_no_supplies", "$inn_doing_caretaker_sort", "$inn_doing_caretaker_sort_fetch", "$inn_doing_caretaker_sort_return", "$inn_doing_carrying_all_it_can", "$inn_doing_carrying_in", "$inn_doing_chest_out_of_reach", "$inn_doing_chopping", "$inn_doing_collect_forage", "$inn_doing_collect_game", "$inn_doing_collect_ore", "$inn_doing_cook_collect", "$inn_doing_cook_deposit", "$inn_doing_cook_fetch", "$inn_doing_cook_fuel", "$inn_doing_cook_idle", "$inn_doing_cook_larder_full", "$inn_doing_cook_load", "$inn_doing_cook_no_food", "$inn_doing_cook_take", "$inn_doing_dead", "$inn_doing_eating_breakfast", "$inn_doing_eating_dinner", "$inn_doing_farmer_collect", "$inn_doing_farmer_deposit", "$inn_doing_farmer_fetch_seed", "$inn_doing_farmer_harvest", "$inn_doing_farmer_move_harvest", "$inn_doing_farmer_move_plant", "$inn_doing_farmer_need_cultivator", "$inn_doing_farmer_no_allowed_field", "$inn_doing_farmer_no_assigned_field", "$inn_doing_farmer_no_field", "$inn_doing_farmer_planting", "$inn_doing_farmer_waiting", "$inn_doing_fetch_arrows", "$inn_doing_fetch_food", "$inn_doing_find_rest", "$inn_doing_find_seat", "$inn_doing_foraging", "$inn_doing_gathering_timber", "$inn_doing_guarding", "$inn_doing_hunt_recovering", "$inn_doing_hunting", "$inn_doing_hunting_ranging", "$inn_doing_lumber_fetch_seeds", "$inn_doing_lumber_find_plant_space", "$inn_doing_lumber_no_seeds", "$inn_doing_lumber_replant", "$inn_doing_mining", "$inn_doing_move_forage", "$inn_doing_move_rock", "$inn_doing_move_tree", "$inn_doing_need_arrows", "$inn_doing_need_axe", "$inn_doing_need_bed", "$inn_doing_need_better_axe", "$inn_doing_need_better_pick", "$inn_doing_need_pick", "$inn_doing_need_weapon", "$inn_doing_new_stone", "$inn_doing_no_chest", "$inn_doing_no_food", "$inn_doing_no_forage", "$inn_doing_no_prey", "$inn_doing_no_rock", "$inn_doing_no_tree", "$inn_doing_nothing_asked", "$inn_doing_patrolling", "$inn_doing_putting_away", "$inn_doing_repair", "$inn_doing_report_incident", "$inn_doing_sitting_out", "$inn_doing_stalking", "$inn_doing_talking", "$inn_doing_walking_home", "$inn_doing_woke_rested", "$inn_status_answering_call", "$inn_status_away", "$inn_status_backing_off", "$inn_status_build_ashore", "$inn_status_build_fetch", "$inn_status_build_mend", "$inn_status_build_no_hammer", "$inn_status_build_no_station", "$inn_status_build_none", "$inn_status_build_raise", "$inn_status_build_short", "$inn_status_build_stock", "$inn_status_burning", "$inn_status_caravan_unloading", "$inn_status_caravan_walking", "$inn_status_caretaker_dock_full", "$inn_status_collect_litter", "$inn_status_cook_storage_full", "$inn_status_fetch_gear", "$inn_status_fighting", "$inn_status_fisher_alert", "$inn_status_fisher_board", "$inn_status_fisher_fish", "$inn_status_fisher_home", "$inn_status_fisher_no_raft", "$inn_status_fisher_no_rod", "$inn_status_fisher_no_water", "$inn_status_fisher_sail", "$inn_status_fisher_unload", "$inn_status_fleeing", "$inn_status_haul_no_forage", "$inn_status_haul_no_prey", "$inn_status_haul_no_tree", "$inn_status_haul_no_vein", "$inn_status_holding_ground", "$inn_status_idle_stroll", "$inn_status_recover_grave", "$inn_status_road_clearing", "$inn_status_road_crew", "$inn_status_road_crew_behind", "$inn_status_road_crew_waiting", "$inn_status_sheltering", "$inn_status_shutting_gate", "$inn_status_storage_full", "$inn_status_tree_built_on", "$inn_status_tree_not_allowed", "$inn_status_tree_outside_area", "$inn_status_tree_unreachable", "$inn_status_unload_after_meal", "$inn_status_watching_the_place"};
        /// <summary>
        /// An entry's position is its bit number. A 31st entry would land on
        /// SecondMealInterruptedBit and clash with it.
        /// </summary>
        private static readonly string[] MoraleKeys = new[]
        {"$inn_because_new_home", "$inn_because_rested", "$inn_reason_watchful_night", "$inn_because_missed_sleep", "$inn_because_no_bed", "$inn_because_had_dinner", "$inn_because_missed_dinner", "$inn_reason_meal_interrupted", "$inn_because_had_breakfast", "$inn_because_missed_breakfast", "$inn_because_sat_to_eat", "$inn_because_social_meal", "$inn_reason_lost_friend", "$inn_reason_frithstone_struck", "$inn_reason_walls_broken", "$inn_reason_held", "$inn_because_safe", "$inn_trait_hardy", "$inn_trait_brave", "$inn_trait_timid", "$inn_trait_diligent", "$inn_trait_sluggard", "$inn_trait_gluttonous", "$inn_trait_sociable", "$inn_trait_solitary", "$inn_because_comfortable", "$inn_because_equipped", "$inn_because_unequipped", "$inn_because_socialized", "Ate favourite food"};

        /// <summary>
        /// Filled only by Initialize. The restore-only path uses just the readers, which index the
        /// arrays directly and never consult these maps.
        /// </summary>
        private static readonly Dictionary<string, int> StatusToId = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> MoraleToBit = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a hash back to the single known name with that hash; filled by RefreshFoodNames and
        /// by WriteLastFood.
        /// </summary>
        private static readonly Dictionary<int, string> FoodNameByHash = new Dictionary<int, string>();
        /// <summary>
        /// Hashes shared by two different item names. A name with one of these hashes is written
        /// through the escape string instead of the hash.
        /// </summary>
        private static readonly HashSet<int> FoodHashCollisions = new HashSet<int>();
        /// <summary>
        /// Objects already handled by the owner-tick migration this session, added even when a
        /// field was refused, so each object is migrated at most once per session.
        /// </summary>
        private static readonly HashSet<ZDOID> Migrated = new HashSet<ZDOID>();
        /// <summary>
        /// Used only so the 019 restore warning prints once per object per session.
        /// </summary>
        private static readonly HashSet<ZDOID> Restored019 = new HashSet<ZDOID>();
        /// <summary>
        /// Used only so the 020 assignment warning prints once per object per session.
        /// </summary>
        private static readonly HashSet<ZDOID> Restored020Assignments = new HashSet<ZDOID>();
        /// <summary>
        /// Keys already reported by LogOnce.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);

        private static ManualLogSource _log;
        private static bool _available;
        /// <summary>
        /// Resolved GetStableHashCode(string); while it is unresolved, StableHash returns 0 for
        /// every input.
        /// </summary>
        private static MethodInfo _stableHash;
        /// <summary>
        /// Static per-object data tables that the Remove helpers reach into, to delete an entry
        /// outright rather than overwrite it with an empty value.
        /// </summary>
        private static FieldInfo _zdoStrings, _zdoInts, _zdoByteArrays;
        /// <summary>
        /// Revision property advanced after a reflected removal; optional, so removals still work
        /// without it.
        /// </summary>
        private static PropertyInfo _dataRevision;
        private static FieldInfo _controllerNview;
        private static PropertyInfo _controllerPanelName;
        /// <summary>
        /// Set only by InitializeRestoreOnly; RestoreMigratedData020Tick does nothing while it is
        /// false.
        /// </summary>
        private static bool _restoreOnlyReady;
        /// <summary>
        /// Unscaled time before which the next copy-back scan is skipped.
        /// </summary>
        private static float _nextRestoreOnlyScan;
        private static Type _restoreControllerType;
        private static FieldInfo _settlerInstancesField;
        /// <summary>
        /// Database instance id and item count from the last name index. The count starts at -1,
        /// which never matches a real count, so the first refresh always rebuilds.
        /// </summary>
        private static int _foodDbId, _foodDbCount = -1;
        /// <summary>
        /// Per thread; true while a raw helper runs, so the prefixes let calls through to the stock
        /// methods. Without it, raw reads of the stock keys would be answered from the compact
        /// fields.
        /// </summary>
        [ThreadStatic] private static bool _rawStringAccess;

        internal static bool Available => _available;

        /// <summary>
        /// Binds only what the copy-back scan needs and installs no patches. It returns false,
        /// leaving the scan off, when the hash method or the controller type can't be resolved. The
        /// _nview, PanelName and Instances lookups are optional and only change how controllers are
        /// found and named.
        /// </summary>
        internal static bool InitializeRestoreOnly(ManualLogSource log)
		{
            _log = log;
            var stringExtensionMethods = AccessTools.TypeByName("StringExtensionMethods");
            _stableHash = stringExtensionMethods == null
                ? null
                : AccessTools.Method(stringExtensionMethods, "GetStableHashCode", new[] { typeof(string) });
            // Looked up by name; if the type isn't loaded, the copy-back scan stays disabled.
            _restoreControllerType = AccessTools.TypeByName("Solbero.SettlerController");
            _controllerNview = _restoreControllerType == null ? null : AccessTools.Field(_restoreControllerType, "_nview");
            _controllerPanelName = _restoreControllerType == null ? null : AccessTools.Property(_restoreControllerType, "PanelName");
            _settlerInstancesField = _restoreControllerType == null ? null : AccessTools.Field(_restoreControllerType, "Instances");
            if (_stableHash == null || _restoreControllerType == null)
            {
                _log?.LogWarning("[020-RESTORE] Required resident restore bindings are unavailable; no Harmony patches were attempted.");
                _restoreOnlyReady = false;
                return false;
            }

            _restoreOnlyReady = true;
            if (_log != null)
                VerboseLogBridge.LogVerbose(_log, "[020-RESTORE] Reflection-only resident restore bindings ready; no methods were patched.");
            return true;
        }

        /// <summary>
        /// Scans at most once every two seconds of unscaled time. On each controller whose object
        /// this client owns, it copies compact strings back into stock keys and runs the assignment
        /// restore, until each step's flag marks it finished.
        /// </summary>
        internal static void RestoreMigratedData020Tick()
		{
            if (!_restoreOnlyReady || Time.unscaledTime < _nextRestoreOnlyScan) return;
            // The next time is set before the scan runs, so a scan that throws still waits two
            // seconds before the next try.
            _nextRestoreOnlyScan = Time.unscaledTime + 2f;
            try
			{
                // Prefers the controller type's static Instances collection. If that field is
                // absent or not enumerable, it falls back to searching the scene for live objects
                // of the type.
                var controllers = _settlerInstancesField != null
                    ? _settlerInstancesField.GetValue(null) as IEnumerable
                    : null;
                if (controllers == null && _restoreControllerType != null)
                    controllers = UnityEngine.Object.FindObjectsByType(_restoreControllerType, FindObjectsSortMode.None);
                if (controllers == null) return;

                foreach (var controller in controllers)
                {
                    if (controller == null) continue;
                    ZNetView view = null;
                    // GetComponent is tried first; the reflected _nview field covers controllers
                    // where it finds no view.
                    if (controller is UnityEngine.Component component)
                        view = component.GetComponent<ZNetView>();
                    if (view == null && _controllerNview != null)
                        view = _controllerNview.GetValue(controller) as ZNetView;
                    // Only the owner writes, so invalid or foreign objects are skipped here and
                    // looked at again on later scans.
                    if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                    var zdo = view.GetZDO();
                    if (zdo == null) continue;

                    // One-way and idempotent: restored values are copied back into the
                    // stock fields while the compact fields are retained.
                    if (zdo.GetInt(Auto020StringsRestoredKey, 0) != 7) RestoreResident020Strings(controller, zdo);
                    if (!zdo.GetBool(Auto020AssignmentsRestoredKey, false))
                    {
                        // restoredFields names what was copied and is used only for the log line.
                        bool restored = FrithResidentAssignmentTuning.RestoreLegacy020Assignments(
                            zdo, out var restoredFields, out var assignmentStepComplete);
                        // Only retire the assignment one-shot when its complete staged
                        // bytes are already recoverable.
                        if (assignmentStepComplete)
                        {
                            zdo.Set(Auto020AssignmentsRestoredKey, true);
                            // Add returns false for an object already logged, so the warning
                            // prints once per object per session even if the flag write is lost.
                            if (restored && Restored020Assignments.Add(zdo.m_uid))
                            {
                                // "resident" stands in for the name when PanelName can't be read.
                                var panel = _controllerPanelName?.GetValue(controller, null) as string ?? "resident";
                                _log?.LogWarning($"[020-RESTORE] {panel} restored migrated assignment data into stock fields: {restoredFields}. Backup fields were retained; this resident will not be overwritten again by the 0.2.0 rollback path.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { LogOnce("020-restore-scan", ex); }
        }

        /// <summary>
        /// Full mode: fills the key maps, resolves reflection and installs three prefixes. If a
        /// required binding can't be resolved, nothing is patched and Available stays false, so any
        /// prefix that does run passes straight through.
        /// </summary>
        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            // Ids start at 1 so that 0 can mean an empty status.
            for (int i = 0; i < StatusKeys.Length; ++i) StatusToId[StatusKeys[i]] = i + 1;
            for (int i = 0; i < MoraleKeys.Length; ++i) MoraleToBit[MoraleKeys[i]] = i;

            var stringExtensionMethods = AccessTools.TypeByName("StringExtensionMethods");
            _stableHash = stringExtensionMethods == null
                ? null
                : AccessTools.Method(stringExtensionMethods, "GetStableHashCode", new[] { typeof(string) });
            // These are not all required: without _zdoInts, _zdoByteArrays or _dataRevision, only
            // the matching removal or revision bump is skipped.
            _zdoStrings = AccessTools.Field(typeof(ZDOExtraData), "s_strings");
            _zdoInts = AccessTools.Field(typeof(ZDOExtraData), "s_ints");
            _zdoByteArrays = AccessTools.Field(typeof(ZDOExtraData), "s_byteArrays");
            _dataRevision = AccessTools.Property(typeof(ZDO), "DataRevision");
            var controllerType = AccessTools.TypeByName("Solbero.SettlerController");
            _controllerNview = controllerType == null ? null : AccessTools.Field(controllerType, "_nview");
            _controllerPanelName = controllerType == null ? null : AccessTools.Property(controllerType, "PanelName");
            // Only the two-string overloads of GetString and Set are patched; other overloads
            // reach the stock code unchanged.
            var getString = AccessTools.Method(typeof(ZDO), nameof(ZDO.GetString), new[] { typeof(string), typeof(string) });
            var setString = AccessTools.Method(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(string), typeof(string) });
            var ownerTick = controllerType == null
                ? null
                : AccessTools.Method(controllerType, "RunOwnerTick", Type.EmptyTypes);

            if (_stableHash == null || _zdoStrings == null || getString == null || setString == null ||
                ownerTick == null || _controllerNview == null)
            {
                _log.LogWarning("[COMPACT-STATE] Required Valheim/Solbero bindings unavailable; resident string compaction disabled and stock string state is left untouched.");
                return;
            }

            try
            {
                // Priority.First runs these early among prefixes on the same methods. A prefix
                // that returns false skips the stock method, and the caller gets what it put in
                // __result.
                harmony.Patch(getString, prefix: new HarmonyMethod(typeof(CompactResidentStateTuning), nameof(GetStringPrefix)) { priority = Priority.First });
                harmony.Patch(setString, prefix: new HarmonyMethod(typeof(CompactResidentStateTuning), nameof(SetStringPrefix)) { priority = Priority.First });
                harmony.Patch(ownerTick, prefix: new HarmonyMethod(typeof(CompactResidentStateTuning), nameof(RunOwnerTickPrefix)) { priority = Priority.First });
                // Set only after all three patches succeed; if a later Patch call throws, earlier
                // patches stay installed but pass through because this stays false.
                _available = true;
                VerboseLogBridge.LogVerbose(_log, "[COMPACT-STATE] Resident work status uses integer IDs; morale reasons use one 31-bit mask; last-food uses a stable 32-bit item-name hash. Existing inn_status/inn_morale_reasons/inn_last_food strings migrate A->B on the owner and are removed after successful translation. Unknown values use shortened escape strings only when required.");
            }
            catch (Exception ex)
            {
                _log.LogError("[COMPACT-STATE] Failed to install compact resident-state hooks; stock strings remain authoritative. " + ex);
            }
        }

        /// <summary>
        /// Answers getter calls for the three stock keys from compact fields, and other keys
        /// through the assignment module. It returns true, so the stock getter runs, when the
        /// feature is off, during raw access, when the compact field is absent, or after an
        /// exception.
        /// </summary>
        private static bool GetStringPrefix(ZDO __instance, ref string __result, object[] __args)
        {
            if (!_available || _rawStringAccess || __instance == null || __args == null || __args.Length < 1 ||
                !(__args[0] is string key)) return true;
            // The caller's default, used when a compact field exists but can't be decoded, e.g. an
            // unknown status id with no escape string.
            string fallback = __args.Length > 1 && __args[1] is string f ? f : string.Empty;
            try
            {
                // While the 0.1.9 restore is active, stock strings that are present
                // win over the compact fields.
                if (Plugin.Restore019Active &&
                    (key == LegacyStatusKey || key == LegacyMoraleKey || key == LegacyLastFoodKey) &&
                    RawGetString(__instance, key, MissingString) != MissingString)
                    return true;
                // TryRead returns false when the compact int is absent, so objects not yet
                // migrated are still served from the stock string.
                if (key == LegacyStatusKey && TryReadStatus(__instance, fallback, out __result)) return false;
                if (key == LegacyMoraleKey && TryReadMorale(__instance, fallback, out __result)) return false;
                if (key == LegacyLastFoodKey && TryReadLastFood(__instance, fallback, out __result)) return false;
                // Keys the assignment module doesn't handle return false here and fall through to
                // the stock getter.
                if (FrithResidentAssignmentTuning.TryReadString(__instance, key, fallback, out __result)) return false;
            }
            catch (Exception ex) { LogOnce("get:" + key, ex); }
            return true;
        }

        /// <summary>
        /// Redirects setter calls for the three stock keys into compact fields and skips the stock
        /// setter; a null value counts as empty. Calls whose value isn't a string or null pass
        /// through unchanged.
        /// </summary>
        private static bool SetStringPrefix(ZDO __instance, object[] __args)
        {
            if (!_available || _rawStringAccess || __instance == null || __args == null || __args.Length < 2 ||
                !(__args[0] is string key) || (__args[1] != null && !(__args[1] is string))) return true;
            string logical = __args[1] as string;

            // While the 0.1.9 restore is active, stock writers keep the stock keys
            // so this migrator does not erase the restored fields.
            if (Plugin.Restore019Active) return true;

            try
            {
                // Runs for every intercepted key before any redirect, so the assignment module
                // sees the three status writes as well.
                FrithResidentAssignmentTuning.MirrorResidentStringWrite(__instance, key, logical ?? string.Empty);
                // WriteStatus also deletes any stock string, so after this write only the compact
                // fields hold the value.
                if (key == LegacyStatusKey) { WriteStatus(__instance, logical ?? string.Empty); return false; }
                if (key == LegacyMoraleKey) { WriteMorale(__instance, logical ?? string.Empty); return false; }
                if (key == LegacyLastFoodKey) { WriteLastFood(__instance, logical ?? string.Empty); return false; }
            }
            catch (Exception ex) { LogOnce("set:" + key, ex); }
            // Reached for keys not handled above and after an exception, so the stock setter still
            // stores the value.
            return true;
        }

        /// <summary>
        /// Returns void, so the stock owner tick always runs after it. Only the owner migrates, and
        /// while the 019 restore is active it restores instead of migrating.
        /// </summary>
        private static void RunOwnerTickPrefix(object __instance)
        {
            if (!_available || __instance == null) return;
            try
            {
                var view = _controllerNview.GetValue(__instance) as ZNetView;
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                var zdo = view.GetZDO();
                if (zdo == null) return;
                if (Plugin.Restore019Active)
                {
                    // Retried on every owner tick while the restore is active.
                    RestoreResident019(__instance, zdo, "019-RESTORE");
                    return;
                }
                // Migration is attempted once per object per session; later changes already arrive
                // in compact form through the setter hook.
                if (Migrated.Contains(zdo.m_uid)) return;
                bool changedStatus = MigrateLegacyStatus(zdo);
                bool changedMorale = MigrateLegacyMorale(zdo);
                bool changedLastFood = MigrateLegacyLastFood(zdo);
                bool changedFavourite = FavouriteFoodTuning.MigrateExistingFavourite(zdo);
                // Recorded even when a field was refused, so a failing round trip isn't retried
                // every tick. An exception before this line leaves the object unmarked, so the
                // next tick tries again.
                Migrated.Add(zdo.m_uid);
                if (changedStatus || changedMorale || changedLastFood || changedFavourite)
                {
                    var panel = _controllerPanelName?.GetValue(__instance, null) as string ?? "resident";
                    VerboseLogBridge.LogVerbose(_log, $"[COMPACT-STATE] Migrated {panel} A->B:" +
                                          (changedStatus ? " status" : string.Empty) +
                                          (changedMorale ? " morale" : string.Empty) +
                                          (changedLastFood ? " last-food" : string.Empty) +
                                          (changedFavourite ? " favourite" : string.Empty) + ".");
                }
            }
            catch (Exception ex)
            {
                LogOnce(Plugin.Restore019Active ? "owner-restore-019" : "owner-migrate", ex);
            }
        }

        /// <summary>
        /// Each field is copied at most once, tracked by its bit in Auto020StringsRestoredKey. A
        /// bit is set when the compact int is absent or when a decoded value was written; a decode
        /// that fails or yields MissingString leaves the bit clear for the next scan. For example,
        /// status copied, morale absent and a last-food hash with no known name give done = 3, so
        /// only last-food is retried. The stock key is overwritten without checking its current
        /// value.
        /// </summary>
        private static void RestoreResident020Strings(object controller, ZDO zdo)
        {
            int done = zdo.GetInt(Auto020StringsRestoredKey, 0);
            var restored = new List<string>();
            if ((done & 1) == 0)
            {
                // An absent compact int means nothing was migrated for this field, so it is marked
                // done without writing.
                if (zdo.GetInt(StatusIdKey, MissingInt) == MissingInt) done |= 1;
                else if (TryReadStatus(zdo, MissingString, out var value)
                         && value != MissingString)
                {
                    RawSetString(zdo, LegacyStatusKey, value ?? string.Empty);
                    done |= 1;
                    restored.Add("status");
                }
            }
            if ((done & 2) == 0)
            {
                if (zdo.GetInt(MoraleMaskKey, MissingInt) == MissingInt) done |= 2;
                else if (TryReadMorale(zdo, MissingString, out var value)
                         && value != MissingString)
                {
                    RawSetString(zdo, LegacyMoraleKey, value ?? string.Empty);
                    done |= 2;
                    restored.Add("morale");
                }
            }
            if ((done & 4) == 0)
            {
                if (zdo.GetInt(LastFoodHashKey, MissingInt) == MissingInt) done |= 4;
                else if (TryReadLastFood(zdo, MissingString, out var value)
                         && value != MissingString)
                {
                    RawSetString(zdo, LegacyLastFoodKey, value ?? string.Empty);
                    done |= 4;
                    restored.Add("last-food");
                }
            }
            // Written on every call, even when the mask is unchanged.
            zdo.Set(Auto020StringsRestoredKey, done);
            if (restored.Count > 0)
            {
                var panel = _controllerPanelName?.GetValue(controller, null) as string ?? "resident";
                _log?.LogWarning($"[020-RESTORE] {panel} copied migrated {string.Join(", ", restored)} back into stock resident fields. Backup fields were retained; each restored value is now protected from any later rollback overwrite.");
            }
        }

        /// <summary>
        /// Copies each compact value into its stock key only where the stock key is empty. Returns
        /// true if any of the four restores succeeded and logs once per object per session.
        /// </summary>
        private static bool RestoreResident019(object controller, ZDO zdo, string logTag)
        {
            // Morale is compared as a multiset because TryReadMorale emits reasons in MoraleKeys
            // order, not in the order they were written.
            bool s = RestoreLegacy019String(zdo, LegacyStatusKey, TryReadStatus, StringEquals);
            bool m = RestoreLegacy019String(zdo, LegacyMoraleKey, TryReadMorale, SameReasonMultiset);
            bool f = RestoreLegacy019String(zdo, LegacyLastFoodKey, TryReadLastFood, StringEquals);
            bool a = FrithResidentAssignmentTuning.RestoreLegacy019Assignments(zdo, out string assignmentFields);
            bool restored = s || m || f || a;
            if (restored && Restored019.Add(zdo.m_uid))
            {
                var panel = _controllerPanelName?.GetValue(controller, null) as string ?? "resident";
                _log?.LogWarning($"[{logTag}] {panel} restored stock resident fields:" +
                                 (s ? " status" : string.Empty) + (m ? " morale" : string.Empty) +
                                 (f ? " last-food" : string.Empty) +
                                 (a ? " " + assignmentFields : string.Empty) +
                                 ". Compact backup fields were retained.");
            }
            return restored;
        }

        /// <summary>
        /// Writes through RawSetString so the hooks don't turn the write back into compact form,
        /// then reads it back and compares with the given comparer. On a mismatch it returns false
        /// and leaves the compact fields untouched.
        /// </summary>
        private static bool RestoreLegacy019String(ZDO zdo, string legacyKey, CompactReader reader,
            LogicalComparer comparer)
        {
            if (RawGetString(zdo, legacyKey, MissingString) != MissingString) return false; // fresh
            if (!reader(zdo, MissingString, out var logical) || logical == MissingString) return false; // absent/incomplete
            RawSetString(zdo, legacyKey, logical ?? string.Empty);
            // Read back through the raw path so the getter hook can't answer from the compact
            // fields and hide a failed write.
            var r = RawGetString(zdo, legacyKey, MissingString);
            if (r == MissingString || !comparer(logical ?? string.Empty, r ?? string.Empty))
            {
                _log.LogWarning($"[019-RESTORE] Could not verify restored {legacyKey}; compact backup retained and no compact fields were deleted.");
                return false;
            }
            return true;
        }

        private static bool StringEquals(string left, string right)
            => string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.Ordinal);

        /// <summary>
        /// WriteStatus encodes the stock string and deletes it, then the compact form is decoded
        /// and compared ordinally. On a mismatch the id is set to MissingInt, which TryReadStatus
        /// treats as absent, and the stock string is put back, so reads keep using it. Example:
        /// "$inn_doing_asleep" round-trips through its id, and an unlisted "$inn_doing_swimming"
        /// round-trips through -1 and "d:swimming".
        /// </summary>
        private static bool MigrateLegacyStatus(ZDO zdo)
        {
            var logical = RawGetString(zdo, LegacyStatusKey, MissingString);
            if (logical == MissingString) return false;
            WriteStatus(zdo, logical);
            if (!TryReadStatus(zdo, string.Empty, out string roundTrip) ||
                !string.Equals(logical, roundTrip, StringComparison.Ordinal))
            {
                // Setting MissingInt instead of deleting the int works even where RemoveRawInt is
                // unavailable, and it makes the getter hook fall through to the restored stock
                // string.
                zdo.Set(StatusIdKey, MissingInt); RemoveRawString(zdo, StatusExtraKey);
                RawSetString(zdo, LegacyStatusKey, logical);
                _log.LogWarning("[COMPACT-STATE] Refused status A->B migration because the round-trip changed the value; legacy string retained.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same round-trip check for morale, counting repeats. Example:
        /// "$inn_because_rested|$inn_because_rested" encodes to a single bit and reads back as one
        /// reason, so the counts differ and the stock string is kept.
        /// </summary>
        private static bool MigrateLegacyMorale(ZDO zdo)
        {
            var logical = RawGetString(zdo, LegacyMoraleKey, MissingString);
            if (logical == MissingString) return false;
            WriteMorale(zdo, logical);
            if (!TryReadMorale(zdo, string.Empty, out string roundTrip) || !SameReasonMultiset(logical, roundTrip))
            {
                zdo.Set(MoraleMaskKey, MissingInt); RemoveRawString(zdo, MoraleExtraKey);
                RawSetString(zdo, LegacyMoraleKey, logical);
                _log.LogWarning("[COMPACT-STATE] Refused morale A->B migration because the reason set/count changed; legacy string retained.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same round-trip check for last food. The read uses an empty fallback, so a hash that
        /// can't be resolved to a name decodes as empty and fails the comparison.
        /// </summary>
        private static bool MigrateLegacyLastFood(ZDO zdo)
        {
            var logical = RawGetString(zdo, LegacyLastFoodKey, MissingString);
            if (logical == MissingString) return false;
            WriteLastFood(zdo, logical);
            if (!TryReadLastFood(zdo, string.Empty, out string roundTrip) ||
                !string.Equals(logical, roundTrip, StringComparison.Ordinal))
            {
                zdo.Set(LastFoodHashKey, MissingInt); RemoveRawString(zdo, LastFoodExtraKey);
                RawSetString(zdo, LegacyLastFoodKey, logical);
                _log.LogWarning("[COMPACT-STATE] Refused last-food A->B migration because the round-trip changed the item key; legacy string retained.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares '|'-separated lists ignoring order but not counts; empty segments are dropped,
        /// so "a||b" equals "b|a".
        /// </summary>
        private static bool SameReasonMultiset(string a, string b)
        {
            var left = (a ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            var right = (b ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (left.Length != right.Length) return false;
            Array.Sort(left, StringComparer.Ordinal);
            Array.Sort(right, StringComparer.Ordinal);
            for (int i = 0; i < left.Length; ++i) if (!string.Equals(left[i], right[i], StringComparison.Ordinal)) return false;
            return true;
        }

        private static void WriteStatus(ZDO zdo, string logical)
        {
            // Example: "$inn_doing_asleep" stores its index plus one and clears the escape string,
            // while an unlisted "$inn_status_resting" stores -1 and the escape "s:resting".
            if (string.IsNullOrEmpty(logical)) { zdo.Set(StatusIdKey, 0); RemoveRawString(zdo, StatusExtraKey); }
            else if (StatusToId.TryGetValue(logical, out int id)) { zdo.Set(StatusIdKey, id); RemoveRawString(zdo, StatusExtraKey); }
            else { zdo.Set(StatusIdKey, UnknownStatusId); RawSetString(zdo, StatusExtraKey, ShortenStatus(logical)); }
            // Deleting the stock string leaves the compact fields as the only copy. This matters
            // during the 019 restore, when a present stock string wins over the compact one.
            RemoveRawString(zdo, LegacyStatusKey);
        }

        /// <summary>
        /// Returns false only when the id is absent. Any other id yields a value, and unrecognised
        /// ids, or -1 with no escape string, give the fallback.
        /// </summary>
        private static bool TryReadStatus(ZDO zdo, string fallback, out string value)
        {
            int id = zdo.GetInt(StatusIdKey, MissingInt);
            if (id == MissingInt) { value = null; return false; }
            if (id == 0) value = string.Empty;
            else if (id > 0 && id <= StatusKeys.Length) value = StatusKeys[id - 1];
            else if (id == UnknownStatusId)
            {
                var token = RawGetString(zdo, StatusExtraKey, string.Empty);
                value = string.IsNullOrEmpty(token) ? fallback : ExpandStatus(token);
            }
            else value = fallback;
            return true;
        }

        /// <summary>
        /// Example:
        /// "$inn_because_rested|$inn_reason_meal_interrupted|$inn_reason_meal_interrupted|$inn_because_warm"
        /// sets bit 1, bit 7 and bit 30, and stores "b:warm" as the extra string. A third
        /// meal-interrupted reason only sets bit 30 again.
        /// </summary>
        private static void WriteMorale(ZDO zdo, string logical)
        {
            int mask = 0; bool seenSecondMealInterrupt = false; List<string> extra = null;
            foreach (var reason in (logical ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (reason == MealInterruptedReason)
                {
                    // MoraleToBit gives bit 7 here, which the reader needs set before it honours
                    // bit 30.
                    if (!seenSecondMealInterrupt) { mask |= 1 << MoraleToBit[MealInterruptedReason]; seenSecondMealInterrupt = true; }
                    else mask |= 1 << SecondMealInterruptedBit;
                    continue;
                }
                // A repeated listed reason sets the same bit again, so the mask keeps a single
                // copy.
                if (MoraleToBit.TryGetValue(reason, out int bit)) mask |= 1 << bit;
                else (extra ?? (extra = new List<string>())).Add(ShortenReason(reason));
            }
            zdo.Set(MoraleMaskKey, mask);
            // The extra string is deleted when nothing is unlisted, so unknown reasons from an
            // earlier write don't come back.
            if (extra != null && extra.Count > 0) RawSetString(zdo, MoraleExtraKey, string.Join(";", extra));
            else RemoveRawString(zdo, MoraleExtraKey);
            RemoveRawString(zdo, LegacyMoraleKey);
        }

        /// <summary>
        /// Rebuilds the list in MoraleKeys order, with the second meal-interrupted reason right
        /// after the first, then appends the expanded extras in stored order. A mask of no set bits
        /// with no extras gives an empty string.
        /// </summary>
        private static bool TryReadMorale(ZDO zdo, string fallback, out string value)
        {
            int mask = zdo.GetInt(MoraleMaskKey, MissingInt);
            if (mask == MissingInt) { value = null; return false; }
            var reasons = new List<string>();
            for (int i = 0; i < MoraleKeys.Length; ++i)
                if ((mask & (1 << i)) != 0)
                {
                    string reason = MoraleKeys[i];
                    reasons.Add(reason);
                    // Bit 30 is honoured only next to the meal-interrupted bit; on its own it adds
                    // nothing.
                    if (reason == MealInterruptedReason && (mask & (1 << SecondMealInterruptedBit)) != 0) reasons.Add(reason);
                }
            var extra = RawGetString(zdo, MoraleExtraKey, string.Empty);
            if (!string.IsNullOrEmpty(extra))
                foreach (var token in extra.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) reasons.Add(ExpandReason(token));
            value = reasons.Count == 0 ? string.Empty : string.Join("|", reasons);
            return true;
        }

        /// <summary>
        /// An empty name stores 0 and clears the escape and stock strings.
        /// </summary>
        private static void WriteLastFood(ZDO zdo, string logical)
        {
            if (string.IsNullOrEmpty(logical))
            { zdo.Set(LastFoodHashKey, 0); RemoveRawString(zdo, LastFoodExtraKey); RemoveRawString(zdo, LegacyLastFoodKey); return; }
            // A non-empty name hashes to 0 only when the hash method is unresolved or the hash
            // really is zero. Since 0 already means empty, it is treated as a collision below.
            int hash = StableHash(logical);
            // Refreshed before the collision check so FoodHashCollisions matches the current
            // database.
            RefreshFoodNames();
            bool collision = hash == 0 || hash == MissingInt || FoodHashCollisions.Contains(hash);
            // Example: when two item names share a hash, int.MaxValue is stored and a "$item_"
            // name is kept in the escape string as "i:" plus the rest, so reading never depends on
            // the shared hash.
            int stored = collision ? int.MaxValue : hash;
            zdo.Set(LastFoodHashKey, stored);
            if (collision) RawSetString(zdo, LastFoodExtraKey, ShortenItem(logical));
            else RemoveRawString(zdo, LastFoodExtraKey);
            // Caching the written name lets reads resolve hashes of names that aren't in the
            // object database.
            if (!collision) FoodNameByHash[hash] = logical;
            RemoveRawString(zdo, LegacyLastFoodKey);
        }

        /// <summary>
        /// The escape string is checked before the hash, so whenever a token exists it decides the
        /// name. A nonzero hash with neither a token nor an indexed name gives the fallback.
        /// </summary>
        private static bool TryReadLastFood(ZDO zdo, string fallback, out string value)
        {
            int hash = zdo.GetInt(LastFoodHashKey, MissingInt);
            if (hash == MissingInt) { value = null; return false; }
            if (hash == 0) { value = string.Empty; return true; }
            var token = RawGetString(zdo, LastFoodExtraKey, string.Empty);
            if (!string.IsNullOrEmpty(token)) { value = ExpandItem(token); return true; }
            RefreshFoodNames();
            value = FoodNameByHash.TryGetValue(hash, out string name) ? name : fallback;
            return true;
        }

        /// <summary>
        /// Rebuilds the hash-to-name index only when the database instance or its item count
        /// changes. Every item with a non-empty shared name is indexed, not only food. A hash seen
        /// with two different names is removed and marked, and later names with that hash are
        /// skipped. A rebuild also drops names cached by WriteLastFood.
        /// </summary>
        private static void RefreshFoodNames()
        {
            var db = ObjectDB.instance;
            // Without a database the current index is kept as it is.
            if (db == null || db.m_items == null) return;
            int id = db.GetInstanceID(), count = db.m_items.Count;
            if (_foodDbId == id && _foodDbCount == count) return;
            _foodDbId = id; _foodDbCount = count; FoodNameByHash.Clear(); FoodHashCollisions.Clear();
            foreach (var go in db.m_items)
            {
                var itemDrop = go != null ? go.GetComponent<ItemDrop>() : null;
                var name = itemDrop?.m_itemData?.m_shared?.m_name;
                if (string.IsNullOrEmpty(name)) continue;
                int hash = StableHash(name);
                if (FoodNameByHash.TryGetValue(hash, out string prior) && !string.Equals(prior, name, StringComparison.Ordinal))
                { FoodNameByHash.Remove(hash); FoodHashCollisions.Add(hash); }
                else if (!FoodHashCollisions.Contains(hash)) FoodNameByHash[hash] = name;
            }
        }

        /// <summary>
        /// Saves and restores the previous flag so nested raw calls leave it as the outer caller
        /// set it; finally resets it even if the stock getter throws.
        /// </summary>
        internal static string RawGetString(ZDO zdo, string key, string fallback)
        {
            if (zdo == null) return fallback;
            bool previous = _rawStringAccess; _rawStringAccess = true;
            try { return zdo.GetString(key, fallback); }
            finally { _rawStringAccess = previous; }
        }

        /// <summary>
        /// A null value is stored as empty, with the same save-and-restore of the bypass flag as
        /// RawGetString.
        /// </summary>
        internal static void RawSetString(ZDO zdo, string key, string value)
        {
            if (zdo == null) return;
            bool previous = _rawStringAccess; _rawStringAccess = true;
            try { zdo.Set(key, value ?? string.Empty); }
            finally { _rawStringAccess = previous; }
        }

        /// <summary>
        /// Deletes a key from the object's string table by reflection: the static table is keyed by
        /// object id, and its inner table by the key's stable hash, removed via its Remove(int).
        /// Returns true only when an entry was actually removed. Absent entries, failed reflection
        /// or an exception, logged once, return false.
        /// </summary>
        internal static bool RemoveRawString(ZDO zdo, string key)
        {
            if (zdo == null || _zdoStrings == null || _stableHash == null) return false;
            try
            {
                if (!(_zdoStrings.GetValue(null) is IDictionary all) || !all.Contains(zdo.m_uid)) return false;
                var table = all[zdo.m_uid]; if (table == null) return false;
                var remove = AccessTools.Method(table.GetType(), "Remove", new[] { typeof(int) });
                if (remove == null) return false;
                object raw = remove.Invoke(table, new object[] { StableHash(key) });
                bool removed = raw is bool && (bool)raw;
                if ((raw is bool ? 1 : 0) == 0 || !removed) return false;
                var count = AccessTools.Property(table.GetType(), "Count");
                // Drops the per-object inner table once it is empty, so the outer table holds no
                // entry for an object with no strings left.
                if (count != null && Convert.ToInt32(count.GetValue(table, null)) == 0) all.Remove(zdo.m_uid);
                // The removal goes around the object's own setters, so its revision is advanced
                // here to mark the data as changed.
                BumpDataRevision(zdo); return true;
            }
            catch (Exception ex) { LogOnce("remove-string:" + key, ex); return false; }
        }


        /// <summary>
        /// Same procedure as RemoveRawString, applied to the integer table.
        /// </summary>
        internal static bool RemoveRawInt(ZDO zdo, string key)
        {
            if (zdo == null || _zdoInts == null || _stableHash == null) return false;
            try
            {
                if (!(_zdoInts.GetValue(null) is IDictionary all) || !all.Contains(zdo.m_uid)) return false;
                var table = all[zdo.m_uid]; if (table == null) return false;
                var remove = AccessTools.Method(table.GetType(), "Remove", new[] { typeof(int) });
                if (remove == null) return false;
                object raw = remove.Invoke(table, new object[] { StableHash(key) });
                bool removed = raw is bool && (bool)raw;
                if ((raw is bool ? 1 : 0) == 0 || !removed) return false;
                var count = AccessTools.Property(table.GetType(), "Count");
                if (count != null && Convert.ToInt32(count.GetValue(table, null)) == 0) all.Remove(zdo.m_uid);
                BumpDataRevision(zdo); return true;
            }
            catch (Exception ex) { LogOnce("remove-int:" + key, ex); return false; }
        }

        /// <summary>
        /// Same procedure as RemoveRawString, applied to the byte-array table.
        /// </summary>
        internal static bool RemoveRawByteArray(ZDO zdo, string key)
        {
            if (zdo == null || _zdoByteArrays == null || _stableHash == null) return false;
            try
            {
                if (!(_zdoByteArrays.GetValue(null) is IDictionary all) || !all.Contains(zdo.m_uid)) return false;
                var table = all[zdo.m_uid]; if (table == null) return false;
                var remove = AccessTools.Method(table.GetType(), "Remove", new[] { typeof(int) });
                if (remove == null) return false;
                object raw = remove.Invoke(table, new object[] { StableHash(key) });
                bool removed = raw is bool && (bool)raw;
                if ((raw is bool ? 1 : 0) == 0 || !removed) return false;
                var count = AccessTools.Property(table.GetType(), "Count");
                if (count != null && Convert.ToInt32(count.GetValue(table, null)) == 0) all.Remove(zdo.m_uid);
                BumpDataRevision(zdo); return true;
            }
            catch (Exception ex) { LogOnce("remove-byte-array:" + key, ex); return false; }
        }

        /// <summary>
        /// Let callers check that a byte-array or integer removal can work before relying on it.
        /// </summary>
        internal static bool RawByteArrayRemovalAvailable
            => _zdoByteArrays != null && _stableHash != null;
        internal static bool RawIntRemovalAvailable
            => _zdoInts != null && _stableHash != null;
        /// <summary>
        /// Null or empty input returns 0 without calling the resolved method.
        /// </summary>
        internal static int StableHash(string value)
            => string.IsNullOrEmpty(value) || _stableHash == null ? 0 : (int)_stableHash.Invoke(null, new object[] { value });

        /// <summary>
        /// Adds one to the revision property for any of uint, int and long. Other types, or a
        /// property that is unresolved or not both readable and writable, leave it unchanged.
        /// </summary>
        private static void BumpDataRevision(ZDO zdo)
        {
            if (_dataRevision == null || !_dataRevision.CanRead || !_dataRevision.CanWrite) return;
            object raw = _dataRevision.GetValue(zdo, null);
            Type type = _dataRevision.PropertyType;
            if (type == typeof(uint)) _dataRevision.SetValue(zdo, Convert.ToUInt32(raw) + 1u, null);
            else if (type == typeof(int)) _dataRevision.SetValue(zdo, Convert.ToInt32(raw) + 1, null);
            else if (type == typeof(long)) _dataRevision.SetValue(zdo, Convert.ToInt64(raw) + 1L, null);
        }

        /// <summary>
        /// Swaps a known key prefix for a letter and a colon: "$inn_doing_swimming" becomes
        /// "d:swimming", "$other" becomes "k:other", and text without "$" gets "x:" in front. Plain
        /// text such as "d:swim" becomes "x:d:swim", so expanding it can't mistake it for a
        /// shortened key.
        /// </summary>
        private static string ShortenStatus(string value)
        {
            if (value.StartsWith("$inn_doing_", StringComparison.Ordinal)) return "d:" + value.Substring(11);
            if (value.StartsWith("$inn_status_", StringComparison.Ordinal)) return "s:" + value.Substring(12);
            if (value.StartsWith("$inn_", StringComparison.Ordinal)) return "i:" + value.Substring(5);
            return value.StartsWith("$", StringComparison.Ordinal) ? "k:" + value.Substring(1) : "x:" + value;
        }
        /// <summary>
        /// Inverse of ShortenStatus; a token with none of the known prefixes comes back unchanged.
        /// </summary>
        private static string ExpandStatus(string token)
        {
            if (token.StartsWith("d:", StringComparison.Ordinal)) return "$inn_doing_" + token.Substring(2);
            if (token.StartsWith("s:", StringComparison.Ordinal)) return "$inn_status_" + token.Substring(2);
            if (token.StartsWith("i:", StringComparison.Ordinal)) return "$inn_" + token.Substring(2);
            if (token.StartsWith("k:", StringComparison.Ordinal)) return "$" + token.Substring(2);
            if (token.StartsWith("x:", StringComparison.Ordinal)) return token.Substring(2);
            return token;
        }
        /// <summary>
        /// Same scheme for reasons, with b:, r: and t: for the because, reason and trait prefixes;
        /// e.g. an unlisted "$inn_reason_storm" becomes "r:storm".
        /// </summary>
        private static string ShortenReason(string value)
        {
            if (value.StartsWith("$inn_because_", StringComparison.Ordinal)) return "b:" + value.Substring(13);
            if (value.StartsWith("$inn_reason_", StringComparison.Ordinal)) return "r:" + value.Substring(12);
            if (value.StartsWith("$inn_trait_", StringComparison.Ordinal)) return "t:" + value.Substring(11);
            if (value.StartsWith("$inn_", StringComparison.Ordinal)) return "i:" + value.Substring(5);
            return value.StartsWith("$", StringComparison.Ordinal) ? "k:" + value.Substring(1) : "x:" + value;
        }
        /// <summary>
        /// Inverse of ShortenReason; an unrecognised token comes back unchanged.
        /// </summary>
        private static string ExpandReason(string token)
        {
            if (token.StartsWith("b:", StringComparison.Ordinal)) return "$inn_because_" + token.Substring(2);
            if (token.StartsWith("r:", StringComparison.Ordinal)) return "$inn_reason_" + token.Substring(2);
            if (token.StartsWith("t:", StringComparison.Ordinal)) return "$inn_trait_" + token.Substring(2);
            if (token.StartsWith("i:", StringComparison.Ordinal)) return "$inn_" + token.Substring(2);
            if (token.StartsWith("k:", StringComparison.Ordinal)) return "$" + token.Substring(2);
            if (token.StartsWith("x:", StringComparison.Ordinal)) return token.Substring(2);
            return token;
        }
        /// <summary>
        /// Only "$item_" has its own prefix, so "$item_bread" becomes "i:bread".
        /// </summary>
        private static string ShortenItem(string value)
        {
            if (value.StartsWith("$item_", StringComparison.Ordinal)) return "i:" + value.Substring(6);
            return value.StartsWith("$", StringComparison.Ordinal) ? "k:" + value.Substring(1) : "x:" + value;
        }
        private static string ExpandItem(string token)
        {
            if (token.StartsWith("i:", StringComparison.Ordinal)) return "$item_" + token.Substring(2);
            if (token.StartsWith("k:", StringComparison.Ordinal)) return "$" + token.Substring(2);
            if (token.StartsWith("x:", StringComparison.Ordinal)) return token.Substring(2);
            return token;
        }

        /// <summary>
        /// Keys on stage, exception type and message, so a repeating failure logs once per session
        /// while a new message at the same stage still shows.
        /// </summary>
        private static void LogOnce(string stage, Exception ex)
        {
            var key = stage + ":" + ex.GetType().FullName + ":" + ex.Message;
            if (Logged.Add(key)) _log.LogWarning($"[COMPACT-STATE] {stage} failed open; legacy/string behavior remains available. {ex.GetType().Name}: {ex.Message}");
        }

        /// <summary>
        /// Same shape as the three TryRead methods, so RestoreLegacy019String can take any of them.
        /// </summary>
        private delegate bool CompactReader(ZDO zdo, string fallback, out string value);
        /// <summary>
        /// Lets RestoreLegacy019String compare strings exactly or as reason multisets.
        /// </summary>
        private delegate bool LogicalComparer(string left, string right);
    }
}
