/*
 * Hooks a cook job through Harmony so that idle cooks can craft chosen recipes at crafting
 * stations. Initialize resolves the job, settler, production and stock types and their members by
 * reflection. It patches Tick, and also Exit, PickSomethingToCook and IdleStatus when they exist;
 * nothing is patched unless every required member is found. The Tick postfix scans recipes for an
 * idle cook and stores a PrepState keyed by the cook object's identity. From the next Tick, the
 * prefix drives that state through fetching, approaching, a timed craft and output, and skips the
 * original Tick while the job lasts. Separate dictionaries throttle scans, remember each cook's
 * last settler, and mark settlers whose cooking was blocked by reserves, which the IdleStatus
 * postfix reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex {
    // Allows settlement cooks to craft normal food recipes whose output is either a
    // cooking-station conversion input or a nutritious consumable. When an idle cook
    // finds such a recipe below its stock target (or still needed by a conversion that
    // consumes it) and the settlement holds its ingredients above their reserves, the
    // cook fetches the ingredients, holds at the nearest suitable crafting station for
    // a short crafting time with animation and station effects, then consumes the
    // ingredients and adds the output to its pack marked as cook cargo.
    internal static class CookPreparedRecipeTuning {
        /// <summary>
        /// Seconds the cook must stay near the station, counted from CraftStartedAt, before output
        /// is made. Moving out of range resets the count, so the total wait can be longer.
        /// </summary>
        private const float CraftSeconds = 3f;
        /// <summary>
        /// Minimum gap between animation triggers and station effects while crafting. With 3
        /// seconds of crafting and frequent ticks, they fire at about 0, 1.15 and 2.3 seconds,
        /// three times in all.
        /// </summary>
        private const float CraftAnimationEvery = 1.15f;
        private static ManualLogSource _log;
        /// <summary>
        /// Set only after the patches apply without error. It gates Active and stops a second
        /// Initialize from patching again.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Reflected types and members, all resolved once in Initialize and null when absent. The
        /// ones checked before patching must exist. Every use of the others guards for null.
        /// </summary>
        private static Type _settlerType;
        private static Type _cookJobType;
        private static Type _settlementProductionType;
        private static Type _settlementStockType;
        private static MethodInfo _tickMethod;
        private static MethodInfo _exitMethod;
        private static MethodInfo _pickSomethingToCookMethod;
        private static MethodInfo _idleStatusMethod;
        private static MethodInfo _fetchMethod;
        private static MethodInfo _targetForMethod;
        private static MethodInfo _stockCountMethod;
        private static MethodInfo _stockInvalidateMethod;
        private static MethodInfo _resolveIntakeStoragesMethod;
        private static MethodInfo _resolveStorageMethod;
        private static MethodInfo _farmCargoCountMethod;
        private static MethodInfo _canInteractWithMethod;
        private static MethodInfo _approachMethod;
        private static MethodInfo _holdMethod;
        private static MethodInfo _setStatusMethod;
        private static MethodInfo _stopWaitingSitMethod;
        private static MethodInfo _playInteractionGestureMethod;
        private static MethodInfo _inSettlementAreaMethod;
        private static PropertyInfo _invProperty;
        private static PropertyInfo _seatsProperty;
        private static PropertyInfo _panelNameProperty;
        private static PropertyInfo _charProperty;
        private static FieldInfo _characterZanimField;
        private static MethodInfo _characterSetLookDirMethod;
        private static MethodInfo _zanimSetTriggerMethod;
        private static FieldInfo _zanimAnimatorField;
        private static FieldInfo _errandField;
        private static FieldInfo _looseDishField;
        private static FieldInfo _wantedItemField;
        private static FieldInfo _wantedCountField;
        private static FieldInfo _drawerField;
        private static FieldInfo _objectDbRecipesField;
        private static FieldInfo _znetPrefabsField;
        private static FieldInfo _allCraftingStationsField;
        private static FieldInfo _craftingStationNameField;
        private static FieldInfo _craftItemEffectsField;
        /// <summary>
        /// Three alternative ways to read a station's level. TryGetStationLevel tries the method,
        /// then the property, then the field.
        /// </summary>
        private static MethodInfo _craftingStationLevelMethod;
        private static PropertyInfo _craftingStationLevelProperty;
        private static FieldInfo _craftingStationLevelField;
        /// <summary>
        /// The current prepared-recipe job for each cook, keyed by Key(cook). While an entry
        /// exists, TickPrefix takes over that cook's tick.
        /// </summary>
        private static readonly Dictionary<int, PrepState> StateByCook = new Dictionary<int, PrepState>();
        /// <summary>
        /// Earliest Time.time at which TickPostfix may scan again for the cook. It is set 1.5
        /// seconds ahead on each scan and after a job ends normally, and 3 seconds ahead after an
        /// exception.
        /// </summary>
        private static readonly Dictionary<int, float> NextScanByCook = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by settler, not by cook. PickSomethingToCookPostfix sets it to now plus 2 seconds,
        /// and IdleStatusPostfix reports the idle status until then.
        /// </summary>
        private static readonly Dictionary<int, float> ReserveBlockedUntilBySettler = new Dictionary<int, float>();
        /// <summary>
        /// IdleStatus receives only the cook and a container, so the settler seen in the latest
        /// Tick is remembered here for its postfix.
        /// </summary>
        private static readonly Dictionary<int, object> LastSettlerByCook = new Dictionary<int, object>();
        /// <summary>
        /// Shared names consumed by any CookingStation conversion found among the scene prefabs.
        /// RefreshCookingMap rebuilds it.
        /// </summary>
        private static readonly HashSet<string> CookingInputs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each conversion input to the set of output names it can be converted into.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> CookingOutputsByInput = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        private static float _nextCookingMapRefresh;

        /// <summary>
        /// Returns at once if already installed or if given a null log or Harmony instance. A
        /// missing type or required member logs a warning and returns before any patching, so
        /// _installed stays false and every hook stays inert.
        /// </summary>
        internal static void Initialize(ManualLogSource log, Harmony harmony) {
            if (_installed || log == null || harmony == null) return;
            _log = log;
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _cookJobType = AccessTools.TypeByName("Solbero.Jobs.CookJob");
            _settlementProductionType = AccessTools.TypeByName("Solbero.SettlementProduction");
            _settlementStockType = AccessTools.TypeByName("Solbero.SettlementStock");
            if (_settlerType == null || _cookJobType == null ||
                _settlementProductionType == null || _settlementStockType == null) {
                _log.LogWarning("[COOK-PREP] Required Solbero cook/stock types were not found; prepared-recipe crafting is disabled.");
                return;
            }
            // Tick and Exit are matched with the settler as their only parameter. That argument is
            // what the patches receive as __0.
            _tickMethod = AccessTools.Method(_cookJobType, "Tick", new[] { _settlerType });
            _exitMethod = AccessTools.Method(_cookJobType, "Exit", new[] { _settlerType });
            // Matched by name alone. Its postfix binds the original parameters by position (__0
            // and __3).
            _pickSomethingToCookMethod = AccessTools.Method(_cookJobType, "PickSomethingToCook");
            _idleStatusMethod = AccessTools.Method(_cookJobType, "IdleStatus", new[] { typeof(Container) });
            _fetchMethod = AccessTools.Method(_cookJobType, "Fetch", new[] { _settlerType, typeof(Container) });
            _targetForMethod = AccessTools.Method(_settlementProductionType, "TargetFor", new[] { _settlerType, typeof(string) });
            _stockCountMethod = AccessTools.Method(_settlementStockType, "Count", new[] { _settlerType, typeof(string) });
            _stockInvalidateMethod = AccessTools.Method(_settlementStockType, "Invalidate", new[] { _settlerType });
            _resolveIntakeStoragesMethod = AccessTools.Method(_settlerType, "ResolveIntakeStorages", Type.EmptyTypes);
            _resolveStorageMethod = AccessTools.Method(_settlerType, "ResolveStorage", Type.EmptyTypes);
            _farmCargoCountMethod = AccessTools.Method(_settlerType, "FarmCargoCount", Type.EmptyTypes);
            _canInteractWithMethod = AccessTools.Method(_settlerType, "CanInteractWith", new[] { typeof(GameObject), typeof(float) });
            _approachMethod = AccessTools.Method(_settlerType, "Approach", new[] { typeof(GameObject), typeof(float), typeof(bool) });
            _holdMethod = AccessTools.Method(_settlerType, "Hold", Type.EmptyTypes);
            _setStatusMethod = AccessTools.Method(_settlerType, "SetStatus", new[] { typeof(string) });
            _playInteractionGestureMethod = AccessTools.Method(_settlerType, "PlayInteractionGesture", Type.EmptyTypes);
            _inSettlementAreaMethod = AccessTools.Method(_settlerType, "InSettlementArea", new[] { typeof(Vector3) });
            _invProperty = AccessTools.Property(_settlerType, "Inv");
            _seatsProperty = AccessTools.Property(_settlerType, "Seats");
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            _charProperty = AccessTools.Property(_settlerType, "Char");
            // Character and ZSyncAnimation members are looked up with both public and non-public
            // binding, so either visibility resolves.
            _characterZanimField = typeof(Character).GetField("m_zanim", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _characterSetLookDirMethod = typeof(Character).GetMethod("SetLookDir", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(Vector3), typeof(float) }, null);
            _zanimSetTriggerMethod = typeof(ZSyncAnimation).GetMethod("SetTrigger", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(string) }, null);
            _zanimAnimatorField = typeof(ZSyncAnimation).GetField("m_animator", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The seats type is optional. Without it StopSitting does nothing.
            Type seatsType = AccessTools.TypeByName("Solbero.SettlerSeats");
            _stopWaitingSitMethod = seatsType != null ? AccessTools.Method(seatsType, "StopWaitingSit", Type.EmptyTypes) : null;
            _errandField = AccessTools.Field(_cookJobType, "_errand");
            _looseDishField = AccessTools.Field(_cookJobType, "_looseDish");
            _wantedItemField = AccessTools.Field(_cookJobType, "_wantedItem");
            _wantedCountField = AccessTools.Field(_cookJobType, "_wantedCount");
            _drawerField = AccessTools.Field(_cookJobType, "_drawer");
            _objectDbRecipesField = AccessTools.Field(typeof(ObjectDB), "m_recipes");
            _znetPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
            _allCraftingStationsField = AccessTools.Field(typeof(CraftingStation), "m_allStations");
            _craftingStationNameField = AccessTools.Field(typeof(CraftingStation), "m_name");
            _craftItemEffectsField = typeof(CraftingStation).GetField("m_craftItemEffects", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _craftingStationLevelMethod = typeof(CraftingStation).GetMethod("GetLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
            // The Level property falls back to StationLevel, and the m_level field falls back to
            // m_stationLevel.
            _craftingStationLevelProperty = typeof(CraftingStation).GetProperty("Level", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
                                            typeof(CraftingStation).GetProperty("StationLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            _craftingStationLevelField = typeof(CraftingStation).GetField("m_level", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
                                         typeof(CraftingStation).GetField("m_stationLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // These members are needed by the scan and the job steps. If any is null, no hook is
            // installed.
            if (_tickMethod == null || _fetchMethod == null || _targetForMethod == null || _stockCountMethod == null ||
                _invProperty == null || _errandField == null || _looseDishField == null ||
                _wantedItemField == null || _wantedCountField == null || _objectDbRecipesField == null ||
                _znetPrefabsField == null || _allCraftingStationsField == null || _craftingStationNameField == null ||
                _resolveStorageMethod == null || _farmCargoCountMethod == null || _canInteractWithMethod == null ||
                _approachMethod == null || _holdMethod == null || _setStatusMethod == null) {
                _log.LogWarning("[COOK-PREP] One or more required methods/fields were not found; prepared-recipe crafting is disabled.");
                return;
            }
            // Each patch is applied inside the try. If a later patch throws after Tick is patched,
            // _installed stays false, so the Tick hooks see Active as false and let the original
            // run.
            try {
                // The prefix runs an in-progress job and can skip the original Tick. The postfix
                // looks for new work after the original Tick has run.
                harmony.Patch(_tickMethod,
                    prefix: new HarmonyMethod(typeof(CookPreparedRecipeTuning), nameof(TickPrefix)),
                    postfix: new HarmonyMethod(typeof(CookPreparedRecipeTuning), nameof(TickPostfix)));
                // The Exit, PickSomethingToCook and IdleStatus hooks are optional. Each one is
                // patched only if its method was found.
                if (_exitMethod != null) {
                    harmony.Patch(_exitMethod,
                        prefix: new HarmonyMethod(typeof(CookPreparedRecipeTuning), nameof(ExitPrefix)));
                }
                if (_pickSomethingToCookMethod != null) {
                    harmony.Patch(_pickSomethingToCookMethod,
                        postfix: new HarmonyMethod(typeof(CookPreparedRecipeTuning), nameof(PickSomethingToCookPostfix)));
                }
                if (_idleStatusMethod != null) {
                    harmony.Patch(_idleStatusMethod,
                        postfix: new HarmonyMethod(typeof(CookPreparedRecipeTuning), nameof(IdleStatusPostfix)));
                }
                _installed = true;
                VerboseLogBridge.LogVerbose(
                    _log,
                    "[COOK-PREP] Cooks can prepare explicitly targeted normal food recipes: " +
                    "conversion intermediates (Food Preparation Table -> oven/fire) plus nutritious " +
                    "cauldron/food-station outputs. Normal CookingStation m_conversion work remains stock and " +
                    "has priority. Recipe crafting holds at the required station for 3s, repeatedly plays a " +
                    "supported synced work/stir/forge animation trigger (interact fallback), and reuses that " +
                    "CraftingStation's own m_craftItemEffects so its normal player crafting sound/effect plays " +
                    "at the table before ingredients are consumed and output is created.");
            } catch (Exception e) {
                _log.LogWarning("[COOK-PREP] Failed to install prepared-recipe cook hooks: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Requires a successful install and the plugin's Enabled setting to be on. Every hook
        /// checks it except ExitPrefix, so cleanup on Exit still happens while disabled.
        /// </summary>
        private static bool Active { get { return _installed && Plugin.Enabled != null && Plugin.Enabled.Value; } }

        /// <summary>
        /// Uses the runtime identity hash rather than any overridden GetHashCode, so the key
        /// follows the object itself. Null maps to 0.
        /// </summary>
        private static int Key(object instance) {
            return instance == null ? 0 : RuntimeHelpers.GetHashCode(instance);
        }

        /// <summary>
        /// Falls back to "Cook" when the property is missing, its value is null, or the getter
        /// throws.
        /// </summary>
        private static string PanelName(object settler) {
            try { return _panelNameProperty?.GetValue(settler, null)?.ToString() ?? "Cook"; } catch { return "Cook"; }
        }

        /// <summary>
        /// Calls StopWaitingSit on the settler's Seats object so that a cook waiting on a seat gets
        /// up for prepared-recipe work. Any failure is ignored.
        /// </summary>
        private static void StopSitting(object settler) {
            try {
                object seats = _seatsProperty?.GetValue(settler, null);
                if (seats != null) _stopWaitingSitMethod?.Invoke(seats, null);
            } catch { }
        }

        private static void SetStatus(object settler, string status) {
            try { _setStatusMethod?.Invoke(settler, new object[] { status }); } catch { }
        }

        /// <summary>
        /// Turns the settler's transform toward the station on the horizontal plane at up to 240
        /// degrees per second, and also sets the character's look direction. It skips when the
        /// station is within about 0.03 m horizontally (squared length 0.001), which avoids
        /// normalizing a near-zero vector.
        /// </summary>
        private static void FaceStation(object settler, CraftingStation station) {
            Component c = settler as Component;
            if (c == null || station == null) return;
            Vector3 direction = station.transform.position - c.transform.position;
            // Flattening the height difference makes the settler only turn around its vertical
            // axis.
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.001f) return;
            direction.Normalize();
            c.transform.rotation = Quaternion.RotateTowards(
                c.transform.rotation, Quaternion.LookRotation(direction), 240f * Time.deltaTime);
            try {
                Character character = _charProperty?.GetValue(settler, null) as Character;
                if (character != null) _characterSetLookDirMethod?.Invoke(character, new object[] { direction, 0f });
            } catch { }
        }

        /// <summary>
        /// Reads the animator's parameters list by reflection. Returns true only for a parameter
        /// whose type reads "Trigger" and whose name matches, ignoring case. A missing property or
        /// any exception gives false.
        /// </summary>
        private static bool HasTrigger(object animator, string name) {
            if (animator == null || string.IsNullOrEmpty(name)) return false;
            try {
                System.Collections.IEnumerable parameters = animator.GetType()
                    .GetProperty("parameters", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?
                    .GetValue(animator, null) as System.Collections.IEnumerable;
                if (parameters == null) return false;
                foreach (object parameter in parameters) {
                    if (parameter == null) continue;
                    Type type = parameter.GetType();
                    object paramType = type.GetProperty("type", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(parameter, null);
                    string paramName = type.GetProperty("name", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(parameter, null) as string;
                    if (paramType != null && string.Equals(paramType.ToString(), "Trigger", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(paramName, name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Picks the trigger to fire. A station whose name contains "cauldron" (any case) prefers
        /// "stir". Otherwise the first of work, forge, stir or interact that the animator defines
        /// is used. Null means none exists, and the caller then falls back to the gesture. When the
        /// animator can't be read, "interact" is returned unchecked. Example: a non-cauldron
        /// station and an animator with only stir and interact gives "stir".
        /// </summary>
        private static string CraftTrigger(object zanim, CraftingStation station) {
            object animator = null;
            try { animator = _zanimAnimatorField?.GetValue(zanim); } catch { }
            if (animator != null) {
                if ((StationName(station) ?? string.Empty).IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    HasTrigger(animator, "stir")) return "stir";
                if (HasTrigger(animator, "work")) return "work";
                if (HasTrigger(animator, "forge")) return "forge";
                if (HasTrigger(animator, "stir")) return "stir";
                if (HasTrigger(animator, "interact")) return "interact";
                return null;
            }
            return "interact";
        }

        /// <summary>
        /// Plays the station's m_craftItemEffects at the station's position and rotation. It tries
        /// the six-parameter Create overload with a null Transform, 1f, -1 and a default ZDOID,
        /// then the two-parameter overload, and otherwise does nothing. Errors are swallowed.
        /// </summary>
        private static void PlayStationCraftEffect(PrepState state) {
            if (state == null || state.Station == null || _craftItemEffectsField == null) return;
            try {
                object effects = _craftItemEffectsField.GetValue(state.Station);
                if (effects == null) return;
                Type t = effects.GetType();
                Vector3 pos = state.Station.transform.position;
                Quaternion rot = state.Station.transform.rotation;
                MethodInfo create6 = t.GetMethod("Create", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID) }, null);
                if (create6 != null) {
                    create6.Invoke(effects, new object[] { pos, rot, null, 1f, -1, default(ZDOID) });
                    return;
                }
                MethodInfo create2 = t.GetMethod("Create", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(Vector3), typeof(Quaternion) }, null);
                create2?.Invoke(effects, new object[] { pos, rot });
            } catch { }
        }

        /// <summary>
        /// Called on every crafting tick. It always turns the cook toward the station, but fires
        /// the effect and trigger only once NextCraftAnimationAt has passed, then schedules the
        /// next one CraftAnimationEvery later. It falls back to PlayInteractionGesture when the
        /// character, its zanim, the trigger method or a usable trigger is missing, or when
        /// invoking throws.
        /// </summary>
        private static void PlayCraftAnimation(object settler, PrepState state) {
            if (settler == null || state == null || state.Station == null) return;
            FaceStation(settler, state.Station);
            // HandlePrepTick sets NextCraftAnimationAt to 0 when the craft starts or is
            // interrupted, which makes the next call fire at once.
            if (Time.time < state.NextCraftAnimationAt) return;
            state.NextCraftAnimationAt = Time.time + CraftAnimationEvery;
            PlayStationCraftEffect(state);
            try {
                Character character = _charProperty?.GetValue(settler, null) as Character;
                if (character == null || _characterZanimField == null || _zanimSetTriggerMethod == null) {
                    _playInteractionGestureMethod?.Invoke(settler, null);
                    return;
                }
                object zanim = _characterZanimField.GetValue(character);
                if (zanim == null) {
                    _playInteractionGestureMethod?.Invoke(settler, null);
                    return;
                }
                string trigger = CraftTrigger(zanim, state.Station);
                if (!string.IsNullOrEmpty(trigger)) _zanimSetTriggerMethod.Invoke(zanim, new object[] { trigger });
                else _playInteractionGestureMethod?.Invoke(settler, null);
            } catch {
                try { _playInteractionGestureMethod?.Invoke(settler, null); } catch { }
            }
        }

        /// <summary>
        /// Null when the property is missing, its value is not an Inventory, or the getter throws.
        /// </summary>
        private static Inventory InventoryOf(object settler) {
            try { return _invProperty?.GetValue(settler, null) as Inventory; } catch { return null; }
        }

        /// <summary>
        /// Calls the static production TargetFor. It returns -1 for empty input or on failure,
        /// which callers treat like having no target: either a check of 0 or less, or clamping to
        /// 0.
        /// </summary>
        private static int TargetFor(object settler, string sharedName) {
            if (settler == null || string.IsNullOrEmpty(sharedName)) return -1;
            try { return (int)_targetForMethod.Invoke(null, new object[] { settler, sharedName }); }
            catch { return -1; }
        }

        /// <summary>
        /// Calls the static stock Count. An empty name or a failure counts as 0 in stock.
        /// </summary>
        private static int StockCount(object settler, string sharedName) {
            if (settler == null || string.IsNullOrEmpty(sharedName)) return 0;
            try { return (int)_stockCountMethod.Invoke(null, new object[] { settler, sharedName }); }
            catch { return 0; }
        }

        /// <summary>
        /// The cook is idle when _errand is null or its string form is "Nothing". A read failure
        /// counts as not idle, so work is neither started nor continued.
        /// </summary>
        private static bool IsIdleErrand(object cook) {
            try {
                object errand = _errandField.GetValue(cook);
                return errand == null || string.Equals(errand.ToString(), "Nothing", StringComparison.Ordinal);
            } catch { return false; }
        }

        private static bool HasLooseDish(object cook) {
            if (_looseDishField == null) return false;
            try { return (_looseDishField.GetValue(cook) as ItemDrop) != null; }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 on failure. TickPostfix scans only when this is 0, so carried cargo is put
        /// away before new work is chosen.
        /// </summary>
        private static int FarmCargoCount(object settler) {
            try { return _farmCargoCountMethod == null ? 0 : (int)_farmCargoCountMethod.Invoke(settler, null); }
            catch { return 0; }
        }

        /// <summary>
        /// Returning false skips the original Tick. The settler is recorded on every call. Without
        /// a stored job, the original runs unchanged. If the cook's own errand has become active,
        /// the job is dropped while _wantedItem, _wantedCount and _drawer are left as they are, and
        /// the original runs.
        /// </summary>
        private static bool TickPrefix(object __instance, object __0) {
            if (!Active || __instance == null || __0 == null) return true;
            int cookKey = Key(__instance);
            LastSettlerByCook[cookKey] = __0;
            PrepState state;
            if (!StateByCook.TryGetValue(cookKey, out state)) return true;
            if (!IsIdleErrand(__instance)) {
                DropState(__instance, clearFetch: false);
                return true;
            }

            // While a job exists, the cook is taken off its seat on every tick.
            StopSitting(__0);
            bool keepState;
            try {
                keepState = HandlePrepTick(__instance, __0, state);
            } catch (Exception e) {
                _log.LogWarning("[COOK-PREP] " + PanelName(__0) + " abandoned prepared recipe after " +
                    e.GetType().Name + ": " + e.Message);
                DropState(__instance, clearFetch: true);
                NextScanByCook[cookKey] = Time.time + 3f;
                return true;
            }
            if (!keepState) {
                // Restore the cook to its ordinary errand immediately while
                // leaving the original method's idle/stock-blocked state alive.
                DropState(__instance, clearFetch: true);
                NextScanByCook[cookKey] = Time.time + 1.5f;
            }
            // Whether the job continues or has just ended, the original Tick is skipped this
            // frame. After a normal end, the next scan can happen 1.5 seconds later.
            return false;
        }

        /// <summary>
        /// Looks for work only when no job is stored, the errand is idle, no loose dish is held and
        /// no farm cargo is carried. It scans at most every 1.5 seconds per cook. A found job is
        /// stored, and the prefix acts on it from the next Tick.
        /// </summary>
        private static void TickPostfix(object __instance, object __0) {
            if (!Active || __instance == null || __0 == null) return;
            int cookKey = Key(__instance);
            LastSettlerByCook[cookKey] = __0;
            if (StateByCook.ContainsKey(cookKey) || !IsIdleErrand(__instance) || HasLooseDish(__instance) || FarmCargoCount(__0) > 0) return;
            float nextScan;
            if (NextScanByCook.TryGetValue(cookKey, out nextScan) && Time.time < nextScan) return;
            // The throttle is set before scanning, so a scan that finds nothing also waits 1.5
            // seconds.
            NextScanByCook[cookKey] = Time.time + 1.5f;

            PrepState work = FindPrepWork(__0);
            if (work == null) return;
            StateByCook[cookKey] = work;
            StopSitting(__0);
            VerboseLogBridge.LogVerbose(
                _log,
                "[COOK-PREP] " + PanelName(__0) + " will prepare " + work.OutputName + " x" + work.OutputAmount +
                " at " + StationName(work.Station) + ".");
        }

        /// <summary>
        /// Runs even when inactive. Leaving the job clears the cook's job, fetch fields, scan
        /// throttle and remembered settler.
        /// </summary>
        private static void ExitPrefix(object __instance) {
            if (__instance == null) return;
            int cookKey = Key(__instance);
            DropState(__instance, clearFetch: true);
            NextScanByCook.Remove(cookKey);
            LastSettlerByCook.Remove(cookKey);
        }

        /// <summary>
        /// One step of the job: true keeps it, false ends it. Steps run in order: check the station
        /// and demand, fetch any missing ingredient through the cook's own Fetch, approach the
        /// station, hold and time the craft, then swap ingredients for output. A fetch in progress
        /// or an approach returns true and resumes on the next tick.
        /// </summary>
        private static bool HandlePrepTick(object cook, object settler, PrepState state) {
            if (state == null || state.Output == null || state.Station == null ||
                !state.Station.isActiveAndEnabled || !state.Station.gameObject.activeInHierarchy) return false;
            // A target of 0 or less, including the -1 failure value, ends the job.
            int targetCount = TargetFor(settler, state.OutputName);
            if (targetCount <= 0) return false;
            int currentCount = StockCount(settler, state.OutputName);
            // A prepared item normally stops at its stock target, unless a cooking
            // conversion that consumes it still needs more of its output.
            if (currentCount >= targetCount && !FinalConversionNeedsMore(settler, state.OutputName)) return false;
            // Above target, the job always ends. Only at exactly the target can a conversion's
            // demand keep it going. Example: target 5, stock 5, and the converted output below its
            // own target means continue; stock 6 means end.
            if (currentCount > targetCount) return false;

            Inventory inv = InventoryOf(settler);
            if (inv == null) return false;
            foreach (Ingredient ingredient in state.Ingredients) {
                int own = inv.CountItems(ingredient.SharedName, -1, true);
                int missing = Mathf.Max(0, ingredient.Amount - own);
                if (missing <= 0) continue;

                // Only fetch what the settlement holds above its reserves;
                // otherwise release the work.
                int required = Mathf.Max(0, TargetFor(settler, ingredient.SharedName));
                // Example: the recipe needs 3 and the cook carries 1, so 2 are missing. Stock of
                // 10 against a target of 9 leaves 1 spare, which is less than 2, so the job ends.
                if (Mathf.Max(0, StockCount(settler, ingredient.SharedName) - required) < missing) return false;

                // Prefers the first Container from ResolveIntakeStorages, else ResolveStorage. The
                // result may be null and is passed to Fetch as it is.
                Container source = ResolveCookChest(settler);
                _wantedItemField.SetValue(cook, ingredient.SharedName);
                _wantedCountField.SetValue(cook, missing);
                // At most one pending fetch per tick. "OnTheWay" keeps the job and returns,
                // "GaveUp" ends it, and any other result calls the stock Invalidate for the
                // settler and moves on to the next ingredient in the same tick.
                string result = _fetchMethod.Invoke(cook, new object[] { settler, source })?.ToString() ?? string.Empty;
                if (string.Equals(result, "OnTheWay", StringComparison.Ordinal)) { SetStatus(settler, "$inn_doing_cook_fetch"); return true; }
                if (string.Equals(result, "GaveUp", StringComparison.Ordinal)) return false;
                try { _stockInvalidateMethod?.Invoke(null, new object[] { settler }); } catch { }
                continue;
            }

            // Within 2.8 of the station counts as near. Otherwise the cook approaches to 2.24,
            // which is inside that range, and the craft timer and animation schedule reset, so
            // leaving the station restarts the full wait.
            GameObject stationObject = state.Station.gameObject;
            bool near = false;
            try { near = (bool)_canInteractWithMethod.Invoke(settler, new object[] { stationObject, 2.8f }); } catch { }
            if (!near) {
                state.CraftStartedAt = 0f;
                state.NextCraftAnimationAt = 0f;
                const float cookCraftApproachRange = 2.24f;
                _approachMethod?.Invoke(settler, new object[] { stationObject, cookCraftApproachRange, true });
                SetStatus(settler, "$inn_doing_cook_load");
                return true;
            }
            // Near the station the cook holds position. Ingredients are checked again on every
            // crafting tick, and if any has dropped below the needed amount the job ends with the
            // timer reset.
            _holdMethod?.Invoke(settler, null);
            SetStatus(settler, "$inn_doing_cook_load");
            foreach (Ingredient ingredient in state.Ingredients) {
                if (inv.CountItems(ingredient.SharedName, -1, true) < ingredient.Amount) { state.CraftStartedAt = 0f; state.NextCraftAnimationAt = 0f; return false; }
            }
            // The first tick at the station starts the timer and fires the animation at once.
            if (state.CraftStartedAt <= 0f) {
                state.CraftStartedAt = Time.time;
                state.NextCraftAnimationAt = 0f;
                PlayCraftAnimation(settler, state);
                return true;
            }
            // Example: the craft starts at Time.time 10.0. Ticks before 13.0 only animate, and the
            // first tick at or after 13.0 goes on to make the output.
            if ((Time.time - state.CraftStartedAt) < CraftSeconds) { PlayCraftAnimation(settler, state); return true; }
            state.CraftStartedAt = 0f;
            state.NextCraftAnimationAt = 0f;

            // The output is a clone of the recipe prefab's item data, with the stack set to the
            // recipe amount (at least 1) and not equipped.
            ItemDrop.ItemData produced = state.Output.m_itemData?.Clone();
            if (produced == null) return false;
            produced.m_stack = Mathf.Max(1, state.OutputAmount);
            produced.m_equipped = false;
            // Without a custom data dictionary the cargo mark can't be written, so the job ends
            // before any ingredient is used.
            if (produced.m_customData == null) return false;
            // Mark the output as cook cargo so it is deposited to storage.
            produced.m_customData["inn_farm_cargo"] = "1";
            // Space is checked before ingredients are removed, so a full pack ends the job with
            // the ingredients kept. If AddItem still refuses after removal, a warning is logged.
            if (!inv.CanAddItem(produced, produced.m_stack)) return false;
            foreach (Ingredient ingredient in state.Ingredients) inv.RemoveItem(ingredient.SharedName, ingredient.Amount, -1, true);
            if (!inv.AddItem(produced)) {
                _log.LogWarning("[COOK-PREP] " + PanelName(settler) + " could not place crafted " + state.OutputName + " in its pack after consuming ingredients.");
                return false;
            }
            try { _stockInvalidateMethod?.Invoke(null, new object[] { settler }); } catch { }
            VerboseLogBridge.LogVerbose(_log, "[COOK-PREP] " + PanelName(settler) + " prepared " + state.OutputName + " x" + produced.m_stack + "; marked it as cook cargo for normal storage deposit.");
            // Success also ends the job, so the next one comes from a fresh scan 1.5 seconds
            // later.
            return false;
        }

        private static void DropState(object cook, bool clearFetch) {
            if (cook == null) return;
            int cookKey = Key(cook);
            StateByCook.Remove(cookKey);
            if (clearFetch) ClearFetchFields(cook);
        }

        /// <summary>
        /// Resets _wantedItem, _wantedCount and _drawer in separate try blocks, so one failure
        /// doesn't stop the others.
        /// </summary>
        private static void ClearFetchFields(object cook) {
            try { _wantedItemField?.SetValue(cook, null); } catch { }
            try { _wantedCountField?.SetValue(cook, 0); } catch { }
            try { _drawerField?.SetValue(cook, null); } catch { }
        }

        private static Container ResolveCookChest(object settler) {
            try {
                System.Collections.IEnumerable sources = _resolveIntakeStoragesMethod?.Invoke(settler, null) as System.Collections.IEnumerable;
                if (sources != null) foreach (object source in sources) { Container c = source as Container; if (c != null) return c; }
            } catch { }
            try { return _resolveStorageMethod?.Invoke(settler, null) as Container; } catch { return null; }
        }

        /// <summary>
        /// Scans every ObjectDB recipe and keeps one candidate. The output must be a conversion
        /// input or a nutritious consumable, with a positive target and stock below it, or at it
        /// with a conversion top-up. Ingredients must be spare above reserves, and a matching
        /// station must be found. Higher demand wins, and ties go to the nearer station. Example:
        /// recipe A with target 10 and stock 4 has demand 6, while a top-up has demand 1, so A wins
        /// at any distance.
        /// </summary>
        private static PrepState FindPrepWork(object settler) {
            RefreshCookingMap();
            if (ObjectDB.instance == null) return null;
            IEnumerable recipes = null;
            try { recipes = _objectDbRecipesField.GetValue(ObjectDB.instance) as IEnumerable; } catch { }
            if (recipes == null) return null;

            PrepState best = null;
            int bestDemand = 0;
            float bestDistance = float.MaxValue;
            foreach (object recipe in recipes) {
                ItemDrop output; string outputName; int outputAmount; CraftingStation station; int minStationLevel; List<Ingredient> ingredients;
                if (!TryDescribeRecipe(recipe, out output, out outputName, out outputAmount, out station, out minStationLevel, out ingredients)) continue;
                if (!CookingInputs.Contains(outputName) && !IsNutritiousRecipeOutput(output)) continue;
                int target = TargetFor(settler, outputName);
                if (target <= 0) continue;
                int stock = StockCount(settler, outputName);
                // At exactly the target, a cooking conversion that still needs more
                // of its output keeps the recipe eligible with a minimal demand.
                bool finalConversionTopUp = stock == target && FinalConversionNeedsMore(settler, outputName);
                if (stock >= target && !finalConversionTopUp) continue;
                if (!IngredientsAvailableAboveReserves(settler, ingredients)) continue;
                CraftingStation chosen = FindStation(settler, station, minStationLevel);
                if (chosen == null) continue;
                // Always at least 1, since stock is below target here unless it is a top-up.
                int fullDemand = Mathf.Max(1, target - stock);
                int demand = finalConversionTopUp ? 1 : fullDemand;
                float distance = 0f;
                // Distance stays 0 when the settler isn't a Component. Ties then keep the first
                // recipe found, because the comparison is strict.
                Component c = settler as Component; Component sc = chosen;
                if (c != null && sc != null) distance = Vector3.Distance(c.transform.position, sc.transform.position);
                if (best == null || demand > bestDemand || (demand == bestDemand && distance < bestDistance)) {
                    // The candidate's ingredients are copied into the state's own list.
                    best = new PrepState { Recipe = recipe, Output = output, OutputName = outputName, OutputAmount = Mathf.Max(1, outputAmount), Station = chosen, CraftStartedAt = 0f, NextCraftAnimationAt = 0f };
                    best.Ingredients.AddRange(ingredients); bestDemand = demand; bestDistance = distance;
                }
            }
            return best;
        }

        private static bool IsNutritiousRecipeOutput(ItemDrop output) {
            if (output == null || output.m_itemData?.m_shared == null) return false;
            ItemDrop.ItemData.SharedData shared = output.m_itemData.m_shared;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                   (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
        }

        /// <summary>
        /// Reads fields by name from the recipe's runtime type. m_item, m_resources and
        /// m_craftingStation are required; m_amount, m_minStationLevel and m_enabled are optional
        /// and default to amount 1 and level 1. It rejects disabled recipes, outputs without shared
        /// data or a name, recipes without a station, and recipes whose resources add up to
        /// nothing. Exceptions give false.
        /// </summary>
        private static bool TryDescribeRecipe(object recipe, out ItemDrop output, out string outputName, out int outputAmount,
            out CraftingStation requiredStation, out int minStationLevel, out List<Ingredient> ingredients) {
            output = null; outputName = null; outputAmount = 1; requiredStation = null; minStationLevel = 1; ingredients = null;
            if (recipe == null) return false;
            Type t = recipe.GetType();
            FieldInfo itemField = AccessTools.Field(t, "m_item");
            FieldInfo amountField = AccessTools.Field(t, "m_amount");
            FieldInfo resourcesField = AccessTools.Field(t, "m_resources");
            FieldInfo stationField = AccessTools.Field(t, "m_craftingStation");
            FieldInfo levelField = AccessTools.Field(t, "m_minStationLevel");
            FieldInfo enabledField = AccessTools.Field(t, "m_enabled");
            if (itemField == null || resourcesField == null || stationField == null) return false;
            try {
                if (enabledField != null && enabledField.FieldType == typeof(bool) && !(bool)enabledField.GetValue(recipe)) return false;
                output = itemField.GetValue(recipe) as ItemDrop;
                if (output == null || output.m_itemData?.m_shared == null) return false;
                outputName = output.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(outputName)) return false;
                if (amountField != null) outputAmount = Convert.ToInt32(amountField.GetValue(recipe));
                // The minimum level is clamped to at least 1.
                if (levelField != null) minStationLevel = Mathf.Max(1, Convert.ToInt32(levelField.GetValue(recipe)));
                requiredStation = stationField.GetValue(recipe) as CraftingStation;
                if (requiredStation == null) return false;
                Piece.Requirement[] resources = resourcesField.GetValue(recipe) as Piece.Requirement[];
                if (resources == null || resources.Length == 0) return false;
                // Requirements for the same item are summed using GetAmount(1), and zero or
                // negative amounts are skipped. Example: two entries of 2 and 3 for one item
                // become a single ingredient of 5.
                Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Piece.Requirement resource in resources) {
                    if (resource == null || resource.m_resItem == null || resource.m_resItem.m_itemData?.m_shared == null) continue;
                    int amount = Mathf.Max(0, resource.GetAmount(1));
                    if (amount <= 0) continue;
                    string name = resource.m_resItem.m_itemData.m_shared.m_name;
                    int existing;
                    totals.TryGetValue(name, out existing);
                    totals[name] = existing + amount;
                }
                if (totals.Count == 0) return false;
                ingredients = totals.Select(pair => new Ingredient { SharedName = pair.Key, Amount = pair.Value }).ToList();
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// An ingredient counts as available when what the cook carries plus stock above its target
        /// covers the amount. Example: need 4, carrying 1, stock 8 and target 5 gives 1 + 3 = 4,
        /// which passes. A missing inventory counts as carrying none.
        /// </summary>
        private static bool IngredientsAvailableAboveReserves(object settler, List<Ingredient> ingredients) {
            Inventory inv = InventoryOf(settler);
            foreach (Ingredient ingredient in ingredients) {
                int own = inv == null ? 0 : inv.CountItems(ingredient.SharedName, -1, true);
                int required = Mathf.Max(0, TargetFor(settler, ingredient.SharedName));
                int extra = Mathf.Max(0, StockCount(settler, ingredient.SharedName) - required);
                if (own + extra < ingredient.Amount) return false;
            }
            return true;
        }

        /// <summary>
        /// Matches stations by name with an ordinal comparison, so any placed station of that kind
        /// qualifies. Stations must be active, inside the settlement area, pass
        /// PrivateArea.CheckAccess at their position, have no player within 1.2, and meet minLevel
        /// when a level can be read; an unreadable level does not exclude. The nearest wins.
        /// </summary>
        private static CraftingStation FindStation(object settler, CraftingStation required, int minLevel) {
            if (required == null) return null;
            string wantedName = StationName(required);
            if (string.IsNullOrEmpty(wantedName)) return null;
            IEnumerable stations = null;
            try { stations = _allCraftingStationsField.GetValue(null) as IEnumerable; } catch { }
            if (stations == null) return null;
            CraftingStation chosen = null;
            float bestDistance = float.MaxValue;
            Component sc = settler as Component;
            foreach (object candidate in stations) {
                CraftingStation station = candidate as CraftingStation;
                if (station == null || !station.isActiveAndEnabled || !station.gameObject.activeInHierarchy) continue;
                if (!string.Equals(StationName(station), wantedName, StringComparison.Ordinal)) continue;
                Vector3 p = station.transform.position;
                if (!InSettlement(settler, p)) continue;
                if (!PrivateArea.CheckAccess(p, 0f, false, false)) continue;
                if (Player.GetClosestPlayer(p, 1.2f) != null) continue;
                int? level = TryGetStationLevel(station);
                if (level.HasValue && level.Value < minLevel) continue;
                float d = sc == null ? 0f : Vector3.Distance(sc.transform.position, station.transform.position);
                if (d < bestDistance) { chosen = station; bestDistance = d; }
            }
            return chosen;
        }

        /// <summary>
        /// A missing InSettlementArea method accepts every point, while an exception rejects the
        /// point.
        /// </summary>
        private static bool InSettlement(object settler, Vector3 point) {
            try { return _inSettlementAreaMethod == null || (bool)_inSettlementAreaMethod.Invoke(settler, new object[] { point }); }
            catch { return false; }
        }

        /// <summary>
        /// Tries the method, then the property, then the field. Returns null when none exists or
        /// reading fails.
        /// </summary>
        private static int? TryGetStationLevel(CraftingStation station) {
            if (station == null) return null;
            try {
                if (_craftingStationLevelMethod != null) return Convert.ToInt32(_craftingStationLevelMethod.Invoke(station, null));
                if (_craftingStationLevelProperty != null) return Convert.ToInt32(_craftingStationLevelProperty.GetValue(station, null));
                if (_craftingStationLevelField != null) return Convert.ToInt32(_craftingStationLevelField.GetValue(station));
            } catch { }
            return null;
        }

        /// <summary>
        /// Uses m_name, falling back to the GameObject name. FindStation compares names produced by
        /// this same rule on both sides.
        /// </summary>
        private static string StationName(CraftingStation station) {
            if (station == null) return "crafting station";
            try {
                string name = _craftingStationNameField?.GetValue(station) as string;
                return string.IsNullOrEmpty(name) ? station.name : name;
            } catch { return station.name; }
        }

        /// <summary>
        /// Rebuilds at most every 30 seconds, but on every call while CookingInputs is empty. The
        /// timer is set and both collections are cleared before checking the scene, so an unready
        /// scene leaves them empty until a later call.
        /// </summary>
        private static void RefreshCookingMap() {
            if (Time.time < _nextCookingMapRefresh && CookingInputs.Count > 0) return;
            _nextCookingMapRefresh = Time.time + 30f;
            CookingInputs.Clear(); CookingOutputsByInput.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || _znetPrefabsField == null) return;
            IEnumerable prefabs = null;
            try { prefabs = _znetPrefabsField.GetValue(scene) as IEnumerable; } catch { }
            if (prefabs == null) return;
            foreach (object value in prefabs) {
                GameObject prefab = value as GameObject;
                if (prefab == null) continue;
                CookingStation cooking = prefab.GetComponent<CookingStation>();
                if (cooking == null || cooking.m_conversion == null) continue;
                // A conversion with an input but no output still marks the input but adds no
                // mapping for it.
                foreach (CookingStation.ItemConversion conversion in cooking.m_conversion) {
                    string input = conversion?.m_from?.m_itemData?.m_shared?.m_name;
                    string output = conversion?.m_to?.m_itemData?.m_shared?.m_name;
                    if (string.IsNullOrEmpty(input)) continue;
                    CookingInputs.Add(input);
                    if (!string.IsNullOrEmpty(output)) {
                        HashSet<string> outputs;
                        if (!CookingOutputsByInput.TryGetValue(input, out outputs)) {
                            outputs = new HashSet<string>(StringComparer.Ordinal);
                            CookingOutputsByInput[input] = outputs;
                        }
                        outputs.Add(output);
                    }
                }
            }
        }

        /// <summary>
        /// True when any output reached from this input by a conversion has a positive target and
        /// stock below it. Example: input X converts to Y, Y has target 4 and stock 2, so the
        /// answer is true.
        /// </summary>
        private static bool FinalConversionNeedsMore(object settler, string preparedInput) {
            RefreshCookingMap();
            HashSet<string> outputs;
            if (!CookingOutputsByInput.TryGetValue(preparedInput, out outputs)) return false;
            foreach (string output in outputs) {
                int target = TargetFor(settler, output);
                if (target > 0 && StockCount(settler, output) < target) return true;
            }
            return false;
        }

        /// <summary>
        /// For up to 2 seconds after a reserve block on the cook's last recorded settler, the
        /// status text is replaced with "$inn_doing_cook_idle".
        /// </summary>
        private static void IdleStatusPostfix(object __instance, ref string __result) {
            if (!Active || __instance == null) return;
            int key = Key(__instance);
            object settler;
            if (!LastSettlerByCook.TryGetValue(key, out settler) || settler == null) return;
            float until;
            if (ReserveBlockedUntilBySettler.TryGetValue(Key(settler), out until) && Time.time < until) __result = "$inn_doing_cook_idle";
        }

        /// <summary>
        /// Vetoes the original pick when the chosen item has a positive target and stock at or
        /// below it. It nulls the result, sets __3 to true and records a 2-second block for
        /// IdleStatusPostfix. Items without a target pass. Example: target 6 and stock 6 is vetoed;
        /// stock 7 is allowed.
        /// </summary>
        private static void PickSomethingToCookPostfix(object __0, ref bool __3, ref ItemDrop __result) {
            if (!Active || __0 == null || __result == null || __result.m_itemData?.m_shared == null) return;
            string itemName = __result.m_itemData.m_shared.m_name;
            int target = TargetFor(__0, itemName);
            if (target <= 0) return;
            // Only ingredients held above their reserve target may be cooked.
            if (StockCount(__0, itemName) > target) return;
            __result = null;
            __3 = true;
            ReserveBlockedUntilBySettler[Key(__0)] = Time.time + 2f;
        }

        /// <summary>
        /// One summed requirement: the item's shared name and its total count per craft.
        /// </summary>
        private sealed class Ingredient {
            internal string SharedName;
            internal int Amount;
        }

        /// <summary>
        /// One cook's current job. A CraftStartedAt of 0 means crafting hasn't started, and a
        /// NextCraftAnimationAt of 0 means the next animation call fires at once.
        /// </summary>
        private sealed class PrepState {
            internal object Recipe;
            internal ItemDrop Output;
            internal string OutputName;
            internal int OutputAmount;
            internal CraftingStation Station;
            internal float CraftStartedAt;
            internal float NextCraftAnimationAt;
            internal readonly List<Ingredient> Ingredients = new List<Ingredient>();
        }
    }
}
