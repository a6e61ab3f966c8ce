// Stand-in for Solbero's settlement roster: each member's title is kept on the frith's ZDO
// ("inn_roster_title_<player id>"; 0 member, 1 Leader).
using System.Runtime.CompilerServices;

namespace Solbero
{
    public static partial class SettlementRoster
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int TitleOf(ZDO frith, long playerId)
        {
            return frith != null ? frith.GetInt("inn_roster_title_" + playerId, 0) : 0;
        }
    }
}
