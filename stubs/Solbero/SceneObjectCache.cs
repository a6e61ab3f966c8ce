// Stand-in for Solbero's SceneObjectCache: per component type, the last scene scan's objects,
// when it was taken (Time.unscaledTime) and whether one was taken at all; Get reuses a scan
// while it is younger than the age the caller accepts.
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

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

        /// <summary>Every T in the scene, rescanned once the last scan is older than maxAge seconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T[] Get<T>(float maxAge) where T : Object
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
