/*
 * Adds modifier-plus-Use shortcuts that let a settlement leader assign beds and favourite chairs
 * to residents, and mark production stations as ignored by resident jobs, by patching settler,
 * Bed, Chair and station methods through reflection and Harmony. Using a resident with the
 * modifier stores it as the selection for 60 seconds, and the next modified use on a bed or chair
 * sends an RPC to that resident's network view. The peer that owns the resident authenticates the
 * requester, checks the requester leads the covering Frithstone, and writes the bed claim or
 * favourite-seat fields. A bed claim that is blocked by another claim is queued in PendingBeds,
 * and Tick retries it until a short deadline. Station toggles flip a ZDO bool through an RPC
 * handled by the station's owner, and postfixes on the job validity checks make residents drop a
 * station once it is ignored. Initialize must run first, because every other member relies on the
 * types and members it binds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    /// <summary>
    /// Two explicit management door-hooks:
    /// 1. Left Control + E toggles a facility's ignored-by-Solbero flag.
    ///    Player use of the station remains completely normal.
    /// 2. Left Control + E selects an Solbero resident, then assigns a newly
    ///    targeted bed to that resident. Existing beds, sleep attempts, meals
    ///    and ordinary bed discovery remain vanilla unless
    ///    this deliberate management action is used.
    /// </summary>
    internal static class BedStationManagementTuning
    {
        // ---------------------------------------------------- configuration

        private static ManualLogSource _log;
        /// <summary>
        /// Key that must be held together with Use. KeyCode.None means no modifier is needed, so
        /// ModifierHeld returns true and the label becomes plain "E".
        /// </summary>
        private static ConfigEntry<KeyCode> _modifier;

        // ---------------------------------------------------- reflection

        private static Type _settlerType;
        private static Type _restType;
        private static Type _innConfigType;
        private static Type _caretakerJobType;
        private static Type _cookJobType;
        private static Type _frithType;
        private static Type _networkRequestType;
        private static Type _settlementRosterType;
        /// <summary>
        /// Filled by BindStationInternals with CookingStation, Smelter and Fireplace. Switch is
        /// patched separately and is not in this array, so a Switch only counts as a station when
        /// one of these types sits on the same object, a parent or a child.
        /// </summary>
        private static Type[] _stationTypes;

        /// <summary>
        /// Reflection handles into the settler and rest types, resolved once in BindBedInternals.
        /// Each stays null when the member cannot be found, and callers either check for null or
        /// run the call inside a try block.
        /// </summary>
        private static FieldInfo _settlerViewField;
        private static FieldInfo _settlerInstancesField;
        private static PropertyInfo _restProperty;
        private static PropertyInfo _panelNameProperty;
        private static PropertyInfo _stableIdentityProperty;
        private static PropertyInfo _myZdoidProperty;
        private static PropertyInfo _homePositionProperty;
        private static MethodInfo _canManageMethod;
        private static MethodInfo _inSettlementAreaMethod;
        private static MethodInfo _releaseBedMethod;
        private static MethodInfo _claimBedMethod;
        private static MethodInfo _stopSleepMethod;
        private static FieldInfo _bedSearchRadiusField;

        /// <summary>
        /// Station and Frith handles. When the permission members (instances, CoversPoint,
        /// CanManage, AuthenticatePlayer) are missing, the permission checks return false, so
        /// toggles are refused rather than allowed.
        /// </summary>
        private static FieldInfo _caretakerTargetField;
        private static FieldInfo _cookTargetField;
        private static FieldInfo _frithInstancesField;
        private static MethodInfo _frithCoversPointMethod;
        private static MethodInfo _frithCanManageMethod;
        private static PropertyInfo _frithOwnerIdProperty;
        private static PropertyInfo _frithNetProperty;
        private static MethodInfo _rosterTitleOfMethod;
        private static MethodInfo _networkAuthenticateMethod;

        // ------------------------------------------------ overlay state

        private static object _selectedSettler;
        /// <summary>
        /// Deadline in Time.unscaledTime, so pausing or changing the time scale does not stretch or
        /// shorten the selection window.
        /// </summary>
        private static float _selectedUntil;

        /// <summary>
        /// Bed requests that could not be applied at once, keyed per settler by Unity instance id,
        /// or by hash code otherwise. A newer request for the same settler replaces the older one.
        /// </summary>
        private static readonly Dictionary<int, PendingBedAssignment> PendingBeds =
            new Dictionary<int, PendingBedAssignment>();

        /// <summary>
        /// One queued bed claim: the resident, the bed's ZDOID, and the unscaled time after which
        /// Tick discards the entry.
        /// </summary>
        private sealed class PendingBedAssignment
        {
            internal object Settler;
            internal ZDOID Bed;
            internal float Until;
        }

        /// <summary>
        /// Once-only flags, so a failure that repeats on every call writes just one warning. The
        /// bed flag is shared by RPC registration failures and claim failures.
        /// </summary>
        private static bool _loggedBedFailure;
        private static bool _loggedStationFailure;

        /// <summary>
        /// Bool on a station's ZDO that IsStationIgnored reads and ApplyStationToggle writes.
        /// </summary>
        private const string StationIgnoreKey = "inn_lagfix_ignore_station";
        /// <summary>
        /// RPC names. Sender and receiver must use identical strings, because the handlers are
        /// registered under these exact names on each net view.
        /// </summary>
        private const string StationToggleRpc = "InnLagFix_StationIgnore_104";
        private const string BedAssignRpc = "InnLagFix_BedAssign_104";
        private const string BedAssignForceRpc = "InnLagFix_BedAssignForce_104";
        private const string FavouriteChairAssignRpc = "InnLagFix_FavouriteChairAssign_108seat";
        /// <summary>
        /// ZDOID on the resident's ZDO naming its current bed. RequestBedAssignment reads it to
        /// detect "already has that bed" and to find the bed offered in a swap.
        /// </summary>
        private const string BedKey = "inn_bed";
        /// <summary>
        /// The favourite chair is stored as two fields on the resident's ZDO: the chair object's
        /// ZDOID and a seat key string that picks one Chair under that object.
        /// </summary>
        internal const string FavouriteChairKey = "inn_favourite_chair";
        internal const string FavouriteChairSeatKey = "inn_favourite_chair_seat";
        /// <summary>
        /// Claim fields on a bed's ZDO. The identity string is preferred when it is set; the
        /// claimant ZDOID is used only when the identity is empty.
        /// </summary>
        private const string BedClaimKey = "inn_claim";
        private const string BedClaimIdentityKey = "inn_claim_identity";
        /// <summary>
        /// Bed owner value that BedEligibleForSolbero accepts besides zero.
        /// </summary>
        private const long BedOwnerMarker = 424242L;
        /// <summary>
        /// How long, in unscaled seconds, a blocked bed claim keeps being retried by Tick.
        /// </summary>
        private const float BedAssignWaitSeconds = 4f;

        // ------------------------------------------------ initialisation

        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            // The description names "Valheim's normal Use/Interact key", but the prefixes only run
            // from the Interact methods they patch, so whatever key triggers those interactions is
            // the one combined with this modifier.
            _modifier = config.Bind("UI",
                "ResidentStationManagementModifierKey",
                KeyCode.LeftControl,
                "Modifier held with Valheim's normal Use/Interact key for Solbero management shortcuts: select a resident for bed/chair assignment, assign/swap a bed, assign/swap/unassign a favourite chair, or toggle an Solbero-operated production station ignored. Default LeftControl + Use. Player use of ignored stations is unchanged.");
            // A stored LeftAlt is rewritten to LeftControl on load, so after Initialize the
            // setting can never hold LeftAlt.
            if (_modifier.Value == KeyCode.LeftAlt)
            {
                _modifier.Value = KeyCode.LeftControl;
            }

            // Types are looked up by full name at runtime. AccessTools.TypeByName returns null
            // when a type is absent, and each dependent binding below checks for that.
            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _restType = AccessTools.TypeByName("Solbero.SettlerRest");
            _innConfigType = AccessTools.TypeByName("Solbero.InnConfig");
            _caretakerJobType = AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
            _cookJobType = AccessTools.TypeByName("Solbero.Jobs.CookJob");
            _frithType = AccessTools.TypeByName("Solbero.Frithstone");
            _networkRequestType = AccessTools.TypeByName("Solbero.NetworkRequest");
            _settlementRosterType = AccessTools.TypeByName("Solbero.SettlementRoster");

            // Bed and chair management needs both the settler and rest types. Station management
            // is bound and patched either way and handles its own missing members.
            if (_settlerType == null || _restType == null)
            {
                _log.LogWarning("[MANAGE] Solbero resident/bed internals not found; bed reassignment disabled.");
            }
            else
            {
                BindBedInternals();
                PatchBedManagement(harmony);
            }

            BindStationInternals();
            PatchStationManagement(harmony);

            VerboseLogBridge.LogVerbose(_log, "[MANAGE] LeftControl+Use (configurable): select resident -> assign/swap bed or assign/swap/unassign favourite chair; operated production station -> toggle ignored by Solbero.");
            VerboseLogBridge.LogVerbose(_log, "[FAVOURITE-CHAIR] Chair hover shows the loaded resident(s) who favour that exact seat. Multi-seat benches keep independent favourite-seat identities. A selected resident can assign a free seat, swap favourites with its current owner, or press the same seat again to unassign; chair selection stays active for repeated edits. Ordinary idle/social/meal seating still prefers the favourite whenever usable/free, then falls back to Solbero's normal nearest-seat choice.");
        }

        /// <summary>
        /// Has to be called repeatedly by the owning plugin. It expires the resident selection and
        /// retries queued bed claims, and it does nothing while the plugin is disabled.
        /// </summary>
        internal static void Tick()
        {
            if (!Active)
            {
                return;
            }

            // Clears the selection here as well as in ValidSelectedSettler, so a stale reference
            // does not survive even when no hover or interact runs.
            if (_selectedSettler != null && Time.unscaledTime >= _selectedUntil)
            {
                _selectedSettler = null;
            }

            if (PendingBeds.Count == 0)
            {
                return;
            }

            // Keys to remove are gathered into a list because the dictionary cannot be changed
            // while it is being enumerated. The list is created only when something actually
            // finishes.
            List<int> finished = null;
            foreach (KeyValuePair<int, PendingBedAssignment> pair in PendingBeds)
            {
                PendingBedAssignment pending = pair.Value;
                // Entries are dropped when their deadline passes or their settler reference is
                // null, whether or not the claim ever succeeded.
                if (pending == null || pending.Settler == null || Time.unscaledTime >= pending.Until)
                {
                    if (finished == null)
                    {
                        finished = new List<int>();
                    }
                    finished.Add(pair.Key);
                    continue;
                }

                ZNetView view = SettlerView(pending.Settler);
                // Only the peer that owns the resident's ZDO may write its claim. On other peers
                // the entry is skipped and simply expires at its deadline.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }

                // Retries without force, so a foreign claim still blocks it. A success removes the
                // entry; a failure leaves it for the next Tick until it expires.
                if (TryAssignBedNow(pending.Settler, pending.Bed, false))
                {
                    if (finished == null)
                    {
                        finished = new List<int>();
                    }
                    finished.Add(pair.Key);
                }
            }

            if (finished != null)
            {
                foreach (int key in finished)
                {
                    PendingBeds.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns false for anything that is not a valid supported station, when the plugin is
        /// disabled, or when reading the ZDO throws, so errors count as "not ignored".
        /// </summary>
        internal static bool IsStationIgnored(ZNetView view)
        {
            if (!Active || view == null || !view.IsValid() || !ViewBelongsToSupportedStation(view))
            {
                return false;
            }

            try
            {
                bool ignored = view.GetZDO() != null && view.GetZDO().GetBool(StationIgnoreKey, false);
                if (ignored)
                {
                    // An ignored station also has its lease forgotten in the plugin's own tracking
                    // each time it is queried, so no lease stays held on it.
                    Plugin.ForgetStationLease(view);
                }
                return ignored;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------- binding

        private static bool Active
        {
            // Master switch taken from the plugin's Enabled config entry. When that entry is
            // unbound, everything is treated as disabled.
            get { return Plugin.Enabled != null && Plugin.Enabled.Value; }
        }

        private static void BindBedInternals()
        {
            // _nview is read directly. SettlerView falls back to a component search when this
            // field is missing or holds null.
            _settlerViewField = AccessTools.Field(_settlerType, "_nview");
            _settlerInstancesField = AccessTools.Field(_settlerType, "Instances");
            _restProperty = AccessTools.Property(_settlerType, "Rest");
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            _stableIdentityProperty = AccessTools.Property(_settlerType, "StableIdentity");
            _myZdoidProperty = AccessTools.Property(_settlerType, "MyZdoid");
            // Tries HomePosition first, then Home. HomePosition() falls back to the transform
            // position when neither exists.
            _homePositionProperty = AccessTools.Property(_settlerType, "HomePosition") ?? AccessTools.Property(_settlerType, "Home");
            _canManageMethod = AccessTools.Method(_settlerType, "CanManage", new Type[] { typeof(long) });
            _inSettlementAreaMethod = AccessTools.Method(_settlerType, "InSettlementArea", new Type[] { typeof(Vector3) });
            _releaseBedMethod = AccessTools.Method(_restType, "ReleaseBed", Type.EmptyTypes);
            // ClaimBed is looked up with the exact signature (Bed, float, string). TryAssignBedNow
            // passes the bed, the horizontal home-to-bed distance and a reason text in that order.
            _claimBedMethod = AccessTools.Method(_restType, "ClaimBed", new Type[] { typeof(Bed), typeof(float), typeof(string) });
            _stopSleepMethod = AccessTools.Method(_restType, "StopSleep", Type.EmptyTypes);
            // Static field that WithinBedRange expects to hold a ConfigEntry<float>. Any other
            // type or a null value leaves the 30 metre default in place.
            _bedSearchRadiusField = _innConfigType != null ? AccessTools.Field(_innConfigType, "BedSearchRadius") : null;
        }

        /// <summary>
        /// Applies the named prefix and/or postfix, both of which must be static methods of this
        /// class. It returns false when the target is null or Harmony throws; the exception is
        /// logged with its label and the other hooks carry on.
        /// </summary>
        private static bool TryPatch(
            Harmony harmony,
            MethodInfo original,
            string label,
            string prefixName = null,
            string postfixName = null)
        {
            if (original == null)
            {
                return false;
            }

            try
            {
                HarmonyMethod prefix = string.IsNullOrEmpty(prefixName)
                    ? null
                    : new HarmonyMethod(typeof(BedStationManagementTuning), prefixName);
                HarmonyMethod postfix = string.IsNullOrEmpty(postfixName)
                    ? null
                    : new HarmonyMethod(typeof(BedStationManagementTuning), postfixName);
                harmony.Patch(original, prefix: prefix, postfix: postfix);
                return true;
            }
            catch (Exception ex)
            {
                _log.LogWarning("[MANAGE] Could not patch " + label + "; that management hook is disabled. " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Resolves the settler, bed and chair methods and patches each one found. Hover methods
        /// get postfixes that append text; Interact methods get prefixes that can take over the
        /// use.
        /// </summary>
        private static void PatchBedManagement(Harmony harmony)
        {
            MethodInfo settlerAwake = AccessTools.Method(_settlerType, "Awake", Type.EmptyTypes);
            MethodInfo settlerHover = AccessTools.Method(_settlerType, "GetHoverText", Type.EmptyTypes);
            // Settler.Interact is matched by its exact signature (Humanoid, bool, bool). Because
            // the prefixes bind parameters as __0 and __1, the first must be the user and the
            // second the hold flag.
            MethodInfo settlerInteract = AccessTools.Method(
                _settlerType,
                "Interact",
                new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            MethodInfo bedHover = AccessTools.Method(typeof(Bed), "GetHoverText", Type.EmptyTypes);
            MethodInfo bedInteract = AccessTools.Method(
                typeof(Bed),
                "Interact",
                new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            MethodInfo chairHover = AccessTools.Method(typeof(Chair), "GetHoverText", Type.EmptyTypes);
            MethodInfo chairInteract = AccessTools.Method(
                typeof(Chair),
                "Interact",
                new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });

            if (settlerAwake != null)
            {
                TryPatch(harmony, settlerAwake, "SettlerController.Awake", null, "SettlerAwakePostfix");
            }

            if (settlerHover != null)
            {
                TryPatch(harmony, settlerHover, "SettlerController.GetHoverText", null, "SettlerHoverPostfix");
            }

            if (settlerInteract != null)
            {
                TryPatch(harmony, settlerInteract, "SettlerController.Interact", "SettlerInteractPrefix", null);
            }

            if (bedHover != null)
            {
                TryPatch(harmony, bedHover, "Bed.GetHoverText", null, "BedHoverPostfix");
            }

            if (bedInteract != null)
            {
                TryPatch(harmony, bedInteract, "Bed.Interact", "BedInteractPrefix", null);
            }

            if (chairHover != null)
            {
                TryPatch(harmony, chairHover, "Chair.GetHoverText favourite assignment", null, "ChairHoverPostfix");
            }

            if (chairInteract != null)
            {
                try
                {
                    // Run ahead of other Chair.Interact prefixes, reliably handling
                    // modifier selection/swap/unassign without changing player seating
                    // or other mods' ordinary chair interactions.
                    HarmonyMethod chairPrefix = new HarmonyMethod(typeof(BedStationManagementTuning), "ChairInteractPrefix");
                    // Priority.First makes this prefix run before lower-priority Chair.Interact
                    // prefixes, so a management use can end the chain by returning false before
                    // other prefixes see it.
                    chairPrefix.priority = Priority.First;
                    harmony.Patch(chairInteract, prefix: chairPrefix);
                }
                catch (Exception ex)
                {
                    _log.LogWarning("[FAVOURITE-CHAIR] Could not patch Chair.Interact; favourite-chair assignment is disabled. " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // Only a summary warning; patches that did apply stay active even when some bindings
            // are missing.
            if (settlerAwake == null || settlerHover == null || settlerInteract == null ||
                bedInteract == null || chairInteract == null || _settlerViewField == null ||
                _restProperty == null || _releaseBedMethod == null || _claimBedMethod == null)
            {
                _log.LogWarning("[MANAGE] Some bed/chair-management bindings are missing; resident assignment shortcuts may be unavailable.");
            }
        }

        private static void BindStationInternals()
        {
            _stationTypes = new Type[] { typeof(CookingStation), typeof(Smelter), typeof(Fireplace) };
            _caretakerTargetField = _caretakerJobType != null ? AccessTools.Field(_caretakerJobType, "_target") : null;
            _cookTargetField = _cookJobType != null ? AccessTools.Field(_cookJobType, "_target") : null;
            if (_frithType != null)
            {
                _frithInstancesField = AccessTools.Field(_frithType, "Instances");
                // CoversPoint is picked by name and parameter count rather than types.
                // FindManagingFrith calls it with a Vector3 and a float.
                _frithCoversPointMethod = _frithType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(delegate (MethodInfo m) { return m.Name == "CoversPoint" && m.GetParameters().Length == 2; });
                _frithCanManageMethod = AccessTools.Method(_frithType, "CanManage", new Type[] { typeof(long) });
                _frithOwnerIdProperty = AccessTools.Property(_frithType, "OwnerId");
                _frithNetProperty = AccessTools.Property(_frithType, "Net");
                // TitleOf(ZDO, long) is called as a static method with a null target in
                // CanRequesterLeadFrith, so it is only bound when the roster type exists.
                _rosterTitleOfMethod = _settlementRosterType != null
                    ? AccessTools.Method(_settlementRosterType, "TitleOf", new Type[] { typeof(ZDO), typeof(long) })
                    : null;
                LogLeadershipBinding();
            }
            // AuthenticatePlayer(long sender, long requester, string action) is likewise called
            // statically. Both authentication helpers return false when it is missing.
            _networkAuthenticateMethod = _networkRequestType != null
                ? AccessTools.Method(_networkRequestType, "AuthenticatePlayer", new Type[] { typeof(long), typeof(long), typeof(string) })
                : null;

            // Just a warning. Every permission helper checks these members before use and returns
            // false when they are absent.
            if (_frithInstancesField == null || _frithCoversPointMethod == null ||
                _frithCanManageMethod == null || _networkAuthenticateMethod == null)
            {
                _log.LogWarning("[STATION-IGNORE] Frith permission/auth bindings are incomplete; station toggles will fail closed rather than allow unmanaged edits.");
            }
        }

        /// <summary>
        /// The two sets stop the same MethodInfo from being patched twice, which can happen when an
        /// inherited Interact or GetHoverText resolves to one shared method for several types.
        /// </summary>
        private static void PatchStationManagement(Harmony harmony)
        {
            HashSet<MethodInfo> patchedInteracts = new HashSet<MethodInfo>();
            HashSet<MethodInfo> patchedHovers = new HashSet<MethodInfo>();

            if (_stationTypes != null)
            {
                foreach (Type type in _stationTypes)
                {
                    if (type == null)
                    {
                        continue;
                    }

                    MethodInfo interact = FindInstanceMethodQuiet(
                        type,
                        "Interact",
                        new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
                    if (interact != null && patchedInteracts.Add(interact))
                    {
                        TryPatch(harmony, interact, type.FullName + ".Interact", "StationInteractPrefix", null);
                    }

                    MethodInfo hover = FindInstanceMethodQuiet(type, "GetHoverText", Type.EmptyTypes);
                    if (hover != null && patchedHovers.Add(hover))
                    {
                        TryPatch(harmony, hover, type.FullName + ".GetHoverText", null, "StationHoverPostfix");
                    }
                }
            }

            // Switch is found by simple name and gets the same prefix and postfix. Its
            // interactions are only taken over when ViewBelongsToSupportedStation finds a listed
            // station type near its net view.
            Type switchType = AccessTools.TypeByName("Switch");
            if (switchType != null)
            {
                MethodInfo interact = FindInstanceMethodQuiet(
                    switchType,
                    "Interact",
                    new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
                if (interact != null && patchedInteracts.Add(interact))
                {
                    TryPatch(harmony, interact, "Switch.Interact", "StationInteractPrefix", null);
                }

                MethodInfo hover = FindInstanceMethodQuiet(switchType, "GetHoverText", Type.EmptyTypes);
                if (hover != null && patchedHovers.Add(hover))
                {
                    TryPatch(harmony, hover, "Switch.GetHoverText", null, "StationHoverPostfix");
                }
            }

            // TargetStillValid is looked up by name alone; its postfix only reads the caretaker's
            // _target field, so that field must bind too.
            MethodInfo caretakerValidity = _caretakerJobType != null
                ? AccessTools.Method(_caretakerJobType, "TargetStillValid")
                : null;
            if (caretakerValidity != null && _caretakerTargetField != null)
            {
                TryPatch(harmony, caretakerValidity, "CaretakerJob.TargetStillValid", null, "CaretakerTargetStillValidPostfix");
            }

            MethodInfo cookWorthwhile = _cookJobType != null
                ? AccessTools.Method(_cookJobType, "StillWorthDoing", Type.EmptyTypes)
                : null;
            if (cookWorthwhile != null && _cookTargetField != null)
            {
                TryPatch(harmony, cookWorthwhile, "CookJob.StillWorthDoing", null, "CookStillWorthDoingPostfix");
            }

            // Postfixes every ZNetView.Awake so the station toggle RPC is registered as soon as a
            // station's view wakes on any peer. RegisterStationRpc filters out non-station views.
            MethodInfo viewAwake = AccessTools.Method(typeof(ZNetView), "Awake", Type.EmptyTypes);
            if (viewAwake != null)
            {
                TryPatch(harmony, viewAwake, "ZNetView.Awake station RPC registration", null, "ZNetViewAwakePostfix");
            }
        }

        /// <summary>
        /// Finds the first instance method, public or not, whose name matches ordinally and whose
        /// parameter types match exactly and in order. A null parameter list is treated as no
        /// parameters, and a null is returned instead of an exception when nothing matches.
        /// </summary>
        private static MethodInfo FindInstanceMethodQuiet(Type type, string name, params Type[] parameterTypes)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            Type[] wanted = parameterTypes ?? Type.EmptyTypes;
            return type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(delegate (MethodInfo method)
                {
                    if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                    {
                        return false;
                    }

                    ParameterInfo[] actual = method.GetParameters();
                    if (actual.Length != wanted.Length)
                    {
                        return false;
                    }

                    for (int i = 0; i < actual.Length; i++)
                    {
                        if (actual[i].ParameterType != wanted[i])
                        {
                            return false;
                        }
                    }
                    return true;
                });
        }

        /// <summary>
        /// Returns false when the config is not bound. With KeyCode.None every modified-use check
        /// passes, so plain Use triggers the management actions.
        /// </summary>
        private static bool ModifierHeld()
        {
            if (_modifier == null)
            {
                return false;
            }
            KeyCode key = _modifier.Value;
            return key == KeyCode.None || Input.GetKey(key);
        }

        internal static bool ManagementModifierHeld()
        {
            return ModifierHeld();
        }

        internal static string ManagementModifierLabel()
        {
            return ModifierLabel();
        }

        /// <summary>
        /// Builds the hint shown in hover text. LeftControl becomes "Control", which maps to
        /// "Ctrl+E"; RightShift becomes "Shift+E"; KeyCode.None gives plain "E".
        /// </summary>
        private static string ModifierLabel()
        {
            KeyCode key = _modifier != null ? _modifier.Value : KeyCode.LeftControl;
            if (key == KeyCode.None)
            {
                return "E";
            }
            string raw = key.ToString();
            if (raw.StartsWith("Left", StringComparison.Ordinal))
            {
                raw = raw.Substring(4);
            }
            else if (raw.StartsWith("Right", StringComparison.Ordinal))
            {
                raw = raw.Substring(5);
            }
            if (string.Equals(raw, "Control", StringComparison.Ordinal))
            {
                raw = "Ctrl";
            }
            return raw + "+E";
        }

        // ------------------------------------------ bed management

        private static void SettlerAwakePostfix(object __instance)
        {
            RegisterSettlerRpc(__instance);
        }

        /// <summary>
        /// Registers the two bed RPCs and the chair RPC on a settler's net view. Each handler
        /// closes over this settler instance and runs CanRequesterAssign before doing anything.
        /// </summary>
        private static void RegisterSettlerRpc(object settler)
        {
            if (settler == null)
            {
                return;
            }
            ZNetView view = SettlerView(settler);
            if (view == null)
            {
                return;
            }
            try
            {
                // The net view passes the sender peer id first, followed by the arguments in the
                // order InvokeRPC sent them: bed ZDOID, then the requesting player id.
                view.Register<ZDOID, long>(BedAssignRpc, delegate (long sender, ZDOID bed, long requesterId)
                {
                    if (!CanRequesterAssign(settler, sender, requesterId, "bed assignment"))
                    {
                        return;
                    }
                    HandleBedAssignmentRpc(settler, bed, false);
                });
                // Force variant used for the occupant's half of a bed swap. It skips the
                // foreign-claim check and is not queued for retry.
                view.Register<ZDOID, long>(BedAssignForceRpc, delegate (long sender, ZDOID bed, long requesterId)
                {
                    if (!CanRequesterAssign(settler, sender, requesterId, "bed assignment"))
                    {
                        return;
                    }
                    HandleBedAssignmentRpc(settler, bed, true);
                });
                view.Register<ZDOID, string, long>(FavouriteChairAssignRpc, delegate (long sender, ZDOID chair, string seatKey, long requesterId)
                {
                    if (!CanRequesterAssign(settler, sender, requesterId, "favourite chair assignment"))
                    {
                        return;
                    }
                    HandleFavouriteChairAssignmentRpc(settler, chair, seatKey);
                });
            }
            catch (Exception ex)
            {
                // A failed registration is logged only once per session, and the resident is left
                // without these RPCs.
                if (!_loggedBedFailure)
                {
                    _loggedBedFailure = true;
                    _log.LogWarning("[MANAGE] Could not register bed/chair-assignment RPC: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Both checks must pass: the network layer has to vouch that the sender may act as
        /// requesterId, and that player must strictly manage the settler. A rejection is logged
        /// with the requester id.
        /// </summary>
        private static bool CanRequesterAssign(object settler, long sender, long requesterId, string action)
        {
            if (AuthenticateManagementRequester(sender, requesterId, action) &&
                CanRequesterStrictlyManageSettler(settler, requesterId))
            {
                return true;
            }
            _log.LogWarning("[MANAGE] Rejected unmanaged " + action + " for requester=" + requesterId + ".");
            return false;
        }

        /// <summary>
        /// Returns 0 when no local player exists. Every authentication and permission helper
        /// rejects requester 0.
        /// </summary>
        private static long LocalPlayerId()
        {
            Player player = Player.m_localPlayer;
            return player != null ? player.GetPlayerID() : 0L;
        }

        /// <summary>
        /// Adds the shortcut hint only for residents the local player passes CanLocalPlayerManage
        /// for.
        /// </summary>
        private static void SettlerHoverPostfix(object __instance, ref string __result)
        {
            if (!Active || __instance == null || !CanLocalPlayerManage(__instance))
            {
                return;
            }
            __result += "\n[<color=yellow><b>" + ModifierLabel() + "</b></color>] Assign Bed/Chair";
        }

        /// <summary>
        /// __1 is the hold flag, so held interactions go to the original. Returning false skips the
        /// original Interact, and __result = true reports the use as handled.
        /// </summary>
        private static bool SettlerInteractPrefix(object __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (!Active || __1 || !ModifierHeld() || __instance == null || !IsLocalPlayer(__0))
            {
                return true;
            }
            if (!CanLocalPlayerManage(__instance))
            {
                return true;
            }

            // Selecting a resident replaces any earlier selection and gives 60 unscaled seconds to
            // pick a bed or chair.
            _selectedSettler = __instance;
            _selectedUntil = Time.unscaledTime + 60f;
            Say("Selected " + PanelName(__instance) + " for bed/chair assignment. " + ModifierLabel() + " a bed or chair to assign it.");
            __result = true;
            return false;
        }

        /// <summary>
        /// The names of residents who favour this exact seat are shown to anyone hovering. The
        /// action line appears only with a valid selection the local player may manage and a chair
        /// that resident could use.
        /// </summary>
        private static void ChairHoverPostfix(Chair __instance, ref string __result)
        {
            if (!Active || __instance == null)
            {
                return;
            }
            ZNetView targetView = ViewOf(__instance);
            if (targetView == null || !targetView.IsValid() || targetView.GetZDO() == null)
            {
                return;
            }
            FavouriteChairRef targetRef = ReferenceForChair(__instance, targetView);
            if (targetRef.IsNone)
            {
                return;
            }

            // Only loaded residents appear, because ResidentsFavouringChair walks the live settler
            // instances.
            List<object> favourites = ResidentsFavouringChair(targetRef);
            if (favourites.Count > 0)
            {
                string names = string.Join(", ", favourites.Select(PanelName).ToArray());
                __result += "\n<color=#d9c58c>Favourite chair: " + names + "</color>";
            }

            object selected = ValidSelectedSettler();
            if (selected == null || !CanLocalPlayerManage(selected) ||
                !ChairEligibleForFavourite(selected, __instance, targetView))
            {
                return;
            }

            FavouriteChairRef selectedOld = FavouriteChairReference(selected);
            string action;
            // Hovering the selected resident's own favourite seat offers unassignment, which
            // mirrors the first branch of RequestFavouriteChairAssignment.
            if (SameFavouriteSeat(selectedOld, targetRef))
            {
                action = "Unassign Favourite Chair from " + PanelName(selected);
            }
            else
            {
                // The first other resident who favours the seat decides the label. Swap is offered
                // only when the selected resident has a favourite to give back; otherwise the seat
                // is reported as occupied.
                object blocker = favourites.FirstOrDefault(delegate (object owner)
                {
                    return owner != null && owner != selected;
                });
                if (blocker != null && !selectedOld.IsNone)
                {
                    action = "Swap " + PanelName(selected) + " with " + PanelName(blocker);
                }
                else
                {
                    action = blocker != null
                        ? "Occupied by " + PanelName(blocker)
                        : "Assign Favourite Chair to " + PanelName(selected);
                }
            }

            __result += "\n[<color=yellow><b>" + ModifierLabel() + "</b></color>] " + action;
        }

        /// <summary>
        /// Unlike the bed prefix, a chair action extends the selection by another 60 seconds
        /// instead of clearing it, so several seats can be edited in a row.
        /// </summary>
        private static bool ChairInteractPrefix(Chair __instance, Humanoid __0, bool __1, ref bool __result)
        {
            object selected = ValidSelectedSettler();
            if (!Active || selected == null || __1 || !ModifierHeld() ||
                !IsLocalPlayer(__0) || __instance == null)
            {
                return true;
            }
            if (!CanLocalPlayerManage(selected))
            {
                return true;
            }

            ZNetView targetView = ViewOf(__instance);
            if (!ChairEligibleForFavourite(selected, __instance, targetView))
            {
                // An ineligible chair still consumes the use, so the player does not sit down by
                // accident while managing.
                Say("That chair cannot be assigned as this resident's favourite.");
                __result = true;
                return false;
            }

            RequestFavouriteChairAssignment(selected, __instance, targetView);
            _selectedUntil = Time.unscaledTime + 60f;
            __result = true;
            return false;
        }

        /// <summary>
        /// Runs on the interacting client and decides between unassign, swap and plain assign. The
        /// actual writes happen in HandleFavouriteChairAssignmentRpc on each resident's owning
        /// peer, which checks eligibility again.
        /// </summary>
        private static void RequestFavouriteChairAssignment(object selected, Chair targetChair, ZNetView targetView)
        {
            if (selected == null || targetChair == null || targetView == null || !targetView.IsValid())
            {
                return;
            }

            ZNetView settlerView = SettlerView(selected);
            ZDO targetZdo = targetView.GetZDO();
            if (settlerView == null || !settlerView.IsValid() || targetZdo == null)
            {
                Say("Could not assign that favourite chair.");
                return;
            }

            FavouriteChairRef desired = ReferenceForChair(targetChair, targetView);
            FavouriteChairRef selectedOld = FavouriteChairReference(selected);

            // Using the current favourite seat again clears it by sending ZDOID.None with an empty
            // seat key.
            if (SameFavouriteSeat(selectedOld, desired))
            {
                InvokeFavouriteChairAssignment(settlerView, new FavouriteChairRef(ZDOID.None, string.Empty));
                Say("Unassigned " + PanelName(selected) + "'s favourite chair.");
                return;
            }

            // Other residents who already favour the seat. Seats are not exclusive in storage, so
            // this list can hold more than one entry.
            List<object> currentOwners = ResidentsFavouringChair(desired).Where(delegate (object owner)
            {
                return owner != null && owner != selected;
            }).ToList();
            if (currentOwners.Count > 0)
            {
                object occupiedOwner = currentOwners[0];
                // A swap needs a seat to give back. Without one the request stops and nothing is
                // sent.
                if (selectedOld.IsNone)
                {
                    Say("That chair belongs to " + PanelName(occupiedOwner) +
                        ", and " + PanelName(selected) + " has no favourite chair to swap with.");
                    return;
                }

                // The seat handed to the occupant must be loaded and eligible for that occupant,
                // who may have a different settlement area.
                Chair selectedOldChair = ResolveChair(selectedOld);
                ZNetView selectedOldView = ViewOf(selectedOldChair);
                if (selectedOldChair == null ||
                    !ChairEligibleForFavourite(occupiedOwner, selectedOldChair, selectedOldView))
                {
                    Say("Cannot swap those favourite chairs because " + PanelName(selected) +
                        "'s current chair is unavailable to " + PanelName(occupiedOwner) + ".");
                    return;
                }

                // A chair can be assigned as a legacy multi-resident default. Ordinary
                // one-to-one swaps touch only the two favourite fields. If the target has
                // several defaults, only the first resident moves; the rest are cleared.
                for (int i = 0; i < currentOwners.Count; i++)
                {
                    if (!CanLocalPlayerManage(currentOwners[i]))
                    {
                        Say("That chair is assigned to a resident you cannot manage.");
                        return;
                    }
                    ZNetView ownerView = SettlerView(currentOwners[i]);
                    if (ownerView == null || !ownerView.IsValid())
                    {
                        Say("The resident currently assigned to that chair is not available to swap.");
                        return;
                    }
                }

                // Sends the occupant the selected resident's old seat, clears any extra owners,
                // and finally gives the selected resident the target. Each RPC goes to a different
                // resident's owner, so the writes may land on different peers.
                InvokeFavouriteChairAssignment(SettlerView(occupiedOwner), selectedOld);
                for (int i = 1; i < currentOwners.Count; i++)
                {
                    InvokeFavouriteChairAssignment(
                        SettlerView(currentOwners[i]),
                        new FavouriteChairRef(ZDOID.None, string.Empty));
                }
                InvokeFavouriteChairAssignment(settlerView, desired);
                Say("Swapping favourite chairs: " + PanelName(selected) + " <-> " + PanelName(occupiedOwner) + ".");
                return;
            }

            InvokeFavouriteChairAssignment(settlerView, desired);
            Say("Assigned that chair as " + PanelName(selected) + "'s favourite.");
        }

        /// <summary>
        /// Packs a seat reference into the chair RPC together with the local player id. An invalid
        /// or missing resident view quietly sends nothing.
        /// </summary>
        private static void InvokeFavouriteChairAssignment(ZNetView settlerView, FavouriteChairRef chair)
        {
            if (settlerView == null || !settlerView.IsValid())
            {
                return;
            }

            settlerView.InvokeRPC(
                FavouriteChairAssignRpc,
                chair.ViewId,
                chair.SeatKey ?? string.Empty,
                LocalPlayerId());
        }

        /// <summary>
        /// Owner-side writer for the favourite fields. A ZDOID.None request clears both fields. Any
        /// other request is resolved on this peer; when the chair is not loaded here, ResolveChair
        /// returns null, the eligibility check fails and nothing is written.
        /// </summary>
        private static void HandleFavouriteChairAssignmentRpc(object settler, ZDOID desiredChair, string desiredSeatKey)
        {
            if (!Active || settler == null)
            {
                return;
            }
            ZNetView view = SettlerView(settler);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            if (desiredChair == ZDOID.None)
            {
                FavouriteChairRef old = FavouriteChairReference(settler);
                zdo.Set(FavouriteChairKey, ZDOID.None);
                zdo.Set(FavouriteChairSeatKey, string.Empty);
                VerboseLogBridge.LogVerbose(_log, "[FAVOURITE-CHAIR] " + PanelName(settler) +
                    " unassigned favourite chair " + old.ViewId + "/" + old.SeatKey + ".");
                return;
            }

            FavouriteChairRef requested = new FavouriteChairRef(desiredChair, desiredSeatKey);
            Chair resolved = ResolveChair(requested);
            ZNetView resolvedView = ViewOf(resolved);
            if (!ChairEligibleForFavourite(settler, resolved, resolvedView))
            {
                return;
            }
            // The stored seat key is rebuilt from the resolved Chair, so a legacy "chair:" key or
            // an empty key is saved as the canonical "seat:N" form.
            requested = ReferenceForChair(resolved, resolvedView);
            zdo.Set(FavouriteChairKey, requested.ViewId);
            zdo.Set(FavouriteChairSeatKey, requested.SeatKey);
            VerboseLogBridge.LogVerbose(_log, "[FAVOURITE-CHAIR] " + PanelName(settler) +
                " assigned favourite chair " + requested.ViewId + "/" + requested.SeatKey + ".");
        }

        /// <summary>
        /// Walks the static settler Instances collection and returns every resident whose favourite
        /// matches this seat. A resident that throws while being read is skipped rather than ending
        /// the scan.
        /// </summary>
        private static List<object> ResidentsFavouringChair(FavouriteChairRef chair)
        {
            List<object> owners = new List<object>();
            if (chair.IsNone || _settlerInstancesField == null)
            {
                return owners;
            }
            IEnumerable collection = null;
            try
            {
                collection = _settlerInstancesField.GetValue(null) as IEnumerable;
            }
            catch
            {
            }
            if (collection == null)
            {
                return owners;
            }
            foreach (object instance in collection)
            {
                if (instance == null)
                {
                    continue;
                }
                try
                {
                    if (SameFavouriteSeat(FavouriteChairReference(instance), chair))
                    {
                        owners.Add(instance);
                    }
                }
                catch
                {
                }
            }
            return owners;
        }

        /// <summary>
        /// Entry point for other code that wants a resident's favourite seat as a live Chair. It
        /// returns false when no favourite is stored or the chair is not loaded.
        /// </summary>
        internal static bool TryResolveFavouriteChair(object settler, out Chair chair)
        {
            chair = null;
            FavouriteChairRef favourite = FavouriteChairReference(settler);
            if (favourite.IsNone)
            {
                return false;
            }

            chair = ResolveChair(favourite);
            return chair != null;
        }

        /// <summary>
        /// Reads the favourite fields from the resident's ZDO. An invalid view or missing ZDO gives
        /// an empty reference.
        /// </summary>
        private static FavouriteChairRef FavouriteChairReference(object settler)
        {
            ZNetView view = SettlerView(settler);
            if (view == null || !view.IsValid())
            {
                return new FavouriteChairRef(ZDOID.None, string.Empty);
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return new FavouriteChairRef(ZDOID.None, string.Empty);
            }

            ZDOID viewId = zdo.GetZDOID(FavouriteChairKey);
            string seatKey = zdo.GetString(FavouriteChairSeatKey, string.Empty);
            FavouriteChairRef favourite = new FavouriteChairRef(viewId, seatKey);
            // A stored ZDOID with an empty seat key resolves to the first Chair under that object,
            // and the key is derived from it. This happens only in memory; the ZDO is not
            // rewritten.
            if (!favourite.IsNone && string.IsNullOrEmpty(favourite.SeatKey))
            {
                // Preserve compatibility with assignments made before the seat-specific
                // field existed by deriving the explicit seat key.
                Chair resolved = ResolveChair(favourite);
                if (resolved != null)
                {
                    ZNetView resolvedView = ViewOf(resolved);
                    favourite = ReferenceForChair(resolved, resolvedView);
                }
            }
            return favourite;
        }

        /// <summary>
        /// Derives a seat key from the Chair's position among all Chair components under the net
        /// view, inactive ones included. On a two-seat bench the second seat gives "seat:1". A
        /// chair not found there falls back to "chair:" plus its sibling index.
        /// </summary>
        private static FavouriteChairRef ReferenceForChair(Chair chair, ZNetView view)
        {
            if (chair == null || view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return new FavouriteChairRef(ZDOID.None, string.Empty);
            }
            Chair[] seats = view.GetComponentsInChildren<Chair>(true);
            int index = -1;
            for (int i = 0; i < seats.Length; i++)
            {
                if (object.ReferenceEquals(seats[i], chair))
                {
                    index = i;
                    break;
                }
            }
            string key = index >= 0 ? "seat:" + index : "chair:" + chair.transform.GetSiblingIndex();
            return new FavouriteChairRef(view.GetZDO().m_uid, key);
        }

        /// <summary>
        /// Two empty references never match, so residents with no favourite do not count as sharing
        /// a seat. Null seat keys are compared as empty strings.
        /// </summary>
        private static bool SameFavouriteSeat(FavouriteChairRef a, FavouriteChairRef b)
        {
            return a.ViewId == b.ViewId && !a.IsNone &&
                string.Equals(a.SeatKey ?? string.Empty, b.SeatKey ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Needs the chair object to be loaded in ZNetScene. "seat:N" indexes the same component
        /// order ReferenceForChair used, and an index out of range (such as "seat:5" on a two-seat
        /// bench) gives null. An empty key gives the first seat, and "chair:N" matches by sibling
        /// index.
        /// </summary>
        private static Chair ResolveChair(FavouriteChairRef favourite)
        {
            if (favourite.IsNone || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject chairObject = ZNetScene.instance.FindInstance(favourite.ViewId);
            if (chairObject == null)
            {
                return null;
            }

            Chair[] seats = chairObject.GetComponentsInChildren<Chair>(true);
            if (seats == null || seats.Length == 0)
            {
                return chairObject.GetComponent<Chair>();
            }

            string key = favourite.SeatKey ?? string.Empty;
            int seatIndex;
            if (key.StartsWith("seat:", StringComparison.Ordinal))
            {
                if (int.TryParse(key.Substring(5), out seatIndex) &&
                    seatIndex >= 0 && seatIndex < seats.Length)
                {
                    return seats[seatIndex];
                }
                return null;
            }

            if (string.IsNullOrEmpty(key))
            {
                return seats[0];
            }

            int siblingIndex;
            if (key.StartsWith("chair:", StringComparison.Ordinal) &&
                int.TryParse(key.Substring(6), out siblingIndex))
            {
                for (int i = 0; i < seats.Length; i++)
                {
                    if (seats[i].transform.GetSiblingIndex() == siblingIndex)
                    {
                        return seats[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A valid favourite needs a live Chair with an attach point, belonging to a player-placed
        /// piece, not aboard a Ship or Vagon, and inside the resident's settlement area as reported
        /// by the reflected InSettlementArea. A missing method or any exception counts as
        /// ineligible.
        /// </summary>
        private static bool ChairEligibleForFavourite(object settler, Chair chair, ZNetView view)
        {
            if (settler == null || chair == null || view == null || !view.IsValid() ||
                chair.m_attachPoint == null || !chair.isActiveAndEnabled ||
                !chair.gameObject.activeInHierarchy)
            {
                return false;
            }

            Piece piece = chair.GetComponent<Piece>() ?? chair.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }

            // A chair aboard/within a vehicle or ship cannot remain a fixed residence.
            if (chair.GetComponentInParent<Ship>() != null ||
                chair.GetComponentInParent<Vagon>() != null)
            {
                return false;
            }

            try
            {
                if (_inSettlementAreaMethod == null)
                {
                    return false;
                }
                object result = _inSettlementAreaMethod.Invoke(settler, new object[] { chair.transform.position });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shown only while a selection exists and the bed would pass the same eligibility and
        /// range checks the assignment applies. A bed claimed by another loaded resident is
        /// labelled as a swap.
        /// </summary>
        private static void BedHoverPostfix(Bed __instance, ref string __result)
        {
            object selected = ValidSelectedSettler();
            if (!Active || selected == null || __instance == null)
            {
                return;
            }
            ZNetView view = ViewOf(__instance);
            if (view == null || !view.IsValid() || !BedEligibleForSolbero(__instance, view) || !WithinBedRange(selected, __instance))
            {
                return;
            }

            object occupant = ResidentClaiming(view.GetZDO());
            string action = occupant != null && occupant != selected
                ? "Swap " + PanelName(selected) + " with " + PanelName(occupant)
                : "Assign to " + PanelName(selected);
            __result += "\n[<color=yellow><b>" + ModifierLabel() + "</b></color>] " + action;
        }

        /// <summary>
        /// After sending the request the selection is cleared, so each bed assignment needs a fresh
        /// resident selection. Ineligible or out-of-range beds still consume the use and explain
        /// why.
        /// </summary>
        private static bool BedInteractPrefix(Bed __instance, Humanoid __0, bool __1, ref bool __result)
        {
            object selected = ValidSelectedSettler();
            if (!Active || selected == null || __1 || !ModifierHeld() ||
                !IsLocalPlayer(__0) || __instance == null)
            {
                return true;
            }

            ZNetView view = ViewOf(__instance);
            if (view == null || !view.IsValid() || !BedEligibleForSolbero(__instance, view))
            {
                Say("That bed cannot be assigned to an Solbero resident.");
                __result = true;
                return false;
            }
            if (!WithinBedRange(selected, __instance))
            {
                Say("That bed is outside " + PanelName(selected) + "'s Solbero bed-search range.");
                __result = true;
                return false;
            }

            RequestBedAssignment(selected, __instance, view);
            _selectedSettler = null;
            __result = true;
            return false;
        }

        /// <summary>
        /// Client-side decision step. It refuses when the bed is already this resident's, sets up a
        /// two-leg swap when another loaded resident holds it, refuses when an unloaded resident's
        /// claim is present, and otherwise sends one plain assignment RPC.
        /// </summary>
        private static void RequestBedAssignment(object selected, Bed targetBed, ZNetView targetView)
        {
            ZNetView settlerView = SettlerView(selected);
            if (settlerView == null || !settlerView.IsValid())
            {
                Say("Could not find that resident's network view.");
                return;
            }

            ZDO settlerZdo = settlerView.GetZDO();
            ZDO targetZdo = targetView.GetZDO();
            if (settlerZdo == null || targetZdo == null)
            {
                return;
            }

            ZDOID targetId = targetZdo.m_uid;
            ZDOID selectedOld = settlerZdo.GetZDOID(BedKey);
            if (selectedOld == targetId)
            {
                Say(PanelName(selected) + " already has that bed.");
                return;
            }

            object occupant = ResidentClaiming(targetZdo);
            if (occupant != null && occupant != selected)
            {
                if (selectedOld == ZDOID.None)
                {
                    Say("That bed belongs to " + PanelName(occupant) +
                        ", and " + PanelName(selected) + " has no bed to swap with.");
                    return;
                }

                // The bed offered to the occupant must be loaded on this client and within the
                // occupant's bed-search range, measured from the occupant's home.
                Bed oldBed = ResolveBed(selectedOld);
                if (oldBed == null || !WithinBedRange(occupant, oldBed))
                {
                    Say("Cannot swap those beds because the current bed is unavailable to " +
                        PanelName(occupant) + ".");
                    return;
                }

                ZNetView occupantView = SettlerView(occupant);
                if (occupantView == null || !occupantView.IsValid())
                {
                    Say("The resident currently assigned to that bed is not available to swap.");
                    return;
                }

                // The occupant's forced leg is sent first. The selected resident's plain leg may
                // still meet the occupant's claim if it arrives earlier; it then fails
                // HasForeignBedClaim and is queued, and Tick retries it for up to
                // BedAssignWaitSeconds.
                occupantView.InvokeRPC(BedAssignForceRpc, selectedOld, LocalPlayerId());
                settlerView.InvokeRPC(BedAssignRpc, targetId, LocalPlayerId());
                Say("Swapping beds: " + PanelName(selected) + " <-> " + PanelName(occupant) + ".");
                return;
            }

            // Only reached when no loaded resident matches the claim, so the claim belongs to
            // someone not present. The bed is then left alone instead of being overwritten.
            if (HasForeignBedClaim(targetZdo, selected))
            {
                Say("That bed has an Solbero claim whose resident is not currently loaded; it was left unchanged.");
                return;
            }

            settlerView.InvokeRPC(BedAssignRpc, targetId, LocalPlayerId());
            Say("Reassigning " + PanelName(selected) + " to that bed.");
        }

        /// <summary>
        /// Owner-side handler. A forced request claims straight away with foreign claims ignored
        /// and is not queued. A plain request is attempted once and queued on failure for Tick to
        /// retry.
        /// </summary>
        private static void HandleBedAssignmentRpc(object settler, ZDOID desiredBed, bool force)
        {
            if (!Active || settler == null || desiredBed == ZDOID.None)
            {
                return;
            }
            ZNetView view = SettlerView(settler);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            if (force || TryAssignBedNow(settler, desiredBed, false))
            {
                if (force)
                {
                    TryAssignBedNow(settler, desiredBed, true);
                }
                return;
            }

            // One pending entry per resident, so a second request within the window replaces the
            // bed the first one targeted.
            int key = settler is UnityEngine.Object unityObject ? unityObject.GetInstanceID() : settler.GetHashCode();
            PendingBeds[key] = new PendingBedAssignment
            {
                Settler = settler,
                Bed = desiredBed,
                Until = Time.unscaledTime + BedAssignWaitSeconds
            };
        }

        /// <summary>
        /// Returns true only after the bed resolves, is eligible and in range, has no foreign claim
        /// (unless forced), and the reflected claim calls complete without throwing. Any exception
        /// is logged once and reported as false.
        /// </summary>
        private static bool TryAssignBedNow(object settler, ZDOID desiredBed, bool force)
        {
            Bed bed = ResolveBed(desiredBed);
            if (settler == null || bed == null)
            {
                return false;
            }
            ZNetView bedView = ViewOf(bed);
            if (bedView == null || !bedView.IsValid() || !BedEligibleForSolbero(bed, bedView) ||
                !WithinBedRange(settler, bed))
            {
                return false;
            }
            ZDO bedZdo = bedView.GetZDO();
            if (!force && HasForeignBedClaim(bedZdo, settler))
            {
                // Keep retrying briefly in case the claimant is unloading or the claim is stale.
                return false;
            }

            object rest = _restProperty?.GetValue(settler, null);
            if (rest == null)
            {
                return false;
            }

            try
            {
                // Replace any stale claim for the same resident, then claim the chosen bed.
                // Only the settler's owner performs its ZDO writes (multiplayer client owns it).
                _stopSleepMethod?.Invoke(rest, null);
                _releaseBedMethod.Invoke(rest, null);
                float distance = Distance(HomePosition(settler), bed.transform.position);
                _claimBedMethod.Invoke(rest, new object[] { bed, distance, "was reassigned to a bed" });

                VerboseLogBridge.LogVerbose(_log,
                    "[BED] " + PanelName(settler) + " assigned bed " + desiredBed +
                    (force ? " (swap leg)" : string.Empty) + ".");
                return true;
            }
            catch (Exception ex)
            {
                if (!_loggedBedFailure)
                {
                    _loggedBedFailure = true;
                    _log.LogWarning("[BED] Bed reassignment failed once; stock bed handling continues. " +
                        ex.GetType().Name + ": " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the selection only while it is unexpired and its game object is still active. A
        /// destroyed or disabled resident clears it through Unity's overloaded null check on
        /// Component.
        /// </summary>
        private static object ValidSelectedSettler()
        {
            if (_selectedSettler == null || Time.unscaledTime >= _selectedUntil)
            {
                _selectedSettler = null;
                return null;
            }
            Component component = _selectedSettler as Component;
            if (component == null || component.gameObject == null || !component.gameObject.activeInHierarchy)
            {
                _selectedSettler = null;
                return null;
            }
            return _selectedSettler;
        }

        /// <summary>
        /// Local gate for hover text and selection: the settler's CanManage for this player, when
        /// bound, and leadership of the Frith covering the resident's home. Unlike
        /// CanRequesterStrictlyManageSettler it has no nearest-Frith fallback, so a resident whose
        /// home no Frith covers is never manageable here.
        /// </summary>
        private static bool CanLocalPlayerManage(object settler)
        {
            Player player = Player.m_localPlayer;
            if (settler == null || player == null)
            {
                return false;
            }
            long playerId = player.GetPlayerID();
            try
            {
                // Respect all Solbero access, not only the frith founder.
                if (_canManageMethod != null)
                {
                    object active = _canManageMethod.Invoke(settler, new object[] { playerId });
                    if (!(active is bool) || !(bool)active)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
            return CanRequesterLeadFrith(FindManagingFrith(HomePosition(settler)), playerId);
        }

        /// <summary>
        /// A bed with no Piece component passes the placement test, whereas a chair without one is
        /// rejected. The owner check below still applies to both cases.
        /// </summary>
        private static bool BedEligibleForSolbero(Bed bed, ZNetView view)
        {
            if (bed == null || view == null || !view.IsValid())
            {
                return false;
            }

            // Only player-built beds that are unowned or carry the Solbero owner
            // marker qualify.
            Piece piece = bed.GetComponent<Piece>() ?? bed.GetComponentInParent<Piece>();
            if (piece != null && !piece.IsPlacedByPlayer())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }
            long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
            // Zero means no player owner. BedOwnerMarker is the fixed owner value this code treats
            // as an Solbero-held bed; any other owner id excludes the bed.
            return owner == 0L || owner == BedOwnerMarker;
        }

        /// <summary>
        /// Bed range defaults to 30 and takes the configured radius clamped to at least 1. Distance
        /// is horizontal from the resident's home, so home (0,0,0) and a bed at (18,5,24) give
        /// sqrt(324+576) = 30, which is just inside the default because the test is &lt;=.
        /// </summary>
        private static bool WithinBedRange(object settler, Bed bed)
        {
            if (settler == null || bed == null)
            {
                return false;
            }
            float radius = 30f;
            try
            {
                ConfigEntry<float> configuredRadius = _bedSearchRadiusField?.GetValue(null) as ConfigEntry<float>;
                if (configuredRadius != null)
                {
                    radius = Mathf.Max(1f, configuredRadius.Value);
                }
            }
            catch
            {
                // Fall back to the default search radius.
            }
            return Distance(HomePosition(settler), bed.transform.position) <= radius;
        }

        /// <summary>
        /// Finds the loaded resident matching a bed's claim. When the identity string is set, only
        /// identities are compared and the claimant ZDOID is ignored. An unloaded claimant gives
        /// null, which the callers treat differently from "no claim".
        /// </summary>
        private static object ResidentClaiming(ZDO bedZdo)
        {
            if (bedZdo == null || _settlerInstancesField == null)
            {
                return null;
            }
            string claimIdentity = bedZdo.GetString(BedClaimIdentityKey, string.Empty);
            ZDOID claimant = bedZdo.GetZDOID(BedClaimKey);
            if (string.IsNullOrEmpty(claimIdentity) && claimant == ZDOID.None)
            {
                return null;
            }

            IEnumerable collection = _settlerInstancesField.GetValue(null) as IEnumerable;
            if (collection == null)
            {
                return null;
            }

            // Resolve by stable identity first. ZDO ids are not durable across
            // save/load and reconnect.
            foreach (object instance in collection)
            {
                if (instance == null)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(claimIdentity))
                {
                    string identity = _stableIdentityProperty?.GetValue(instance, null) as string;
                    if (identity != claimIdentity)
                    {
                        continue;
                    }
                    return instance;
                }
                if (_myZdoidProperty == null)
                {
                    continue;
                }
                object id = _myZdoidProperty.GetValue(instance, null);
                if (id is ZDOID && (ZDOID)id == claimant)
                {
                    return instance;
                }
            }
            return null;
        }

        /// <summary>
        /// Answers whether the bed is claimed by someone other than this settler. A missing ZDO
        /// counts as foreign. An identity claim is foreign unless the settler's own identity is
        /// non-empty and equal. With no claim at all the answer is false, and when the settler's
        /// ZDOID cannot be read it is true.
        /// </summary>
        private static bool HasForeignBedClaim(ZDO bedZdo, object settler)
        {
            if (bedZdo == null)
            {
                return true;
            }
            string claimIdentity = bedZdo.GetString(BedClaimIdentityKey, string.Empty);
            if (!string.IsNullOrEmpty(claimIdentity))
            {
                string own = _stableIdentityProperty?.GetValue(settler, null) as string;
                return string.IsNullOrEmpty(own) || claimIdentity != own;
            }

            ZDOID claimant = bedZdo.GetZDOID(BedClaimKey);
            if (claimant == ZDOID.None)
            {
                return false;
            }
            if (_myZdoidProperty == null)
            {
                return true;
            }
            object ownZdoid = _myZdoidProperty.GetValue(settler, null);
            return !(ownZdoid is ZDOID) || (ZDOID)ownZdoid != claimant;
        }

        /// <summary>
        /// Bed must be loaded in ZNetScene. The Bed may sit on the root object or on any child,
        /// inactive ones included.
        /// </summary>
        private static Bed ResolveBed(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject bedObject = ZNetScene.instance.FindInstance(id);
            if (bedObject == null)
            {
                return null;
            }
            return bedObject.GetComponent<Bed>() ?? bedObject.GetComponentInChildren<Bed>(true);
        }

        /// <summary>
        /// Prefers the reflected _nview field and otherwise searches the settler's object and its
        /// parents. Exceptions from reflection fall through to the search.
        /// </summary>
        private static ZNetView SettlerView(object settler)
        {
            if (settler == null)
            {
                return null;
            }
            try
            {
                ZNetView viaField = _settlerViewField?.GetValue(settler) as ZNetView;
                if (viaField != null)
                {
                    return viaField;
                }
            }
            catch
            {
            }
            Component component = settler as Component;
            return component != null ? component.GetComponent<ZNetView>() ?? component.GetComponentInParent<ZNetView>() : null;
        }

        /// <summary>
        /// Falls back to the game object's name, then to "resident", so messages always have some
        /// text.
        /// </summary>
        private static string PanelName(object settler)
        {
            try
            {
                string name = _panelNameProperty?.GetValue(settler, null) as string;
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            catch
            {
            }
            return (settler as Component)?.gameObject?.name ?? "resident";
        }

        /// <summary>
        /// Without a readable home property the settler's current position is used instead. A
        /// non-Component settler gives Vector3.zero, which then takes part in range and Frith
        /// lookups.
        /// </summary>
        private static Vector3 HomePosition(object settler)
        {
            try
            {
                object value = _homePositionProperty?.GetValue(settler, null);
                if (value is Vector3)
                {
                    return (Vector3)value;
                }
            }
            catch
            {
            }
            Component component = settler as Component;
            return component != null ? component.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Horizontal distance on the XZ plane. Height is ignored, so a bed on an upper floor
        /// straight above the home is at distance 0.
        /// </summary>
        private static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static bool IsLocalPlayer(Humanoid user)
        {
            Player player = user as Player;
            return player != null && player == Player.m_localPlayer;
        }

        /// <summary>
        /// Shown as a centre-screen message on the local player only; other peers do not see it.
        /// </summary>
        private static void Say(string message)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Local-only message through the player's HUD.
                player.Message(MessageHud.MessageType.Center, message);
            }
        }

        // ------------------------------------------ station ignore toggle

        private static readonly HashSet<int> RegisteredStationViews = new HashSet<int>();

        private static void ZNetViewAwakePostfix(ZNetView __instance)
        {
            RegisterStationRpc(__instance);
        }

        /// <summary>
        /// Registers the toggle handler on supported station views only. The handler does its own
        /// owner, authentication and permission checks.
        /// </summary>
        private static void RegisterStationRpc(ZNetView view)
        {
            if (view == null || !ViewBelongsToSupportedStation(view))
            {
                return;
            }

            int instanceId = view.GetInstanceID();
            if (!RegisteredStationViews.Add(instanceId))
            {
                return;
            }

            try
            {
                view.Register<long, bool>(StationToggleRpc, delegate (long sender, long requesterId, bool ignored)
                {
                    ApplyStationToggle(view, sender, requesterId, ignored);
                });
            }
            catch (Exception ex)
            {
                RegisteredStationViews.Remove(instanceId);
                if (!_loggedStationFailure)
                {
                    _loggedStationFailure = true;
                    _log.LogWarning("[STATION-IGNORE] Could not register station toggle RPC: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The new value is the opposite of the ignored flag as this client currently sees it. The
        /// confirmation message is shown as soon as the RPC is sent, before the owner has applied
        /// it.
        /// </summary>
        private static bool StationInteractPrefix(object __instance, Humanoid __0, bool __1, ref bool __result)
        {
            if (!Active || __1 || !ModifierHeld() || !IsLocalPlayer(__0))
            {
                return true;
            }

            Component component = __instance as Component;
            ZNetView view = ViewOf(component);
            if (view == null || !view.IsValid() || !ViewBelongsToSupportedStation(view))
            {
                return true;
            }

            // Let Valheim's private-area check deny locally first. The station
            // owner+Frith gate below remains authoritative.
            if (!PrivateArea.CheckAccess(component.transform.position, 0f, false, false))
            {
                return true;
            }

            if (!CanLocalPlayerManageStation(view))
            {
                return true;
            }

            bool ignore = !IsStationIgnored(view);
            RequestStationIgnored(view, ignore);
            Say(StationName(component) + (ignore ? " will now be ignored by Solbero." : " is available to Solbero again."));
            __result = true;
            return false;
        }

        /// <summary>
        /// Hint and status are shown only to players who pass the station management check, so
        /// other players see the normal hover text.
        /// </summary>
        private static void StationHoverPostfix(object __instance, ref string __result)
        {
            if (!Active)
            {
                return;
            }
            ZNetView view = ViewOf(__instance as Component);
            if (view == null || !view.IsValid() || !ViewBelongsToSupportedStation(view) || !CanLocalPlayerManageStation(view))
            {
                return;
            }

            bool ignored = IsStationIgnored(view);
            __result += "\n[<color=yellow><b>" + ModifierLabel() + "</b></color>] " + (ignored ? "Use Station" : "Ignore Station");
            if (ignored)
            {
                __result += "\n<color=#d99a76>Ignored by Solbero</color>";
            }
        }

        /// <summary>
        /// Only the station's owner applies the toggle, after the network layer confirms the sender
        /// may speak for requesterId and that player may manage the station. Ignoring a station
        /// also clears its station claim fields; lifting the ignore leaves them as they are.
        /// </summary>
        private static void ApplyStationToggle(ZNetView view, long sender, long requesterId, bool ignored)
        {
            if (!Active || view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            try
            {
                if (!AuthenticateRequester(sender, requesterId) || !CanRequesterManageStation(view, requesterId))
                {
                    _log.LogWarning("[STATION-IGNORE] Rejected unmanaged station toggle for requester=" + requesterId + ".");
                    return;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    return;
                }
                zdo.Set(StationIgnoreKey, ignored);
                if (ignored)
                {
                    // Release any Solbero claim on the station.
                    zdo.Set("inn_station_claim", ZDOID.None);
                    zdo.Set("inn_station_claim_until", 0L);
                }
                Plugin.ForgetStationLease(view);
                VerboseLogBridge.LogVerbose(_log, "[STATION-IGNORE] " + StationName(view) + " ignored=" + ignored + " by " + requesterId + ".");
            }
            catch (Exception ex)
            {
                if (!_loggedStationFailure)
                {
                    _loggedStationFailure = true;
                    _log.LogWarning("[STATION-IGNORE] Toggle failed once: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Can only turn a valid target into an invalid one, so caretakers drop ignored stations
        /// but no other rule is loosened.
        /// </summary>
        private static void CaretakerTargetStillValidPostfix(object __instance, ref bool __result)
        {
            if (!Active || !__result || __instance == null || _caretakerTargetField == null)
            {
                return;
            }
            GameObject target = _caretakerTargetField.GetValue(__instance) as GameObject;
            if (target != null && IsStationIgnored(ViewOf(target.transform)))
            {
                __result = false;
            }
        }

        /// <summary>
        /// Same idea for cooks: a job that still looks worthwhile is cancelled once its target
        /// station is ignored.
        /// </summary>
        private static void CookStillWorthDoingPostfix(object __instance, ref bool __result)
        {
            if (!Active || !__result || __instance == null || _cookTargetField == null)
            {
                return;
            }
            Component target = _cookTargetField.GetValue(__instance) as Component;
            if (target != null && IsStationIgnored(ViewOf(target)))
            {
                __result = false;
            }
        }

        internal static bool IsSupportedStation(ZNetView view)
        {
            return ViewBelongsToSupportedStation(view);
        }

        internal static ZNetView GetSupportedStationView(Component component)
        {
            ZNetView view = ViewOf(component);
            return ViewBelongsToSupportedStation(view) ? view : null;
        }

        /// <summary>
        /// Searches each station type in array order, looking on the view, then its parents, then
        /// its children. The first type found wins, so a view with a child CookingStation and a
        /// Fireplace on itself returns the CookingStation.
        /// </summary>
        internal static Component GetSupportedStationComponent(ZNetView view)
        {
            if (view == null || !ViewBelongsToSupportedStation(view) || _stationTypes == null)
            {
                return null;
            }
            foreach (Type type in _stationTypes)
            {
                if (type == null)
                {
                    continue;
                }
                Component direct = view.GetComponent(type);
                if (direct != null)
                {
                    return direct;
                }
                Component parent = view.GetComponentInParent(type);
                if (parent != null)
                {
                    return parent;
                }
                Component child = view.GetComponentInChildren(type, true);
                if (child != null)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Callable from other code as well as the interact prefix. It re-runs the local permission
        /// check and makes sure the handler is registered locally before sending.
        /// </summary>
        internal static void RequestStationIgnored(ZNetView view, bool ignored)
        {
            if (!Active || view == null || !view.IsValid() || !ViewBelongsToSupportedStation(view))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || !CanLocalPlayerManageStation(view))
            {
                return;
            }
            RegisterStationRpc(view);
            view.InvokeRPC(StationToggleRpc, player.GetPlayerID(), ignored);
        }

        internal static bool CanLocalPlayerManageStation(ZNetView view)
        {
            Player player = Player.m_localPlayer;
            return player != null && CanRequesterManageStation(view, player.GetPlayerID());
        }

        /// <summary>
        /// Same network authentication as AuthenticateManagementRequester, with a fixed action
        /// label.
        /// </summary>
        private static bool AuthenticateRequester(long sender, long requesterId)
        {
            if (_networkAuthenticateMethod == null || requesterId == 0L)
            {
                return false;
            }
            try
            {
                object result = _networkAuthenticateMethod.Invoke(null, new object[] { sender, requesterId, "station ignore toggle" });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires a player-placed station inside a Frith covering the station's position, Frith
        /// CanManage for the requester, and leadership of that Frith. Any missing binding or
        /// exception gives false.
        /// </summary>
        private static bool CanRequesterManageStation(ZNetView view, long requesterId)
        {
            if (requesterId == 0L || view == null || !view.IsValid())
            {
                return false;
            }
            Component component = GetSupportedStationComponent(view);
            if (component == null)
            {
                return false;
            }

            // Only player-built stations inside a managing Frith qualify.
            Piece piece = component.GetComponent<Piece>() ?? component.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
            {
                return false;
            }
            object frith = FindManagingFrith(component.transform.position);
            if (frith == null || _frithCanManageMethod == null)
            {
                return false;
            }
            try
            {
                object result = _frithCanManageMethod.Invoke(frith, new object[] { requesterId });
                if (!(result is bool) || !(bool)result)
                {
                    return false;
                }
                return CanRequesterLeadFrith(frith, requesterId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the Frith's CanManage plus the founder or leader rule for the local player.
        /// Access through CanManage alone is not enough.
        /// </summary>
        internal static bool CanLocalPlayerStrictlyManageFrith(object frith)
        {
            Player player = Player.m_localPlayer;
            if (frith == null || player == null || _frithCanManageMethod == null)
            {
                return false;
            }
            long playerId = player.GetPlayerID();
            try
            {
                object result = _frithCanManageMethod.Invoke(frith, new object[] { playerId });
                return result is bool && (bool)result && CanRequesterLeadFrith(frith, playerId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts the requester as the Frith's OwnerId, as holder of roster title 1, or as creator
        /// of the Frith piece. Each source is tried in turn, and a failure in one does not stop the
        /// next.
        /// </summary>
        private static bool CanRequesterLeadFrith(object frith, long requesterId)
        {
            if (frith == null || requesterId == 0L)
            {
                return false;
            }

            // Founder check via OwnerId; an appointed Leader is a separate roster title.
            try
            {
                if (_frithOwnerIdProperty != null)
                {
                    object owner = _frithOwnerIdProperty.GetValue(frith, null);
                    if (owner is long && (long)owner == requesterId)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Roster title 1 = Leader.
            try
            {
                // The Frith's net view comes from its Net property, or from a component search
                // when that is unavailable. TitleOf receives that ZDO and the requester id.
                ZNetView frithView = _frithNetProperty?.GetValue(frith, null) as ZNetView;
                if (frithView == null)
                {
                    Component component = frith as Component;
                    if (component != null)
                    {
                        frithView = component.GetComponent<ZNetView>() ?? component.GetComponentInParent<ZNetView>();
                    }
                }
                ZDO zdo = frithView != null && frithView.IsValid() ? frithView.GetZDO() : null;
                if (zdo != null && _rosterTitleOfMethod != null)
                {
                    object title = _rosterTitleOfMethod.Invoke(null, new object[] { zdo, requesterId });
                    // Convert.ToInt32 accepts an int or an enum title, so either return type
                    // compares against 1.
                    if (title != null && Convert.ToInt32(title) == 1)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Old single-owner Frithstones have no roster entry but still belong to the
            // founder. Do not fall back to SharedAccess or general personal access.
            Component frithComponent = frith as Component;
            if (frithComponent != null)
            {
                Piece piece = frithComponent.GetComponent<Piece>() ?? frithComponent.GetComponentInParent<Piece>();
                if (piece != null && piece.GetCreator() == requesterId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a verbose line saying which leadership bindings were found, which helps explain
        /// why a leader might be refused.
        /// </summary>
        private static void LogLeadershipBinding()
        {
            string owner = _frithOwnerIdProperty != null ? "OK" : "missing";
            string net = _frithNetProperty != null ? "OK" : "missing";
            string roster = _rosterTitleOfMethod != null ? "OK" : "missing";
            VerboseLogBridge.LogVerbose(_log, "[MANAGE-PERM] Solbero leadership binding: Frithstone.OwnerId=" + owner + ", Frithstone.Net=" + net + ", SettlementRoster.TitleOf=" + roster + ". Founder and appointed Leader share explicit management shortcuts; SharedAccess alone does not.");
        }

        /// <summary>
        /// Server-side check used by the RPC handlers. Unlike CanLocalPlayerManage, when no Frith
        /// covers the resident's home it falls back to the nearest loaded Frith within 160
        /// horizontal units.
        /// </summary>
        internal static bool CanRequesterStrictlyManageSettler(object settler, long requesterId)
        {
            if (settler == null || requesterId == 0L)
            {
                return false;
            }
            try
            {
                if (_canManageMethod != null)
                {
                    object active = _canManageMethod.Invoke(settler, new object[] { requesterId });
                    if (!(active is bool) || !(bool)active)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            Vector3 home = HomePosition(settler);
            object frith = FindManagingFrith(home);
            if (frith == null)
            {
                // Fall back to the nearest loaded Frith when none covers the resident's home.
                frith = FindNearestLoadedFrith(home, 160f);
            }
            return CanRequesterLeadFrith(frith, requesterId);
        }

        /// <summary>
        /// Picks the closest active Frith whose horizontal distance is within maxDistance,
        /// inclusive. A negative limit is treated as 0, so only a Frith at exactly the same XZ
        /// position would match.
        /// </summary>
        private static object FindNearestLoadedFrith(Vector3 position, float maxDistance)
        {
            if (_frithInstancesField == null)
            {
                return null;
            }
            IEnumerable frithList = _frithInstancesField.GetValue(null) as IEnumerable;
            if (frithList == null)
            {
                return null;
            }
            object best = null;
            float bestDistance = Mathf.Max(0f, maxDistance);
            foreach (object frith in frithList)
            {
                Component component = frith as Component;
                if (component == null || component.gameObject == null || !component.gameObject.activeInHierarchy)
                {
                    continue;
                }
                float distance = Distance(component.transform.position, position);
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = frith;
                }
            }
            return best;
        }

        /// <summary>
        /// Position-based variant: the covering Frith must exist, its CanManage must accept the
        /// requester, and the requester must lead it.
        /// </summary>
        internal static bool CanRequesterStrictlyManageAt(Vector3 position, long requesterId)
        {
            if (requesterId == 0L || _frithCanManageMethod == null)
            {
                return false;
            }
            object frith = FindManagingFrith(position);
            if (frith == null)
            {
                return false;
            }
            try
            {
                object result = _frithCanManageMethod.Invoke(frith, new object[] { requesterId });
                return result is bool && (bool)result && CanRequesterLeadFrith(frith, requesterId);
            }
            catch
            {
                return false;
            }
        }

        internal static bool CanLocalPlayerStrictlyManageAt(Vector3 position)
        {
            Player player = Player.m_localPlayer;
            return player != null && CanRequesterStrictlyManageAt(position, player.GetPlayerID());
        }

        /// <summary>
        /// Returns false without a bound authenticator or with requester 0, and also when the call
        /// throws or returns anything other than true. A null action is replaced with a generic
        /// label.
        /// </summary>
        internal static bool AuthenticateManagementRequester(long sender, long requesterId, string action)
        {
            if (_networkAuthenticateMethod == null || requesterId == 0L)
            {
                return false;
            }
            try
            {
                object result = _networkAuthenticateMethod.Invoke(
                    null,
                    new object[] { sender, requesterId, action ?? "Solbero management" });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Among active Frithstones whose CoversPoint accepts the position with 18 as the second
        /// argument, returns the one nearest in full 3D distance. Instances that throw are skipped.
        /// </summary>
        private static object FindManagingFrith(Vector3 position)
        {
            if (_frithInstancesField == null || _frithCoversPointMethod == null)
            {
                return null;
            }
            IEnumerable frithList = _frithInstancesField.GetValue(null) as IEnumerable;
            if (frithList == null)
            {
                return null;
            }

            object best = null;
            float bestDistance = float.MaxValue;
            foreach (object frith in frithList)
            {
                Component component = frith as Component;
                if (component == null || !component.gameObject.activeInHierarchy)
                {
                    continue;
                }
                bool covers;
                try
                {
                    object result = _frithCoversPointMethod.Invoke(frith, new object[] { position, 18f });
                    covers = result is bool && (bool)result;
                }
                catch
                {
                    continue;
                }
                if (!covers)
                {
                    continue;
                }

                float distance = Vector3.Distance(component.transform.position, position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = frith;
                }
            }
            return best;
        }

        /// <summary>
        /// A view qualifies when a listed station type sits on it, on a parent or on a child,
        /// inactive children included.
        /// </summary>
        private static bool ViewBelongsToSupportedStation(ZNetView view)
        {
            if (view == null || _stationTypes == null)
            {
                return false;
            }
            foreach (Type type in _stationTypes)
            {
                if (type == null)
                {
                    continue;
                }
                if (view.GetComponent(type) != null || view.GetComponentInParent(type) != null ||
                    view.GetComponentInChildren(type, true) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks on the component, then its parents, then its children, and returns the first
        /// ZNetView found.
        /// </summary>
        private static ZNetView ViewOf(Component component)
        {
            if (component == null)
            {
                return null;
            }
            return component.GetComponent<ZNetView>() ?? component.GetComponentInParent<ZNetView>() ?? component.GetComponentInChildren<ZNetView>(true);
        }

        /// <summary>
        /// Prefers the piece's m_name, which may be a localisation token rather than display text,
        /// and otherwise uses the game object's name.
        /// </summary>
        private static string StationName(Component component)
        {
            if (component == null)
            {
                return "Station";
            }
            Piece piece = component.GetComponent<Piece>() ?? component.GetComponentInParent<Piece>();
            if (piece != null && !string.IsNullOrEmpty(piece.m_name))
            {
                return piece.m_name;
            }
            return component.gameObject != null ? component.gameObject.name : "Station";
        }

        private static string StationName(ZNetView view)
        {
            return StationName((Component)view);
        }

        /// <summary>
        /// Identifies one seat: the chair object's ZDOID and a seat key in the form "seat:N" or
        /// "chair:N". The constructor turns a null key into an empty string.
        /// </summary>
        private readonly struct FavouriteChairRef
        {
            internal readonly ZDOID ViewId;
            internal readonly string SeatKey;

            internal FavouriteChairRef(ZDOID viewId, string seatKey)
            {
                ViewId = viewId;
                SeatKey = seatKey ?? string.Empty;
            }

            /// <summary>
            /// A reference counts as empty based on its ZDOID alone, whatever seat key it carries.
            /// </summary>
            internal bool IsNone
            {
                get { return ViewId == ZDOID.None; }
            }
        }
    }
}
