/*
 * Stand-in for part of the game engine's API (not the real engine): translated strings (Lang, filled
 * by the stand-in game from each domain's lang/en.json through Lang.Load), the main thread's id, a few
 * global constants, the app side, and the per-side object cache helper.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        // Keyed "domain:key"; several games in one process (tests) share the same entries until a boot clears them.
        static readonly ConcurrentDictionary<string, string> entries = new();

        /* Adds one domain's entries; a key without a domain gets this one. */
        public static void Load(string domain, IDictionary<string, string> lang)
        {
            foreach (var e in lang) entries[e.Key.Contains(':') ? e.Key : domain + ":" + e.Key] = e.Value;
        }

        /* Drops every entry; a booting game loads its own. */
        public static void Clear() => entries.Clear();

        /* The translation, or the key itself when there is none. */
        public static string Get(string key, params object[] args) => GetIfExists(key, args) ?? key;

        /* The translation, or null when there is none; a key without a domain means "game:". */
        public static string GetIfExists(string key, params object[] args)
        {
            if (key == null || !entries.TryGetValue(key.Contains(':') ? key : "game:" + key, out var text)) return null;
            return args.Length == 0 ? text : string.Format(text, args);
        }
    }

    public static class RuntimeEnv
    {
        public static int MainThreadId;
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server, Client }

    public static class GlobalConstants
    {
        public const string characterInvClassName = "character";
    }
}

namespace Vintagestory.API.Util
{
    public delegate T CreateCachableObjectDelegate<T>();

    public static class ObjectCacheUtil
    {
        public static T GetOrCreate<T>(ICoreAPI api, string key, CreateCachableObjectDelegate<T> onRequireCreate)
        {
            if (api.ObjectCache.TryGetValue(key, out var cached) && cached is T found) return found;
            T created = onRequireCreate();
            api.ObjectCache[key] = created;
            return created;
        }
    }
}
