// Stand-in for Solbero's lumberjack job: the rest between trees, which HotpathAuditTuning times.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class LumberjackJob
    {
        /// <summary>Stands still and shows the resting status.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rest(SettlerController settler)
        {
            settler._moveTarget = null;
            settler.SetStatus("$inn_doing_resting");
        }
    }
}
