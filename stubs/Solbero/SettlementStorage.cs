// Stand-in for Solbero's settlement storage rules: which chests residents may use.
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public static partial class SettlementStorage
    {
        /// <summary>A player has the chest open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InUse(Container storage)
        {
            return storage != null && storage.IsInUse();
        }

        /// <summary>The settler may use the chest: it is not open and not behind a ward it lacks access to.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsManaged(SettlerController settler, Container storage)
        {
            if (settler == null || storage == null || InUse(storage)) return false;
            return PrivateArea.CheckAccess(storage.transform.position, 0f, false);
        }
    }
}
