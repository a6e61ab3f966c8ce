// Stand-in for the optional mod Better Organisation (assembly ChestCategories, plug-in GUID
// com.chestcategories.valheim): per-chest rules (categories, item lists, priority), item
// categories, favourites and the editor window, with only the members GalmeRex binds.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ChestCategories.Categories;

namespace ChestCategories
{
    [BepInPlugin("com.chestcategories.valheim", "Better Organisation", "1.0.0")]
    public class ChestCategoriesPlugin : BaseUnityPlugin
    {
        private void Awake() { Logger.LogInfo("Better Organisation stand-in loaded."); }
    }
}

namespace ChestCategories.Categories
{
    public class CategoryGroup
    {
        public CategoryGroup(string id) { Id = id; }

        public string Id { get; }
    }

    public class Category
    {
        public Category(string id, CategoryGroup group, params string[] itemNames)
        {
            Id = id;
            Group = group;
            ItemNames = new HashSet<string>(itemNames, StringComparer.Ordinal);
        }

        public string Id { get; }
        public CategoryGroup Group { get; }
        /// <summary>Shared names of the items in this category.</summary>
        public HashSet<string> ItemNames { get; }
    }

    public static class CategoryService
    {
        public static readonly List<Category> All = new List<Category>();

        public static Category GetCategory(ItemDrop.ItemData item)
        {
            return item == null ? null : All.FirstOrDefault(c => c.ItemNames.Contains(item.m_shared.m_name));
        }
    }
}

namespace ChestCategories.Chests
{
    /// <summary>One chest's storage rules.</summary>
    public class ChestConfig
    {
        public List<string> Links { get; } = new List<string>();
        public List<string> IncludeItems { get; } = new List<string>();
        public List<string> ExcludeItems { get; } = new List<string>();
        public bool AcceptsEverything { get; set; }
        public bool AcceptsStash { get; set; } = true;
        public int Priority { get; set; } = 5;
        public bool HasLinks { get { return Links.Count > 0; } }

        public bool IsLinked(Category category) { return category != null && Links.Contains(category.Id); }
        public bool IsLinked(CategoryGroup group) { return group != null && Links.Contains(group.Id); }

        public string Serialize()
        {
            return string.Join(",", Links) + "|" + string.Join(",", IncludeItems) + "|" + string.Join(",", ExcludeItems) +
                "|" + AcceptsEverything + "|" + AcceptsStash + "|" + Priority;
        }
    }

    /// <summary>The rules of each chest that has any.</summary>
    public static class ChestConfigStore
    {
        private static readonly Dictionary<Container, ChestConfig> Configs = new Dictionary<Container, ChestConfig>();

        public static ChestConfig Get(Container chest)
        {
            return chest != null && Configs.TryGetValue(chest, out ChestConfig config) ? config : null;
        }

        public static void Put(Container chest, ChestConfig config)
        {
            if (config == null) Configs.Remove(chest);
            else Configs[chest] = config;
        }
    }
}

namespace ChestCategories.Features
{
    /// <summary>Stacks the player marked favourite carry the "ChestCategories_Favorite" key; the
    /// mark counts while the item's name is still in the player's favourite list.</summary>
    public static class ItemFavorites
    {
        public const string Key = "ChestCategories_Favorite";
        public static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);

        public static bool IsFavorite(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData.ContainsKey(Key) && Names.Contains(item.m_shared.m_name);
        }
    }
}

namespace ChestCategories.UI
{
    public class ModGui
    {
        public readonly List<int> Shown = new List<int>();

        public void Show(Container chest, int tab) { Shown.Add(tab); }
    }

    /// <summary>Better Organisation's window: the storage-rules editor for one chest.</summary>
    public class ModUi
    {
        public static ModUi Instance { get; set; } = new ModUi();

        public ModGui Gui { get; } = new ModGui();
        public Container EditorChest { get; private set; }

        public void ToggleEditor(Container chest) { EditorChest = EditorChest == chest ? null : chest; }
    }
}
