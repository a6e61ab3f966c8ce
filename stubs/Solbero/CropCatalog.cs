// Stand-in for Solbero's CropCatalog: the crops known to the game, registered by whoever loads
// them (here a host or test). Each module's members are in CropCatalog.<Module>.cs.
using System.Collections.Generic;

namespace Solbero
{
    public partial class CropCatalog
    {
        /// <summary>The registered crops, in load order.</summary>
        public static readonly List<CropKind> Crops = new List<CropKind>();

        public static IEnumerable<CropKind> All() { return Crops; }
    }
}
