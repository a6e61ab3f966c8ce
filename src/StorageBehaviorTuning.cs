/*
 * Changes how settlers store carried items and how caretaker sorting jobs react to open or nearby
 * chests, by patching a settler type and a caretaker job type that are found by name at startup.
 * Initialize binds config entries, resolves every member through reflection and installs each
 * Harmony patch only when the members that patch needs have been found. The HaulToStorage prefix
 * sends settlers with no role-tagged or assigned storage to a matching drawer and deposits stacks
 * once it is in reach. The Pursue prefix and finalizer pause sorting while a needed chest is open,
 * and pass the open source chest to the IsManaged prefix through a thread-static field. The Pursue
 * postfix finishes a CollectMore read after a stall or a blocked route when the chest is already
 * within reach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class StorageBehaviorTuning
    {
        /// <summary>
        /// Per-job stall tracker: the target last seen, where the settler stood when the timer last
        /// reset, and the Time.time of that reset. The postfix treats 3 seconds without moving more
        /// than 0.4 m as a stall.
        /// </summary>
        private sealed class CaretakerFillStallState
        {
            internal GameObject Goal;
            internal Vector3 Position;
            internal float Since;
        }

        /// <summary>
        /// Short block on one drawer. The weak reference lets the drawer object be collected while
        /// the entry exists, and Until is compared against Time.unscaledTime.
        /// </summary>
        private sealed class DrawerBackoff
        {
            internal WeakReference<GameObject> Target;
            internal float Until;
        }

        /// <summary>
        /// Best drawer found for one haul. Item is the first carried item the drawer accepted and
        /// is used only for the log line.
        /// </summary>
        private sealed class DrawerChoice
        {
            internal object Target;
            internal GameObject GameObject;
            internal ItemDrop.ItemData Item;
            internal float Distance;
            internal bool SameFloor;
            internal bool HasInteractionPost;
            internal Vector3 InteractionPost;
        }

        /// <summary>
        /// Keyed by caretaker job instance, so an entry goes away when its job object is collected
        /// and needs no manual cleanup beyond the explicit Remove calls.
        /// </summary>
        private static readonly ConditionalWeakTable<object, CaretakerFillStallState> CaretakerFillStalls =
            new ConditionalWeakTable<object, CaretakerFillStallState>();

        /// <summary>
        /// Keyed by GameObject instance ID. Expired or dead entries are removed lazily in
        /// IsBackedOff, and BackOff clears the whole map once it holds more than 2048 entries.
        /// </summary>
        private static readonly Dictionary<int, DrawerBackoff> DrawerBackoffs =
            new Dictionary<int, DrawerBackoff>();

        /// <summary>
        /// Read on every hook call, so toggling a setting takes effect without re-patching.
        /// </summary>
        private static ConfigEntry<bool> _workersUseDrawers;
        private static ConfigEntry<bool> _pauseCaretakerForOpenChest;
        private static ConfigEntry<bool> _completeCaretakerFillWhenStalledNearby;
        private static ManualLogSource _log;
        /// <summary>
        /// Any of these stays null when the named type or member is not found. Initialize and
        /// DrawerBindingsReady check the group each patch needs before installing it.
        /// </summary>
        private static Type _settlerType;
        private static Type _drawerBridgeType;
        private static Type _caretakerJobType;
        private static Type _settlementStorageType;
        private static PropertyInfo _currentRoleProperty;
        private static PropertyInfo _panelNameProperty;
        private static PropertyInfo _inventoryProperty;
        private static PropertyInfo _aiProperty;
        private static MethodInfo _isDepositableMethod;
        private static MethodInfo _haulToStorageMethod;
        private static MethodInfo _resolveRoleStorageCandidatesMethod;
        private static MethodInfo _goToCheckedMethod;
        private static MethodInfo _holdMethod;
        private static MethodInfo _setStatusMethod;
        private static MethodInfo _findTargetsMethod;
        private static MethodInfo _canStoreMethod;
        private static MethodInfo _drawerCanReachMethod;
        private static PropertyInfo _drawerValidProperty;
        private static PropertyInfo _drawerGameObjectProperty;
        private static PropertyInfo _drawerPositionProperty;
        private static PropertyInfo _drawerViewProperty;
        private static MethodInfo _drawerAddMethod;
        private static Type _externalDrawerBridgeType;
        private static MethodInfo _externalTryGetRealMethod;
        private static MethodInfo _externalGetFreeSpaceMethod;
        private static PropertyInfo _pathBlockedProperty;
        private static MethodInfo _inventoryChangedMethod;
        private static FieldInfo _caretakerSourceChestField;
        private static FieldInfo _caretakerTargetField;
        private static FieldInfo _caretakerChoreField;
        private static FieldInfo _caretakerWantedItemField;
        private static MethodInfo _caretakerCollectHereMethod;
        private static MethodInfo _caretakerTargetStillValidMethod;
        private static MethodInfo _canReachStorageMethod;
        private static PropertyInfo _storageReachProperty;
        private static PropertyInfo _storageVerticalReachProperty;
        private static MethodInfo _storageInUseMethod;

        /// <summary>
        /// One-shot flags that are never reset, so each failure kind is logged once per session.
        /// NotifyInventoryChanged also uses the drawer flag.
        /// </summary>
        private static bool _loggedDrawerFailure;
        private static bool _loggedCaretakerFailure;
        /// <summary>
        /// Set by CaretakerPursuePrefix, read by SettlementStorageIsManagedPrefix while the
        /// original Pursue runs, and cleared by the finalizer. ThreadStatic keeps one thread's mark
        /// from affecting IsManaged calls on another thread.
        /// </summary>
        [ThreadStatic]
        private static Container _ignoreOpenCaretakerSourceForManagedCheck;

        /// <summary>
        /// Must run once before any hook can fire. Config entries are bound first so the hooks
        /// always find them. If the settler type is missing it returns before binding or patching
        /// anything.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _workersUseDrawers = config.Bind(
                "Storage", "WorkersUseDrawersWhenNoWorkChest", true,
                "When a settler has no explicitly role-tagged Solbero work chest or directly assigned storage chest, HaulToStorage prefers a matching ItemDrawer for ordinary carried items before using Solbero's normal chest fallback. Explicit role/work chests keep their existing staging behavior.");
            _pauseCaretakerForOpenChest = config.Bind(
                "Storage", "PauseCaretakerSortingForOpenChests", true,
                "If a player opens a chest a caretaker still needs to read from or write to, pause that sorting job until the chest closes instead of abandoning it. Once the wanted item is already in hand, opening the old source chest no longer stalls or invalidates delivery. The caretaker never changes a player-open chest.");
            _completeCaretakerFillWhenStalledNearby = config.Bind(
                "Storage", "CompleteCaretakerFillWhenStalledNearby", true,
                "When a caretaker is filling up at the next chest (CollectMore), and Solbero says the chest is actually reachable from its current position (normal StorageReach/StorageVerticalReach plus line of sight), complete the chest read after a blocked route or 3 seconds without meaningful movement. This never reads through structural walls and never touches an open chest.");

            _settlerType = AccessTools.TypeByName("Solbero.SettlerController");
            _drawerBridgeType = AccessTools.TypeByName("Solbero.ItemDrawerBridge");
            _caretakerJobType = AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
            _settlementStorageType = AccessTools.TypeByName("Solbero.Jobs.SettlementStorage");
            if (_settlerType == null)
            {
                _log.LogError("[STORAGE-BEHAVIOR] Could not find Solbero.SettlerController; worker drawer hauling disabled.");
                return;
            }

            // Binding order does not matter, because each binder only fills fields, and all checks
            // happen afterward.
            BindSettlerMembers();
            BindDrawerMembers();
            BindCaretakerMembers();

            // The drawer prefix calls most drawer members without null checks, so it is installed
            // only when every one of them resolved.
            if (_haulToStorageMethod != null && DrawerBindingsReady())
            {
                harmony.Patch(_haulToStorageMethod,
                    prefix: new HarmonyMethod(typeof(StorageBehaviorTuning), "HaulToStoragePrefix"));
                VerboseLogBridge.LogVerbose(_log, "[STORAGE-BEHAVIOR] Settlers, including caretakers hauling ordinary cargo, without an explicit work/storage chest prefer matching drawers before normal chest fallback.");
                VerboseLogBridge.LogVerbose(_log, "[STORAGE-BEHAVIOR] ItemDrawers are direct destinations: movement aims at drawer X/Z on the settler floor with a tight 0.45m stop; no storage post or nearest-collider InteractionPoint is used.");
                VerboseLogBridge.LogVerbose(_log, "[STORAGE-BEHAVIOR] Drawer choice stays same-floor-first by drawer position only; no post/routability precheck can reject a matching drawer. Final interaction remains gated by ItemDrawer CanReach and configured horizontal/vertical reach.");
                VerboseLogBridge.LogVerbose(_log, "[STORAGE-BEHAVIOR] Direct drawer X/Z trips, including caretaker chest->drawer SortToDrawer deliveries, participate in NaturalJobPacing; the configured NaturalJobRunThreshold applies to both ordinary hauling and sorting deliveries.");
            }
            else
            {
                _log.LogWarning("[STORAGE-BEHAVIOR] Drawer hauling bindings incomplete; stock HaulToStorage behavior retained.");
            }

            MethodInfo pursue = _caretakerJobType == null
                ? null
                : AccessTools.Method(_caretakerJobType, "Pursue");
            // IsManaged is matched on its exact (settler, Container) signature, which is why the
            // prefix below reads the container as __1.
            MethodInfo managed = _settlementStorageType == null
                ? null
                : AccessTools.Method(_settlementStorageType, "IsManaged", new[] { _settlerType, typeof(Container) });
            // openPause groups what the Pursue prefix and the IsManaged prefix use. It includes
            // managed, so the IsManaged patch below never receives a null method.
            bool openPause = pursue != null && managed != null && _caretakerSourceChestField != null &&
                             _caretakerTargetField != null && _caretakerChoreField != null &&
                             _caretakerWantedItemField != null && _inventoryProperty != null &&
                             _storageInUseMethod != null;
            // topUpFallback groups what the postfix and its reach and path helpers use.
            bool topUpFallback = pursue != null && _caretakerTargetField != null && _caretakerChoreField != null &&
                                 _caretakerCollectHereMethod != null && _caretakerTargetStillValidMethod != null &&
                                 _canReachStorageMethod != null && _holdMethod != null && _aiProperty != null &&
                                 _pathBlockedProperty != null && _storageInUseMethod != null;
            // One Patch call installs only the parts whose group is ready. The prefix and
            // finalizer are always added together, so the thread-static mark set by the prefix is
            // always cleared.
            if (pursue != null && (openPause || topUpFallback))
            {
                harmony.Patch(pursue,
                    prefix: openPause ? new HarmonyMethod(typeof(StorageBehaviorTuning), "CaretakerPursuePrefix") : null,
                    postfix: topUpFallback
                        ? new HarmonyMethod(typeof(StorageBehaviorTuning), "CaretakerPursuePostfix")
                        : null,
                    finalizer: openPause ? new HarmonyMethod(typeof(StorageBehaviorTuning), "CaretakerPursueFinalizer") : null);
            }

            if (openPause)
            {
                harmony.Patch(managed,
                    prefix: new HarmonyMethod(typeof(StorageBehaviorTuning), "SettlementStorageIsManagedPrefix"));
                VerboseLogBridge.LogVerbose(_log, "[STORAGE-BEHAVIOR] Caretaker sorting waits only while an open chest must still be read/written; an already-emptied open source no longer aborts or stalls delivery.");
            }
            else
            {
                _log.LogWarning("[STORAGE-BEHAVIOR] Caretaker open-chest pause bindings incomplete; stock abandon/re-survey behavior retained.");
            }

            if (topUpFallback)
            {
                VerboseLogBridge.LogVerbose(_log, "[STORAGE-BEHAVIOR] Caretaker CollectMore completes against a nearby chest after a blocked approach or 3 seconds stalled within Solbero storage reach.");
            }
            else
            {
                _log.LogWarning("[STORAGE-BEHAVIOR] Caretaker nearby-fill bindings incomplete; stock CollectMore approach behavior retained.");
            }
        }

        /// <summary>
        /// Master switch for all hooks. It reads false until Plugin.Enabled has been bound.
        /// </summary>
        private static bool Active
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value; }
        }

        /// <summary>
        /// Looks up members by name and, where given, exact parameter types. Any that are not found
        /// stay null.
        /// </summary>
        private static void BindSettlerMembers()
        {
            _currentRoleProperty = AccessTools.Property(_settlerType, "CurrentRole");
            _panelNameProperty = AccessTools.Property(_settlerType, "PanelName");
            _inventoryProperty = AccessTools.Property(_settlerType, "Inv");
            _aiProperty = AccessTools.Property(_settlerType, "Ai");
            _storageReachProperty = AccessTools.Property(_settlerType, "StorageReach");
            _storageVerticalReachProperty = AccessTools.Property(_settlerType, "StorageVerticalReach");
            _isDepositableMethod = AccessTools.Method(_settlerType, "IsDepositable", new[] { typeof(ItemDrop.ItemData) });
            _haulToStorageMethod = AccessTools.Method(_settlerType, "HaulToStorage", new[] { typeof(string) });
            _resolveRoleStorageCandidatesMethod = AccessTools.Method(_settlerType, "ResolveRoleStorageCandidates", Type.EmptyTypes);
            _goToCheckedMethod = AccessTools.Method(_settlerType, "GoToChecked", new[] { typeof(Vector3), typeof(float), typeof(bool) });
            _holdMethod = AccessTools.Method(_settlerType, "Hold", Type.EmptyTypes);
            _setStatusMethod = AccessTools.Method(_settlerType, "SetStatus", new[] { typeof(string) });
            _canReachStorageMethod = AccessTools.Method(_settlerType, "CanReachStorage", new[] { typeof(GameObject) });

            // PathBlocked is on the AI object, not the settler, so CaretakerPathBlocked reads Ai
            // first.
            Type settlerAiType = AccessTools.TypeByName("Solbero.SettlerAI");
            _pathBlockedProperty = settlerAiType == null ? null : AccessTools.Property(settlerAiType, "PathBlocked");
            // Prefers the (bool, bool) overload of Changed and falls back to any method of that
            // name. NotifyInventoryChanged picks the call shape from the parameter count.
            _inventoryChangedMethod = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }) ??
                                      AccessTools.Method(typeof(Inventory), "Changed");
        }

        /// <summary>
        /// Returns early and leaves later fields null if the bridge or its nested Target type is
        /// missing. The external bridge is optional: without it DrawerFreeSpace reports -1, meaning
        /// unknown.
        /// </summary>
        private static void BindDrawerMembers()
        {
            if (_drawerBridgeType == null)
            {
                return;
            }

            _findTargetsMethod = AccessTools.Method(_drawerBridgeType, "FindTargets");
            // CanStore is chosen by shape (bool return, two parameters, ItemData first) rather
            // than by name alone, so another overload with the same name is not picked.
            _canStoreMethod = _drawerBridgeType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m =>
                {
                    if (m.Name != "CanStore" || m.ReturnType != typeof(bool))
                    {
                        return false;
                    }
                    ParameterInfo[] p = m.GetParameters();
                    return p.Length == 2 && p[0].ParameterType == typeof(ItemDrop.ItemData);
                });
            // CanReach is chosen as the bool method with three parameters ending in a float. The
            // prefix calls it as (settler, target, 3.55f).
            _drawerCanReachMethod = _drawerBridgeType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m =>
                {
                    if (m.Name != "CanReach" || m.ReturnType != typeof(bool))
                    {
                        return false;
                    }
                    ParameterInfo[] p = m.GetParameters();
                    return p.Length == 3 && p[2].ParameterType == typeof(float);
                });
            Type targetType = _drawerBridgeType.GetNestedType("Target", BindingFlags.Public | BindingFlags.NonPublic);
            if (targetType == null)
            {
                return;
            }
            _drawerValidProperty = AccessTools.Property(targetType, "IsValid");
            _drawerGameObjectProperty = AccessTools.Property(targetType, "GameObject");
            _drawerPositionProperty = AccessTools.Property(targetType, "Position");
            _drawerViewProperty = AccessTools.Property(targetType, "View");
            _drawerAddMethod = AccessTools.Method(targetType, "Add", new[] { typeof(int), typeof(int) });

            _externalDrawerBridgeType = AccessTools.TypeByName("SolberoBetrValheimDrawerBridge.Bridge");
            if (_externalDrawerBridgeType != null)
            {
                _externalTryGetRealMethod = AccessTools.Method(_externalDrawerBridgeType, "TryGetReal");
                _externalGetFreeSpaceMethod = AccessTools.Method(_externalDrawerBridgeType, "GetFreeSpace");
            }
        }

        /// <summary>
        /// Private job fields hold the caretaker's state between Pursue calls. The hooks read them
        /// but never write them.
        /// </summary>
        private static void BindCaretakerMembers()
        {
            if (_caretakerJobType != null)
            {
                _caretakerSourceChestField = AccessTools.Field(_caretakerJobType, "_sourceChest");
                _caretakerTargetField = AccessTools.Field(_caretakerJobType, "_target");
                _caretakerChoreField = AccessTools.Field(_caretakerJobType, "_chore");
                _caretakerWantedItemField = AccessTools.Field(_caretakerJobType, "_wantedItem");
                _caretakerCollectHereMethod = AccessTools.Method(_caretakerJobType, "CollectHere");
                _caretakerTargetStillValidMethod = AccessTools.Method(_caretakerJobType, "TargetStillValid");
            }
            if (_settlementStorageType != null)
            {
                _storageInUseMethod = AccessTools.Method(_settlementStorageType, "InUse", new[] { typeof(Container) });
            }
        }

        /// <summary>
        /// Lists every member HaulToStoragePrefix and its helpers call without a null check. The
        /// view, panel-name, vertical-reach and external-bridge members are left out because their
        /// readers fall back on their own.
        /// </summary>
        private static bool DrawerBindingsReady()
        {
            return _workersUseDrawers != null && _drawerBridgeType != null &&
                   _currentRoleProperty != null && _resolveRoleStorageCandidatesMethod != null &&
                   _inventoryProperty != null && _isDepositableMethod != null && _findTargetsMethod != null &&
                   _canStoreMethod != null && _drawerCanReachMethod != null &&
                   _drawerValidProperty != null && _drawerGameObjectProperty != null &&
                   _drawerPositionProperty != null &&
                   _drawerAddMethod != null && _goToCheckedMethod != null && _holdMethod != null &&
                   _setStatusMethod != null;
        }

        // Prefix for the existing ordinary carried-cargo haul. If no explicit
        // role/work storage exists and a valid drawer accepts matching carried
        // items, move to that drawer; otherwise execute the original Solbero
        // storage-discovery route unchanged.
        private static bool HaulToStoragePrefix(object __instance, string __0, ref bool __result)
        {
            // Returning true runs the original HaulToStorage unchanged.
            if (!Active || _workersUseDrawers == null || !_workersUseDrawers.Value || __instance == null)
            {
                return true;
            }

            try
            {
                // The role is compared as a string, so RoleBit's names must match this ToString
                // output.
                string role = _currentRoleProperty.GetValue(__instance, null)?.ToString() ?? string.Empty;
                if (HasExplicitWorkStorage(__instance, role))
                {
                    return true;
                }

                Inventory inventory = _inventoryProperty.GetValue(__instance, null) as Inventory;
                if (inventory == null)
                {
                    return true;
                }

                // A null choice means no carried item fits any valid, free, non-backed-off drawer.
                DrawerChoice choice = FindBestDrawerChoice(__instance, inventory);
                if (choice == null)
                {
                    return true;
                }

                // Out of reach: walk toward the drawer's X/Z at the settler's own height with a
                // 0.45 m stop, and skip the original with __result true. Reach is tested again the
                // next time HaulToStorage is entered.
                if (!Convert.ToBoolean(_drawerCanReachMethod.Invoke(null, new object[] { __instance, choice.Target, 3.55f })))
                {
                    Component offG = __instance as Component;
                    Vector3 drawerApproach = choice.GameObject.transform.position;
                    if (offG != null)
                    {
                        drawerApproach.y = offG.transform.position.y;
                    }
                    // The trip is reported to CivilianPaceTuning before the move is ordered.
                    CivilianPaceTuning.NoteDirectStorageTrip(__instance, drawerApproach, true);
                    _goToCheckedMethod.Invoke(__instance, new object[] { drawerApproach, 0.45f, true });
                    SetStatus(__instance, __0 ?? "$inn_doing_carrying_in");
                    __result = true;
                    return false;
                }

                // In reach: Hold is called before depositing.
                _holdMethod.Invoke(__instance, null);
                int deposited = DepositMatchingStacks(__instance, inventory, choice.Target);
                // Nothing deposited: block this drawer for 3 seconds so the next drawer search
                // skips it, and let the original chest route run this call.
                if (deposited <= 0)
                {
                    BackOff(choice.GameObject, 3f);
                    return true;
                }

                SetStatus(__instance, "$inn_doing_putting_away");
                string panel = ReadString(_panelNameProperty, __instance, role);
                string itemName = choice.Item?.m_shared?.m_name ?? "item";
                if (_log != null)
                {
                    VerboseLogBridge.LogVerbose(_log, string.Format(
                        "[STORAGE-BEHAVIOR] {0} ({1}) direct-hauled {2} x {3} to drawer {4}.",
                        panel, role, deposited, itemName, choice.GameObject.name));
                }
                __result = true;
                return false;
            }
            catch (TargetInvocationException tie)
            {
                LogDrawerFailure(tie.InnerException ?? tie);
                return true;
            }
            catch (Exception ex)
            {
                LogDrawerFailure(ex);
                return true;
            }
        }

        /// <summary>
        /// True when any role-storage candidate's network data has an "inn_intake_roles" mask
        /// containing this role's bit, or when the settler's own data holds an "inn_storage" id
        /// other than None. Example: a Miner has bit 2, a chest mask of 6 gives 6 &amp; 2 = 2, so
        /// the Miner counts as having work storage.
        /// </summary>
        private static bool HasExplicitWorkStorage(object settler, string roleName)
        {
            int roleBit = RoleBit(roleName);
            // Roles that map to 0 skip the candidate scan, so only a direct "inn_storage"
            // assignment can count for them.
            if (roleBit != 0 && _resolveRoleStorageCandidatesMethod != null)
            {
                try
                {
                    IEnumerable candidates = _resolveRoleStorageCandidatesMethod.Invoke(settler, null) as IEnumerable;
                    if (candidates != null)
                    {
                        foreach (object candidate in candidates)
                        {
                            Container container = candidate as Container;
                            if (container == null)
                            {
                                continue;
                            }
                            // The network view may sit on the container or on a parent object.
                            ZNetView view = container.GetComponent<ZNetView>() ??
                                            container.GetComponentInParent<ZNetView>();
                            if (view == null || !view.IsValid())
                            {
                                continue;
                            }
                            ZDO zdo = view.GetZDO();
                            if (zdo == null)
                            {
                                continue;
                            }
                            int roles = zdo.GetInt("inn_intake_roles", 0);
                            // A mask of 0 means the chest is tagged for no role.
                            if (roles != 0 && (roles & roleBit) != 0)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                    // Conservative fallbacks below still retain explicit staging.
                }
            }

            // A failure in this second check returns false, which lets drawer hauling go ahead.
            try
            {
                Component component = settler as Component;
                ZNetView settlerView = component == null ? null : component.GetComponent<ZNetView>();
                ZDO settlerZdo = settlerView != null && settlerView.IsValid() ? settlerView.GetZDO() : null;
                return settlerZdo != null && settlerZdo.GetZDOID("inn_storage") != ZDOID.None;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bit positions must match the mask stored under "inn_intake_roles". An unknown name
        /// returns 0, and no tagged chest can match it.
        /// </summary>
        private static int RoleBit(string roleName)
        {
            switch (roleName)
            {
                case "Lumberjack": return 1 << 0;
                case "Miner": return 1 << 1;
                case "Farmer": return 1 << 2;
                case "Forager": return 1 << 3;
                case "Hunter": return 1 << 4;
                case "Fisherman": return 1 << 5;
                case "Cook": return 1 << 6;
                case "Builder": return 1 << 7;
                case "Guard": return 1 << 8;
                case "Follower": return 1 << 9;
                default: return 0;
            }
        }

        /// <summary>
        /// Picks one drawer: among valid, non-backed-off drawers with free space other than 0 that
        /// accept at least one carried item, same-floor drawers win, then the smaller horizontal
        /// distance. On a tie the earlier target is kept. Example: settler at y 0 with vertical
        /// reach 3 gives a 3.35 m band; drawer A at y 3.2 and 8 m away beats drawer B at y 5 and 2
        /// m away.
        /// </summary>
        private static DrawerChoice FindBestDrawerChoice(object settler, Inventory inventory)
        {
            IEnumerable targets = _findTargetsMethod.Invoke(null, new object[] { settler }) as IEnumerable;
            if (targets == null)
            {
                return null;
            }

            Component settlerComponent = settler as Component;
            // If the settler is not a Component, distances are measured from the world origin.
            Vector3 settlerPoint = settlerComponent == null ? Vector3.zero : settlerComponent.transform.position;
            // Carried items are filtered once, using the same rules DepositMatchingStacks applies:
            // stack above 0, not equipped, and depositable.
            List<ItemDrop.ItemData> carried = inventory.GetAllItems()
                .Where(item => item != null && item.m_stack > 0 && !item.m_equipped && IsDepositable(settler, item))
                .ToList();
            if (carried.Count == 0)
            {
                return null;
            }

            DrawerChoice best = null;
            foreach (object target in targets)
            {
                if (target == null || !ReadBool(_drawerValidProperty, target, false))
                {
                    continue;
                }
                GameObject drawerObject = _drawerGameObjectProperty.GetValue(target, null) as GameObject;
                // Free space 0 means full or not usable. -1 means unknown, and the drawer stays
                // eligible.
                if (drawerObject == null || IsBackedOff(drawerObject) || DrawerFreeSpace(target) == 0)
                {
                    continue;
                }

                // Falls back to the transform position when the Position property is missing or
                // does not return a Vector3.
                Vector3 drawerPosition = ReadVector3(_drawerPositionProperty, target, drawerObject.transform.position);
                float dx = drawerPosition.x - settlerPoint.x;
                float dz = drawerPosition.z - settlerPoint.z;
                float distance = Mathf.Sqrt(dx * dx + dz * dz);

                foreach (ItemDrop.ItemData item in carried)
                {
                    if (!Convert.ToBoolean(_canStoreMethod.Invoke(null, new object[] { item, target })))
                    {
                        continue;
                    }

                    // StorageVerticalReach is read as a static value, defaulting to 3 when it is
                    // missing or unreadable.
                    float verticalReach = ReadStaticFloat(_storageVerticalReachProperty, 3f);
                    bool sameFloor = Mathf.Abs(drawerPosition.y - settlerPoint.y) <= verticalReach + 0.35f;
                    bool hasInteractionPost = false;
                    Vector3 interactionPost = drawerObject.transform.position;
                    if (best == null ||
                        sameFloor && !best.SameFloor ||
                        sameFloor == best.SameFloor && distance < best.Distance)
                    {
                        best = new DrawerChoice
                        {
                            Target = target,
                            GameObject = drawerObject,
                            Item = item,
                            Distance = distance,
                            SameFloor = sameFloor,
                            HasInteractionPost = hasInteractionPost,
                            InteractionPost = interactionPost
                        };
                    }
                    // The first storable item settles this drawer's ranking. Other items are not
                    // checked against it.
                    break;
                }
            }

            return best;
        }

        /// <summary>
        /// Moves every depositable, storable carried stack into the target up to its free space and
        /// returns the total moved. It stops at the first full drawer or failed add. Example: a
        /// stack of 50 with 30 free moves 30 and leaves 20. The next item then sees 0 free and the
        /// loop ends.
        /// </summary>
        private static int DepositMatchingStacks(object settler, Inventory inventory, object target)
        {
            int deposited = 0;
            // Iterates over a copy because RemoveItem changes the inventory's list.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (item == null || item.m_stack <= 0 || item.m_equipped || !IsDepositable(settler, item) ||
                    !Convert.ToBoolean(_canStoreMethod.Invoke(null, new object[] { item, target })))
                {
                    continue;
                }

                // Free space is read again for each item, because earlier deposits lower it. With
                // -1 (unknown) the whole stack is attempted.
                int free = DrawerFreeSpace(target);
                int wanted = free >= 0 ? Mathf.Min(item.m_stack, free) : item.m_stack;
                if (wanted <= 0)
                {
                    break;
                }

                // The clone is taken before removal so the removed amount can be put back if the
                // drawer rejects it.
                ItemDrop.ItemData clone = item.Clone();
                clone.m_stack = wanted;
                clone.m_equipped = false;
                // Items are removed before the drawer add, so a failed add must restore them.
                if (!inventory.RemoveItem(item, wanted))
                {
                    continue;
                }

                bool added = false;
                try
                {
                    added = Convert.ToBoolean(_drawerAddMethod.Invoke(
                        target,
                        new object[] { wanted, Mathf.Max(1, item.m_quality) }));
                }
                catch (TargetInvocationException tie)
                {
                    LogDrawerFailure(tie.InnerException ?? tie);
                }
                catch (Exception ex)
                {
                    LogDrawerFailure(ex);
                }

                if (!added)
                {
                    // Rollback: the removed amount goes back into the inventory and depositing
                    // stops.
                    inventory.AddItem(clone);
                    NotifyInventoryChanged(inventory);
                    break;
                }
                deposited += wanted;
                NotifyInventoryChanged(inventory);
            }
            return deposited;
        }

        /// <summary>
        /// Calls Changed with the argument count it was bound with. Any other shape is skipped, and
        /// an error is logged once.
        /// </summary>
        private static void NotifyInventoryChanged(Inventory inventory)
        {
            if (inventory == null || _inventoryChangedMethod == null)
            {
                return;
            }
            try
            {
                ParameterInfo[] p = _inventoryChangedMethod.GetParameters();
                if (p.Length == 2)
                {
                    _inventoryChangedMethod.Invoke(inventory, new object[] { false, false });
                }
                else if (p.Length == 0)
                {
                    _inventoryChangedMethod.Invoke(inventory, null);
                }
            }
            catch (Exception ex)
            {
                if (!_loggedDrawerFailure)
                {
                    _loggedDrawerFailure = true;
                    if (_log != null)
                    {
                        _log.LogWarning("[STORAGE-BEHAVIOR] Could not notify Inventory.Changed after drawer haul: " + (ex.InnerException ?? ex).Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 when free space cannot be known (external bridge missing, lookup failed, or
        /// an exception), 0 when the drawer's view is gone or invalid, and otherwise the bridge
        /// count clamped to at least 0.
        /// </summary>
        private static int DrawerFreeSpace(object target)
        {
            if (target == null || _drawerViewProperty == null ||
                _externalTryGetRealMethod == null || _externalGetFreeSpaceMethod == null)
            {
                return -1;
            }
            try
            {
                ZNetView view = _drawerViewProperty.GetValue(target, null) as ZNetView;
                if (view == null || !view.IsValid())
                {
                    return 0;
                }
                // TryGetReal's second parameter is an out value, which reflection writes back into
                // args[1].
                object[] args = new object[] { view, null };
                if (!Convert.ToBoolean(_externalTryGetRealMethod.Invoke(null, args)) || args[1] == null)
                {
                    return -1;
                }
                return Math.Max(0, Convert.ToInt32(_externalGetFreeSpaceMethod.Invoke(null, new object[] { args[1] })));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A failure counts as not depositable, so that item is left for the original route.
        /// </summary>
        private static bool IsDepositable(object settler, ItemDrop.ItemData item)
        {
            try
            {
                return Convert.ToBoolean(_isDepositableMethod.Invoke(settler, new object[] { item }));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Empty statuses are skipped. An exception from SetStatus reaches the caller's catch.
        /// </summary>
        private static void SetStatus(object settler, string status)
        {
            if (_setStatusMethod == null || string.IsNullOrEmpty(status))
            {
                return;
            }
            _setStatusMethod.Invoke(settler, new object[] { status });
        }

        /// <summary>
        /// Overwrites any existing block on the same drawer, with a minimum of 0.1 s. Unscaled time
        /// keeps the window independent of Time.timeScale.
        /// </summary>
        private static void BackOff(GameObject target, float seconds)
        {
            if (target == null)
            {
                return;
            }
            if (DrawerBackoffs.Count > 2048)
            {
                DrawerBackoffs.Clear();
            }
            DrawerBackoffs[target.GetInstanceID()] = new DrawerBackoff
            {
                Target = new WeakReference<GameObject>(target),
                Until = Time.unscaledTime + Mathf.Max(0.1f, seconds)
            };
        }

        /// <summary>
        /// An entry only blocks while its weak target is still this same object and Until has not
        /// passed. Any other entry is removed so the map does not grow.
        /// </summary>
        private static bool IsBackedOff(GameObject target)
        {
            if (target == null)
            {
                return false;
            }
            int id = target.GetInstanceID();
            DrawerBackoff backoff;
            if (!DrawerBackoffs.TryGetValue(id, out backoff) || backoff == null)
            {
                return false;
            }
            GameObject live;
            if (!backoff.Target.TryGetTarget(out live) ||
                live != target ||
                Time.unscaledTime >= backoff.Until)
            {
                DrawerBackoffs.Remove(id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles only SortToChest, SortToDrawer and CollectMore. It holds the settler while a
        /// chest the job still needs is open. When the source is open but the cargo is already
        /// carried, it marks the source so the IsManaged check inside the original Pursue passes.
        /// </summary>
        private static bool CaretakerPursuePrefix(object __instance, object __0, ref bool __result)
        {
            // Cleared first so a mark left by an earlier call cannot affect this Pursue.
            _ignoreOpenCaretakerSourceForManagedCheck = null;
            if (!Active || _pauseCaretakerForOpenChest == null || !_pauseCaretakerForOpenChest.Value ||
                __instance == null || __0 == null)
            {
                return true;
            }

            try
            {
                string chore = _caretakerChoreField.GetValue(__instance)?.ToString() ?? string.Empty;
                if (chore != "SortToChest" && chore != "SortToDrawer" && chore != "CollectMore")
                {
                    return true;
                }

                Container sourceChest = _caretakerSourceChestField.GetValue(__instance) as Container;
                GameObject target = _caretakerTargetField.GetValue(__instance) as GameObject;
                // The container may sit on the target or on a parent. A target with no Container
                // gives null, and then counts as not open.
                Container targetChest = target == null
                    ? null
                    : target.GetComponent<Container>() ?? target.GetComponentInParent<Container>();
                bool sourceOpen = sourceChest != null && StorageInUse(sourceChest);
                bool targetOpen = targetChest != null && StorageInUse(targetChest);

                // CollectMore reads from a chest, so either chest being open pauses it. For
                // sorting, an open target pauses whether or not the source is open.
                if (chore == "CollectMore" || targetOpen)
                {
                    if (sourceOpen || targetOpen)
                    {
                        _holdMethod?.Invoke(__0, null);
                        SetStatus(__0, chore == "CollectMore" ? "$inn_doing_caretaker_collect" : "$inn_doing_caretaker_sort");
                        // __result true with return false skips the original Pursue and hands back
                        // true, so the settler just stands and waits.
                        __result = true;
                        return false;
                    }
                    return true;
                }

                if (!sourceOpen)
                {
                    // Fetching an unopened source can be aborted normally by Solbero.
                    return true;
                }

                // The wanted item is stored as a shared item name, which HasSortingCargo compares
                // with m_shared.m_name.
                string wanted = _caretakerWantedItemField.GetValue(__instance) as string;
                // Source open and cargo not yet taken: wait rather than read from a chest the
                // player has open.
                if (!HasSortingCargo(__0, wanted))
                {
                    _holdMethod?.Invoke(__0, null);
                    SetStatus(__0, "$inn_doing_caretaker_sort_fetch");
                    __result = true;
                    return false;
                }

                // Cargo already in hand: let the original run and treat the open source as
                // managed, so its open state does not abort delivery.
                _ignoreOpenCaretakerSourceForManagedCheck = sourceChest;
                return true;
            }
            catch (TargetInvocationException tie)
            {
                // Both catch paths clear the mark and let the original run.
                _ignoreOpenCaretakerSourceForManagedCheck = null;
                LogCaretakerFailure(tie.InnerException ?? tie);
                return true;
            }
            catch (Exception ex)
            {
                _ignoreOpenCaretakerSourceForManagedCheck = null;
                LogCaretakerFailure(ex);
                return true;
            }
        }

        /// <summary>
        /// For CollectMore only: once the settler has stayed within 0.4 m for 3 seconds, or its
        /// path is blocked, and the settler's reach check passes, it holds and calls CollectHere.
        /// Every exit without progress removes the stall state, so a later attempt starts a fresh
        /// 3-second window.
        /// </summary>
        private static void CaretakerPursuePostfix(object __instance, object __0, ref bool __result)
        {
            if (!Active || _completeCaretakerFillWhenStalledNearby == null ||
                !_completeCaretakerFillWhenStalledNearby.Value || __instance == null || __0 == null)
            {
                if (__instance != null)
                {
                    CaretakerFillStalls.Remove(__instance);
                }
                return;
            }

            try
            {
                string chore = _caretakerChoreField.GetValue(__instance)?.ToString() ?? string.Empty;
                if (chore != "CollectMore")
                {
                    CaretakerFillStalls.Remove(__instance);
                    return;
                }

                GameObject target = _caretakerTargetField.GetValue(__instance) as GameObject;
                Component component = __0 as Component;
                if (target == null || component == null || !target.activeInHierarchy)
                {
                    CaretakerFillStalls.Remove(__instance);
                    return;
                }
                Container container = target.GetComponent<Container>() ?? target.GetComponentInParent<Container>();
                if (container == null || StorageInUse(container))
                {
                    CaretakerFillStalls.Remove(__instance);
                    return;
                }
                // A non-bool or false result counts as invalid, and the stall state is dropped.
                object still = _caretakerTargetStillValidMethod.Invoke(__instance, new object[] { __0 });
                if (!(still is bool) || !(bool)still)
                {
                    CaretakerFillStalls.Remove(__instance);
                    return;
                }

                Vector3 position = component.transform.position;
                CaretakerFillStallState state = CaretakerFillStalls.GetValue(
                    __instance, _ => new CaretakerFillStallState());
                // Reset when the goal changes or the settler has moved more than 0.4 m. Example:
                // reset at t=10 at (0,0,0); at t=12.5 at (0.3,0,0) there is no reset, and at t=13
                // the stall test passes. A 0.5 m step at t=12 moves the deadline to t=15.
                if (state.Goal != target || Vector3.Distance(state.Position, position) > 0.4f)
                {
                    state.Goal = target;
                    state.Position = position;
                    state.Since = Time.time;
                }

                bool stalled = Time.time - state.Since >= 3f;
                bool routeBlocked = CaretakerPathBlocked(__0);
                // Needs a stall or a blocked path, and also reach. Without reach it waits, and the
                // timer keeps running.
                if (!stalled && !routeBlocked || !CanReachStorage(__0, target))
                {
                    return;
                }

                // Hold is called before CollectHere. __result becomes true only if CollectHere
                // returns true, otherwise the original result stands.
                _holdMethod.Invoke(__0, null);
                object collected = _caretakerCollectHereMethod.Invoke(__instance, new object[] { __0 });
                if (collected is bool && (bool)collected)
                {
                    __result = true;
                }
                // State is dropped after the attempt, so a repeat needs a new 3-second stall.
                CaretakerFillStalls.Remove(__instance);

                string panel = PanelName(__0);
                VerboseLogBridge.LogVerbose(_log, "[STORAGE-BEHAVIOR] " + panel + " completed nearby chest fill at " + target.name +
                                 " after " + (routeBlocked ? "blocked route" : "3 seconds stalled") +
                                 " while Solbero's storage LOS/reach gate was satisfied.");
            }
            catch (TargetInvocationException tie)
            {
                CaretakerFillStalls.Remove(__instance);
                LogCaretakerFailure(tie.InnerException ?? tie);
            }
            catch (Exception ex)
            {
                CaretakerFillStalls.Remove(__instance);
                LogCaretakerFailure(ex);
            }
        }

        /// <summary>
        /// Reads Ai.PathBlocked. An exception reaches the postfix's catch, which drops the state.
        /// </summary>
        private static bool CaretakerPathBlocked(object settler)
        {
            if (settler == null || _aiProperty == null || _pathBlockedProperty == null)
            {
                return false;
            }
            object ai = _aiProperty.GetValue(settler, null);
            return ai != null && Convert.ToBoolean(_pathBlockedProperty.GetValue(ai, null));
        }

        /// <summary>
        /// Defers to the settler's own CanReachStorage. Any failure or non-bool result counts as
        /// unreachable.
        /// </summary>
        private static bool CanReachStorage(object settler, GameObject target)
        {
            if (settler == null || target == null || _canReachStorageMethod == null)
            {
                return false;
            }
            try
            {
                object result = _canReachStorageMethod.Invoke(settler, new object[] { target });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a static property by passing a null target. Missing, null or unconvertible values
        /// give the fallback.
        /// </summary>
        private static float ReadStaticFloat(PropertyInfo property, float fallback)
        {
            if (property == null)
            {
                return fallback;
            }
            try
            {
                object value = property.GetValue(null, null);
                return value == null ? fallback : Convert.ToSingle(value);
            }
            catch
            {
                return fallback;
            }
        }

        private static string PanelName(object settler)
        {
            if (settler == null || _panelNameProperty == null)
            {
                return "Caretaker";
            }
            try
            {
                return _panelNameProperty.GetValue(settler, null) as string ?? "Caretaker";
            }
            catch
            {
                return "Caretaker";
            }
        }

        /// <summary>
        /// Harmony runs this even when Pursue or its prefix throws, so the mark never outlives the
        /// call. Returning the exception unchanged lets it propagate as before.
        /// </summary>
        private static Exception CaretakerPursueFinalizer(Exception __exception)
        {
            _ignoreOpenCaretakerSourceForManagedCheck = null;
            return __exception;
        }

        /// <summary>
        /// __1 is the Container argument. Only the exact instance marked by the Pursue prefix is
        /// reported as managed, and every other call runs the original.
        /// </summary>
        private static bool SettlementStorageIsManagedPrefix(Container __1, ref bool __result)
        {
            Container container = __1;
            if (_ignoreOpenCaretakerSourceForManagedCheck != null &&
                ReferenceEquals(container, _ignoreOpenCaretakerSourceForManagedCheck))
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for a stack with this shared name that also carries the "inn_sort_cargo"
        /// custom-data key, so ordinary items of the same kind do not count. A missing name gives
        /// false, which makes the prefix wait.
        /// </summary>
        private static bool HasSortingCargo(object settler, string sharedName)
        {
            if (settler == null || string.IsNullOrEmpty(sharedName) || _inventoryProperty == null)
            {
                return false;
            }
            try
            {
                Inventory inventory = _inventoryProperty.GetValue(settler, null) as Inventory;
                if (inventory == null)
                {
                    return false;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item != null && item.m_stack > 0 && item.m_shared != null &&
                        item.m_shared.m_name == sharedName && item.m_customData != null &&
                        item.m_customData.ContainsKey("inn_sort_cargo"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Fall back to the original Solbero behavior on reflection drift.
            }
            return false;
        }

        /// <summary>
        /// Any failure counts as not in use, which lets the original behavior go ahead.
        /// </summary>
        private static bool StorageInUse(Container storage)
        {
            try
            {
                return storage != null && Convert.ToBoolean(_storageInUseMethod.Invoke(null, new object[] { storage }));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null or empty strings fall back as well, so the log line always has a name.
        /// </summary>
        private static string ReadString(PropertyInfo property, object target, string fallback)
        {
            if (property == null || target == null)
            {
                return fallback;
            }
            try
            {
                string value = property.GetValue(target, null) as string;
                return string.IsNullOrEmpty(value) ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Used for IsValid with fallback false, so an unreadable target is skipped.
        /// </summary>
        private static bool ReadBool(PropertyInfo property, object target, bool fallback)
        {
            if (property == null || target == null)
            {
                return fallback;
            }
            try
            {
                return Convert.ToBoolean(property.GetValue(target, null));
            }
            catch
            {
                return fallback;
            }
        }

        private static Vector3 ReadVector3(PropertyInfo property, object target, Vector3 fallback)
        {
            if (property == null || target == null)
            {
                return fallback;
            }
            try
            {
                object value = property.GetValue(target, null);
                return value is Vector3 ? (Vector3)value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Logs the full exception only the first time. Later failures still fall back to the
        /// original, but without logging.
        /// </summary>
        private static void LogDrawerFailure(Exception ex)
        {
            if (_loggedDrawerFailure)
            {
                return;
            }
            _loggedDrawerFailure = true;
            if (_log != null)
            {
                _log.LogError("[STORAGE-BEHAVIOR] Worker drawer haul failed; falling back to Solbero chest hauling. " + ex);
            }
        }

        /// <summary>
        /// Shared by the prefix and the postfix, so only the first caretaker hook failure is
        /// logged.
        /// </summary>
        private static void LogCaretakerFailure(Exception ex)
        {
            if (_loggedCaretakerFailure)
            {
                return;
            }
            _loggedCaretakerFailure = true;
            if (_log != null)
            {
                _log.LogError("[STORAGE-BEHAVIOR] Caretaker open-chest pause hook failed; using stock behavior. " + ex);
            }
        }
    }
}
