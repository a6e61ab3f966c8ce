// Stand-in for Solbero's SceneObjectCache: scene scans for one component type, reused while younger than the age asked for.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Solbero
{
    public static partial class SceneObjectCache
    {
        private static readonly Dictionary<Type, KeyValuePair<float, Object[]>> Scans = new Dictionary<Type, KeyValuePair<float, Object[]>>();

        /// <summary>Every T in the scene, rescanned once the last scan is older than maxAge seconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T[] Get<T>(float maxAge) where T : Object
        {
            if (Scans.TryGetValue(typeof(T), out KeyValuePair<float, Object[]> scan) && Time.time - scan.Key <= maxAge) return (T[])scan.Value;
            T[] found = Object.FindObjectsByType<T>(FindObjectsSortMode.None);
            Scans[typeof(T)] = new KeyValuePair<float, Object[]>(Time.time, found);
            return found;
        }
    }
}
