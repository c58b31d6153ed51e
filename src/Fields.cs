/*
 * Looks up fields and methods by name through reflection and caches each FieldInfo or MethodInfo
 * under its (type, name) pair, so repeated Get, Set and Call do the lookup only once. A field that
 * can't be found throws MissingFieldException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace CalneNia
{
    internal static class Fields
    {
        private static readonly Dictionary<(Type, string), FieldInfo> cache =
            new Dictionary<(Type, string), FieldInfo>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods =
            new Dictionary<(Type, string), MethodInfo>();

        public static FieldInfo Find(Type type, string name)
        {
            var key = (type, name);
            // A failed field lookup is never cached, so every later call searches again and throws
            // again.
            if (!cache.TryGetValue(key, out var field))
                if ((field = AccessTools.Field(type, name)) == null) throw new MissingFieldException(type.FullName + "." + name);
                else cache[key] = field;
            return field;
        }
        /// <summary>
        /// The cache key uses the runtime type from obj.GetType(), so each subclass gets its own
        /// entry.
        /// </summary>
        public static T Get<T>(object obj, string name) { return (T)Find(obj.GetType(), name).GetValue(obj); }
        public static void Set(object obj, string name, object value) { Find(obj.GetType(), name).SetValue(obj, value); }
        public static object Call(object obj, string name, params object[] args)
        {
            var key = (obj.GetType(), name);
            // The method is matched by name alone, with no argument types, and the result is
            // cached as found.
            if (!methods.TryGetValue(key, out var method)) methods[key] = method = AccessTools.Method(obj.GetType(), name);
            return method.Invoke(obj, args);
        }
    }
}
