// Stand-in for Solbero's CropKind: the pickable prefabs of a ripe crop.
using System.Collections.Generic;

namespace Solbero
{
    public partial class CropKind
    {
        /// <summary>Prefab names of the pickables this crop grows into when ripe.</summary>
        public HashSet<string> RipeForms = new HashSet<string>();
    }
}
