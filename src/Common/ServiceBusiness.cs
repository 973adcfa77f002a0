/*
 * Gives derived business classes shared helpers: start and end log lines tagged with the runtime
 * type and calling member, message and exception logging through RaltariaLogger, JSON through
 * MelvoBexJsonHelper, and a Redis client on a chosen database.
 */
using System;
using System.Runtime.CompilerServices;
using MedicalManage.Common.Configs;
using MedicalManage.Common.Log4Net;
using MedicalManage.Common.Serialize.Json;
using Sider;

namespace MedicalManage.Business.Common
{
    /// <summary>
    /// Base of the business classes: logging, JSON and the Redis client.
    /// </summary>
    public abstract class ServiceBusiness
    {
        protected void WriteMethodStartLog([CallerMemberName] string methodName = "")
        {
            // CallerMemberName supplies the caller's name and GetType gives the subclass, so a
            // call from Save in an OrderBusiness logs OrderBusiness.Save plus the marker.
            RaltariaLogger.Info(GetType().Name + "." + methodName + " 开始");
        }

        protected void WriteMethodEndLog([CallerMemberName] string methodName = "")
        {
            RaltariaLogger.Info(GetType().Name + "." + methodName + " 结束");
        }

        protected void WriteLog(string message)
        {
            RaltariaLogger.Info(message);
        }

        protected void WriteError(Exception exception)
        {
            RaltariaLogger.Error(exception.ToString());
        }

        protected string Serialize<T>(T obj)
        {
            return MelvoBexJsonHelper.Serialize(obj);
        }

        protected string ToJson(object obj)
        {
            return MelvoBexJsonHelper.Serialize(obj);
        }

        /// <summary>
        /// A client on the Redis server of the settings, with database db selected.
        /// </summary>
        protected RedisClient GetRedisClient(int db)
        {
            var client = new RedisClient(ServiceConfigHelper.RedisAddress);
            // The client starts on database 0, so Select must run before any command.
            client.Select(db);
            return client;
        }
    }
}
