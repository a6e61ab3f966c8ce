/*
 * Lets an idle Caretaker craft an item whose settlement stock is below its explicit target. It
 * does this through Harmony hooks on the Caretaker job's Tick and Exit, with every job and settler
 * member reached by reflection. TickPostfix scans a cached ObjectDB recipe catalog no more than
 * once every ScanEvery seconds per job. It picks the recipe with the largest shortfall, using the
 * nearest station to break ties, claims that output for the settlement, and stores a CraftState
 * keyed by the job's identity. On later ticks TickPrefix replaces the job's own Tick: it fetches
 * ingredients through the job's Fetch, walks to the station, animates for CraftSeconds, and then
 * swaps the ingredients for output marked as sorting cargo. Static dictionaries shared by all jobs
 * hold the per-job state, scan timers, output claims and short-lived stock credits, so other
 * Caretakers do not craft the same item again while the result is still on its way to storage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Allows idle Caretakers to satisfy explicit settlement stock targets at normal crafting benches.
    /// Existing generated Caretaker chores keep priority; cooking stations remain Cook territory.
    /// A crafted result is deposited through the Caretaker sorting-cargo path.
    /// </summary>
    internal static class CaretakerCraftingTuning
    {
        /// <summary>
        /// Seconds the settler must stay in reach of the bench, counted from the first in-reach
        /// tick, before the ingredients are turned into the output.
        /// </summary>
        private const float CraftSeconds = 3.0f;
        /// <summary>
        /// Minimum gap between craft animation triggers and station effects; FaceStation still runs
        /// on every tick in between.
        /// </summary>
        private const float CraftAnimationEvery = 1.15f;
        /// <summary>
        /// Default delay between idle scans for a job. TickPrefix writes its own 1.5 or 3 second
        /// delays after an abandoned craft.
        /// </summary>
        private const float ScanEvery = 2.0f;
        /// <summary>
        /// Lifetime of an output claim. TickPrefix renews it on every tick while the job holds
        /// state, so a claim only lapses once its job stops ticking for this long.
        /// </summary>
        private const float ClaimSeconds = 15.0f;
        /// <summary>
        /// How long a produced or in-transit credit may keep raising EffectiveStockCount before it
        /// is discarded.
        /// </summary>
        private const float ProducedCreditSeconds = 15.0f;

        private static ManualLogSource _log;
        /// <summary>
        /// Feature switch; Active also requires the plugin-wide Plugin.Enabled switch.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Set only after the Tick hooks are patched. It stops Initialize from running twice and
        /// gates Active.
        /// </summary>
        private static bool _installed;

        /// <summary>
        /// Members of the settler and Caretaker job are found by name at start-up, and any of them
        /// may be null. Initialize rejects a missing required one; optional ones are null-checked
        /// or wrapped in try/catch where they are used.
        /// </summary>
        private static Type _settlerType;
        private static Type _caretakerType;
        private static Type _settlementProductionType;
        private static Type _settlementStockType;
        private static MethodInfo _tickMethod;
        private static MethodInfo _exitMethod;
        private static MethodInfo _fetchMethod;
        private static MethodInfo _targetForMethod;
        private static MethodInfo _stockCountMethod;
        private static MethodInfo _stockInvalidateMethod;
        private static MethodInfo _canInteractWithMethod;
        private static MethodInfo _approachMethod;
        private static MethodInfo _holdMethod;
        private static MethodInfo _setStatusMethod;
        private static MethodInfo _findSortingCargoNameMethod;
        private static MethodInfo _hasDepositableItemsMethod;
        private static MethodInfo _gainWorkSkillMethod;
        private static MethodInfo _playInteractionGestureMethod;
        private static MethodInfo _inSettlementAreaMethod;
        private static PropertyInfo _invProperty;
        private static PropertyInfo _seatsProperty;
        private static PropertyInfo _panelNameProperty;
        private static PropertyInfo _charProperty;
        private static PropertyInfo _homePositionProperty;
        private static PropertyInfo _ownerIdProperty;
        private static FieldInfo _settlerInstancesField;
        private static MethodInfo _stopWaitingSitMethod;
        private static FieldInfo _characterZanimField;
        private static MethodInfo _characterSetLookDirMethod;
        private static MethodInfo _zanimSetTriggerMethod;
        private static FieldInfo _zanimAnimatorField;
        /// <summary>
        /// Private Caretaker job fields: its current chore, a loose ItemDrop reference, a pending
        /// repair time, and the wanted item, remaining count and source drawer/chest that
        /// PrepareFetch loads before calling Fetch.
        /// </summary>
        private static FieldInfo _choreField;
        private static FieldInfo _looseField;
        private static FieldInfo _wantedItemField;
        private static FieldInfo _remainingField;
        private static FieldInfo _sourceDrawerField;
        private static FieldInfo _sourceChestField;
        private static FieldInfo _repairDoneAtField;
        private static FieldInfo _objectDbRecipesField;
        private static FieldInfo _allCraftingStationsField;
        private static FieldInfo _craftingStationNameField;
        private static FieldInfo _craftItemEffectsField;
        /// <summary>
        /// Three alternative ways to read a station's level. TryGetStationLevel uses the first one
        /// that was found, in the order method, property, field.
        /// </summary>
        private static MethodInfo _craftingStationLevelMethod;
        private static PropertyInfo _craftingStationLevelProperty;
        private static FieldInfo _craftingStationLevelField;
        private static MethodInfo _inventoryChangedMethod;
        /// <summary>
        /// The localization binding is retried inside Localize whenever the instance or method was
        /// still null.
        /// </summary>
        private static Type _localizationType;
        private static object _localizationInstance;
        private static MethodInfo _localizeMethod;

        /// <summary>
        /// Active craft per Caretaker job, keyed by Key(job). While an entry exists, TickPrefix
        /// runs the craft and skips the job's own Tick.
        /// </summary>
        private static readonly Dictionary<int, CraftState> StateByJob = new Dictionary<int, CraftState>();
        /// <summary>
        /// Earliest Time.time at which each job may scan for craft work again.
        /// </summary>
        private static readonly Dictionary<int, float> NextScanByJob = new Dictionary<int, float>();
        /// <summary>
        /// Last settler seen in either Tick hook for each job, so ExitPrefix can still return
        /// fetched ingredients when Exit receives no settler.
        /// </summary>
        private static readonly Dictionary<int, object> LastSettlerByJob = new Dictionary<int, object>();
        /// <summary>
        /// Claims keyed by settlement and output name, which stop two Caretakers of the same
        /// settlement from chasing the same stock target at once.
        /// </summary>
        private static readonly Dictionary<string, OutputClaim> Claims = new Dictionary<string, OutputClaim>(StringComparer.Ordinal);
        /// <summary>
        /// Temporary stock credits per claim key. They count crafted or in-flight output that the
        /// settlement stock census has not indexed yet.
        /// </summary>
        private static readonly Dictionary<string, ProducedCredit> ProducedCredits = new Dictionary<string, ProducedCredit>(StringComparer.Ordinal);
        /// <summary>
        /// Last stock-invalidate time per settlement key, which limits RefreshTransitStockCensus to
        /// one invalidate every 0.2 seconds.
        /// </summary>
        private static readonly Dictionary<string, float> TransitCensusRefreshAt = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Eligible recipes cached from ObjectDB, with station and ingredients resolved once so
        /// that scans do no per-recipe reflection.
        /// </summary>
        private static readonly List<RecipePlan> RecipeCatalog = new List<RecipePlan>();
        /// <summary>
        /// _catalogDb and _catalogRecipeCount detect a replaced database or a changed recipe count.
        /// _nextCatalogCheck limits that comparison to every 30 seconds for the same database, and
        /// _catalogReported keeps the catalog summary to a single log line.
        /// </summary>
        private static ObjectDB _catalogDb;
        private static float _nextCatalogCheck;
        private static int _catalogRecipeCount = -1;
        private static bool _catalogReported;

        /// <summary>
        /// Binds the config entry and every reflected member, then patches Tick with a prefix and
        /// postfix and, when it exists, Exit with a prefix. It returns early and leaves _installed
        /// false if it is already installed, given a null argument, or missing any required type or
        /// member. A missing optional member only disables the feature that uses it, such as
        /// station level checks or animation.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            if (_installed || config == null || log == null || harmony == null) return;
            _log = log;
            _enabled = config.Bind("Caretaker", "CraftStockTargetsAtBenches", true,
                "Allow idle Caretakers to craft explicit settlement stock targets at workbenches, forges, black forges, artisan tables and Galdr tables. Cooks retain cauldrons, Food Preparation Tables and normal cooking stations.");
            // Nothing else can be bound without these four types, so a missing one disables the
            // whole feature before any member lookup.
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _caretakerType = AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
            _settlementProductionType = AccessTools.TypeByName("Solbero.SettlementProduction");
            _settlementStockType = AccessTools.TypeByName("Solbero.SettlementStock");
            if (_settlerType == null || _caretakerType == null || _settlementProductionType == null || _settlementStockType == null)
            {
                _log.LogWarning("[CARETAKER-CRAFT] Required Solbero types were not found; bench crafting is disabled.");
                return;
            }

            // Tick and Exit take the settler as their only parameter, which the hooks receive as
            // __0.
            _tickMethod = AccessTools.Method(_caretakerType, "Tick", new[] { _settlerType });
            _exitMethod = AccessTools.Method(_caretakerType, "Exit", new[] { _settlerType });
            _fetchMethod = AccessTools.Method(_caretakerType, "Fetch");
            _targetForMethod = AccessTools.Method(_settlementProductionType, "TargetFor", new[] { _settlerType, typeof(string) });
            _stockCountMethod = AccessTools.Method(_settlementStockType, "Count", new[] { _settlerType, typeof(string) });
            _stockInvalidateMethod = AccessTools.Method(_settlementStockType, "Invalidate", new[] { _settlerType });
            _canInteractWithMethod = AccessTools.Method(_settlerType, "CanInteractWith", new[] { typeof(GameObject), typeof(float) });
            _approachMethod = AccessTools.Method(_settlerType, "Approach", new[] { typeof(GameObject), typeof(float), typeof(bool) });
            _holdMethod = AccessTools.Method(_settlerType, "Hold", Type.EmptyTypes);
            _setStatusMethod = AccessTools.Method(_settlerType, "SetStatus", new[] { typeof(string) });
            _findSortingCargoNameMethod = AccessTools.Method(_settlerType, "FindSortingCargoName", Type.EmptyTypes);
            _hasDepositableItemsMethod = AccessTools.Method(_settlerType, "HasDepositableItems", Type.EmptyTypes);
            _gainWorkSkillMethod = AccessTools.Method(_settlerType, "GainWorkSkill", new[] { typeof(float) });
            _playInteractionGestureMethod = AccessTools.Method(_settlerType, "PlayInteractionGesture", Type.EmptyTypes);
            _inSettlementAreaMethod = AccessTools.Method(_settlerType, "InSettlementArea", new[] { typeof(Vector3) });
            _invProperty = AccessTools.Property(_settlerType, "Inv");
            _seatsProperty = AccessTools.Property(_settlerType, "Seats");
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            _charProperty = AccessTools.Property(_settlerType, "Char");
            // Falls back to a property named Home. HomeOf reads the value as a Vector3 for
            // SettlementKey and CountInFlightSortingCargo.
            _homePositionProperty = AccessTools.Property(_settlerType, "HomePosition") ?? AccessTools.Property(_settlerType, "Home");
            _ownerIdProperty = AccessTools.Property(_settlerType, "OwnerId");
            _settlerInstancesField = AccessTools.Field(_settlerType, "Instances");
            Type seatsType = AccessTools.TypeByName("Solbero.SettlerSeats");
            _stopWaitingSitMethod = seatsType != null ? AccessTools.Method(seatsType, "StopWaitingSit", Type.EmptyTypes) : null;
            // These members are looked up with both public and non-public binding flags; they
            // drive facing and craft animation and are all optional.
            _characterZanimField = typeof(Character).GetField("m_zanim", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _characterSetLookDirMethod = typeof(Character).GetMethod("SetLookDir", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(Vector3), typeof(float) }, null);
            _zanimSetTriggerMethod = typeof(ZSyncAnimation).GetMethod("SetTrigger", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(string) }, null);
            _zanimAnimatorField = typeof(ZSyncAnimation).GetField("m_animator", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _choreField = AccessTools.Field(_caretakerType, "_chore");
            _looseField = AccessTools.Field(_caretakerType, "_loose");
            _wantedItemField = AccessTools.Field(_caretakerType, "_wantedItem");
            _remainingField = AccessTools.Field(_caretakerType, "_remaining");
            _sourceDrawerField = AccessTools.Field(_caretakerType, "_sourceDrawer");
            _sourceChestField = AccessTools.Field(_caretakerType, "_sourceChest");
            _repairDoneAtField = AccessTools.Field(_caretakerType, "_repairDoneAt");
            _objectDbRecipesField = AccessTools.Field(typeof(ObjectDB), "m_recipes");
            _allCraftingStationsField = AccessTools.Field(typeof(CraftingStation), "m_allStations");
            _craftingStationNameField = AccessTools.Field(typeof(CraftingStation), "m_name");
            _craftItemEffectsField = AccessTools.Field(typeof(CraftingStation), "m_craftItemEffects");
            // The level reader is tried under two names for the method, the property and the
            // field. If none exists, a station's level is unknown and FindStation skips the
            // minimum-level test.
            _craftingStationLevelMethod = typeof(CraftingStation).GetMethod("GetLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)
                ?? typeof(CraftingStation).GetMethod("GetStationLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
            _craftingStationLevelProperty = typeof(CraftingStation).GetProperty("Level", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? typeof(CraftingStation).GetProperty("StationLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _craftingStationLevelField = typeof(CraftingStation).GetField("m_level", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?? typeof(CraftingStation).GetField("m_stationLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Inventory.Changed(bool, bool) is used by NotifyInventoryChanged after cargo markers
            // are edited in custom data.
            _inventoryChangedMethod = typeof(Inventory).GetMethod("Changed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(bool), typeof(bool) }, null);
            BindLocalization();

            // Only these members are mandatory. Exit, stock invalidation, skill gain, gestures,
            // settlement area, seats, level readers and animation members are optional.
            if (_tickMethod == null || _fetchMethod == null || _targetForMethod == null || _stockCountMethod == null
                || _invProperty == null || _choreField == null || _looseField == null || _wantedItemField == null
                || _remainingField == null || _sourceDrawerField == null || _sourceChestField == null
                || _objectDbRecipesField == null || _allCraftingStationsField == null || _craftingStationNameField == null
                || _canInteractWithMethod == null || _approachMethod == null || _holdMethod == null || _setStatusMethod == null
                || _findSortingCargoNameMethod == null || _hasDepositableItemsMethod == null)
            {
                _log.LogWarning("[CARETAKER-CRAFT] One or more required bindings were missing; bench crafting is disabled.");
                return;
            }

            try
            {
                // The prefix can skip the original Tick by returning false. The postfix runs after
                // each Tick and looks for new craft work.
                harmony.Patch(_tickMethod,
                    prefix: new HarmonyMethod(typeof(CaretakerCraftingTuning), nameof(TickPrefix)),
                    postfix: new HarmonyMethod(typeof(CaretakerCraftingTuning), nameof(TickPostfix)));
                // Exit is optional; without it, ExitPrefix never runs, so nothing cancels a craft
                // when the job exits.
                if (_exitMethod != null)
                    harmony.Patch(_exitMethod,
                        prefix: new HarmonyMethod(typeof(CaretakerCraftingTuning), nameof(ExitPrefix)));
                // Set only after Patch succeeds, so a failed patch leaves Active false and both
                // hooks pass through.
                _installed = true;
                VerboseLogBridge.LogVerbose(_log, "[CARETAKER-CRAFT] Idle Caretakers can satisfy explicit stock targets at workbench/forge/black-forge/artisan/Galdr crafting stations. Stock Caretaker chores always get first refusal; Cook food stations are excluded. Ingredients respect their own stock reserves, crafted output is returned through the Caretaker sorting-cargo path and counted while in transit between chests, and two Caretakers will not claim the same output target at once.");
            }
            catch (Exception e)
            {
                _log.LogWarning("[CARETAKER-CRAFT] Failed to install bench-crafting hooks: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// True only when the hooks are installed and both the plugin-wide switch and this
        /// feature's switch are on. Otherwise the Tick hooks return at once and the Caretaker
        /// behaves normally.
        /// </summary>
        private static bool Active
        {
            get { return _installed && Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value; }
        }

        /// <summary>
        /// Returns the identity hash of the job, which ignores any overridden GetHashCode, and 0
        /// for null. It keys every per-job dictionary.
        /// </summary>
        private static int Key(object instance)
        {
            return instance == null ? 0 : RuntimeHelpers.GetHashCode(instance);
        }

        /// <summary>
        /// Runs before each Caretaker Tick. With no CraftState it returns true and the normal Tick
        /// runs. With state it renews the claim, makes the settler stop waiting to sit, runs one
        /// craft step and returns false so the job's own Tick is skipped. An exception drops the
        /// state with ingredient return, delays the next scan by 3 seconds and lets the normal Tick
        /// run. A step reported as unhandled drops state without return and delays scanning by 1.5
        /// seconds.
        /// </summary>
        private static bool TickPrefix(object __instance, object __0)
        {
            if (!Active || __instance == null || __0 == null) return true;
            int key = Key(__instance);
            // Recorded on every active tick, crafting or not, so ExitPrefix has a settler to
            // return ingredients to.
            LastSettlerByJob[key] = __0;
            CraftState state;
            if (!StateByJob.TryGetValue(key, out state)) return true;

            // Renewing before the step keeps the ClaimSeconds claim alive for as long as the craft
            // keeps ticking.
            RenewClaim(state, key);
            StopSitting(__0);
            bool handled;
            try { handled = HandleCraftTick(__instance, __0, state); }
            catch (Exception e)
            {
                _log.LogWarning("[CARETAKER-CRAFT] " + PanelName(__0) + " abandoned bench crafting after " + e.GetType().Name + ": " + e.Message);
                DropState(__instance, __0, true);
                NextScanByJob[key] = Time.time + 3f;
                return true;
            }
            if (!handled)
            {
                DropState(__instance, __0, false);
                NextScanByJob[key] = Time.time + 1.5f;
            }
            // Skipping the original Tick keeps the job's own chore logic from acting in the same
            // frame as the craft step.
            return false;
        }

        /// <summary>
        /// Runs after each Tick, including ticks whose original was skipped. It starts a craft only
        /// when the job has no state, is truly idle, and its scan timer has expired. The timer
        /// moves forward before scanning, so a scan that finds nothing waits ScanEvery seconds. A
        /// found plan is stored here, and TickPrefix acts on it from the next tick.
        /// </summary>
        private static void TickPostfix(object __instance, object __0)
        {
            if (!Active || __instance == null || __0 == null) return;
            int key = Key(__instance);
            LastSettlerByJob[key] = __0;
            // On a tick where the prefix crafted, the stored state ends the postfix here. If the
            // prefix just dropped the state, the delay it wrote blocks an immediate rescan at the
            // next check.
            if (StateByJob.ContainsKey(key) || !CaretakerIsTrulyIdle(__instance, __0)) return;
            float next;
            if (NextScanByJob.TryGetValue(key, out next) && Time.time < next) return;
            NextScanByJob[key] = Time.time + ScanEvery;

            RefreshRecipeCatalog();
            CraftState found = FindCraftWork(__0, key);
            if (found == null) return;
            StateByJob[key] = found;
            StopSitting(__0);
            VerboseLogBridge.LogVerbose(_log, "[CARETAKER-CRAFT] " + PanelName(__0) + " will craft " + Friendly(found.Plan.OutputName) + " x" + found.Plan.OutputAmount + " at " + FriendlyStation(found.Station) + ".");
        }

        /// <summary>
        /// Cancels any craft when the Caretaker job exits: surplus fetched ingredients are marked
        /// as sorting cargo and the claim is released. It then forgets the job's scan timer and
        /// last settler. It does not check Active, so state is cleaned up even after the feature is
        /// switched off. A null settler argument falls back to the one recorded by the Tick hooks.
        /// </summary>
        private static void ExitPrefix(object __instance, object __0)
        {
            if (__instance == null) return;
            int key = Key(__instance);
            object settler = __0;
            if (settler == null) LastSettlerByJob.TryGetValue(key, out settler);
            DropState(__instance, settler, true);
            NextScanByJob.Remove(key);
            LastSettlerByJob.Remove(key);
        }

        /// <summary>
        /// Idle means no chore, no loose item, no pending repair time, no sorting cargo name and
        /// nothing depositable. Any reflection failure counts as busy, except the repair check,
        /// which is skipped when its field is missing or reading it fails.
        /// </summary>
        private static bool CaretakerIsTrulyIdle(object job, object settler)
        {
            if (!IsNothingChore(job)) return false;
            try { if (_looseField.GetValue(job) as ItemDrop != null) return false; } catch { return false; }
            try { if (_repairDoneAtField != null && Convert.ToSingle(_repairDoneAtField.GetValue(job)) > 0f) return false; } catch { }
            try { if (!string.IsNullOrEmpty(_findSortingCargoNameMethod.Invoke(settler, null) as string)) return false; } catch { return false; }
            try { if ((bool)_hasDepositableItemsMethod.Invoke(settler, null)) return false; } catch { return false; }
            return true;
        }

        /// <summary>
        /// The chore is compared by its string form, so a null chore or a value named Nothing
        /// counts as no chore. A read failure counts as busy.
        /// </summary>
        private static bool IsNothingChore(object job)
        {
            try
            {
                object chore = _choreField.GetValue(job);
                return chore == null || string.Equals(chore.ToString(), "Nothing", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs one step of the craft and returns true as soon as a step needs more time. The steps
        /// are: fetch one missing ingredient, walk to the station, hold and animate for
        /// CraftSeconds, then convert. Most failures drop the state with fetched ingredients
        /// returned, so a later idle scan starts from scratch. A failed AddItem after consumption
        /// drops the state without return.
        /// </summary>
        private static bool HandleCraftTick(object job, object settler, CraftState state)
        {
            // The station is revalidated on every tick because it can be destroyed, disabled or
            // marked ignored while the Caretaker works on it.
            if (state == null || state.Plan == null || state.Plan.Output == null || state.Station == null
                || !state.Station.isActiveAndEnabled || !state.Station.gameObject.activeInHierarchy
                || StationIgnored(state.Station))
            {
                DropState(job, settler, true);
                return true;
            }

            Inventory inventory = InventoryOf(settler);
            if (inventory == null) { DropState(job, settler, true); return true; }

            // Ingredients are handled in order. The loop returns while a fetch is under way, so
            // later ingredients are only fetched once the earlier ones are already in the pack.
            foreach (Ingredient ingredient in state.Plan.Ingredients)
            {
                int carried = inventory.CountItems(ingredient.SharedName);
                // Example: the recipe needs 10 and the pack holds 4, so missing is 6. With a stock
                // target of 5 and 12 in stock, available is 12 - 5 = 7, enough to fetch. With 10
                // in stock, available is only 5 and the craft is abandoned.
                int missing = Mathf.Max(0, ingredient.Amount - carried);
                if (missing <= 0) continue;
                // TargetFor returns -1 on failure or when there is no target; clamping to 0 means
                // the whole stock may be used.
                int allowed = Mathf.Max(0, TargetFor(settler, ingredient.SharedName));
                int available = Mathf.Max(0, StockCount(settler, ingredient.SharedName) - allowed);
                if (available < missing) { DropState(job, settler, true); return true; }

                // Reuses the job's own Fetch by loading its wanted-item fields. OnTheWay keeps
                // fetching on later ticks, GaveUp abandons the craft, and any other result counts
                // as done for this ingredient.
                PrepareFetch(job, state, ingredient.SharedName, missing);
                string fetch = _fetchMethod.Invoke(job, new object[] { settler, null })?.ToString() ?? string.Empty;
                if (string.Equals(fetch, "OnTheWay", StringComparison.Ordinal))
                {
                    SetStatus(settler, "Fetching materials for " + Friendly(state.Plan.OutputName));
                    return true;
                }
                if (string.Equals(fetch, "GaveUp", StringComparison.Ordinal)) { DropState(job, settler, true); return true; }
                // Invalidates the stock census after a completed fetch so later counts reflect
                // items taken from storage. It then clears the fetch fields and FetchingItem so
                // the next ingredient starts with no remembered source.
                try { _stockInvalidateMethod?.Invoke(null, new object[] { settler }); } catch { }
                ClearFetchFields(job);
                state.FetchingItem = null;
            }

            GameObject target = state.Station.gameObject;
            bool inReach = false;
            // Reach is tested at 2.8 while the approach uses 2.24, so the settler stops inside the
            // test distance. A failed reach call counts as out of reach.
            try { inReach = (bool)_canInteractWithMethod.Invoke(settler, new object[] { target, 2.8f }); } catch { }
            if (!inReach)
            {
                // Leaving reach resets the timer, so the full CraftSeconds must be spent at the
                // bench in one stretch.
                state.CraftStartedAt = 0f;
                state.NextCraftAnimationAt = 0f;
                _approachMethod.Invoke(settler, new object[] { target, 2.24f, true });
                SetStatus(settler, "Going to craft " + Friendly(state.Plan.OutputName));
                return true;
            }

            _holdMethod.Invoke(settler, null);
            SetStatus(settler, "Crafting " + Friendly(state.Plan.OutputName));
            // Ingredients are checked again at the bench because the pack can change during the
            // walk. A shortfall here abandons the craft rather than fetching again.
            foreach (Ingredient ingredient in state.Plan.Ingredients)
            {
                if (inventory.CountItems(ingredient.SharedName) < ingredient.Amount)
                {
                    state.CraftStartedAt = 0f;
                    state.NextCraftAnimationAt = 0f;
                    DropState(job, settler, true);
                    return true;
                }
            }
            // The first in-reach tick only starts the timer. Example: starting at t = 100, the
            // output is produced on the first tick at or after t = 103.
            if (state.CraftStartedAt <= 0f)
            {
                state.CraftStartedAt = Time.time;
                state.NextCraftAnimationAt = 0f;
                PlayCraftAnimation(settler, state);
                return true;
            }
            if (Time.time - state.CraftStartedAt < CraftSeconds)
            {
                PlayCraftAnimation(settler, state);
                return true;
            }

            // The output is built from the recipe prefab's item data via Clone. It is stacked to
            // the recipe amount (at least 1), unequipped, and tagged with the inn_sort_cargo key,
            // which CountInFlightSortingCargo counts while it travels to storage.
            ItemDrop.ItemData output = state.Plan.Output.m_itemData?.Clone();
            if (output == null) { DropState(job, settler, true); return true; }
            output.m_stack = Mathf.Max(1, state.Plan.OutputAmount);
            output.m_equipped = false;
            // An item without custom data cannot carry the cargo marker, so the craft is abandoned
            // before anything is consumed.
            if (output.m_customData == null) { DropState(job, settler, true); return true; }
            output.m_customData["inn_sort_cargo"] = "1";
            // Space is checked before any ingredient is removed, so a full pack abandons the craft
            // with ingredients intact instead of losing them.
            if (!inventory.CanAddItem(output, output.m_stack))
            {
                SetStatus(settler, "No room for crafted " + Friendly(state.Plan.OutputName));
                DropState(job, settler, true);
                return true;
            }

            // Ingredients are removed by shared name and amount. If AddItem still fails
            // afterwards, the state is dropped without returning ingredients and a warning is
            // logged.
            foreach (Ingredient ingredient in state.Plan.Ingredients)
                inventory.RemoveItem(ingredient.SharedName, ingredient.Amount);
            if (!inventory.AddItem(output))
            {
                _log.LogWarning("[CARETAKER-CRAFT] " + PanelName(settler) + " could not place crafted " + state.Plan.OutputName + " in its pack after consuming ingredients.");
                DropState(job, settler, false);
                return true;
            }
            // Credits the new output to the claim so that scans made before the census indexes it
            // do not craft the same target again.
            NoteProducedCredit(settler, state.ClaimKey, state.Plan.OutputName, output.m_stack);

            try { _stockInvalidateMethod?.Invoke(null, new object[] { settler }); } catch { }
            try { _gainWorkSkillMethod?.Invoke(settler, new object[] { 1f }); } catch { }
            VerboseLogBridge.LogVerbose(_log, "[CARETAKER-CRAFT] " + PanelName(settler) + " crafted " + Friendly(state.Plan.OutputName) + " x" + output.m_stack + " at " + FriendlyStation(state.Station) + "; it is marked as sorting cargo for normal Caretaker return-to-storage.");
            // Success releases the claim and clears the state; the next idle scan decides whether
            // the target still needs more.
            DropState(job, settler, false);
            return true;
        }

        /// <summary>
        /// Loads the job's fetch fields for one ingredient, with remaining set to at least 1.
        /// Source drawer and chest are cleared only when the ingredient changes, so repeated ticks
        /// fetching the same item keep whatever source Fetch already chose.
        /// </summary>
        private static void PrepareFetch(object job, CraftState state, string item, int amount)
        {
            bool newItem = state == null || !string.Equals(state.FetchingItem, item, StringComparison.Ordinal);
            if (state != null) state.FetchingItem = item;
            try { _wantedItemField.SetValue(job, item); } catch { }
            try { _remainingField.SetValue(job, Mathf.Max(1, amount)); } catch { }
            if (newItem)
            {
                try { _sourceDrawerField.SetValue(job, null); } catch { }
                try { _sourceChestField.SetValue(job, null); } catch { }
            }
        }

        /// <summary>
        /// Resets every fetch field the craft wrote; each write is attempted on its own so one
        /// failure does not skip the others.
        /// </summary>
        private static void ClearFetchFields(object job)
        {
            if (job == null) return;
            try { _wantedItemField.SetValue(job, null); } catch { }
            try { _remainingField.SetValue(job, 0); } catch { }
            try { _sourceDrawerField.SetValue(job, null); } catch { }
            try { _sourceChestField.SetValue(job, null); } catch { }
        }

        /// <summary>
        /// Ends a job's craft. It can return surplus ingredients, releases the claim only if this
        /// job still owns it, and clears the fetch fields. With no state it only performs a
        /// harmless Remove.
        /// </summary>
        private static void DropState(object job, object settler, bool returnFetched)
        {
            if (job == null) return;
            int key = Key(job);
            CraftState state;
            if (StateByJob.TryGetValue(key, out state))
            {
                if (returnFetched && settler != null) ReturnFetchedIngredients(settler, state);
                ReleaseClaim(state, key);
                // Only a crafting job's fetch fields are cleared; a job that never crafted keeps
                // them for its own Exit (which releases its source reservation with them).
                ClearFetchFields(job);
            }
            StateByJob.Remove(key);
        }

        /// <summary>
        /// Marks only the amount above what the settler carried when the craft was chosen, so items
        /// it already owned stay unmarked. A whole stack is marked in place, and part of a stack is
        /// split into a marked clone. Example: 3 carried at the start and 10 now, in stacks of 8
        /// and 2 with the 8 listed first: surplus is 7, so 7 are split off as cargo and 1 stays
        /// unmarked.
        /// </summary>
        private static void ReturnFetchedIngredients(object settler, CraftState state)
        {
            Inventory inventory = InventoryOf(settler);
            if (inventory == null || state?.Plan == null) return;

            bool moved = false;
            foreach (Ingredient ingredient in state.Plan.Ingredients)
            {
                int initial;
                state.InitialCarried.TryGetValue(ingredient.SharedName, out initial);
                int current = inventory.CountItems(ingredient.SharedName);
                int surplus = Mathf.Max(0, current - initial);
                if (surplus <= 0) continue;

                // ToList takes a snapshot because the loop removes and adds items in the same
                // inventory.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => i != null && !i.m_equipped && i.m_shared != null && i.m_shared.m_name == ingredient.SharedName).ToList())
                {
                    if (surplus <= 0) break;
                    int take = Mathf.Min(surplus, item.m_stack);
                    if (take <= 0) continue;

                    if (take == item.m_stack)
                    {
                        if (item.m_customData != null)
                        {
                            item.m_customData["inn_sort_cargo"] = "1";
                            moved = true;
                        }
                    }
                    else
                    {
                        // A split needs a free slot. Without one, the whole stack is marked and
                        // surplus is set to zero, so this can return more than was fetched.
                        if (inventory.GetEmptySlots() <= 0)
                        {
                            if (item.m_customData == null) continue;
                            item.m_customData["inn_sort_cargo"] = "1";
                            moved = true;
                            surplus = 0;
                            continue;
                        }
                        ItemDrop.ItemData split = item.Clone();
                        split.m_stack = take;
                        split.m_equipped = false;
                        if (split.m_customData == null) continue;
                        split.m_customData["inn_sort_cargo"] = "1";
                        // The clone is added only after the original stack shrinks. If that add
                        // fails, the clone is added again without the marker.
                        if (!inventory.RemoveItem(item, take)) continue;
                        if (inventory.AddItem(split)) moved = true;
                        else { split.m_customData.Remove("inn_sort_cargo"); inventory.AddItem(split); continue; }
                    }
                    surplus -= take;
                }
            }
            // Marker edits go through custom data, so listeners are notified explicitly, and only
            // when something was marked.
            if (moved)
            {
                NotifyInventoryChanged(inventory);
                VerboseLogBridge.LogVerbose(_log, "[CARETAKER-CRAFT] " + PanelName(settler) + " returned unused fetched crafting ingredients to the normal sorting-cargo path.");
            }
        }

        /// <summary>
        /// Scans the catalog for outputs with a positive target whose effective stock, including
        /// in-flight and credited output, is below target. Each candidate must be unclaimed by
        /// another job, have ingredients above their reserves, and have a usable station. The
        /// largest shortfall wins, then the nearest station: a shortfall of 5 at 40 m beats 3 at 5
        /// m, and of two shortfalls of 5 the closer one wins. The winner is claimed at once, and
        /// the pack counts are recorded for surplus return.
        /// </summary>
        private static CraftState FindCraftWork(object settler, int jobKey)
        {
            if (RecipeCatalog.Count == 0) return null;
            RecipePlan best = null;
            CraftingStation bestStation = null;
            int largestMissing = 0;
            float nearest = float.MaxValue;
            string bestKey = null;
            foreach (RecipePlan plan in RecipeCatalog)
            {
                int target = TargetFor(settler, plan.OutputName);
                if (target <= 0) continue;
                string claimKey = ClaimKey(settler, plan.OutputName);
                int stock = EffectiveStockCount(settler, plan.OutputName, claimKey);
                // The cheap stock and claim tests come before the ingredient and station searches,
                // which call into the settlement and walk every station.
                if (stock >= target || ClaimedByOther(claimKey, jobKey)) continue;
                if (!IngredientsAvailableAboveReserves(settler, plan.Ingredients)) continue;
                CraftingStation station = FindStation(settler, plan.RequiredStation, plan.MinStationLevel);
                if (station == null) continue;
                int missing = Mathf.Max(1, target - stock);
                float distance;
                var c = settler as Component;
                // A settler that is not a Component gets distance 0, so ties then keep the first
                // plan found.
                distance = c != null ? Vector3.Distance(c.transform.position, station.transform.position) : 0f;
                if (best == null || missing > largestMissing || (missing == largestMissing && distance < nearest))
                {
                    best = plan; bestStation = station; largestMissing = missing; nearest = distance; bestKey = claimKey;
                }
            }
            if (best == null) return null;
            Claim(bestKey, jobKey);
            CraftState state = new CraftState { Plan = best, Station = bestStation, ClaimKey = bestKey, CraftStartedAt = 0f, NextCraftAnimationAt = 0f };
            Inventory carriedInventory = InventoryOf(settler);
            // These counts are the baseline ReturnFetchedIngredients subtracts when deciding how
            // much to mark as cargo.
            foreach (Ingredient ingredient in best.Ingredients)
                state.InitialCarried[ingredient.SharedName] = carriedInventory == null ? 0 : carriedInventory.CountItems(ingredient.SharedName);
            return state;
        }

        /// <summary>
        /// Counts carried items plus stock above each ingredient's own target. Example: the recipe
        /// needs 4, the pack has 1, stock is 6 and the target is 4, so 1 + 2 = 3 &lt; 4 and the
        /// recipe is skipped.
        /// </summary>
        private static bool IngredientsAvailableAboveReserves(object settler, List<Ingredient> ingredients)
        {
            Inventory inventory = InventoryOf(settler);
            foreach (Ingredient ingredient in ingredients)
            {
                int carried = inventory == null ? 0 : inventory.CountItems(ingredient.SharedName);
                int allowed = Mathf.Max(0, TargetFor(settler, ingredient.SharedName));
                if (carried + Mathf.Max(0, StockCount(settler, ingredient.SharedName) - allowed) < ingredient.Amount) return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the catalog when ObjectDB is a different object or, checked at most every 30
        /// seconds, when its non-null recipe count changes. An unchanged count for the same
        /// database keeps the cached catalog unless that catalog is empty.
        /// </summary>
        private static void RefreshRecipeCatalog()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || _objectDbRecipesField == null) return;
            if (Time.time < _nextCatalogCheck && ReferenceEquals(db, _catalogDb)) return;
            // The timer moves forward before the read, so a failed or null read also waits 30
            // seconds before the next attempt.
            _nextCatalogCheck = Time.time + 30f;
            IEnumerable recipes = null;
            try { recipes = _objectDbRecipesField.GetValue(db) as IEnumerable; } catch { }
            if (recipes == null) return;
            List<object> list = recipes.Cast<object>().Where(r => r != null).ToList();
            if (ReferenceEquals(db, _catalogDb) && list.Count == _catalogRecipeCount && RecipeCatalog.Count > 0) return;
            _catalogDb = db;
            _catalogRecipeCount = list.Count;
            RecipeCatalog.Clear();
            foreach (object raw in list)
            {
                RecipePlan plan;
                // Recipes that cannot be described or that need a station outside the allowed set
                // never enter the catalog.
                if (!TryDescribeRecipe(raw, out plan) || !AllowedStation(plan.RequiredStation)) continue;
                RecipeCatalog.Add(plan);
            }
            if (!_catalogReported)
            {
                _catalogReported = true;
                VerboseLogBridge.LogVerbose(_log, "[CARETAKER-CRAFT] Cached " + RecipeCatalog.Count + " eligible bench recipe(s) from " + list.Count + " ObjectDB recipe(s); cauldrons/Food Preparation Tables and non-requested stations are excluded.");
            }
        }

        /// <summary>
        /// Reads a recipe through named fields, looked up on the recipe's actual type. It rejects
        /// disabled recipes, outputs without a shared name, recipes with no station, and recipes
        /// with no positive ingredient. Duplicate ingredient entries are summed. Amounts come from
        /// GetAmount(1). Output amount and minimum station level default to 1 when the field is
        /// absent and are clamped to at least 1. Any exception rejects the recipe.
        /// </summary>
        private static bool TryDescribeRecipe(object recipe, out RecipePlan plan)
        {
            plan = null;
            if (recipe == null) return false;
            Type t = recipe.GetType();
            FieldInfo itemField = AccessTools.Field(t, "m_item");
            FieldInfo amountField = AccessTools.Field(t, "m_amount");
            FieldInfo resourcesField = AccessTools.Field(t, "m_resources");
            FieldInfo stationField = AccessTools.Field(t, "m_craftingStation");
            FieldInfo minLevelField = AccessTools.Field(t, "m_minStationLevel");
            FieldInfo enabledField = AccessTools.Field(t, "m_enabled");
            if (itemField == null || resourcesField == null || stationField == null) return false;
            try
            {
                // The enabled flag is honoured only when it exists and is a bool.
                if (enabledField != null && enabledField.FieldType == typeof(bool) && !(bool)enabledField.GetValue(recipe)) return false;
                ItemDrop output = itemField.GetValue(recipe) as ItemDrop;
                if (output == null || output.m_itemData?.m_shared == null) return false;
                string name = output.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(name)) return false;
                CraftingStation station = stationField.GetValue(recipe) as CraftingStation;
                if (station == null) return false;
                Piece.Requirement[] requirements = resourcesField.GetValue(recipe) as Piece.Requirement[];
                if (requirements == null || requirements.Length == 0) return false;
                Dictionary<string, int> ingredients = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Piece.Requirement req in requirements)
                {
                    if (req == null || req.m_resItem == null || req.m_resItem.m_itemData?.m_shared == null) continue;
                    int amount = Mathf.Max(0, req.GetAmount(1));
                    if (amount <= 0) continue;
                    string rawName = req.m_resItem.m_itemData.m_shared.m_name;
                    int current;
                    ingredients.TryGetValue(rawName, out current);
                    ingredients[rawName] = current + amount;
                }
                if (ingredients.Count == 0) return false;
                plan = new RecipePlan
                {
                    Recipe = recipe,
                    Output = output,
                    OutputName = name,
                    OutputAmount = amountField == null ? 1 : Mathf.Max(1, Convert.ToInt32(amountField.GetValue(recipe))),
                    RequiredStation = station,
                    MinStationLevel = minLevelField == null ? 1 : Mathf.Max(1, Convert.ToInt32(minLevelField.GetValue(recipe)))
                };
                foreach (KeyValuePair<string, int> pair in ingredients)
                    plan.Ingredients.Add(new Ingredient { SharedName = pair.Key, Amount = pair.Value });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches on the lower-cased reflected station name joined with the object name.
        /// Exclusions are tested first, so a name matching both lists is refused; stonecutters are
        /// excluded as well. The plain "forge" substring also covers black forges.
        /// </summary>
        private static bool AllowedStation(CraftingStation station)
        {
            if (station == null) return false;
            string name = (StationName(station) ?? string.Empty) + " " + station.name;
            string probe = name.ToLowerInvariant();
            // Cook's food preparation/cauldron stations remain outside this responsibility.
            if (probe.Contains("cauldron") || probe.Contains("foodprep") || probe.Contains("preptable")
                || probe.Contains("cooking") || probe.Contains("stonecutter")) return false;
            return probe.Contains("workbench") || probe.Contains("blackforge") || probe.Contains("black forge") || probe.Contains("forge")
                || probe.Contains("artisan") || probe.Contains("magetable") || probe.Contains("galdr");
        }

        /// <summary>
        /// Finds the nearest station that is active, allowed, not ignored and named the same as the
        /// recipe's station. It must also be inside the settler's settlement, pass
        /// PrivateArea.CheckAccess, have no player within 1.2 of it, and meet the minimum level
        /// when the level is readable.
        /// </summary>
        private static CraftingStation FindStation(object settler, CraftingStation required, int minLevel)
        {
            if (required == null || !AllowedStation(required)) return null;
            string requiredName = StationName(required);
            if (string.IsNullOrEmpty(requiredName)) return null;
            IEnumerable stations = null;
            try { stations = _allCraftingStationsField.GetValue(null) as IEnumerable; } catch { }
            if (stations == null) return null;
            CraftingStation chosen = null;
            float nearest = float.MaxValue;
            var c = settler as Component;
            foreach (object raw in stations)
            {
                CraftingStation station = raw as CraftingStation;
                // Candidates go through AllowedStation again because the global station list holds
                // every kind of station.
                if (station == null || !station.isActiveAndEnabled || !station.gameObject.activeInHierarchy || !AllowedStation(station)) continue;
                if (!string.Equals(StationName(station), requiredName, StringComparison.Ordinal)) continue;
                if (StationIgnored(station)) continue;
                Vector3 p = station.transform.position;
                // A player standing at the bench keeps the Caretaker from using it, and so does a
                // point outside the settlement or one that fails the access check.
                if (!InSettlement(settler, p) || !PrivateArea.CheckAccess(p, 0, false) || Player.GetClosestPlayer(p, 1.2f) != null) continue;
                int? level = TryGetStationLevel(station);
                // An unreadable level leaves the station eligible.
                if (level.HasValue && level.Value < minLevel) continue;
                float distance = c == null ? 0f : Vector3.Distance(c.transform.position, p);
                if (distance < nearest) { nearest = distance; chosen = station; }
            }
            return chosen;
        }

        /// <summary>
        /// Asks the station manager's ignore list through the station's own or parent network view.
        /// A null station counts as ignored; an error counts as not ignored.
        /// </summary>
        private static bool StationIgnored(CraftingStation station)
        {
            if (station == null) return true;
            try { ZNetView view = station.GetComponent<ZNetView>() ?? station.GetComponentInParent<ZNetView>(); return view != null && BedStationManagementTuning.IsStationIgnored(view); }
            catch { return false; }
        }

        /// <summary>
        /// When the settlement-area method is missing every point counts as inside; a failing call
        /// counts as outside.
        /// </summary>
        private static bool InSettlement(object settler, Vector3 point)
        {
            try { return _inSettlementAreaMethod == null || (bool)_inSettlementAreaMethod.Invoke(settler, new object[] { point }); }
            catch { return false; }
        }
        /// <summary>
        /// Returns null when no reader exists or the read throws, and FindStation then skips the
        /// level test.
        /// </summary>
        private static int? TryGetStationLevel(CraftingStation station)
        {
            if (station == null) return null;
            try
            {
                if (_craftingStationLevelMethod != null) return Convert.ToInt32(_craftingStationLevelMethod.Invoke(station, null));
                if (_craftingStationLevelProperty != null) return Convert.ToInt32(_craftingStationLevelProperty.GetValue(station, null));
                if (_craftingStationLevelField != null) return Convert.ToInt32(_craftingStationLevelField.GetValue(station));
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Prefers the reflected m_name, which is what stations are compared by, and falls back to
        /// the GameObject name.
        /// </summary>
        private static string StationName(CraftingStation station)
        {
            if (station == null) return string.Empty;
            try { string name = _craftingStationNameField?.GetValue(station) as string; return string.IsNullOrEmpty(name) ? station.name : name; }
            catch { return station.name; }
        }
        private static string FriendlyStation(CraftingStation station)
        {
            string raw = StationName(station);
            if (string.IsNullOrEmpty(raw)) return "crafting station";
            return Localize(raw);
        }
        private static string Friendly(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName)) return "item";
            return Localize(sharedName);
        }

        /// <summary>
        /// Looks up the static instance first as a property, then as a field, and the single-string
        /// Localize method. Any failure leaves both null so Localize can retry later.
        /// </summary>
        private static void BindLocalization()
        {
            _localizationType = AccessTools.TypeByName("Localization");
            _localizationInstance = null;
            _localizeMethod = null;
            if (_localizationType == null) return;
            try
            {
                PropertyInfo instanceProperty = _localizationType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo instanceField = instanceProperty == null ? _localizationType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
                _localizationInstance = instanceProperty != null ? instanceProperty.GetValue(null, null) : instanceField?.GetValue(null);
                _localizeMethod = _localizationType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(method => method.Name == "Localize"
                        && method.GetParameters().Length == 1
                        && method.GetParameters()[0].ParameterType == typeof(string));
            }
            catch
            {
                _localizationInstance = null;
                _localizeMethod = null;
            }
        }

        /// <summary>
        /// Retries binding when the instance was not available yet. It returns the raw text
        /// whenever localization cannot be used or returns null.
        /// </summary>
        private static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text) || _localizationType == null) return text;
            if (_localizationInstance == null || _localizeMethod == null) BindLocalization();
            if (_localizationInstance == null || _localizeMethod == null) return text;
            try { return _localizeMethod.Invoke(_localizationInstance, new object[] { text }) as string ?? text; }
            catch { return text; }
        }

        /// <summary>
        /// Calls Inventory.Changed(false, false) so listeners see items whose cargo marker was set
        /// in place.
        /// </summary>
        private static void NotifyInventoryChanged(Inventory inventory)
        {
            if (inventory == null || _inventoryChangedMethod == null) return;
            try { _inventoryChangedMethod.Invoke(inventory, new object[] { false, false }); }
            catch { }
        }

        private static Inventory InventoryOf(object settler) { try { return _invProperty?.GetValue(settler, null) as Inventory; } catch { return null; } }
        /// <summary>
        /// Returns -1 for no settler, no name or a failed lookup. Callers treat values of 0 or less
        /// as nothing to craft and clamp them to 0 when used as a reserve.
        /// </summary>
        private static int TargetFor(object settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName)) return -1;
            try { return Convert.ToInt32(_targetForMethod.Invoke(null, new object[] { settler, sharedName })); } catch { return -1; }
        }
        /// <summary>
        /// Returns 0 on failure, which makes ingredients look unavailable and the output look
        /// short.
        /// </summary>
        private static int StockCount(object settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName)) return 0;
            try { return Convert.ToInt32(_stockCountMethod.Invoke(null, new object[] { settler, sharedName })); } catch { return 0; }
        }

        /// <summary>
        /// While marked cargo of this item sits in any same-settlement pack, the census is
        /// refreshed and the in-flight amount added, and that snapshot replaces the claim's credit.
        /// Otherwise a live credit adds only the part the census has not yet absorbed. Example:
        /// baseline 4, pending 3, census now 6, so 2 are indexed and 1 is still credited, giving 7.
        /// Once the census reaches 7, the credit is removed.
        /// </summary>
        private static int EffectiveStockCount(object settler, string sharedName, string claimKey)
        {
            int transit = CountInFlightSortingCargo(settler, sharedName);
            int observed;
            if (transit > 0)
            {
                RefreshTransitStockCensus(settler);
                observed = StockCount(settler, sharedName);
                if (!string.IsNullOrEmpty(claimKey))
                    ProducedCredits[claimKey] = new ProducedCredit { BaselineStock = observed, Pending = transit, Until = Time.time + ProducedCreditSeconds };
                return observed + transit;
            }

            observed = StockCount(settler, sharedName);
            ProducedCredit credit;
            if (string.IsNullOrEmpty(claimKey) || !ProducedCredits.TryGetValue(claimKey, out credit)) return observed;
            if (Time.time >= credit.Until) { ProducedCredits.Remove(claimKey); return observed; }

            // Once the cargo parcel has been accepted and indexed, the ordinary
            // census owns it. Do not retain the temporary credit as a permanent
            // surplus and masked stock deficits.
            int indexedIncrease = Mathf.Max(0, observed - credit.BaselineStock);
            int remaining = Mathf.Max(0, credit.Pending - indexedIncrease);
            if (remaining <= 0) { ProducedCredits.Remove(claimKey); return observed; }
            return observed + remaining;
        }

        /// <summary>
        /// Sums marked, unequipped stacks of the item across every settler instance with the same
        /// owner and a home within 1 unit on the horizontal plane. Any missing binding gives 0, so
        /// stock is then taken from the census alone.
        /// </summary>
        private static int CountInFlightSortingCargo(object settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName) || _settlerInstancesField == null || _invProperty == null || _homePositionProperty == null || _ownerIdProperty == null) return 0;
            var owner = OwnerOf(settler);
            var home = HomeOf(settler);
            IEnumerable settlers = null;
            try { settlers = _settlerInstancesField.GetValue(null) as IEnumerable; } catch { }
            if (settlers == null) return 0;
            int total = 0;
            foreach (object other in settlers)
            {
                if (other == null || OwnerOf(other) != owner) continue;
                Vector3 otherHome = HomeOf(other);
                float dx = otherHome.x - home.x, dz = otherHome.z - home.z;
                // Compares squared horizontal distance against 1, so height differences between
                // homes are ignored.
                if (dx * dx + dz * dz > 1f) continue;
                Inventory inventory = InventoryOf(other);
                if (inventory == null) continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item?.m_shared == null || item.m_stack <= 0 || item.m_equipped) continue;
                    if (!string.Equals(item.m_shared.m_name, sharedName, StringComparison.Ordinal)) continue;
                    if (item.m_customData != null && item.m_customData.ContainsKey("inn_sort_cargo")) total += item.m_stack;
                }
            }
            return total;
        }

        private static void RefreshTransitStockCensus(object settler)
        {
            if (settler == null || _stockInvalidateMethod == null) return;
            string key = SettlementKey(settler);
            float last;
            // Several scans in the same moment share one invalidate instead of rebuilding the
            // census for each recipe.
            if (TransitCensusRefreshAt.TryGetValue(key, out last) && Time.time - last < 0.2f) return;
            TransitCensusRefreshAt[key] = Time.time;
            try { _stockInvalidateMethod.Invoke(null, new object[] { settler }); } catch { }
        }

        /// <summary>
        /// A failed read gives owner 0, so settlers whose owner cannot be read are grouped
        /// together.
        /// </summary>
        private static long OwnerOf(object settler)
        {
            try { return Convert.ToInt64(_ownerIdProperty?.GetValue(settler, null) ?? 0L); } catch { return 0L; }
        }
        private static Vector3 HomeOf(object settler)
        {
            try { object value = _homePositionProperty?.GetValue(settler, null); if (value is Vector3) return (Vector3)value; } catch { }
            return Vector3.zero;
        }
        /// <summary>
        /// Starts a fresh credit, with the current census as baseline, when none exists or the old
        /// one has expired. It then adds the amount and pushes the expiry out by
        /// ProducedCreditSeconds, so crafts within that window accumulate into one credit.
        /// </summary>
        private static void NoteProducedCredit(object settler, string claimKey, string sharedName, int amount)
        {
            if (settler == null || string.IsNullOrEmpty(claimKey) || string.IsNullOrEmpty(sharedName) || amount <= 0) return;
            ProducedCredit credit;
            if (!ProducedCredits.TryGetValue(claimKey, out credit) || Time.time >= credit.Until)
            {
                credit = new ProducedCredit { BaselineStock = StockCount(settler, sharedName), Pending = 0 };
                ProducedCredits[claimKey] = credit;
            }
            credit.Pending += amount;
            credit.Until = Time.time + ProducedCreditSeconds;
        }
        private static string PanelName(object settler) { try { return _panelNameProperty?.GetValue(settler, null)?.ToString() ?? "Caretaker"; } catch { return "Caretaker"; } }
        /// <summary>
        /// Makes a settler that is waiting for a seat stand up so it can walk to the bench; errors
        /// are ignored.
        /// </summary>
        private static void StopSitting(object settler)
        {
            try { object seats = _seatsProperty?.GetValue(settler, null); if (seats != null) _stopWaitingSitMethod?.Invoke(seats, null); } catch { }
        }
        private static void SetStatus(object settler, string status) { try { _setStatusMethod?.Invoke(settler, new object[] { status }); } catch { } }
        /// <summary>
        /// Combines the owner id with the home position rounded to half units. Example: owner 7
        /// with home x 10.2 and z -3.7 gives "7:20:-7".
        /// </summary>
        private static string SettlementKey(object settler)
        {
            long owner = OwnerOf(settler); Vector3 home = HomeOf(settler);
            return owner + ":" + Mathf.RoundToInt(home.x * 2f) + ":" + Mathf.RoundToInt(home.z * 2f);
        }
        /// <summary>
        /// Claims and credits are per settlement and output, so each Caretaker of one settlement
        /// sees the same key for an item.
        /// </summary>
        private static string ClaimKey(object settler, string output) { return SettlementKey(settler) + ":" + output; }
        /// <summary>
        /// Expired claims are pruned first. A live claim held by the same job does not block it.
        /// </summary>
        private static bool ClaimedByOther(string key, int jobKey)
        {
            if (string.IsNullOrEmpty(key)) return false;
            PruneClaims();
            OutputClaim claim;
            return Claims.TryGetValue(key, out claim) && claim.JobKey != jobKey && Time.time < claim.Until;
        }
        /// <summary>
        /// Overwrites any existing claim, which is how RenewClaim extends its own claim.
        /// </summary>
        private static void Claim(string key, int jobKey)
        {
            if (string.IsNullOrEmpty(key)) return;
            Claims[key] = new OutputClaim { JobKey = jobKey, Until = Time.time + ClaimSeconds };
        }
        private static void RenewClaim(CraftState state, int jobKey)
        {
            if (state == null || string.IsNullOrEmpty(state.ClaimKey)) return;
            Claim(state.ClaimKey, jobKey);
        }
        /// <summary>
        /// Removes the claim only when this job owns it, so a claim already taken over by another
        /// job stays in place.
        /// </summary>
        private static void ReleaseClaim(CraftState state, int jobKey)
        {
            if (state == null || string.IsNullOrEmpty(state.ClaimKey)) return;
            OutputClaim claim;
            if (Claims.TryGetValue(state.ClaimKey, out claim) && claim.JobKey == jobKey) Claims.Remove(state.ClaimKey);
        }
        /// <summary>
        /// Expired keys are collected into a list before removal because the dictionary cannot
        /// change while it is enumerated.
        /// </summary>
        private static void PruneClaims()
        {
            foreach (string key in Claims.Where(pair => Time.time >= pair.Value.Until).Select(pair => pair.Key).ToList()) Claims.Remove(key);
        }

        /// <summary>
        /// Turns the settler toward the station on the horizontal plane by at most 240 degrees per
        /// second and sets the character's look direction. It does nothing when the settler stands
        /// on the station's position.
        /// </summary>
        private static void FaceStation(object settler, CraftingStation station)
        {
            var c = settler as Component;
            if (c == null || station == null) return;
            Vector3 direction = station.transform.position - c.transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.001f) return;
            direction.Normalize();
            c.transform.rotation = Quaternion.RotateTowards(c.transform.rotation, Quaternion.LookRotation(direction), 240f * Time.deltaTime);
            try { Character character = _charProperty?.GetValue(settler, null) as Character; if (character != null) _characterSetLookDirMethod?.Invoke(character, new object[] { direction, 0f }); } catch { }
        }

        /// <summary>
        /// Reads the animator's parameters by reflection and looks for a Trigger-type parameter
        /// with that name, ignoring case. Any failure counts as absent.
        /// </summary>
        private static bool HasTrigger(object animator, string name)
        {
            if (animator == null || string.IsNullOrEmpty(name)) return false;
            try
            {
                PropertyInfo p = animator.GetType().GetProperty("parameters", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                IEnumerable values = p?.GetValue(animator, null) as IEnumerable;
                if (values == null) return false;
                foreach (object raw in values)
                {
                    if (raw == null) continue;
                    Type parameterType = raw.GetType();
                    object type = parameterType.GetProperty("type", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(raw, null);
                    string parameterName = parameterType.GetProperty("name", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(raw, null) as string;
                    if (type != null && string.Equals(type.ToString(), "Trigger", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(parameterName, name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Prefers work, then forge, then interact. An animator with none of them gives null, and
        /// the caller then plays the settler's gesture. An unreadable animator falls back to
        /// interact.
        /// </summary>
        private static string CraftTrigger(object zanim)
        {
            object animator = null;
            try { animator = _zanimAnimatorField?.GetValue(zanim); } catch { }
            if (animator != null)
            {
                if (HasTrigger(animator, "work")) return "work";
                if (HasTrigger(animator, "forge")) return "forge";
                if (HasTrigger(animator, "interact")) return "interact";
                return null;
            }
            return "interact";
        }

        /// <summary>
        /// Tries the six-parameter Create overload first and then the two-parameter one; failures
        /// only skip the effect.
        /// </summary>
        private static void PlayStationCraftEffect(CraftState state)
        {
            if (state == null || state.Station == null || _craftItemEffectsField == null) return;
            try
            {
                object effects = _craftItemEffectsField.GetValue(state.Station);
                if (effects == null) return;
                Type effectsType = effects.GetType();
                Vector3 position = state.Station.transform.position;
                Quaternion rotation = state.Station.transform.rotation;
                MethodInfo create = effectsType.GetMethod("Create", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID) }, null);
                if (create != null)
                {
                    create.Invoke(effects, new object[] { position, rotation, null, 1f, -1, default(ZDOID) });
                    return;
                }
                create = effectsType.GetMethod("Create", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(Vector3), typeof(Quaternion) }, null);
                create?.Invoke(effects, new object[] { position, rotation });
            }
            catch { }
        }

        /// <summary>
        /// Faces the station on every call but fires the trigger and station effect at most once
        /// every CraftAnimationEvery seconds. With ticks from t = 0 to 3, triggers fire near 0,
        /// 1.15 and 2.3. When the character, its animation component or a usable trigger is
        /// missing, or anything throws, it falls back to the settler's interaction gesture.
        /// </summary>
        private static void PlayCraftAnimation(object settler, CraftState state)
        {
            if (settler == null || state == null || state.Station == null) return;
            FaceStation(settler, state.Station);
            if (Time.time < state.NextCraftAnimationAt) return;
            state.NextCraftAnimationAt = Time.time + CraftAnimationEvery;
            PlayStationCraftEffect(state);
            try
            {
                Character character = _charProperty?.GetValue(settler, null) as Character;
                if (character == null || _characterZanimField == null || _zanimSetTriggerMethod == null) { _playInteractionGestureMethod?.Invoke(settler, null); return; }
                object zanim = _characterZanimField.GetValue(character);
                if (zanim == null) { _playInteractionGestureMethod?.Invoke(settler, null); return; }
                string trigger = CraftTrigger(zanim);
                if (!string.IsNullOrEmpty(trigger)) _zanimSetTriggerMethod.Invoke(zanim, new object[] { trigger });
                else _playInteractionGestureMethod?.Invoke(settler, null);
            }
            catch
            {
                try { _playInteractionGestureMethod?.Invoke(settler, null); } catch { }
            }
        }

        /// <summary>
        /// SharedName is the item's shared m_name, the key used for inventory counts, stock targets
        /// and stock counts.
        /// </summary>
        private sealed class Ingredient { internal string SharedName; internal int Amount; }
        /// <summary>
        /// A recipe resolved once by TryDescribeRecipe, holding summed ingredients and amounts
        /// clamped to at least 1.
        /// </summary>
        private sealed class RecipePlan
        {
            internal object Recipe; internal ItemDrop Output; internal string OutputName; internal int OutputAmount;
            internal CraftingStation RequiredStation; internal int MinStationLevel; internal readonly List<Ingredient> Ingredients = new List<Ingredient>();
        }
        /// <summary>
        /// A job's craft in progress. A CraftStartedAt of 0 means the timer has not started.
        /// FetchingItem lets PrepareFetch keep the fetch source while the ingredient stays the
        /// same. InitialCarried holds the pack counts at the moment the plan was chosen.
        /// </summary>
        private sealed class CraftState
        {
            internal RecipePlan Plan; internal CraftingStation Station; internal float CraftStartedAt; internal float NextCraftAnimationAt;
            internal string ClaimKey; internal string FetchingItem;
            internal readonly Dictionary<string, int> InitialCarried = new Dictionary<string, int>(StringComparer.Ordinal);
        }
        /// <summary>
        /// The job that owns an output target and the Time.time at which that ownership lapses.
        /// </summary>
        private sealed class OutputClaim { internal int JobKey; internal float Until; }
        /// <summary>
        /// Stock seen when the credit began, output still expected to appear in the census, and the
        /// credit's expiry time.
        /// </summary>
        private sealed class ProducedCredit { internal int BaselineStock; internal int Pending; internal float Until; }
    }
}
