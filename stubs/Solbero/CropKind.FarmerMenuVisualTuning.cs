// Stand-in for Solbero's CropKind: what the farm panel shows of a crop.
using System.Collections.Generic;

namespace Solbero
{
    public partial class CropKind
    {
        /// <summary>The item prefab planted.</summary>
        public string SeedPrefab;
        /// <summary>The catalogue's display name (a localization token), if any.</summary>
        public string Label;
        /// <summary>The item prefabs a harvest yields.</summary>
        public List<string> DropPrefabs = new List<string>();
        /// <summary>A wild plant that regrows where it was picked.</summary>
        public bool RegrowsWild;
    }
}
