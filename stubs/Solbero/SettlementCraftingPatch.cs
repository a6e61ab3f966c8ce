// Stand-in for Solbero's SettlementCraftingPatch: Solbero's own policy for letting a player's
// crafting draw on settlement supply.
namespace Solbero
{
    public static class SettlementCraftingPatch
    {
        /// <summary>True while Solbero itself is counting a pack together with settlement supply.</summary>
        public static bool Asking { get; private set; }

        /// <summary>The local player crafts with settlement supply while standing in a settlement.</summary>
        public static bool Wanted(Player player)
        {
            return player != null && player == Player.m_localPlayer && SettlementSupply.StandingIn(player.transform.position) != null;
        }
    }
}
