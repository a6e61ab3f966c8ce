// Stand-in for the game's items and crafting (ItemDrop and its ItemData, Inventory, ObjectDB,
// Recipe, Piece, CraftingStation, CookingStation, Smelter, Fireplace, Container,
// InventoryGui, Localization, Game): an Inventory holds ItemData stacks in a grid of
// width x height slots. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14 }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_armor;
            public float m_blockPower;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public int m_toolTier;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Sprite[] m_icons = new Sprite[0];
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2Int m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[m_variant % m_shared.m_icons.Length] : null; }
        public float GetArmor() { return m_shared.m_armor; }
        public float GetBaseBlockPower() { return m_shared.m_blockPower; }
        /// <summary>
        /// Every type except Material, Consumable and Misc counts in this stub, so a Trophy, Fish
        /// or None item is equipable here. The game uses a list of equipable types that leaves
        /// these out.
        /// </summary>
        public bool IsEquipable()
        {
            return m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Misc;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    /// <summary>Raised after every change.</summary>
    public Action m_onChanged;

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public string GetName() { return m_name; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so stacks of every world level are counted; the
    /// game's CountItems uses it to match item world levels.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    }

    private int FreeStackSpace(ItemDrop.ItemData item)
    {
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality)
                room += Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FreeStackSpace(item) >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left <= 0) break;
            if (i == item || i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality) continue;
            int add = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            if (add <= 0) continue;
            i.m_stack += add;
            left -= add;
        }
        if (left > 0)
        {
            item.m_stack = left;
            // The stack is placed at the slot numbered by the item count rather than in the first
            // free slot the game searches for. With a width of 8 and 9 stacks already held, the
            // new stack goes to (9 % 8, 9 / 8) = (1, 1).
            item.m_gridPos = new Vector2Int(m_inventory.Count % m_width, m_inventory.Count / m_width);
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        amount = Math.Min(item.m_stack, amount);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// worldLevelBased is ignored in this stub, so every matching stack is taken from in list
    /// order.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !CanAddItem(item)) return;
        fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        AddItem(item);
    }

    protected void Changed() { m_onChanged?.Invoke(); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i != null && i.name == name); }
    public GameObject GetItemPrefab(int hash) { return m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash); }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    /// <summary>Who placed it (0: the world made it).</summary>
    public long m_creator;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_recover = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public long GetCreator()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong("creator", m_creator) : m_creator;
    }

    public bool IsPlacedByPlayer() { return GetCreator() != 0L; }

    /// <summary>Records who placed the piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, string creatorName)
    {
        m_creator = uid;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set("creator", uid);
        zdo.Set("creatorName", creatorName ?? "");
    }

    /// <summary>Drops the recoverable building resources where the piece stands (as it is torn down).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || req.m_recover <= 0) continue;
            ItemDrop drop = Instantiate(req.m_resItem);
            drop.transform.position = transform.position;
            drop.m_itemData.m_stack = req.m_amount;
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public bool m_upgrader;
    public EffectList m_craftItemEffects = new EffectList();
    public int m_level = 1;

    private void Awake() { m_allStations.Add(this); }
    private void OnDestroy() { m_allStations.Remove(this); }

    public int GetLevel() { return m_level; }
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    /// <summary>What is on the station, by item name.</summary>
    public readonly List<string> m_cooking = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_name; }

    /// <summary>Puts the first raw item the user carries on the station; false if none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        foreach (ItemConversion c in m_conversion)
        {
            string name = c.m_from != null ? c.m_from.m_itemData.m_shared.m_name : null;
            if (name == null || user.GetInventory().CountItems(name) <= 0) continue;
            user.GetInventory().RemoveItem(name, 1);
            m_cooking.Add(name);
            return true;
        }
        return false;
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}

public class Smelter : MonoBehaviour
{
    public string m_name = "";
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public class Fireplace : MonoBehaviour
{
    public string m_name = "";
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public float m_maxFuel = 10f;
    public ItemDrop m_fuelItem;
    public float m_fuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_name; }

    /// <summary>Adds one fuel item the user carries; false if none or full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || m_fuelItem == null || m_fuel + 1f > m_maxFuel) return false;
        string name = m_fuelItem.m_itemData.m_shared.m_name;
        if (user.GetInventory().CountItems(name) <= 0) return false;
        user.GetInventory().RemoveItem(name, 1);
        m_fuel += 1f;
        return true;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 4;
    private Inventory m_inventory;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() { return m_inventory; }

    public bool IsInUse()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null && zdo.GetInt(ZDOVars.s_inUse) == 1;
    }

    public void SetInUse(bool inUse) { m_nview?.GetZDO()?.Set(ZDOVars.s_inUse, inUse ? 1 : 0); }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    /// <summary>Whether the inventory window is open; the host or a test sets it.</summary>
    public bool m_visible;

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    private void Awake() { instance = this; }

    /// <summary>Crafts the selected recipe once if the player holds what it needs.</summary>
    private void DoCrafting(Player player)
    {
        // This stub crafts at quality 1 using the player's items alone and plays no effect; the
        // game's DoCrafting also handles upgrades, quality levels and the crafting station.
        Recipe recipe = m_craftRecipe;
        if (recipe == null || player == null) return;
        if (!player.HaveRequirements(recipe, false, 1)) return;
        player.ConsumeResources(recipe.m_resources, 1);
        ItemDrop.ItemData made = recipe.m_item.m_itemData.Clone();
        made.m_stack = recipe.m_amount;
        player.GetInventory().AddItem(made);
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>Words a host has translated, by key without the '$'.</summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) { m_translations[key] = value; }

    /// <summary>A translated word gives its translation; other text, an untranslated
    /// "$item_wood" among it, is kept.</summary>
    public string Localize(string text)
    {
        // Only a text that is one whole "$key" is translated here. The game's Localize also
        // replaces $ words inside longer text.
        if (string.IsNullOrEmpty(text) || text[0] != '$') return text;
        return m_translations.TryGetValue(text.Substring(1), out string word) ? word : text;
    }
}

public static class Game
{
    public static int m_worldLevel;
}
