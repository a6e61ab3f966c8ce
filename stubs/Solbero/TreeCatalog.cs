// Stand-in for Solbero's tree catalogue (Solbero.Jobs.TreeCatalog): where saplings may go and how they are made.
namespace Solbero.Jobs
{
    public static partial class TreeCatalog
    {
    }
}
