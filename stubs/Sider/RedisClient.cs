// Stand-in for the Sider Redis client, which no package registry here serves: only the members
// the business code calls, handing each command on to a real Redis server through StackExchange.Redis.
using System;
using System.Collections.Concurrent;
using System.Linq;
using StackExchange.Redis;

namespace Sider
{
    public class RedisClient
    {
        private static readonly ConcurrentDictionary<string, ConnectionMultiplexer> connections =
            new ConcurrentDictionary<string, ConnectionMultiplexer>();

        private readonly ConnectionMultiplexer connection;
        private IDatabase database;

        /// <param name="address">host:port of the Redis server</param>
        public RedisClient(string address)
        {
            connection = connections.GetOrAdd(address, a => ConnectionMultiplexer.Connect(a));
            database = connection.GetDatabase(0);
        }

        public void Select(int db)
        {
            database = connection.GetDatabase(db);
        }

        /// <summary>Adds value to the set; false when it was already there.</summary>
        public bool SAdd(string key, string value)
        {
            return database.SetAdd(key, value);
        }

        public string[] SMembers(string key)
        {
            return database.SetMembers(key).Select(v => (string)v).ToArray();
        }

        public string[] SInter(params string[] keys)
        {
            return database.SetCombine(SetOperation.Intersect, keys.Select(k => (RedisKey)k).ToArray())
                .Select(v => (string)v).ToArray();
        }
    }
}
