/*
 * Forces residents in an armed role whose weapon mode reads "Ranged" to use only bows, by patching
 * a resident controller type that is found and accessed entirely through reflection. Initialize
 * binds the config switch, resolves the controller's fields and methods into static fields that
 * every patch shares, and applies five patches only when all required bindings resolved. Prefixes
 * on weapon search, gear scoring and melee drawing substitute a bow or refuse other weapons, and a
 * postfix on equipment sync swaps the drawn weapon for the best usable bow. A prefix/postfix pair
 * on ammo restocking compares arrow counts before and after the original call, and it acts for
 * every armed role, not only strict Ranged ones.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;

/// <summary>
/// Makes the Ranged weapon mode bow-only for Guards, Followers and Hunters
/// without changing melee or mixed weapon-mode behaviour.
/// </summary>
internal static class StrictRangedWeaponModeTuning
{
    private static ManualLogSource? _log;
    private static ConfigEntry<bool>? _enabled;

    /// <summary>
    /// These reflected members stay null when a lookup fails, and the patches dereference them with
    /// ! because patching only happens after the required ones have been checked.
    /// </summary>
    private static Type? _controllerType;
    private static FieldInfo? _inventoryField;
    private static FieldInfo? _bodyField;
    private static PropertyInfo? _weaponModeProperty;
    private static PropertyInfo? _roleProperty;
    private static MethodInfo? _findWeaponMethod;
    private static MethodInfo? _gearUpgradeValueMethod;
    private static MethodInfo? _tryDrawMeleeMethod;
    private static MethodInfo? _syncEquipmentMethod;
    private static MethodInfo? _tryRestockAmmoMethod;
    private static MethodInfo? _ammoCountMethod;
    private static FieldInfo? _nextAmmoRestockField;
    private static MethodInfo? _stockInvalidateMethod;

    private static MethodInfo? _isUsableWeaponMethod;
    private static MethodInfo? _isWeaponTypeMethod;
    private static MethodInfo? _isBowMethod;
    private static MethodInfo? _totalDamageMethod;

    /// <summary>
    /// Set only after every patch is applied, so a call that bailed out on a missing binding can be
    /// retried later.
    /// </summary>
    private static bool _installed;

    internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
    {
        if (_installed || config == null || log == null || harmony == null) return;
        _log = log;

        // Defaults to true, and the value is read through Active on every patch call, so toggling
        // it takes effect without reinstalling.
        _enabled = config.Bind(
            "Combat", "StrictRangedWeaponMode", true,
            "Treat a resident set to Ranged as bow-only. Ranged residents do not auto-fetch or draw melee weapons, even when cornered. Mixed keeps Solbero's bow-then-blade behaviour; Melee is unchanged.");

        _controllerType = AccessTools.TypeByName("Solbero.SettlerController");
        if (_controllerType == null)
        {
            _log.LogWarning("[RANGED-MODE] SettlerController not found; strict ranged mode disabled.");
            return;
        }

        _inventoryField       = AccessTools.Field(_controllerType, "_inv");
        _bodyField            = AccessTools.Field(_controllerType, "_body");
        _weaponModeProperty   = AccessTools.Property(_controllerType, "CurrentWeaponMode");
        // Falls back to a property named Role; if neither exists, ArmedRole treats every resident
        // as armed.
        _roleProperty         = AccessTools.Property(_controllerType, "CurrentRole")
                             ?? AccessTools.Property(_controllerType, "Role");

        _findWeaponMethod     = AccessTools.Method(_controllerType, "FindWeapon", Type.EmptyTypes);
        _gearUpgradeValueMethod = AccessTools.Method(_controllerType, "GearUpgradeValue", new[] { typeof(ItemDrop.ItemData) });
        _tryDrawMeleeMethod   = AccessTools.Method(_controllerType, "TryDrawMelee", Type.EmptyTypes);
        _syncEquipmentMethod  = AccessTools.Method(_controllerType, "SyncEquipment", Type.EmptyTypes);
        _tryRestockAmmoMethod = AccessTools.Method(_controllerType, "TryRestockAmmo", Type.EmptyTypes);
        _ammoCountMethod      = AccessTools.Method(_controllerType, "AmmoCount", new[] { typeof(ItemDrop.ItemData) });
        _nextAmmoRestockField = AccessTools.Field(_controllerType, "_nextAmmoRestock");
        Type? stockType       = AccessTools.TypeByName("Solbero.SettlementStock");
        // Optional: when the stock type or its Invalidate method is absent, the restock postfix
        // simply skips the census refresh.
        _stockInvalidateMethod = stockType == null ? null : AccessTools.Method(stockType, "Invalidate", new[] { _controllerType });

        _isUsableWeaponMethod = AccessTools.Method(_controllerType, "IsUsableWeapon", new[] { typeof(ItemDrop.ItemData) });
        _isWeaponTypeMethod   = AccessTools.Method(_controllerType, "IsWeaponType", new[] { typeof(ItemDrop.ItemData) });
        _isBowMethod          = AccessTools.Method(_controllerType, "IsBow", new[] { typeof(ItemDrop.ItemData) });
        _totalDamageMethod    = AccessTools.Method(_controllerType, "TotalDamage", new[] { typeof(ItemDrop.ItemData) });

        // The role property and the stock invalidation method are deliberately left out of this
        // check because their absence has a defined fallback.
        if (_inventoryField == null || _bodyField == null || _weaponModeProperty == null ||
            _findWeaponMethod == null || _gearUpgradeValueMethod == null || _tryDrawMeleeMethod == null ||
            _syncEquipmentMethod == null || _tryRestockAmmoMethod == null || _ammoCountMethod == null ||
            _nextAmmoRestockField == null ||
            _isUsableWeaponMethod == null || _isWeaponTypeMethod == null || _isBowMethod == null || _totalDamageMethod == null)
        {
            _log.LogWarning("[RANGED-MODE] Required Solbero weapon bindings were incomplete; strict ranged mode disabled.");
            return;
        }

        // Prefixes run first so the replacement result wins before other prefixes see the call;
        // postfixes run last so they see the final equipment state.
        harmony.Patch(_findWeaponMethod,
            prefix: new HarmonyMethod(typeof(StrictRangedWeaponModeTuning), nameof(FindWeaponPrefix)) { priority = Priority.First });
        harmony.Patch(_gearUpgradeValueMethod,
            prefix: new HarmonyMethod(typeof(StrictRangedWeaponModeTuning), nameof(GearUpgradeValuePrefix)) { priority = Priority.First });
        harmony.Patch(_tryDrawMeleeMethod,
            prefix: new HarmonyMethod(typeof(StrictRangedWeaponModeTuning), nameof(TryDrawMeleePrefix)) { priority = Priority.First });
        harmony.Patch(_syncEquipmentMethod,
            postfix: new HarmonyMethod(typeof(StrictRangedWeaponModeTuning), nameof(SyncEquipmentPostfix)) { priority = Priority.Last });
        // The prefix and postfix exchange the pre-call arrow count through Harmony's __state.
        harmony.Patch(_tryRestockAmmoMethod,
            prefix: new HarmonyMethod(typeof(StrictRangedWeaponModeTuning), nameof(TryRestockAmmoPrefix)) { priority = Priority.First },
            postfix: new HarmonyMethod(typeof(StrictRangedWeaponModeTuning), nameof(TryRestockAmmoPostfix)) { priority = Priority.Last });

        _installed = true;
        VerboseLogBridge.LogVerbose(_log, "[RANGED-MODE] Ranged is strict bow-only for Guard/Follower/Hunter. Empty strict-Ranged bows are unequipped while waiting for ammo. All armed residents take compatible arrows regardless of settlement stock targets, zero-ammo storage checks retry within 5s, and successful restocks invalidate the stock census so Caretaker production can replenish the target. Mixed remains bow-then-blade.");
    }

    /// <summary>
    /// Only the plugin-wide switch; the restock patches use this alone and so ignore the
    /// StrictRangedWeaponMode setting.
    /// </summary>
    private static bool PluginActive => Plugin.Enabled != null && Plugin.Enabled.Value;
    private static bool Active => PluginActive && _enabled != null && _enabled.Value;

    /// <summary>
    /// Skips the original entirely; when no usable bow exists the result is null, so the resident
    /// gets no weapon rather than a melee one.
    /// </summary>
    private static bool FindWeaponPrefix(object __instance, ref ItemDrop.ItemData? __result)
    {
        if (!Active || !StrictRanged(__instance)) return true;
        __result = BestUsableBow(__instance);
        return false;
    }

    /// <summary>
    /// __0 is the item being scored. Non-bow weapon types score 0 so automatic gearing never
    /// fetches them, while non-weapon items fall through to the original scoring.
    /// </summary>
    private static bool GearUpgradeValuePrefix(object __instance, ItemDrop.ItemData __0, ref float __result)
    {
        ItemDrop.ItemData item = __0;
        if (!Active || !StrictRanged(__instance) || item == null) return true;
        try
        {
            // The reflected helpers here are invoked with a null target, so they are static on the
            // controller.
            if ((bool)_isWeaponTypeMethod!.Invoke(null, new object[] { item }) && !IsBow(item))
            {
                __result = 0f;
                return false;
            }
        }
        catch (Exception e)
        {
            // On failure the original method runs, so the item keeps its normal score.
            _log?.LogWarning($"[RANGED-MODE] Could not filter one automatic gear candidate: {e.Message}");
        }
        return true;
    }

    /// <summary>
    /// Reports the melee draw as failed without running it, which is what keeps a cornered Ranged
    /// resident from drawing a blade.
    /// </summary>
    private static bool TryDrawMeleePrefix(object __instance, ref bool __result)
    {
        if (!Active || !StrictRanged(__instance)) return true;
        __result = false;
        return false;
    }

    private static void SyncEquipmentPostfix(object __instance)
    {
        // Runs after the original sync, overriding whatever it equipped.
        if (!Active || !StrictRanged(__instance)) return;
        try
        {
            Humanoid? body = _bodyField!.GetValue(__instance) as Humanoid;
            Inventory? inv = _inventoryField!.GetValue(__instance) as Inventory;
            // Leaves equipment alone mid-attack so a running attack is not cut off.
            if (body == null || inv == null || body.InAttack()) return;

            ItemDrop.ItemData? equipped = body.GetCurrentWeapon();
            if (equipped != null && !IsBow(equipped)) body.UnequipItem(equipped, false);

            ItemDrop.ItemData? bow = BestUsableBow(__instance);
            if (bow == null)
            {
                // Do not keep a whiffing empty drawn bow, but do not leave a
                // stale tool drawn either. Melee remains sheathed for ammo
                // waiting: Ranged residents do not fall back to swords.
                if (equipped != null && IsBow(equipped)) body.UnequipItem(equipped, false);
                return;
            }
            // Equips only when not already equipped, avoiding a redundant equip each sync.
            if (!body.IsItemEquiped(bow)) body.EquipItem(bow, false);
        }
        catch (Exception e)
        {
            _log?.LogWarning($"[RANGED-MODE] Could not enforce bow-only equipment once: {e.Message}");
        }
    }

    private static void TryRestockAmmoPrefix(object __instance, out int __state)
    {
        // -1 marks "no baseline", so the postfix cannot mistake a missing count for zero; the out
        // parameter must be set on every path.
        __state = -1;
        if (!PluginActive || __instance == null || !ArmedRole(__instance)) return;
        try
        {
            // Uses the intact-bow rule rather than IsUsableWeapon, matching how the postfix
            // chooses its bow, so both counts refer to the same weapon.
            ItemDrop.ItemData? weapon = BestIntactBow(_inventoryField!.GetValue(__instance) as Inventory);
            if (weapon != null) __state = AmmoCount(__instance, weapon);
        }
        catch { }
    }

    private static void TryRestockAmmoPostfix(object __instance, bool __result, int __state)
    {
        if (!PluginActive || __instance == null || !ArmedRole(__instance)) return;
        try
        {
            Inventory? inv = _inventoryField!.GetValue(__instance) as Inventory;
            if (inv == null) return;
            ItemDrop.ItemData? weapon = BestIntactBow(inv);
            if (weapon == null) return;

            int after = AmmoCount(__instance, weapon);
            // Example: 0 arrows before and 20 after counts as a gain, so the census is refreshed
            // and nothing else happens; a baseline of -1 never qualifies.
            if (__state >= 0 && after > __state)
            {
                // Make the new stock visible to the settlement stock census
                // right away.
                try { _stockInvalidateMethod?.Invoke(null, new[] { __instance }); }
                catch { }
                return;
            }
            // Nothing more to do when the original reported success or any ammo remains.
            if (__result || after > 0) return;

            // If ammo is merely inaccessible, keep retrying within five
            // seconds.
            float current = Convert.ToSingle(_nextAmmoRestockField!.GetValue(__instance));
            float retry = Time.time + 5f;
            if (current > retry) _nextAmmoRestockField.SetValue(__instance, retry);

            // Sheathe the empty bow so the strict Ranged resident waits for
            // ammo.
            Humanoid? body = _bodyField!.GetValue(__instance) as Humanoid;
            // The retry shortening applies to all armed roles, but sheathing the empty bow is
            // limited to strict Ranged residents.
            if (Active && StrictRanged(__instance) && body != null && !body.InAttack())
            {
                ItemDrop.ItemData? equipped = body.GetCurrentWeapon();
                if (equipped != null && IsBow(equipped)) body.UnequipItem(equipped, false);
            }
        }
        catch (Exception e)
        {
            _log?.LogWarning($"[RANGED-MODE] Could not finish one empty-ammo restock check: {e.Message}");
        }
    }

    /// <summary>
    /// Any failure yields 0, which the restock postfix treats as an empty quiver.
    /// </summary>
    private static int AmmoCount(object controller, ItemDrop.ItemData bow)
    {
        if (controller == null || bow == null || _ammoCountMethod == null) return 0;
        try { return Convert.ToInt32(_ammoCountMethod.Invoke(controller, new object[] { bow })); }
        catch { return 0; }
    }

    /// <summary>
    /// Chooses the bow with the highest total damage among those the controller reports usable; a
    /// missing or non-float damage value scores 0.
    /// </summary>
    private static ItemDrop.ItemData? BestUsableBow(object controller)
    {
        Inventory? inv = _inventoryField!.GetValue(controller) as Inventory;
        if (inv == null) return null;
        ItemDrop.ItemData? best = null;
        float bestScore = float.MinValue;

        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item == null || !IsBow(item)) continue;
            bool usable;
            try { usable = (bool)_isUsableWeaponMethod!.Invoke(controller, new object[] { item }); }
            catch { usable = false; }
            if (!usable) continue;

            float score = 0f;
            try
            {
                object raw = _totalDamageMethod!.Invoke(null, new object[] { item });
                if (raw is float f) score = f;
            }
            catch { }
            // best == null forces the first usable bow in. Scores within 0.001 count as equal and
            // the higher quality wins, e.g. damage 30 at quality 1 loses to 30.0005 at quality 2;
            // an exact tie of both keeps the earlier item.
            if (best == null || score > bestScore || (Math.Abs(score - bestScore) < 0.001f && item.m_quality > best.m_quality))
            {
                best = item;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Picks by highest quality, then highest durability, excluding bows that use durability and
    /// have none left; usability is not consulted here.
    /// </summary>
    private static ItemDrop.ItemData? BestIntactBow(Inventory? inv)
    {
        if (inv == null) return null;
        return inv.GetAllItems()
            .Where(item => item != null && IsBow(item) && item.m_shared != null
                && (!item.m_shared.m_useDurability || item.m_durability > 0f))
            .OrderByDescending(item => item.m_quality)
            .ThenByDescending(item => item.m_durability)
            .FirstOrDefault();
    }

    private static bool IsBow(ItemDrop.ItemData? item)
    {
        if (item == null) return false;
        try { return (bool)_isBowMethod!.Invoke(null, new object[] { item }); }
        catch { return item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow; }
    }

    private static bool StrictRanged(object? controller)
    {
        if (controller == null) return false;
        if (!ArmedRole(controller)) return false;
        try
        {
            object? mode = _weaponModeProperty!.GetValue(controller, null);
            // The mode is compared by its text, so the enum type never has to be referenced; a
            // null mode or any exception means not strict.
            return mode != null && string.Equals(mode.ToString(), "Ranged", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private static bool ArmedRole(object controller)
    {
        // Without a role property every resident counts as armed, and a throwing getter also
        // counts as armed.
        if (_roleProperty == null) return true;
        try
        {
            object? raw = _roleProperty.GetValue(controller, null);
            // A null role becomes an empty string, which matches none of the armed roles.
            string role = raw != null ? raw.ToString() : string.Empty;
            return role == "Guard" || role == "Follower" || role == "Hunter";
        }
        catch { return true; }
    }
}
