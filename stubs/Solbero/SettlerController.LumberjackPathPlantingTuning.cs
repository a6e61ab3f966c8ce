// Stand-in for Solbero's SettlerController owner: the player whose settlement the settler belongs to.
namespace Solbero
{
    public partial class SettlerController
    {
        public long OwnerId { get; set; }
    }
}
