// Stand-in for Solbero's drawer target: the prefab it holds, and the check that a stack fits it.
namespace Solbero
{
    public static partial class ItemDrawerBridge
    {
        public partial class Target
        {
            /// <summary>The prefab name of what the drawer holds.</summary>
            public string PrefabName { get; set; } = "";

            public bool Matches(string prefabName, int quality)
            {
                return IsValid && prefabName == PrefabName && quality == Quality;
            }
        }
    }
}
