// Stand-in for Solbero's SceneObjectCache: scene scans for one component type, reused while younger than the age asked for.
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Solbero
{
    public static partial class SceneObjectCache
    {
        /// <summary>Every T in the scene, rescanned once the last scan (Entry&lt;T&gt;) is older than maxAge seconds.</summary>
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
