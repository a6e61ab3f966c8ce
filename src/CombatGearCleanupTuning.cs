/*
 * When the settler controller's restock routine pulls a strictly better weapon, shield or armour
 * piece out of storage, this code returns the one item that upgrade displaced to a chest. The
 * restock prefix stores a snapshot of the inventory in a thread-static context. The withdrawal
 * postfix compares each new item against that snapshot to find what it displaced. It then moves
 * that item at once into the chest just used, or queues it in per-controller state that the Update
 * postfix works through one entry at a time. Separate postfixes on equipment sync and melee draw
 * re-equip the top-scoring armour piece per slot and the best shield. Withdrawals only count while
 * the restock prefix and postfix bracket them.
 */
using System;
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
    /// <summary>
    /// Follow-up tightening of the gear-return intent.
    /// Solbero's TryRestockGear can fetch an automatically selected better
    /// weapon/shield/armour piece. This class returns the previously-best
    /// equivalent item displaced by that successful automatic replacement only;
    /// player-given extra gear is never touched.
    ///
    /// A queued return is executed only by the controller that owns the network
    /// view, and never while combat owns its movement.
    /// </summary>
    internal static class CombatGearCleanupTuning
    {
        /// <summary>
        /// Queues are keyed weakly by controller instance, so a controller's pending returns
        /// disappear with it. An entry is created only when the first return is queued.
        /// </summary>
        private static readonly ConditionalWeakTable<object, State> States =
            new ConditionalWeakTable<object, State>();

        /// <summary>
        /// Set only by the outermost restock prefix, read by the withdrawal postfix, and cleared
        /// once the restock depth falls back to zero.
        /// </summary>
        [ThreadStatic] private static RestockContext _restockContext;
        /// <summary>
        /// Counts nested restock calls on this thread. The postfix decrements only while the count
        /// is above zero, so it cannot go negative.
        /// </summary>
        [ThreadStatic] private static int _restockDepth;
        /// <summary>
        /// Kept as ints so the same values key the snapshot's armour dictionary and work with
        /// Contains when classifying a fetched item.
        /// </summary>
        private static readonly int[] ArmourTypes = {
            (int)ItemDrop.ItemData.ItemType.Helmet,
            (int)ItemDrop.ItemData.ItemType.Chest,
            (int)ItemDrop.ItemData.ItemType.Legs,
            (int)ItemDrop.ItemData.ItemType.Hands,
            (int)ItemDrop.ItemData.ItemType.Shoulder
        };

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static Type _controllerType;
        private static FieldInfo _inventoryField, _bodyField, _nviewField;
        private static PropertyInfo _roleProperty, _combatOwnsMovementProperty;
        private static MethodInfo _tryRestockGearMethod, _withdrawFromStorageMethod;
        private static MethodInfo _updateMethod, _canReachStorageMethod, _approachStorageMethod;
        private static MethodInfo _holdMethod, _setStatusMethod, _syncEquipmentMethod;
        private static MethodInfo _tryDrawMeleeMethod, _swapToMeleeMethod;
        private static MethodInfo _isWeaponTypeMethod, _isBowMethod;
        private static MethodInfo _totalDamageMethod, _isTwoHandedWeaponMethod;
        private static MethodInfo _ownershipTakeMethod, _chestPrecisionMethod;
        private static MethodInfo _settlementManagedMethod;

        /// <summary>
        /// Binds the config switch and resolves every controller member by name. It stops before
        /// patching if the controller type or any of the five core members is missing. Optional
        /// members only decide whether their own patch or fallback is used.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _enabled = config.Bind("Settler", "ReturnSupersededCombatGear", true,
                "When Solbero automatically fetches a strictly better weapon, shield or armour piece from settlement storage, return only the specific previously-best item it displaced. Player-given extra equipment is left alone. Job tools are never returned by this patch.");

            _controllerType = AccessTools.TypeByName("Solbero.SettlerController");
            if (_controllerType == null)
            {
                _log.LogWarning("[GEAR-RETURN] SettlerController unavailable; automatic replacement return disabled.");
                return;
            }

            _inventoryField = AccessTools.Field(_controllerType, "_inv");
            _bodyField = AccessTools.Field(_controllerType, "_body");
            _nviewField = AccessTools.Field(_controllerType, "_nview");
            // Falls back to a property named Role. If neither exists, ProtectedJobTool sees an
            // empty role and protects nothing.
            _roleProperty = AccessTools.Property(_controllerType, "CurrentRole")
                ?? AccessTools.Property(_controllerType, "Role");
            _combatOwnsMovementProperty = AccessTools.Property(_controllerType, "CombatOwnsMovement");
            // The parameter lists must match exactly. A mismatch yields null, which disables the
            // whole feature at the check below.
            _tryRestockGearMethod = AccessTools.Method(_controllerType, "TryRestockGear", Type.EmptyTypes);
            _withdrawFromStorageMethod = AccessTools.Method(_controllerType, "WithdrawFromStorage",
                new[] { typeof(Container), typeof(string), typeof(int), typeof(bool), typeof(string), typeof(int) });
            _updateMethod = AccessTools.Method(_controllerType, "Update", Type.EmptyTypes);
            _canReachStorageMethod = AccessTools.Method(_controllerType, "CanReachStorage",
                new[] { typeof(GameObject) });
            _approachStorageMethod = AccessTools.Method(_controllerType, "ApproachStorage",
                new[] { typeof(GameObject), typeof(bool) });
            _holdMethod = AccessTools.Method(_controllerType, "Hold", Type.EmptyTypes);
            _setStatusMethod = AccessTools.Method(_controllerType, "SetStatus", new[] { typeof(string) });
            _syncEquipmentMethod = AccessTools.Method(_controllerType, "SyncEquipment", Type.EmptyTypes);
            _tryDrawMeleeMethod = AccessTools.Method(_controllerType, "TryDrawMelee", Type.EmptyTypes);
            _swapToMeleeMethod = AccessTools.Method(_controllerType, "SwapToMeleeNow", Type.EmptyTypes);
            _isWeaponTypeMethod = AccessTools.Method(_controllerType, "IsWeaponType", new[] { typeof(ItemDrop.ItemData) });
            _isBowMethod = AccessTools.Method(_controllerType, "IsBow", new[] { typeof(ItemDrop.ItemData) });
            _totalDamageMethod = AccessTools.Method(_controllerType, "TotalDamage", new[] { typeof(ItemDrop.ItemData) });
            _isTwoHandedWeaponMethod = AccessTools.Method(_controllerType, "IsTwoHandedWeapon", new[] { typeof(ItemDrop.ItemData) });

            // These helper types are optional. Without them, chests owned by someone else can't be
            // taken over, the precision pass never matches, and the managed-storage list is empty.
            Type ownershipType = AccessTools.TypeByName("Solbero.Ownership");
            if (ownershipType != null)
                _ownershipTakeMethod = AccessTools.Method(ownershipType, "Take", new[] { typeof(ZNetView) });
            Type chestRulesType = AccessTools.TypeByName("Solbero.ChestSortRules");
            if (chestRulesType != null)
                _chestPrecisionMethod = AccessTools.Method(chestRulesType, "Precision",
                    new[] { typeof(Container), typeof(string) });
            Type settlementType = AccessTools.TypeByName("Solbero.Jobs.SettlementStorage");
            if (settlementType != null)
                _settlementManagedMethod = AccessTools.Method(settlementType, "Managed",
                    new[] { _controllerType });

            // Only these five are required. Every other binding is either null-checked where it is
            // used or guards its own patch.
            if (_tryRestockGearMethod == null || _withdrawFromStorageMethod == null ||
                _inventoryField == null || _bodyField == null || _syncEquipmentMethod == null)
            {
                _log.LogWarning("[GEAR-RETURN] Gear bindings incomplete; automatic replacement return disabled.");
                return;
            }

            // First and Last priority put the snapshot before, and the context clear after, any
            // other patches on the restock method.
            harmony.Patch(_tryRestockGearMethod,
                prefix: new HarmonyMethod(typeof(CombatGearCleanupTuning), nameof(TryRestockGearPrefix)) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(CombatGearCleanupTuning), nameof(TryRestockGearPostfix)) { priority = Priority.Last });
            harmony.Patch(_withdrawFromStorageMethod,
                postfix: new HarmonyMethod(typeof(CombatGearCleanupTuning), nameof(WithdrawFromStoragePostfix)) { priority = Priority.Last });
            harmony.Patch(_syncEquipmentMethod,
                postfix: new HarmonyMethod(typeof(CombatGearCleanupTuning), nameof(SyncEquipmentPostfix)) { priority = Priority.Last });
            if (_tryDrawMeleeMethod != null)
                harmony.Patch(_tryDrawMeleeMethod,
                    postfix: new HarmonyMethod(typeof(CombatGearCleanupTuning), nameof(MeleeDrawPostfix)) { priority = Priority.Last });
            if (_swapToMeleeMethod != null)
                harmony.Patch(_swapToMeleeMethod,
                    postfix: new HarmonyMethod(typeof(CombatGearCleanupTuning), nameof(MeleeDrawPostfix)) { priority = Priority.Last });
            // ResidentUpdatePostfix invokes these members without null checks, so its patch is
            // applied only when all of them resolved. The status setter is optional because it is
            // called with ?.
            if (_updateMethod != null && _nviewField != null && _canReachStorageMethod != null &&
                _approachStorageMethod != null && _holdMethod != null)
                harmony.Patch(_updateMethod,
                    postfix: new HarmonyMethod(typeof(CombatGearCleanupTuning), nameof(ResidentUpdatePostfix)) { priority = Priority.Last });

            VerboseLogBridge.LogVerbose(_log, "[GEAR-RETURN] Automatic-upgrade replacement return enabled: manual/player-given extra gear is left alone; only the previously-best item displaced by a successful storage upgrade is returned. Best armour and the best shield for a one-handed combat weapon are selected independently of inventory order; protected job tools never trigger shield equip.");
        }

        /// <summary>
        /// Read on every call, so turning either the global plugin switch or this entry off stops
        /// all patches immediately.
        /// </summary>
        private static bool Active
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value && _enabled != null && _enabled.Value; }
        }

        private static void TryRestockGearPrefix(object __instance)
        {
            if (!Active || __instance == null) return;
            _restockDepth++;
            // Only the outermost call takes a snapshot. Nested calls just raise the depth, so the
            // snapshot reflects the inventory before the first withdrawal.
            if (_restockDepth != 1) return;
            try
            {
                Inventory inv = _inventoryField.GetValue(__instance) as Inventory;
                if (inv == null) return;
                _restockContext = new RestockContext
                {
                    Controller = __instance,
                    Before = CaptureLoadout(__instance, inv)
                };
            }
            catch { _restockContext = null; }
        }

        private static void TryRestockGearPostfix()
        {
            if (_restockDepth > 0) _restockDepth--;
            // Clearing only at depth zero keeps the snapshot alive across all withdrawals made by
            // nested restocks.
            if (_restockDepth == 0) _restockContext = null;
        }

        /// <summary>
        /// __result is treated as the count withdrawn, and __args follow the withdrawal signature:
        /// container, shared item name, then the int and bool arguments. Nothing happens outside a
        /// restock or when nothing was withdrawn.
        /// </summary>
        private static void WithdrawFromStoragePostfix(object __instance, int __result, object[] __args)
        {
            if (!Active || __result <= 0 || __instance == null || _restockDepth <= 0) return;
            RestockContext context = _restockContext;
            if (context == null || context.Controller != __instance || context.Before == null) return;

            try
            {
                if (__args == null || __args.Length < 4) return;
                Container source = __args[0] as Container;
                string sharedName = __args[1] as string;
                bool onlyOne = __args[3] is bool && (bool)__args[3];
                // Withdrawals whose fourth argument is true, or that carry no item name, are never
                // treated as upgrades.
                if (onlyOne || string.IsNullOrEmpty(sharedName)) return;

                Inventory inv = _inventoryField.GetValue(__instance) as Inventory;
                Humanoid body = _bodyField.GetValue(__instance) as Humanoid;
                if (inv == null || body == null) return;
                // The fetched item is the first carried item with the withdrawn name that was not
                // in the before-set. This is the entry the withdrawal added, not an older copy of
                // the same kind.
                ItemDrop.ItemData fetched = inv.GetAllItems().FirstOrDefault(i =>
                    i != null && i.m_shared != null && i.m_shared.m_name == sharedName &&
                    !context.Before.Items.Contains(i) && !IsSortingCargo(i));
                if (fetched == null) return;

                ItemDrop.ItemData replaced = ReplacedByFetched(__instance, context.Before, fetched);
                // Skips when nothing was displaced, or when the displaced item has already left
                // the inventory or is the fetched item itself.
                if (replaced == null || !inv.ContainsItem(replaced) || replaced == fetched) return;

                Container storage = FindBestStorage(__instance, source, replaced);
                if (storage == null)
                {
                    _log.LogWarning("[GEAR-RETURN] " + PanelName(__instance) + " auto-upgraded to " +
                        SafeName(fetched) + " but no Solbero/BO chest matched replaced " + SafeName(replaced) + ".");
                    return;
                }
                // An immediate move is tried only when the chosen chest is the one just withdrawn
                // from. Any other destination, or a failed move, falls through to the queue.
                if (storage == source && TryTransfer(__instance, body, inv, replaced, storage))
                {
                    VerboseLogBridge.LogVerbose(_log, "[GEAR-RETURN] " + PanelName(__instance) + " auto-upgraded to " +
                        SafeName(fetched) + " and returned replaced " + SafeName(replaced) +
                        " to " + storage.name + ".");
                    return;
                }

                // Existing storage may require ownership takeover. The lifecycle
                // hook below performs that same removal only for the residential
                // owner and never while combat owns the body.
                State state = States.GetOrCreateValue(__instance);
                // Queue entries are deduplicated by item, so several withdrawals in one restock
                // can't queue the same displaced item twice.
                if (!state.Pending.Any(p => p.Item == replaced))
                {
                    // RetryAfter starts at zero, so the first Update attempt isn't delayed.
                    state.Pending.Add(new PendingReturn
                    {
                        Item = replaced, Destination = storage,
                        UpgradeName = SafeName(fetched), RetryAfter = 0f
                    });
                    VerboseLogBridge.LogVerbose(_log, "[GEAR-RETURN] " + PanelName(__instance) +
                        " auto-upgraded to " + SafeName(fetched) + "; replaced " + SafeName(replaced) +
                        " is queued for " + storage.name + ".");
                }
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[GEAR-RETURN] Could not capture one automatic replacement: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles only the head of the queue on each call. Entries are served in order, and a
        /// stuck head blocks the ones behind it.
        /// </summary>
        private static void ResidentUpdatePostfix(object __instance)
        {
            if (!Active || __instance == null || _nviewField == null) return;
            State state;
            if (!States.TryGetValue(__instance, out state) || state.Pending.Count == 0) return;
            try
            {
                ZNetView nview = _nviewField.GetValue(__instance) as ZNetView;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                if (CombatOwnsMovement(__instance)) return; // settlement chore is suspended.

                Inventory inv = _inventoryField.GetValue(__instance) as Inventory;
                Humanoid body = _bodyField.GetValue(__instance) as Humanoid;
                if (inv == null || body == null) return;
                // Waits while the settler is carrying sorting cargo, so a return never mixes with
                // a sort run.
                if (HasSortingCargo(inv)) return;

                PendingReturn pending = state.Pending[0];
                // Drops entries whose item is no longer carried, for example because it was taken
                // or already moved.
                if (pending == null || pending.Item == null || !inv.ContainsItem(pending.Item))
                {
                    state.Pending.RemoveAt(0);
                    return;
                }
                if (Time.time < pending.RetryAfter) return;
                // The destination is checked again on every attempt. If it lost room or no longer
                // matches, a new search runs without a source chest.
                if (!StorageStillUsableFor(pending.Destination, pending.Item))
                    pending.Destination = FindBestStorage(__instance, null, pending.Item);
                Container storage = pending.Destination;
                if (storage == null)
                {
                    _log.LogWarning("[GEAR-RETURN] " + PanelName(__instance) + " still carries replaced " +
                        SafeName(pending.Item) + " because its Solbero/BO destination disappeared or is full.");
                    // The entry is dropped, but the item stays in the inventory. No later attempt
                    // is made unless another upgrade queues it again.
                    state.Pending.RemoveAt(0);
                    return;
                }
                // The result is cast straight to bool. While the chest is out of reach, the
                // settler is sent toward it and the entry is tried again on a later Update.
                if (!(bool)_canReachStorageMethod.Invoke(__instance, new object[] { storage.gameObject }))
                {
                    _approachStorageMethod.Invoke(__instance, new object[] { storage.gameObject, false });
                    _setStatusMethod?.Invoke(__instance, new object[] { "$inn_doing_putting_away" });
                    return;
                }

                // Hold is called before the transfer, once the chest is in reach.
                _holdMethod.Invoke(__instance, null);
                if (!TryTransfer(__instance, body, inv, pending.Item, storage))
                {
                    // A failed move, such as ownership not granted or the chest filling meanwhile,
                    // keeps the entry at the head and waits two seconds. With Time.time at 10.0,
                    // the next try is at 12.0 or later.
                    pending.RetryAfter = Time.time + 2.0f;
                    return;
                }
                // Syncing after the move lets the controller re-equip from what remains, and that
                // also triggers SyncEquipmentPostfix.
                _syncEquipmentMethod.Invoke(__instance, null);
                VerboseLogBridge.LogVerbose(_log, "[GEAR-RETURN] " + PanelName(__instance) + " returned replaced " +
                    SafeName(pending.Item) + " after auto-upgrading to " + pending.UpgradeName + " -> " + storage.name + ".");
                state.Pending.RemoveAt(0);
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[GEAR-RETURN] Pending automatic replacement return failed once: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after every equipment sync, but not during an attack, so equipment isn't swapped in
        /// the middle of a swing.
        /// </summary>
        private static void SyncEquipmentPostfix(object __instance)
        {
            if (!Active || __instance == null) return;
            try
            {
                Inventory inv = _inventoryField.GetValue(__instance) as Inventory;
                Humanoid body = _bodyField.GetValue(__instance) as Humanoid;
                if (inv == null || body == null || body.InAttack()) return;
                NormalizeBestArmour(inv, body);
                EquipBestShieldForCurrentWeapon(__instance, inv, body);
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[GEAR-RETURN] Best-equipped normalization failed once: " + ex.Message);
            }
        }

        /// <summary>
        /// Reconsiders the shield after a melee draw. Failures are swallowed silently because this
        /// runs during combat.
        /// </summary>
        private static void MeleeDrawPostfix(object __instance)
        {
            if (!Active || __instance == null) return;
            try
            {
                Inventory inv = _inventoryField.GetValue(__instance) as Inventory;
                Humanoid body = _bodyField.GetValue(__instance) as Humanoid;
                if (inv != null && body != null) EquipBestShieldForCurrentWeapon(__instance, inv, body);
            }
            catch { }
        }

        /// <summary>
        /// Records the carried non-cargo items plus the top piece in each armour slot, the top
        /// shield, and the top bow and melee weapon. Ranking is by score, then quality, then
        /// durability. Equal keys keep inventory order because OrderBy is stable. For example, two
        /// helmets with armour 10 at quality 2 and 1 pick the quality 2 helmet.
        /// </summary>
        private static LoadoutSnapshot CaptureLoadout(object controller, Inventory inv)
        {
            LoadoutSnapshot result = new LoadoutSnapshot();
            List<ItemDrop.ItemData> items = inv.GetAllItems()
                .Where(i => i != null && i.m_stack > 0 && i.m_shared != null && !IsSortingCargo(i))
                .ToList();
            foreach (ItemDrop.ItemData item in items) result.Items.Add(item);

            foreach (int type in ArmourTypes)
            {
                ItemDrop.ItemData best = items.Where(i => (int)i.m_shared.m_itemType == type)
                    .OrderByDescending(ArmorScore).ThenByDescending(i => i.m_quality)
                    .ThenByDescending(i => i.m_durability).FirstOrDefault();
                if (best != null) result.Armour[type] = best;
            }
            result.Shield = items.Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                .OrderByDescending(ShieldScore).ThenByDescending(i => i.m_quality)
                .ThenByDescending(i => i.m_durability).FirstOrDefault();
            // Protected job tools are left out, so a lumberjack's axe can never be recorded as the
            // best melee weapon and later returned.
            List<ItemDrop.ItemData> weapons = items
                .Where(i => IsCombatWeapon(i) && !ProtectedJobTool(controller, i)).ToList();
            result.Bow = weapons.Where(IsBow).OrderByDescending(WeaponScore)
                .ThenByDescending(i => i.m_quality).ThenByDescending(i => i.m_durability).FirstOrDefault();
            result.Melee = weapons.Where(i => !IsBow(i)).OrderByDescending(WeaponScore)
                .ThenByDescending(i => i.m_quality).ThenByDescending(i => i.m_durability).FirstOrDefault();
            return result;
        }

        /// <summary>
        /// Returns the snapshot item of the same class only when the fetched item's score beats it
        /// by more than 0.001. A shield with block power 25 against an old 20 returns the old
        /// shield, while 20 against 20 returns null. A class with no recorded best also returns
        /// null.
        /// </summary>
        private static ItemDrop.ItemData ReplacedByFetched(
            object controller, LoadoutSnapshot before, ItemDrop.ItemData fetched)
        {
            if (fetched == null || fetched.m_shared == null) return null;
            int type = (int)fetched.m_shared.m_itemType;
            if (type == (int)ItemDrop.ItemData.ItemType.Shield)
            {
                ItemDrop.ItemData old = before.Shield;
                return old != null && ShieldScore(fetched) > ShieldScore(old) + 0.001f ? old : null;
            }
            if (ArmourTypes.Contains(type))
            {
                ItemDrop.ItemData old;
                if (!before.Armour.TryGetValue(type, out old) || old == null) return null;
                return ArmorScore(fetched) > ArmorScore(old) + 0.001f ? old : null;
            }
            if (!IsCombatWeapon(fetched) || ProtectedJobTool(controller, fetched)) return null;
            // Bows are compared only with the previous best bow, and all other combat weapons only
            // with the previous best melee weapon.
            ItemDrop.ItemData weapon = IsBow(fetched) ? before.Bow : before.Melee;
            if (weapon == null) return null;
            return WeaponScore(fetched) > WeaponScore(weapon) + 0.001f ? weapon : null;
        }

        /// <summary>
        /// For each armour slot, every carried piece except the top-ranked one is unequipped, and
        /// then the top one is equipped. A slot with any carried piece therefore always ends up
        /// filled, even if nothing was worn there before.
        /// </summary>
        private static void NormalizeBestArmour(Inventory inv, Humanoid body)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems()
                .Where(i => i != null && i.m_stack > 0 && i.m_shared != null && !IsSortingCargo(i)).ToList();
            foreach (int type in ArmourTypes)
            {
                ItemDrop.ItemData best = items.Where(i => (int)i.m_shared.m_itemType == type)
                    .OrderByDescending(ArmorScore).ThenByDescending(i => i.m_quality)
                    .ThenByDescending(i => i.m_durability).FirstOrDefault();
                if (best == null) continue;
                foreach (ItemDrop.ItemData old in items.Where(i => (int)i.m_shared.m_itemType == type && i != best).ToList())
                {
                    if (old.m_equipped || body.IsItemEquiped(old)) body.UnequipItem(old, false);
                }
                if (!body.IsItemEquiped(best)) body.EquipItem(best, false);
            }
        }

        /// <summary>
        /// Shields are unequipped whenever any equipped item is a protected job tool. Otherwise the
        /// top shield goes with a one-handed combat weapon.
        /// </summary>
        private static void EquipBestShieldForCurrentWeapon(object controller, Inventory inv, Humanoid body)
        {
            if (inv.GetAllItems().Any(i => i != null && i.m_shared != null &&
                (i.m_equipped || body.IsItemEquiped(i)) && ProtectedJobTool(controller, i)))
            {
                foreach (ItemDrop.ItemData old in inv.GetAllItems().Where(i => i != null && i.m_shared != null &&
                    i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield).ToList())
                    if (old.m_equipped || body.IsItemEquiped(old)) body.UnequipItem(old, false);
                return;
            }
            ItemDrop.ItemData weapon = body.GetCurrentWeapon();
            // With no weapon, a bow, a two-handed weapon or a job tool in hand, the shield state
            // is left exactly as it is.
            if (weapon == null || IsBow(weapon) || IsTwoHandedWeapon(weapon) || ProtectedJobTool(controller, weapon)) return;
            // Unlike the job-tool branch above, this ranking skips empty stacks and sorting cargo,
            // so cargo shields are never chosen but can still be unequipped below.
            ItemDrop.ItemData best = inv.GetAllItems().Where(i => i != null && i.m_stack > 0 &&
                i.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && !IsSortingCargo(i))
                .OrderByDescending(ShieldScore).ThenByDescending(i => i.m_quality)
                .ThenByDescending(i => i.m_durability).FirstOrDefault();
            if (best == null) return;
            foreach (ItemDrop.ItemData old in inv.GetAllItems().Where(i => i != null && i.m_shared != null &&
                i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && i != best).ToList())
            {
                if (old.m_equipped || body.IsItemEquiped(old)) body.UnequipItem(old, false);
            }
            if (!body.IsItemEquiped(best)) body.EquipItem(best, false);
        }

        /// <summary>
        /// Prefers the controller's own check. If it is missing, throws or returns a non-bool, the
        /// fallback counts bows as two-handed along with both two-handed weapon types.
        /// </summary>
        private static bool IsTwoHandedWeapon(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            try
            {
                if (_isTwoHandedWeaponMethod != null)
                {
                    object result = _isTwoHandedWeaponMethod.Invoke(null, new object[] { item });
                    if (result is bool) return (bool)result;
                }
            }
            catch { }
            switch ((int)item.m_shared.m_itemType)
            {
                case (int)ItemDrop.ItemData.ItemType.Bow:
                case (int)ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case (int)ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Two passes over the candidates. The first uses the organisation rule match, and only if
        /// nothing matches does the second use chest precision. In both passes the lower rank wins
        /// and ties go to the nearer chest, and a chest must have room for the whole stack.
        /// </summary>
        private static Container FindBestStorage(
            object controller, Container source, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            List<Container> managed = ManagedStorages(controller);
            // The source chest is always a candidate, even when the managed list omits it.
            if (source != null && !managed.Contains(source)) managed.Add(source);
            Component from = controller as Component;
            // When the controller isn't a Component, distances are measured from the world origin.
            Vector3 position = from != null ? from.transform.position : Vector3.zero;

            Container better = null;
            int betterRank = int.MaxValue;
            float betterDistance = float.MaxValue;
            for (int i = 0; i < managed.Count; i++)
            {
                Container candidate = managed[i];
                int rank;
                if (StorageHasRoom(candidate, item) &&
                    BetterOrganisationRules.TryGetManagedMatch(candidate, item.m_shared.m_name, out rank))
                {
                    float distance = Vector3.Distance(position, candidate.transform.position);
                    // Example: a rank 2 chest at 5 m and a rank 1 chest at 30 m give the rank 1
                    // chest. Two rank 1 chests at 8 m and 12 m give the 8 m one.
                    if (better == null || rank < betterRank || (rank == betterRank && distance < betterDistance))
                    {
                        better = candidate; betterRank = rank; betterDistance = distance;
                    }
                }
            }
            if (better != null) return better;

            Container chest = null;
            int chestRank = int.MaxValue;
            float chestDistance = float.MaxValue;
            for (int i = 0; i < managed.Count; i++)
            {
                Container candidate = managed[i];
                if (!StorageHasRoom(candidate, item)) continue;
                int rank = ChestPrecision(candidate, item.m_shared.m_name);
                // int.MaxValue is the no-match value that ChestPrecision returns for missing
                // bindings, errors and non-int results.
                if (rank == int.MaxValue) continue;
                float distance = Vector3.Distance(position, candidate.transform.position);
                if (chest == null || rank < chestRank || (rank == chestRank && distance < chestDistance))
                {
                    chest = candidate; chestRank = rank; chestDistance = distance;
                }
            }
            return chest;
        }

        /// <summary>
        /// Collects the controller's managed chests through reflection, dropping non-Container
        /// entries and duplicates. Any failure yields an empty list.
        /// </summary>
        private static List<Container> ManagedStorages(object controller)
        {
            List<Container> result = new List<Container>();
            if (_settlementManagedMethod == null || controller == null) return result;
            try
            {
                System.Collections.IEnumerable managed = _settlementManagedMethod.Invoke(null, new object[] { controller }) as System.Collections.IEnumerable;
                if (managed == null) return result;
                foreach (object raw in managed)
                {
                    Container container = raw as Container;
                    if (container != null && !result.Contains(container)) result.Add(container);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// A queued destination stays valid while it has room and either matcher still accepts the
        /// item's name.
        /// </summary>
        private static bool StorageStillUsableFor(Container storage, ItemDrop.ItemData item)
        {
            return storage != null && item != null && StorageHasRoom(storage, item) &&
                (BetterOrganisationMatch(storage, item.m_shared.m_name) ||
                 ChestPrecision(storage, item.m_shared.m_name) != int.MaxValue);
        }

        /// <summary>
        /// Requires room for the item's entire current stack. Any exception counts as no room.
        /// </summary>
        private static bool StorageHasRoom(Container storage, ItemDrop.ItemData item)
        {
            if (storage == null || item == null) return false;
            try
            {
                Inventory inv = storage.GetInventory();
                return inv != null && inv.CanAddItem(item, item.m_stack);
            }
            catch { return false; }
        }

        private static bool BetterOrganisationMatch(Container storage, string sharedName)
        {
            int rank;
            return BetterOrganisationRules.TryGetManagedMatch(storage, sharedName, out rank);
        }

        private static int ChestPrecision(Container storage, string sharedName)
        {
            if (_chestPrecisionMethod == null || storage == null || string.IsNullOrEmpty(sharedName)) return int.MaxValue;
            try
            {
                object result = _chestPrecisionMethod.Invoke(null, new object[] { storage, sharedName });
                return result is int ? (int)result : int.MaxValue;
            }
            catch { return int.MaxValue; }
        }

        /// <summary>
        /// Checks that the item is carried, that the chest has room and that the chest's network
        /// view can be owned, and only then moves the item. Success is judged by the item no longer
        /// being in the settler's inventory, not by the move call.
        /// </summary>
        private static bool TryTransfer(object controller, Humanoid body, Inventory inv, ItemDrop.ItemData item, Container storage)
        {
            if (item == null || !inv.ContainsItem(item) || !StorageHasRoom(storage, item) || !TakeOwnership(storage))
                return false;
            Inventory target = storage.GetInventory();
            if (target == null) return false;
            // The equipped state is cleared either through the body or directly, so the item
            // doesn't arrive in the chest still flagged as equipped.
            if (item.m_equipped || body.IsItemEquiped(item)) body.UnequipItem(item, false);
            else item.m_equipped = false;
            target.MoveItemToThis(inv, item);
            return !inv.ContainsItem(item);
        }

        /// <summary>
        /// Returns true right away for chests this peer already owns. Otherwise it reports whatever
        /// the ownership helper returns, and false if that helper is missing or fails.
        /// </summary>
        private static bool TakeOwnership(Container storage)
        {
            if (storage == null) return false;
            ZNetView nview = storage.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;
            if (nview.IsOwner()) return true;
            if (_ownershipTakeMethod == null) return false;
            try
            {
                object result = _ownershipTakeMethod.Invoke(null, new object[] { nview });
                return result is bool && (bool)result;
            }
            catch { return false; }
        }

        /// <summary>
        /// Falls back to the base shared armour value when GetArmor throws, and to 0 when the item
        /// or its shared data is null.
        /// </summary>
        private static float ArmorScore(ItemDrop.ItemData item)
        {
            try { return item.GetArmor(); } catch { return item != null && item.m_shared != null ? item.m_shared.m_armor : 0f; }
        }

        /// <summary>
        /// Same fallback pattern as ArmorScore, using base block power.
        /// </summary>
        private static float ShieldScore(ItemDrop.ItemData item)
        {
            try { return item.GetBaseBlockPower(); } catch { return item != null && item.m_shared != null ? item.m_shared.m_blockPower : 0f; }
        }

        /// <summary>
        /// Returns 0 when the damage method is missing or fails. All weapons then tie at 0, so
        /// ReplacedByFetched never reports a displaced weapon because 0 &gt; 0.001 is false.
        /// </summary>
        private static float WeaponScore(ItemDrop.ItemData item)
        {
            try { if (_totalDamageMethod != null) { object r = _totalDamageMethod.Invoke(null, new object[] { item }); if (r is float) return (float)r; } }
            catch { }
            return 0f;
        }

        private static bool IsCombatWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            // A non-bool result makes the cast throw. That is caught, and the item-type fallback
            // below is used.
            try { if (_isWeaponTypeMethod != null) return (bool)_isWeaponTypeMethod.Invoke(null, new object[] { item }); }
            catch { }
            int t = (int)item.m_shared.m_itemType;
            return t == (int)ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                   t == (int)ItemDrop.ItemData.ItemType.Bow ||
                   t == (int)ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   t == (int)ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        private static bool IsBow(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            try { if (_isBowMethod != null) return (bool)_isBowMethod.Invoke(null, new object[] { item }); }
            catch { }
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>
        /// Compares the role property's string form against fixed role names. Lumberjacks protect
        /// anything with chop damage, miners anything with pickaxe damage, and the other roles one
        /// named tool each. An empty or unknown role protects nothing.
        /// </summary>
        private static bool ProtectedJobTool(object controller, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            string role = "";
            try { role = _roleProperty?.GetValue(controller, null)?.ToString() ?? ""; } catch { }
            string name = item.m_shared.m_name ?? "";
            if (role == "Lumberjack" && item.m_shared.m_damages.m_chop > 0f) return true;
            if (role == "Miner" && item.m_shared.m_damages.m_pickaxe > 0f) return true;
            if ((role == "Builder" || role == "Caretaker") && name == "$item_hammer") return true;
            if (role == "Farmer" && name == "$item_cultivator") return true;
            if (role == "Fisherman" && name == "$item_fishingrod") return true;
            return false;
        }

        /// <summary>
        /// Cargo is recognised only by this key in the item's custom data. Its value is never read.
        /// </summary>
        private static bool IsSortingCargo(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.ContainsKey("inn_sort_cargo");
        }

        private static bool HasSortingCargo(Inventory inv)
        {
            if (inv == null) return false;
            try
            {
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    if (IsSortingCargo(item)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Treats combat as active when the flag is set or the body is mid-attack. Reflection
        /// errors count as not in combat.
        /// </summary>
        private static bool CombatOwnsMovement(object controller)
        {
            object raw;
            try
            {
                raw = _combatOwnsMovementProperty?.GetValue(controller, null);
                if (raw is bool && (bool)raw) return true;
                Humanoid body = _bodyField.GetValue(controller) as Humanoid;
                return body != null && body.InAttack();
            }
            catch { return false; }
        }

        private static string SafeName(ItemDrop.ItemData item)
        {
            return item == null ? "gear" : (item.m_shared?.m_name ?? "gear");
        }

        /// <summary>
        /// The property is looked up on every call, and a missing or non-string value logs as
        /// "resident".
        /// </summary>
        private static string PanelName(object controller)
        {
            try { return AccessTools.Property(_controllerType, "PanelName")?.GetValue(controller, null) as string ?? "resident"; }
            catch { return "resident"; }
        }

        /// <summary>
        /// One queued return: the displaced item, its chosen chest, the upgrade name kept for the
        /// log, and the earliest Time.time for the next try.
        /// </summary>
        private sealed class PendingReturn
        {
            internal ItemDrop.ItemData Item;
            internal Container Destination;
            internal string UpgradeName;
            internal float RetryAfter;
        }

        private sealed class State
        {
            /// <summary>
            /// Handled first-in, first-out by ResidentUpdatePostfix, which only ever reads and
            /// removes index 0.
            /// </summary>
            internal readonly List<PendingReturn> Pending = new List<PendingReturn>();
        }

        /// <summary>
        /// Items is the full before-set used to spot new items. The other fields hold the
        /// top-ranked piece per armour slot and the shield, bow and melee weapon that an upgrade is
        /// measured against.
        /// </summary>
        private sealed class LoadoutSnapshot
        {
            internal readonly HashSet<ItemDrop.ItemData> Items = new HashSet<ItemDrop.ItemData>();
            internal readonly Dictionary<int, ItemDrop.ItemData> Armour = new Dictionary<int, ItemDrop.ItemData>();
            internal ItemDrop.ItemData Shield, Bow, Melee;
        }

        /// <summary>
        /// Ties a snapshot to the controller that took it. A withdrawal by a different controller
        /// during the same restock is ignored.
        /// </summary>
        private sealed class RestockContext
        {
            internal object Controller;
            internal LoadoutSnapshot Before;
        }
    }
}
