// Stand-in for Solbero's lumberjack job (Solbero.Jobs.LumberjackJob): one per lumberjack settler.
namespace Solbero.Jobs
{
    public partial class LumberjackJob
    {
    }
}
