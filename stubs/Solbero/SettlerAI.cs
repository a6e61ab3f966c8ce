// Stand-in for Solbero's settler AI: the vanilla BaseAI subclass that walks each settler.
// Each module's members stand in their own file (SettlerAI.<Module>.cs).
namespace Solbero
{
    public partial class SettlerAI : MonsterAI
    {
    }
}
