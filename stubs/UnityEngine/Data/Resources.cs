// Engine stand-in (Unity): Resources — ScriptableObjects from Resources/<path>.json beside the program; no art ships.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> Cache = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object
        {
            // Only ScriptableObjects load here, from JSON files beside the program, and other
            // types give null, while Unity loads any asset kind from Resources folders.
            if (string.IsNullOrEmpty(path) || !typeof(ScriptableObject).IsAssignableFrom(typeof(T))) return null;
            lock (Cache)
            {
                if (Cache.TryGetValue((path, typeof(T)), out var cached) && cached != null) return (T)cached;
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('/', Path.DirectorySeparatorChar) + ".json");
                if (!File.Exists(file)) return null;
                var so = ScriptableObject.CreateInstance(typeof(T));
                if (so == null) return null;
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                so.name = Path.GetFileName(path);
                Cache[(path, typeof(T))] = so;
                return (T)(Object)so;
            }
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T).IsAbstract || typeof(T).GetConstructor(Type.EmptyTypes) == null) return null;
            var o = (T)Activator.CreateInstance(typeof(T));
            o.name = path;
            return o;
        }
    }
}
