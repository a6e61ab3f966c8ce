// Stand-in for Solbero's InnConfig: the radius of a settlement's work grounds around a home.
using BepInEx.Configuration;

namespace Solbero
{
    public static partial class InnConfig
    {
        public static ConfigEntry<float> WorkRadius;
    }
}
