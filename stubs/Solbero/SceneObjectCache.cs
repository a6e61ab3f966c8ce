// Stand-in for Solbero's shared scene cache: one array of the live components of each type,
// rescanned from the scene when the caller finds it older than the age it accepts.
using UnityEngine;

namespace Solbero
{
    public static class SceneObjectCache
    {
        public static class Entry<T> where T : Component
        {
            public static T[] Items = new T[0];
            public static float RefreshedAt;
            public static bool Initialized;
        }

        public static T[] Get<T>(float maxAge) where T : Component
        {
            if (!Entry<T>.Initialized || Time.unscaledTime - Entry<T>.RefreshedAt >= maxAge)
            {
                Entry<T>.Items = Object.FindObjectsByType<T>(FindObjectsSortMode.None);
                Entry<T>.RefreshedAt = Time.unscaledTime;
                Entry<T>.Initialized = true;
            }
            return Entry<T>.Items;
        }
    }
}
