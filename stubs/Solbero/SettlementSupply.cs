// Stand-in for Solbero's SettlementSupply: the settlement chests a player standing inside a
// Frithstone's area may build and craft from, their item counts, and fetching from them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solbero
{
    public static class SettlementSupply
    {
        private static Frithstone _rememberedStone;
        private static List<Container> _remembered;

        /// <summary>The stone whose area holds the point, or null.</summary>
        public static Frithstone StandingIn(Vector3 point)
        {
            return Frithstone.Instances.FirstOrDefault(s => s != null && s.CoversPoint(point, 0f));
        }

        /// <summary>The chests of the settlement the local player stands in that the player may open;
        /// remembered until Forget.</summary>
        public static IEnumerable<Container> ForLocalPlayer()
        {
            Frithstone stone = Player.m_localPlayer != null ? StandingIn(Player.m_localPlayer.transform.position) : null;
            if (stone == null) return new List<Container>();
            if (_remembered == null || _rememberedStone != stone)
            {
                _rememberedStone = stone;
                _remembered = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .Where(c => stone.CoversPoint(c.transform.position, 0f) && PrivateArea.CheckAccess(c.transform.position, 0f, false)).ToList();
            }
            return _remembered.Where(c => c != null).ToList();
        }

        /// <summary>Drops the remembered chests, so the next question looks again.</summary>
        public static void Forget()
        {
            _remembered = null;
            _rememberedStone = null;
        }

        /// <summary>The item is the named one, at the quality (negative: any) and, if asked, at least
        /// the world level.</summary>
        public static bool Matches(ItemDrop.ItemData item, string sharedName, int quality, bool matchWorldLevel)
        {
            return item != null && item.m_shared.m_name == sharedName && (quality < 0 || item.m_quality == quality)
                   && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);
        }

        /// <summary>How many of the item the settlement chests hold.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Count(string sharedName, int quality, bool matchWorldLevel)
        {
            return ForLocalPlayer().SelectMany(c => c.GetInventory().GetAllItems())
                .Where(i => Matches(i, sharedName, quality, matchWorldLevel)).Sum(i => i.m_stack);
        }

        /// <summary>Moves up to amount of the item from the settlement chests into the player's pack;
        /// returns how many moved.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int FetchIntoPack(Player player, string sharedName, int quality, bool matchWorldLevel, int amount)
        {
            int moved = 0;
            foreach (Container chest in ForLocalPlayer())
            {
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().ToList())
                {
                    if (moved >= amount) return moved;
                    if (!Matches(item, sharedName, quality, matchWorldLevel)) continue;
                    ItemDrop.ItemData part = item.Clone();
                    part.m_stack = Math.Min(amount - moved, item.m_stack);
                    int take = part.m_stack;
                    if (!player.GetInventory().AddItem(part)) return moved;
                    chest.GetInventory().RemoveItem(item, take);
                    moved += take;
                }
            }
            return moved;
        }
    }
}
