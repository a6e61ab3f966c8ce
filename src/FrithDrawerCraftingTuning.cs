/*
 * Adds ItemDrawers stock and settlement supply to vanilla crafting for the local player, through
 * reflection and Harmony patches. Initialize binds the settlement, stone and drawer-bridge
 * members, then patches the settlement Count and FetchIntoPack methods so drawer stock joins chest
 * supply. It also wraps HaveRequirements, GetFirstRequiredItem, DoCrafting and ConsumeResources in
 * scopes that raise a thread-static depth counter. While that counter is above zero, the
 * Inventory.CountItems postfix adds settlement supply to the player's pack count. The RemoveItem
 * prefixes pay any amount beyond the pack from drawers and then chests, and throw
 * FrithCraftPullException on a shortfall, which the DoCrafting finalizer turns into a
 * missing-requirement message. Drawer lookups come from a snapshot cached for half a second per
 * stone and player position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;

/// <summary>
/// Bridges Solbero settlement supply and ItemDrawers into vanilla crafting for the local player.
/// Counts are widened only inside crafting scopes, and payments take only the shortfall, from
/// drawers first and then settlement chests.
/// </summary>
internal static class FrithDrawerCraftingTuning
{
    /// <summary>
    /// Lifetime of the drawer snapshot. EnsureSnapshot reuses it only while the player stays in the
    /// same stone, this time has not run out, and the player has moved less than 2 units.
    /// </summary>
    private const float CacheSeconds = 0.5f;
    /// <summary>
    /// Wait between attempts to bind the ItemDrawers API when its type or members cannot be found,
    /// so a missing assembly is not searched for on every count.
    /// </summary>
    private const float ApiRetrySeconds = 5f;

    private static ManualLogSource _log;
    /// <summary>
    /// Set only at the end of a completed Initialize. CanUseFrithRecipeSupply and EnsureSnapshot
    /// both return false until then, so no hook adds supply before the bindings exist.
    /// </summary>
    private static bool _installed;
    private static bool _loggedAvailable;
    /// <summary>
    /// One flag shared by every LogOnce caller, so only the first failure from any path (count,
    /// withdraw, API binding, and the rest) reaches the log.
    /// </summary>
    private static bool _loggedBindingFailure;

    /// <summary>
    /// Filled by Initialize from the settlement assembly; each stays null if its lookup fails, and
    /// Initialize stops before patching when a required one is missing.
    /// </summary>
    private static Type _settlementSupplyType;
    private static Type _frithstoneType;
    private static Type _innDrawerBridgeType;
    private static Type _innTargetType;
    private static MethodInfo _standingIn;
    private static MethodInfo _coversPoint;
    private static ConstructorInfo _targetCtor;
    private static PropertyInfo _targetValid;
    private static PropertyInfo _targetAmount;
    private static PropertyInfo _targetQuality;
    private static MethodInfo _targetItemTemplate;
    private static MethodInfo _withdraw;
    private static MethodInfo _targetRemove;
    private static MethodInfo _countSupply;
    private static MethodInfo _fetchSupply;
    private static MethodInfo _forLocalPlayer;
    private static MethodInfo _matchesSupply;
    private static MethodInfo _forgetSupply;
    /// <summary>
    /// Optional hooks into the settlement crafting patch. They are not in the required check, and
    /// their callers treat null as absent.
    /// </summary>
    private static MethodInfo _innCraftAsking;
    private static MethodInfo _innCraftWanted;

    /// <summary>
    /// Per-thread nesting depth of open crafting scopes. Each scope prefix that returns true adds
    /// one, and its finalizer removes one. For example, DoCrafting calling ConsumeResources gives
    /// depth 2 and then 1. The CountItems and RemoveItem hooks act only while it is above zero.
    /// </summary>
    [ThreadStatic]
    private static int _craftingDepth;
    /// <summary>
    /// True only while TakeFromSettlementChestsDirect removes from a chest itself. It keeps the
    /// CountItems and RemoveItem hooks from treating that removal as a crafting payment.
    /// </summary>
    [ThreadStatic]
    private static bool _directPaymentScope;
    /// <summary>
    /// Thrown by the RemoveItem prefixes when the external shortfall cannot be fully paid.
    /// DoCraftingFinalizer swallows it and shows a message; the other finalizers return it
    /// unchanged.
    /// </summary>
    private sealed class FrithCraftPullException : Exception
    {
        internal FrithCraftPullException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// ItemDrawers API handles, resolved lazily by EnsureApi and cleared together by ResetApi so a
    /// partial binding is never used.
    /// </summary>
    private static Type _apiType;
    private static Type _apiDrawerType;
    private static PropertyInfo _allDrawers;
    private static MethodInfo _allDrawersInRange;
    private static FieldInfo _apiDrawerView;
    /// <summary>
    /// Unscaled time before which EnsureApi will not try the lookup again.
    /// </summary>
    private static float _retryApiAt;

    /// <summary>
    /// Cache key for the snapshot: the stone object, the player position when it was built, and the
    /// expiry time.
    /// </summary>
    private static object _cachedStone;
    private static Vector3 _cachedPlayerPosition;
    private static float _cachedUntil;
    /// <summary>
    /// Snapshot contents rebuilt by RebuildSnapshot. The Held maps sum drawer amounts by name and
    /// by name plus quality. The AtWorldLevel variants include only drawers whose item world level
    /// is at least the current game world level.
    /// </summary>
    private static readonly List<CachedDrawer> CachedDrawers = new();
    private static readonly Dictionary<string, int> Held = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> HeldAtWorldLevel = new(StringComparer.Ordinal);
    private static readonly Dictionary<(string Name, int Quality), int> HeldByQuality = new();
    private static readonly Dictionary<(string Name, int Quality), int> HeldByQualityAtWorldLevel = new();
    /// <summary>
    /// Drawer candidates per shared name, in discovery order. TakeFromDrawersDirect and
    /// FetchFromDrawers drain them in this order.
    /// </summary>
    private static readonly Dictionary<string, List<CachedDrawer>> DrawersByName = new(StringComparer.Ordinal);

    /// <summary>
    /// One drawer in the snapshot. Target is an instance of the bridge's nested Target type,
    /// Quality is clamped to at least 1, and WorldLevel comes from the drawer's item template.
    /// </summary>
    private sealed class CachedDrawer
    {
        internal object Target;
        internal string SharedName;
        internal int Quality;
        internal int WorldLevel;
    }

    /// <summary>
    /// Binds the settlement and drawer members and installs all patches once. A call with a null
    /// Harmony does nothing, and a failed binding leaves _installed false, so a later call tries
    /// again.
    /// </summary>
    internal static void Initialize(ManualLogSource log, Harmony harmony)
    {
        // After a complete install, repeated calls return here without patching twice.
        if (_installed || harmony == null)
        {
            return;
        }

        _log = log;
        _settlementSupplyType = AccessTools.TypeByName("Solbero.SettlementSupply");
        _frithstoneType = AccessTools.TypeByName("Solbero.Frithstone");
        _innDrawerBridgeType = AccessTools.TypeByName("Solbero.ItemDrawerBridge");
        // The drawer target type is nested inside the bridge type. Without it neither the
        // constructor nor the amount and quality properties can be bound.
        _innTargetType = _innDrawerBridgeType?.GetNestedType("Target", BindingFlags.Public | BindingFlags.NonPublic);
        // Returns before any patch is applied, so neither the drawer additions nor the vanilla
        // crafting scopes exist in this case.
        if (_settlementSupplyType == null || _frithstoneType == null || _innDrawerBridgeType == null || _innTargetType == null)
        {
            log?.LogWarning("[FRITH-DRAWER] Could not bind Solbero settlement/drawer internals; Frith crafting remains chest-only.");
            return;
        }

        _standingIn = AccessTools.Method(_settlementSupplyType, "StandingIn", new[] { typeof(Vector3) });
        _coversPoint = AccessTools.Method(_frithstoneType, "CoversPoint", new[] { typeof(Vector3), typeof(float) });
        _targetValid = AccessTools.Property(_innTargetType, "IsValid");
        _targetAmount = AccessTools.Property(_innTargetType, "Amount");
        _targetQuality = AccessTools.Property(_innTargetType, "Quality");
        _targetItemTemplate = AccessTools.Method(_innTargetType, "ItemTemplate", Type.EmptyTypes);
        _withdraw = AccessTools.Method(_innDrawerBridgeType, "Withdraw", new[] { typeof(Inventory), _innTargetType, typeof(string), typeof(int) });
        _targetRemove = AccessTools.Method(_innTargetType, "Remove", new[] { typeof(int) });
        // The constructor is chosen by shape: two parameters, with ZNetView second.
        // RebuildSnapshot invokes it with the raw API drawer and that drawer's view.
        _targetCtor = _innTargetType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(c =>
            {
                var ps = c.GetParameters();
                return ps.Length == 2 && ps[1].ParameterType == typeof(ZNetView);
            });
        _countSupply = AccessTools.Method(_settlementSupplyType, "Count", new[] { typeof(string), typeof(int), typeof(bool) });
        _fetchSupply = AccessTools.Method(_settlementSupplyType, "FetchIntoPack", new[] { typeof(Player), typeof(string), typeof(int), typeof(bool), typeof(int) });
        _forLocalPlayer = AccessTools.Method(_settlementSupplyType, "ForLocalPlayer", Type.EmptyTypes);
        _matchesSupply = AccessTools.Method(_settlementSupplyType, "Matches", new[] { typeof(ItemDrop.ItemData), typeof(string), typeof(int), typeof(bool) });
        _forgetSupply = AccessTools.Method(_settlementSupplyType, "Forget", Type.EmptyTypes);
        var craftingType = AccessTools.TypeByName("Solbero.SettlementCraftingPatch");
        // Reads the settlement crafting patch's static Asking property through its getter. Both
        // this and Wanted may be null without blocking the install.
        _innCraftAsking = craftingType == null ? null : AccessTools.Method(craftingType, "get_Asking", Type.EmptyTypes);
        _innCraftWanted = craftingType == null ? null : AccessTools.Method(craftingType, "Wanted", new[] { typeof(Player) });
        // Fourteen members are required here. The two optional crafting hooks are left out of this
        // check.
        if (_standingIn == null || _coversPoint == null || _targetCtor == null || _targetValid == null || _targetAmount == null || _targetQuality == null || _targetItemTemplate == null || _withdraw == null || _targetRemove == null || _countSupply == null || _fetchSupply == null || _forLocalPlayer == null || _matchesSupply == null || _forgetSupply == null)
        {
            log?.LogWarning("[FRITH-DRAWER] Solbero settlement/drawer method shape did not match; Frith drawer supply remains unavailable.");
            return;
        }

        // Count gets a postfix that adds drawer stock. FetchIntoPack gets a prefix and postfix
        // pair that draws from drawers first and then restores the full total in the result.
        harmony.Patch(_countSupply, postfix: new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(CountPostfix)));
        harmony.Patch(_fetchSupply,
            prefix: new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(FetchPrefix)),
            postfix: new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(FetchPostfix)));

        // Vanilla methods are looked up by exact parameter lists. A lookup that fails skips only
        // its own patch and shows up later as false in the incomplete-bridge warning.
        var haveRequirementsRecipe = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
        var consumeResources = AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources), new[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) });
        var doCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) });
        var firstRequired = AccessTools.Method(typeof(Player), "GetFirstRequiredItem", new[] { typeof(Inventory), typeof(Recipe), typeof(int), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int) });
        var inventoryCountItems = AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems), new[] { typeof(string), typeof(int), typeof(bool) });
        var inventoryRemoveName = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
        var inventoryRemoveItem = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) });
        // These flags only decide which log message is written; installation continues whatever
        // they hold.
        var haveRecipePaired = false;
        var consumePaired = false;
        var craftPaired = false;
        var firstPaired = false;
        var countPaired = false;
        var removeNamePaired = false;
        var removeItemPaired = false;

        if (haveRequirementsRecipe != null)
        {
            // At First priority this prefix runs before other prefixes, so the depth counter rises
            // even if a later prefix skips the vanilla body. The finalizer runs whether or not an
            // exception escapes, so the counter comes back down.
            var prefix = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(HaveRequirementsRecipeScopePrefix)) { priority = Priority.First };
            var finalizer = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(CraftingScopeFinalizer)) { priority = Priority.Last };
            harmony.Patch(haveRequirementsRecipe, prefix: prefix, finalizer: finalizer);
            haveRecipePaired = true;
        }
        if (consumeResources != null)
        {
            var prefix = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(ConsumeResourcesScopePrefix)) { priority = Priority.First };
            var finalizer = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(ConsumeResourcesScopeFinalizer)) { priority = Priority.Last };
            harmony.Patch(consumeResources, prefix: prefix, finalizer: finalizer);
            consumePaired = true;
        }
        if (doCrafting != null)
        {
            var prefix = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(DoCraftingPrefix)) { priority = Priority.First };
            var finalizer = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(DoCraftingFinalizer)) { priority = Priority.Last };
            harmony.Patch(doCrafting, prefix: prefix, finalizer: finalizer);
            craftPaired = true;
        }
        if (firstRequired != null)
        {
            var prefix = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(GetFirstRequiredItemScopePrefix)) { priority = Priority.First };
            var postfix = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(GetFirstRequiredItemPostfix)) { priority = Priority.Last };
            // GetFirstRequiredItem shares the generic finalizer, which only closes the scope and
            // passes any exception on.
            var finalizer = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(CraftingScopeFinalizer)) { priority = Priority.Last };
            harmony.Patch(firstRequired, prefix: prefix, postfix: postfix, finalizer: finalizer);
            firstPaired = true;
        }
        if (inventoryCountItems != null)
        {
            // At Last priority the postfix adds supply after other postfixes have set the count.
            var postfix = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(InventoryCountItemsFrithPostfix)) { priority = Priority.Last };
            harmony.Patch(inventoryCountItems, postfix: postfix);
            countPaired = true;
        }
        if (inventoryRemoveName != null)
        {
            // At Last priority the name-based prefix sees the amount as other prefixes left it,
            // and lowers it by what it pays from settlement supply.
            var prefix = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(InventoryRemoveItemNameFrithPrefix)) { priority = Priority.Last };
            harmony.Patch(inventoryRemoveName, prefix: prefix);
            removeNamePaired = true;
        }
        if (inventoryRemoveItem != null)
        {
            var prefix = new HarmonyMethod(typeof(FrithDrawerCraftingTuning), nameof(InventoryRemoveItemDataFrithPrefix)) { priority = Priority.Last };
            harmony.Patch(inventoryRemoveItem, prefix: prefix);
            removeItemPaired = true;
        }

        // Every vanilla hook must be bound for the success message; otherwise a warning lists
        // which were found.
        if (haveRecipePaired && consumePaired && craftPaired && firstPaired && countPaired && removeNamePaired && removeItemPaired)
        {
            if (log != null)
            {
                VerboseLogBridge.LogVerbose(log, "[FRITH-CRAFT] Frith recipe crafting bridge bound: scoped inventory counts include settlement supply and inventory removal pays only the external shortfall.");
            }
        }
        else
        {
            log?.LogWarning($"[FRITH-CRAFT] Frith recipe crafting bridge incomplete: HaveRequirements(Recipe)={haveRecipePaired}, DoCrafting={craftPaired}, ConsumeResources={consumePaired}, GetFirstRequiredItem={firstPaired}, CountItems={countPaired}, RemoveItem(name)={removeNamePaired}, RemoveItem(item)={removeItemPaired}.");
        }

        // Marked installed even when some vanilla hooks are missing, so the Count and
        // FetchIntoPack drawer patches still work.
        _installed = true;
        if (log != null)
        {
            VerboseLogBridge.LogVerbose(log, "[FRITH-DRAWER] Frith build/crafting supply patch installed; ItemDrawers are included with settlement chests.");
        }
    }

    /// <summary>
    /// Postfix on the settlement Count. __0 is the shared name, __1 the quality and __2 the
    /// world-level flag, matching the signature bound in Initialize. For example, 5 in chests plus
    /// 12 in drawers returns 17. An exception is logged once and leaves the result as it was.
    /// </summary>
    private static void CountPostfix(string __0, int __1, bool __2, ref int __result)
    {
        try
        {
            var drawerCount = CountDrawers(__0, __1, __2);
            if (drawerCount > 0)
            {
                // Drawer stock is added on top of Solbero's chest count, so Solbero callers
                // see drawers as supply.
                __result += drawerCount;
            }
        }
        catch (Exception ex)
        {
            LogOnce("count", ex);
        }
    }

    /// <summary>
    /// Prefix on FetchIntoPack. It withdraws from drawers first and lowers the amount the
    /// settlement code still has to fetch. For example, a request for 10 with 6 from drawers leaves
    /// 4 for the chests, and FetchPostfix adds the 6 back to the result.
    /// </summary>
    private static void FetchPrefix(Player __0, string __1, int __2, bool __3, ref int __4, ref int __state)
    {
        // Zeroed first so that any early return or exception makes the postfix add nothing.
        __state = 0;
        if (__0 == null || __4 <= 0 || string.IsNullOrEmpty(__1))
        {
            return;
        }

        try
        {
            if (Plugin.Diagnostics?.Value == true)
            {
                var logger = _log;
                if (logger == null) { }
                else { VerboseLogBridge.LogVerbose(logger, $"[FRITH-DRAWER] Solbero FetchIntoPack requested {__4} x {__1} (quality={__2}, worldLevelMatch={__3})."); }
            }

            var drawerTaken = FetchFromDrawers(__0, __1, __2, __3, __4);
            // When drawers give nothing, the request passes through unchanged.
            if (drawerTaken <= 0)
            {
                return;
            }

            __state = drawerTaken;
            // Solbero is left to fetch only what the drawers did not cover. The drawer amount
            // goes through __state so the postfix can add it back to the reported total.
            __4 = Math.Max(0, __4 - drawerTaken);
        }
        catch (Exception ex)
        {
            LogOnce("withdraw", ex);
        }
    }

    /// <summary>
    /// Adds the drawer amount from the prefix to the amount the settlement fetch reports, so
    /// callers see the combined delivery.
    /// </summary>
    private static void FetchPostfix(ref int __result, int __state)
    {
        if (__state > 0)
        {
            __result += __state;
        }
    }
    /// <summary>
    /// Opens a crafting scope only for the local player and only where recipe supply is allowed.
    /// The return value goes into the caller's __state, so the finalizer decrements only when this
    /// call incremented.
    /// </summary>
    private static bool EnterFrithCraftingScope(Player player)
    {
        if (player == null || player != Player.m_localPlayer || !CanUseFrithRecipeSupply(player))
        {
            return false;
        }

        // Establish the inventory-count bridge even if a framework prefix skips vanilla.
        _craftingDepth++;
        return true;
    }

    /// <summary>
    /// True only when the optional Asking getter is bound and returns true. A missing getter, a
    /// non-bool value or an exception all count as false.
    /// </summary>
    private static bool SolberoAlreadyCounting()
    {
        if (_innCraftAsking == null)
        {
            return false;
        }

        try
        {
            var value = _innCraftAsking.Invoke(null, null);
            return value is bool flag && flag;
        }
        catch
        {
            return false;
        }
    }

    // These widely patchable completion methods let Solbero/sorting frameworks
    // skip vanilla. Opening a scope before their prefixes guarantees at least one
    // counting pair while the guard is alive; Solbero's Asking scope avoids
    // double-counting its own overlapping inventory-count postfix.
    private static void HaveRequirementsRecipeScopePrefix(Player __instance, ref bool __state)
    {
        // The result is kept in __state so CraftingScopeFinalizer knows whether this call opened a
        // scope.
        __state = EnterFrithCraftingScope(__instance);
        if (__state && Plugin.Diagnostics?.Value == true)
        {
            var logger = _log;
            if (logger == null) return;
            VerboseLogBridge.LogVerbose(logger, "[FRITH-CRAFT] entered Recipe HaveRequirements Frith inventory scope.");
        }
    }

    /// <summary>
    /// Same scope as HaveRequirements. It lets the CountItems and RemoveItem hooks act while
    /// vanilla picks the first required item.
    /// </summary>
    private static void GetFirstRequiredItemScopePrefix(Player __instance, ref bool __state)
    {
        __state = EnterFrithCraftingScope(__instance);
    }

    /// <summary>
    /// Closes the scope only if the prefix opened one. Returning the exception unchanged lets it
    /// propagate exactly as it would without the patch.
    /// </summary>
    private static Exception CraftingScopeFinalizer(Exception __exception, bool __state)
    {
        if (__state)
        {
            LeaveCraftingScope();
        }

        return __exception;
    }
    /// <summary>
    /// Adds settlement supply to the local player's pack count. Count is patched, so this supply
    /// already includes drawer stock. For example, 3 wood in the pack and 20 in supply makes
    /// vanilla see 23.
    /// </summary>
    private static void InventoryCountItemsFrithPostfix(Inventory __instance, string __0, int __1, bool __2, ref int __result)
    {
        // Counting only happens inside an open crafting scope and never during this class's own
        // chest payment, and it yields when Solbero's own Asking scope is active so its
        // overlapping postfix does not count the same supply twice.
        if (_craftingDepth <= 0 || _directPaymentScope || __instance == null || string.IsNullOrEmpty(__0) || SolberoAlreadyCounting())
        {
            return;
        }

        var player = Player.m_localPlayer;
        // Only the local player's own inventory is widened; counts of chests and other inventories
        // stay as they are.
        if (player == null || __instance != player.GetInventory() || !CanUseFrithRecipeSupply(player))
        {
            return;
        }

        try
        {
            var supply = CountSettlementSupply(__0, __1, __2);
            if (supply <= 0)
            {
                return;
            }

            __result += supply;
            if (Plugin.Diagnostics?.Value == true)
            {
                var logger = _log;
                if (logger == null) { }
                else { VerboseLogBridge.LogVerbose(logger, $"[FRITH-CRAFT] CountItems scope added {supply} x {__0}; combined held={__result}."); }
            }
        }
        catch (Exception ex)
        {
            LogOnce("paired CountItems", ex);
        }
    }

    /// <summary>
    /// Pays the part of a name-based removal that the pack cannot cover. For example, a request for
    /// 10 with 4 in the pack gives an external need of 6. If supply holds at least 6, those 6 are
    /// taken from drawers and then chests, and the request drops to 4 for vanilla to remove from
    /// the pack.
    /// </summary>
    private static void InventoryRemoveItemNameFrithPrefix(Inventory __instance, string __0, ref int __1, int __2, bool __3)
    {
        if (_craftingDepth <= 0 || _directPaymentScope || __instance == null || __1 <= 0 || string.IsNullOrEmpty(__0))
        {
            return;
        }

        var player = Player.m_localPlayer;
        if (player == null || __instance != player.GetInventory() || !CanUseFrithRecipeSupply(player))
        {
            return;
        }

        var requested = __1;
        // Counts the pack with the same quality and world-level filters as the removal. A negative
        // quality matches any quality.
        var physical = CountPhysicalInventory(__instance, __0, __2, __3);
        var external = Math.Max(0, requested - physical);
        if (external <= 0)
        {
            return;
        }

        var supply = CountSettlementSupply(__0, __2, __3);
        // This check comes before any removal, so a supply shortfall throws with nothing yet
        // taken.
        if (supply < external)
        {
            throw new FrithCraftPullException($"need {external} x {__0} from Frith supply but only {supply} remains");
        }

        var paid = TakeSettlementSupplyDirect(__0, __2, __3, external);
        if (paid < external)
        {
            throw new FrithCraftPullException($"Frith payment removed only {paid}/{external} x {__0}");
        }

        // Vanilla continues with only the remainder, which is the pack's share.
        __1 = Math.Max(0, requested - paid);
        if (Plugin.Diagnostics?.Value == true)
        {
            var logger = _log;
            if (logger == null) { }
            else { VerboseLogBridge.LogVerbose(logger, $"[FRITH-CRAFT] paired payment: Frith paid {paid} x {__0}; vanilla backpack remainder={__1} (physical={physical})."); }
        }
    }

    /// <summary>
    /// Same shortfall payment for removal of a concrete item. Quality comes from the item, and
    /// world-level matching is always on.
    /// </summary>
    private static void InventoryRemoveItemDataFrithPrefix(Inventory __instance, ItemDrop.ItemData __0, ref int __1)
    {
        if (_craftingDepth <= 0 || _directPaymentScope || __instance == null || __0 == null || __0.m_shared == null || __1 <= 0 || string.IsNullOrEmpty(__0.m_shared.m_name))
        {
            return;
        }

        var player = Player.m_localPlayer;
        if (player == null || __instance != player.GetInventory() || !CanUseFrithRecipeSupply(player))
        {
            return;
        }

        var name = __0.m_shared.m_name;
        var requested = __1;
        var quality = __0.m_quality;
        var physical = CountPhysicalInventory(__instance, name, quality, true);
        var external = Math.Max(0, requested - physical);
        if (external <= 0)
        {
            return;
        }

        var supply = CountSettlementSupply(name, quality, true);
        if (supply < external)
        {
            throw new FrithCraftPullException($"need {external} x {name} q{quality} from Frith supply but only {supply} remains");
        }

        var paid = TakeSettlementSupplyDirect(name, quality, true, external);
        if (paid < external)
        {
            throw new FrithCraftPullException($"Frith payment removed only {paid}/{external} x {name} q{quality}");
        }

        __1 = Math.Max(0, requested - paid);
        if (Plugin.Diagnostics?.Value == true)
        {
            var logger = _log;
            if (logger == null) { }
            else { VerboseLogBridge.LogVerbose(logger, $"[FRITH-CRAFT] paired concrete payment: Frith paid {paid} x {name} q{quality}; vanilla remainder={__1}."); }
        }
    }

    /// <summary>
    /// Opens a scope for the whole craft for the local player, without the supply check. The nested
    /// hooks still apply CanUseFrithRecipeSupply themselves.
    /// </summary>
    private static void DoCraftingPrefix(InventoryGui __instance, Player __0, ref bool __state)
    {
        __state = __0 != null && __0 == Player.m_localPlayer;
        if (__state)
        {
            _craftingDepth++;
        }
    }

    /// <summary>
    /// Closes the craft scope. A FrithCraftPullException then becomes a centre-screen
    /// missing-requirement message and a null return, which stops it from propagating; other
    /// exceptions pass through unchanged.
    /// </summary>
    private static Exception DoCraftingFinalizer(Exception __exception, Player __0, bool __state)
    {
        if (__state)
        {
            LeaveCraftingScope();
        }

        if (__exception is FrithCraftPullException cancelled)
        {
            _log?.LogWarning("[FRITH-CRAFT] Craft cancelled safely: " + cancelled.Message);
            try
            {
                if (__0 != null)
                {
                    __0.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                }
            }
            catch
            {
            }

            return null;
        }

        return __exception;
    }
    /// <summary>
    /// Keeps the scope open across resource consumption for the local player, so the RemoveItem
    /// prefixes pay shortfalls during it.
    /// </summary>
    private static void ConsumeResourcesScopePrefix(Player __instance, ref bool __state)
    {
        __state = __instance != null && __instance == Player.m_localPlayer;
        if (__state)
        {
            _craftingDepth++;
        }
    }

    private static Exception ConsumeResourcesScopeFinalizer(Exception __exception, bool __state)
    {
        if (__state)
        {
            LeaveCraftingScope();
        }

        return __exception;
    }

    /// <summary>
    /// Never drops the depth below zero, even if finalizers outnumber prefixes.
    /// </summary>
    private static void LeaveCraftingScope()
    {
        if (_craftingDepth > 0)
        {
            _craftingDepth--;
        }
    }

    /// <summary>
    /// Runs only when vanilla found no item. It looks for the first applicable requirement that
    /// pack plus settlement supply can meet, sets the out amounts, and returns an item of the
    /// matching quality. __2 is passed to GetAmount, and __5, clamped to at least 1, multiplies it.
    /// </summary>
    private static void GetFirstRequiredItemPostfix(
        Player __instance,
        Inventory __0,
        Recipe __1,
        int __2,
        ref int __3,
        ref int __4,
        int __5,
        ref ItemDrop.ItemData __result)
    {
        if (__result != null || __instance == null || __instance != Player.m_localPlayer || __0 == null || __1 == null || __1.m_resources == null || !CanUseFrithRecipeSupply(__instance))
        {
            return;
        }

        try
        {
            var station = __instance.GetCurrentCraftingStation();
            // A multiplier of zero or less is treated as 1, so the amount needed is never zeroed
            // by the multiplier alone.
            var craftAmount = Math.Max(1, __5);
            foreach (var requirement in __1.m_resources)
            {
                if (!RequirementApplies(station, requirement))
                {
                    continue;
                }

                var sharedName = SharedName(requirement);
                if (string.IsNullOrEmpty(sharedName))
                {
                    continue;
                }

                // For example, GetAmount returns 3 and the multiplier is 2, so 6 are needed.
                var amountNeeded = requirement.GetAmount(__2) * craftAmount;
                if (amountNeeded <= 0)
                {
                    continue;
                }

                // Match the item quality vanilla will eventually consume. Existing
                // callers can then reuse their provided item, and the RemoveItem
                // prefix pulls only a shortfall from the quality-labeled drawer
                // bucket.
                var maxQuality = 1;
                // Falls back to quality 1 when any link in the chain down to the item's max
                // quality is missing.
                try { maxQuality = Math.Max(1, requirement.m_resItem.m_itemData.m_shared.m_maxQuality); } catch { }
                for (var quality = 1; quality <= maxQuality; quality++)
                {
                    var packHeld = CountPhysicalInventory(__0, sharedName, quality, true);
                    var frithHeld = CountSettlementSupply(sharedName, quality, true);
                    // Tries qualities from 1 upward and stops at the first one whose combined
                    // stock covers the need. For example, 2 in the pack plus 5 in supply at q1
                    // meets a need of 6.
                    if (packHeld + frithHeld < amountNeeded)
                    {
                        continue;
                    }

                    var fallback = FindPhysicalItem(__0, sharedName, quality, true);
                    if (fallback == null)
                    {
                        // With no matching pack item, a clone of the requirement's item is
                        // returned at the chosen quality and the current world level. The clone
                        // keeps the requirement's own item data from being changed.
                        fallback = requirement.m_resItem.m_itemData.Clone();
                        fallback.m_quality = quality;
                        fallback.m_worldLevel = (byte)Game.m_worldLevel;
                    }

                    __3 = amountNeeded;
                    __4 = requirement.m_extraAmountOnlyOneIngredient;
                    __result = fallback;
                    if (Plugin.Diagnostics?.Value == true)
                    {
                        var logger = _log;
                        if (logger == null) { }
                        else { VerboseLogBridge.LogVerbose(logger, $"[FRITH-CRAFT] GetFirstRequiredItem resolved {sharedName} q{quality} from Frith supply ({packHeld} pack + {frithHeld} Frith, need {amountNeeded})."); }
                    }

                    return;
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce("first required item", ex);
        }
    }

    /// <summary>
    /// Decides whether settlement supply counts for this player. When the optional Wanted hook
    /// returns a bool, that answer is used. Otherwise the result is whether StandingIn finds a
    /// stone at the player's position. Any exception gives false.
    /// </summary>
    private static bool CanUseFrithRecipeSupply(Player player)
    {
        if (!_installed || player == null || player != Player.m_localPlayer || _standingIn == null || _countSupply == null || _fetchSupply == null)
        {
            return false;
        }

        try
        {
            // Defer to Solbero's crafting policy whenever it answers for this
            // player. Otherwise fall back to Frith coverage.
            if (_innCraftWanted != null && _innCraftWanted.Invoke(null, new object[] { player }) is bool wanted)
            {
                return wanted;
            }

            return _standingIn.Invoke(null, new object[] { player.transform.position }) != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sums stack sizes of pack items whose shared name matches exactly. A negative quality matches
    /// any quality, and the world-level filter keeps only items at or above the current world
    /// level. Negative stacks count as 0.
    /// </summary>
    private static int CountPhysicalInventory(Inventory inventory, string sharedName, int quality, bool matchWorldLevel)
    {
        if (inventory == null || string.IsNullOrEmpty(sharedName))
        {
            return 0;
        }

        var total = 0;
        var items = inventory.GetAllItems();
        if (items == null)
        {
            return 0;
        }

        foreach (var item in items)
        {
            if (item == null || item.m_shared == null || !string.Equals(item.m_shared.m_name, sharedName, StringComparison.Ordinal))
            {
                continue;
            }
            if (quality >= 0 && item.m_quality != quality)
            {
                continue;
            }
            if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
            {
                continue;
            }

            total += Math.Max(0, item.m_stack);
        }

        return total;
    }

    /// <summary>
    /// Returns the first item in inventory order that passes the same filters as
    /// CountPhysicalInventory, or null.
    /// </summary>
    private static ItemDrop.ItemData FindPhysicalItem(Inventory inventory, string sharedName, int quality, bool matchWorldLevel)
    {
        if (inventory == null || string.IsNullOrEmpty(sharedName))
        {
            return null;
        }

        var items = inventory.GetAllItems();
        if (items == null)
        {
            return null;
        }

        foreach (var item in items)
        {
            if (item == null || item.m_shared == null || !string.Equals(item.m_shared.m_name, sharedName, StringComparison.Ordinal))
            {
                continue;
            }
            if (quality >= 0 && item.m_quality != quality)
            {
                continue;
            }
            if (matchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
            {
                continue;
            }

            return item;
        }

        return null;
    }

    /// <summary>
    /// At a crafting station, only requirements whose upgrader flag equals the station's apply.
    /// With no station, only requirements not marked as upgrader resources apply.
    /// </summary>
    private static bool RequirementApplies(CraftingStation station, Piece.Requirement requirement)
    {
        if (requirement == null || requirement.m_resItem == null)
        {
            return false;
        }

        return station != null ? station.m_upgrader == requirement.m_upgraderResource : !requirement.m_upgraderResource;
    }

    private static string SharedName(Piece.Requirement requirement)
    {
        if (requirement == null)
        {
            return null;
        }

        return requirement.m_resItem?.m_itemData?.m_shared?.m_name;
    }

    /// <summary>
    /// Calls the settlement Count through reflection. Because Count is patched, the value includes
    /// drawer stock. Null or negative results become 0.
    /// </summary>
    private static int CountSettlementSupply(string sharedName, int quality, bool matchWorldLevel)
    {
        if (_countSupply == null || string.IsNullOrEmpty(sharedName))
        {
            return 0;
        }

        var value = _countSupply.Invoke(null, new object[] { sharedName, quality, matchWorldLevel });
        return value == null ? 0 : Math.Max(0, Convert.ToInt32(value));
    }

    /// <summary>
    /// Takes up to wanted items, drawers first and chests for the rest. For example, wanted 6 with
    /// 4 in drawers takes 2 from chests. After any take, both caches are dropped so later counts
    /// read the live amounts.
    /// </summary>
    private static int TakeSettlementSupplyDirect(string sharedName, int quality, bool matchWorldLevel, int wanted)
    {
        if (wanted <= 0 || string.IsNullOrEmpty(sharedName))
        {
            return 0;
        }

        var delivered = TakeFromDrawersDirect(sharedName, quality, matchWorldLevel, wanted);
        var remaining = wanted - delivered;
        if (remaining > 0)
        {
            delivered += TakeFromSettlementChestsDirect(sharedName, quality, matchWorldLevel, remaining);
        }

        if (delivered > 0)
        {
            // After a successful take, both this drawer snapshot and Solbero's remembered supply
            // are dropped so the next count reads the live amounts.
            InvalidateCache();
            try
            {
                _forgetSupply?.Invoke(null, null);
            }
            catch
            {
            }
        }

        return delivered;
    }

    /// <summary>
    /// Removes items from the cached drawers that match the filters and returns how many actually
    /// left. Each drawer's removal is measured by reading its amount before and after the Remove
    /// call.
    /// </summary>
    private static int TakeFromDrawersDirect(string sharedName, int quality, bool matchWorldLevel, int wanted)
    {
        if (wanted <= 0 || _targetRemove == null || !EnsureSnapshot())
        {
            return 0;
        }

        if (!DrawersByName.TryGetValue(sharedName, out var candidates))
        {
            return 0;
        }

        var delivered = 0;
        foreach (var drawer in candidates)
        {
            var remaining = wanted - delivered;
            if (remaining <= 0)
            {
                break;
            }
            if (drawer == null || drawer.Target == null)
            {
                continue;
            }
            if (quality >= 0 && drawer.Quality != quality)
            {
                continue;
            }
            if (matchWorldLevel && drawer.WorldLevel < Game.m_worldLevel)
            {
                continue;
            }
            if (!Bool(_targetValid.GetValue(drawer.Target, null)))
            {
                continue;
            }

            var before = Math.Max(0, Convert.ToInt32(_targetAmount.GetValue(drawer.Target, null)));
            if (before <= 0)
            {
                continue;
            }

            // Never asks a drawer for more than it holds or more than is still needed.
            var ask = Math.Min(remaining, before);
            _targetRemove.Invoke(drawer.Target, new object[] { ask });
            var after = Math.Max(0, Convert.ToInt32(_targetAmount.GetValue(drawer.Target, null)));
            // For example, before 5, ask 3 and after 2 gives 3 removed. Clamping to the range from
            // 0 to ask keeps changes made by other means from inflating the total.
            var removed = Math.Max(0, Math.Min(ask, before - after));
            delivered += removed;
        }

        if (delivered > 0 && Plugin.Diagnostics?.Value == true)
        {
            var logger = _log;
            if (logger == null) { }
            else { VerboseLogBridge.LogVerbose(logger, $"[FRITH-DRAWER] paid {delivered} x {sharedName} directly from ItemDrawers."); }
        }

        return delivered;
    }

    /// <summary>
    /// Removes items from the chests that ForLocalPlayer returns, in that order, using the
    /// settlement Matches rule to choose items. Entries that are not Containers are skipped.
    /// </summary>
    private static int TakeFromSettlementChestsDirect(string sharedName, int quality, bool matchWorldLevel, int wanted)
    {
        if (wanted <= 0 || _forLocalPlayer == null || _matchesSupply == null)
        {
            return 0;
        }

        var containers = _forLocalPlayer.Invoke(null, null) as IEnumerable;
        if (containers == null)
        {
            return 0;
        }

        var delivered = 0;
        foreach (var raw in containers)
        {
            var remainingAtEntry = wanted - delivered;
            if (remainingAtEntry <= 0)
            {
                break;
            }
            if (!(raw is Container chest) || chest == null)
            {
                continue;
            }
            var inventory = chest.GetInventory();
            if (inventory == null)
            {
                continue;
            }

            // Enumerate a copy; removal fires inventory change handlers.
            foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                var remaining = wanted - delivered;
                if (remaining <= 0)
                {
                    break;
                }
                if (item == null || !Bool(_matchesSupply.Invoke(null, new object[] { item, sharedName, quality, matchWorldLevel })))
                {
                    continue;
                }

                var ask = Math.Min(remaining, Math.Max(0, item.m_stack));
                if (ask <= 0)
                {
                    continue;
                }

                var before = item.m_stack;
                // Raised around the chest removal so the RemoveItem hooks leave it alone, and
                // reset in finally even if RemoveItem throws.
                _directPaymentScope = true;
                try
                {
                    inventory.RemoveItem(item, ask);
                }
                finally
                {
                    _directPaymentScope = false;
                }

                var after = Math.Max(0, item.m_stack);
                // The amount removed is measured by how far the stack shrank, capped at what was
                // asked.
                var removed = Math.Max(0, Math.Min(ask, before - after));
                // A record that left the inventory entirely counts as fully paid.
                if (removed <= 0 && !inventory.GetAllItems().Contains(item))
                {
                    removed = ask;
                }
                if (removed > 0)
                {
                    delivered += removed;
                }
            }
        }

        if (delivered > 0 && Plugin.Diagnostics?.Value == true)
        {
            var logger = _log;
            if (logger == null) { }
            else { VerboseLogBridge.LogVerbose(logger, $"[FRITH-CRAFT] paid {delivered} x {sharedName} directly from Frith settlement chests."); }
        }

        return delivered;
    }

    /// <summary>
    /// Reads drawer totals from the snapshot. A quality of 0 or more uses the per-quality maps, and
    /// a negative quality uses the per-name totals. For example, drawers holding 4 at q1 and 3 at
    /// q2 give 7 for quality -1 and 3 for quality 2.
    /// </summary>
    private static int CountDrawers(string sharedName, int quality, bool matchWorldLevel)
    {
        if (string.IsNullOrEmpty(sharedName) || !EnsureSnapshot())
        {
            return 0;
        }

        if (quality >= 0)
        {
            var map = matchWorldLevel ? HeldByQualityAtWorldLevel : HeldByQuality;
            return map.TryGetValue((sharedName, quality), out var specific) ? specific : 0;
        }

        var source = matchWorldLevel ? HeldAtWorldLevel : Held;
        return source.TryGetValue(sharedName, out var held) ? held : 0;
    }

    /// <summary>
    /// Withdraws matching drawer stock into the player's pack through the bridge's Withdraw, in
    /// snapshot order, counting what Withdraw reports as taken. Any withdrawal invalidates the
    /// snapshot.
    /// </summary>
    private static int FetchFromDrawers(Player player, string sharedName, int quality, bool matchWorldLevel, int wanted)
    {
        var inventory = player.GetInventory();
        if (inventory == null || wanted <= 0 || !EnsureSnapshot())
        {
            return 0;
        }

        if (!DrawersByName.TryGetValue(sharedName, out var candidates))
        {
            return 0;
        }

        var withdrawn = 0;
        foreach (var drawer in candidates)
        {
            var remainingAtEntry = wanted - withdrawn;
            if (remainingAtEntry <= 0)
            {
                break;
            }
            if (drawer == null || drawer.Target == null)
            {
                continue;
            }

            // The snapshot is discovery metadata, not ownership or permission. Solbero
            // re-checks privacy and removes the exact live drawer item it resolved here.
            if (quality >= 0 && drawer.Quality != quality)
            {
                continue;
            }
            if (matchWorldLevel && drawer.WorldLevel < Game.m_worldLevel)
            {
                continue;
            }

            if (!Bool(_targetValid.GetValue(drawer.Target, null)))
            {
                continue;
            }
            var held = Math.Max(0, Convert.ToInt32(_targetAmount.GetValue(drawer.Target, null)));
            if (held <= 0)
            {
                continue;
            }

            var ask = Math.Min(remainingAtEntry, held);
            // Withdraw receives the live target it resolved, so privacy is checked again at
            // removal time. A null return counts as 0.
            var taken = _withdraw.Invoke(null, new object[] { inventory, drawer.Target, sharedName, ask });
            var withdrawnAmount = taken == null ? 0 : Convert.ToInt32(taken);
            if (withdrawnAmount > 0)
            {
                withdrawn += withdrawnAmount;
            }
        }

        if (withdrawn > 0)
        {
            InvalidateCache();
            if (Plugin.Diagnostics?.Value == true)
            {
                var logger = _log;
                if (logger == null) { }
                else { VerboseLogBridge.LogVerbose(logger, $"[FRITH-DRAWER] drew {withdrawn} x {sharedName} from ItemDrawers before checking settlement chests."); }
            }
        }

        return withdrawn;
    }

    /// <summary>
    /// Makes sure the snapshot matches where the player stands. It needs the drawer API and a stone
    /// covering the player, and leaving every stone clears the cache. It is reused only for the
    /// same stone, before expiry and within 2 units of the recorded position.
    /// </summary>
    private static bool EnsureSnapshot()
    {
        var player = Player.m_localPlayer;
        if (player == null || !_installed || !EnsureApi())
        {
            return false;
        }

        var playerPosition = player.transform.position;
        var stone = _standingIn.Invoke(null, new object[] { playerPosition });
        if (stone == null)
        {
            InvalidateCache();
            return false;
        }

        if (ReferenceEquals(stone, _cachedStone) && Time.unscaledTime < _cachedUntil && Vector3.Distance(playerPosition, _cachedPlayerPosition) < 2f)
        {
            return true;
        }

        RebuildSnapshot(stone, playerPosition);
        return true;
    }

    /// <summary>
    /// Rebuilds the snapshot for a stone. Drawers are queried near the stone with 320 passed as the
    /// range, falling back to the full drawer list. A drawer is kept only if its view is valid, its
    /// root object is active, CoversPoint accepts it with 18 as the second argument, its piece (if
    /// any) was placed by a player, access checks pass, and it holds a named item.
    /// </summary>
    private static void RebuildSnapshot(object stone, Vector3 playerPosition)
    {
        ClearSnapshot();
        _cachedStone = stone;
        _cachedPlayerPosition = playerPosition;
        // The expiry is stamped before drawers are enumerated, so an empty or failed query is
        // still cached for the full lifetime.
        _cachedUntil = Time.unscaledTime + CacheSeconds;

        IEnumerable drawers = null;
        if (_allDrawersInRange != null && stone is Component stoneComponent && stoneComponent != null)
        {
            drawers = _allDrawersInRange.Invoke(null, new object[] { stoneComponent.transform.position, 320f }) as IEnumerable;
        }
        if (drawers == null && _allDrawers != null)
        {
            drawers = _allDrawers.GetValue(null, null) as IEnumerable;
        }
        if (drawers == null)
        {
            return;
        }

        foreach (var rawDrawer in drawers)
        {
            if (rawDrawer == null)
            {
                continue;
            }

            var view = _apiDrawerView.GetValue(rawDrawer) as ZNetView;
            if (view == null || !view.IsValid())
            {
                continue;
            }

            // The piece may sit on the view's object or a parent. Without a piece, the view's own
            // object is used for the activity and position checks.
            var piece = view.GetComponent<Piece>() ?? view.GetComponentInParent<Piece>();
            GameObject root = piece != null ? piece.gameObject : view.gameObject;
            if (root == null || !root.activeInHierarchy)
            {
                continue;
            }

            var position = root.transform.position;
            if (!Bool(_coversPoint.Invoke(stone, new object[] { position, 18f })))
            {
                continue;
            }
            // Require ownership for a player-built drawer, then require Valheim
            // privacy/access.
            if (piece != null && !piece.IsPlacedByPlayer())
            {
                continue;
            }
            if (!PrivateArea.CheckAccess(position, 0f, false, false))
            {
                continue;
            }

            var target = _targetCtor.Invoke(new object[] { rawDrawer, view });
            if (target == null || !Bool(_targetValid.GetValue(target, null)))
            {
                continue;
            }

            var amount = Math.Max(0, Convert.ToInt32(_targetAmount.GetValue(target, null)));
            if (amount <= 0)
            {
                continue;
            }

            if (_targetItemTemplate.Invoke(target, null) is not ItemDrop.ItemData template || template.m_shared == null || string.IsNullOrEmpty(template.m_shared.m_name))
            {
                continue;
            }

            var name = template.m_shared.m_name;
            // Quality is clamped to at least 1, matching the lowest quality
            // GetFirstRequiredItemPostfix tries.
            var quality = Math.Max(1, Convert.ToInt32(_targetQuality.GetValue(target, null)));
            var worldLevel = template.m_worldLevel;
            var cached = new CachedDrawer { Target = target, SharedName = name, Quality = quality, WorldLevel = worldLevel };
            CachedDrawers.Add(cached);

            if (!DrawersByName.TryGetValue(name, out var byName))
            {
                byName = new List<CachedDrawer>();
                DrawersByName[name] = byName;
            }
            byName.Add(cached);

            Add(Held, name, amount);
            Add(HeldByQuality, (name, quality), amount);
            // Drawers below the current world level count only toward the unrestricted totals.
            if (worldLevel >= Game.m_worldLevel)
            {
                Add(HeldAtWorldLevel, name, amount);
                Add(HeldByQualityAtWorldLevel, (name, quality), amount);
            }
        }
    }

    /// <summary>
    /// Adds to a running total; a missing key starts from 0.
    /// </summary>
    private static void Add<TKey>(Dictionary<TKey, int> counts, TKey key, int amount)
    {
        counts.TryGetValue(key, out var current);
        counts[key] = current + amount;
    }

    private static void ClearSnapshot()
    {
        CachedDrawers.Clear();
        Held.Clear();
        HeldAtWorldLevel.Clear();
        HeldByQuality.Clear();
        HeldByQualityAtWorldLevel.Clear();
        DrawersByName.Clear();
    }

    /// <summary>
    /// Returns true as soon as the API handles are bound. Otherwise it tries at most once per retry
    /// interval, setting the next retry time before the attempt so a throwing lookup is throttled
    /// too. The drawer view is the first instance field whose type is assignable to ZNetView.
    /// </summary>
    private static bool EnsureApi()
    {
        if (_apiType != null && _apiDrawerType != null && (_allDrawersInRange != null || _allDrawers != null) && _apiDrawerView != null)
        {
            return true;
        }
        if (Time.unscaledTime < _retryApiAt)
        {
            return false;
        }

        _retryApiAt = Time.unscaledTime + ApiRetrySeconds;
        try
        {
            _apiType = Type.GetType("API.ItemDrawers_API, kg_ItemDrawers", false);
            _apiDrawerType = _apiType?.GetNestedType("Drawer", BindingFlags.Public | BindingFlags.NonPublic);
            _allDrawers = _apiType?.GetProperty("AllDrawers", BindingFlags.Public | BindingFlags.Static);
            _allDrawersInRange = _apiType?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
            {
                if (m.Name != "AllDrawersInRange")
                {
                    return false;
                }

                var parameters = m.GetParameters();
                return parameters.Length == 2 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType == typeof(float);
            });
            _apiDrawerView = _apiDrawerType?.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(f => typeof(ZNetView).IsAssignableFrom(f.FieldType));
            // Either the range query or the full list is enough, but the API type, drawer type and
            // view field are all required.
            if (_apiType == null || _apiDrawerType == null || ((_allDrawersInRange == null && _allDrawers == null) || _apiDrawerView == null))
            {
                ResetApi();
                return false;
            }

            if (!_loggedAvailable)
            {
                _loggedAvailable = true;
                var logger = _log;
                if (logger == null) { }
                else { VerboseLogBridge.LogVerbose(logger, "[FRITH-DRAWER] ItemDrawers API detected; Frith build/crafting counting and drawer-first withdrawal enabled."); }
            }
            return true;
        }
        catch (Exception ex)
        {
            ResetApi();
            LogOnce("API binding", ex);
            return false;
        }
    }

    /// <summary>
    /// Clears every API handle together so the fast path in EnsureApi cannot pass on a partial
    /// binding. It also delays the next attempt and drops the snapshot.
    /// </summary>
    private static void ResetApi()
    {
        _apiType = null;
        _apiDrawerType = null;
        _allDrawers = null;
        _allDrawersInRange = null;
        _apiDrawerView = null;
        _retryApiAt = Time.unscaledTime + ApiRetrySeconds;
        InvalidateCache();
    }

    /// <summary>
    /// A zero expiry and a null stone force the next EnsureSnapshot to rebuild.
    /// </summary>
    private static void InvalidateCache()
    {
        _cachedStone = null;
        _cachedUntil = 0f;
        ClearSnapshot();
    }

    /// <summary>
    /// Treats null and any non-bool value as false.
    /// </summary>
    private static bool Bool(object value)
    {
        return value is bool flag && flag;
    }

    /// <summary>
    /// Reflection Invoke wraps errors in TargetInvocationException, so the inner exception is
    /// unwrapped to log the underlying message.
    /// </summary>
    private static void LogOnce(string where, Exception exception)
    {
        if (_loggedBindingFailure)
        {
            return;
        }

        _loggedBindingFailure = true;
        var actual = exception is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : exception;
        _log?.LogWarning("[FRITH-DRAWER] " + where + " failed; Frith chest/drawer supply remains available for unaffected paths. " + actual.Message);
    }
}
