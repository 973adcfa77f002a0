using System;
using System.Runtime.Caching;

namespace MedicalManage.Common.Runtime
{
    /// <summary>
    /// The process-wide runtime cache.
    /// </summary>
    public static class RunTimeCacheHelp
    {
        public static object getCache(string key)
        {
            return MemoryCache.Default.Get(key);
        }

        /// <summary>
        /// Stores obj without expiry; a null obj leaves the key empty.
        /// </summary>
        public static void insertCache(string key, object obj)
        {
            insertCache(key, obj, ObjectCache.InfiniteAbsoluteExpiration);
        }

        public static void insertCache(string key, object obj, DateTimeOffset absoluteExpiration)
        {
            if (obj == null)
            {
                removeCache(key);
                return;
            }
            MemoryCache.Default.Set(key, obj, absoluteExpiration);
        }

        public static void removeCache(string key)
        {
            MemoryCache.Default.Remove(key);
        }
    }
}
