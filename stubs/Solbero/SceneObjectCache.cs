// Stand-in for Solbero's SceneObjectCache: per component type, the last scene scan's objects,
// when it was taken (Time.unscaledTime) and whether one was taken at all.
namespace Solbero
{
    public static partial class SceneObjectCache
    {
        public static class Entry<T>
        {
            public static T[] Items = new T[0];
            public static float RefreshedAt;
            public static bool Initialized;
        }
    }
}
