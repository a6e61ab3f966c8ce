// Stand-in for Solbero's network request check: a request naming a player is accepted only from
// the peer that owns that player's character.
using System.Linq;

namespace Solbero
{
    public static partial class NetworkRequest
    {
        public static bool AuthenticatePlayer(long sender, long playerId, string action)
        {
            if (playerId == 0L) return false;
            return Player.GetAllPlayers().Any(p => p != null && p.GetPlayerID() == playerId &&
                p.GetComponent<ZNetView>() is ZNetView view && view.IsValid() && view.GetZDO().GetOwner() == sender);
        }
    }
}
