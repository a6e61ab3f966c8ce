// Stand-in for Solbero's lumberjack work tick: sweeps up wood and seeds lying near the settler.
using System;
using System.Runtime.CompilerServices;

namespace Solbero.Jobs
{
    public partial class LumberjackJob
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(SettlerController settler)
        {
            settler.CollectNearbyWood();
            settler.CollectNearbyWhere(d => d.m_itemData.m_shared.m_name.IndexOf("seed", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
