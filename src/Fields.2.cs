/*
 * Looks up fields and methods by name through Harmony's AccessTools and caches each lookup per
 * runtime type and name, so Get, Set and Call pay for reflection once per pair. Lookups use the
 * object's runtime type, not a declared type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace CalneNia
{
    internal static class Fields
    {
        private static readonly Dictionary<(Type, string), FieldInfo> cache = new Dictionary<(Type, string), FieldInfo>();

        public static FieldInfo Find(Type type, string name)
        {
            // A missing field throws MissingFieldException naming the type and field, and nothing
            // is cached for it, so a later call looks it up again.
            if (!cache.TryGetValue((type, name), out FieldInfo f))
            {
                cache[(type, name)] = f = AccessTools.Field(type, name)
                    ?? throw new MissingFieldException(type.FullName + "." + name);
            }
            return f;
        }

        public static T Get<T>(object obj, string name) => (T)Find(obj.GetType(), name).GetValue(obj);
        public static void Set(object obj, string name, object value) => Find(obj.GetType(), name).SetValue(obj, value);

        // Cached like Find.
        private static readonly Dictionary<(Type, string), MethodInfo> methods =
            new Dictionary<(Type, string), MethodInfo>();

        public static object Call(object obj, string name, params object[] args)
        {
            var key = (obj.GetType(), name);
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                methods[key] = m = AccessTools.Method(obj.GetType(), name);
            }
            return m.Invoke(obj, args);
        }
    }
}
