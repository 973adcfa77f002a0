/*
 * Stores finished workflow runs in a database and records business starts in Redis sets so
 * businesses can be ranked by use at a terminal. SaveResult writes one result row and all its
 * track rows in one transaction. BeginBusiness adds the business name to a set of known names and
 * adds the info id to three per-day sets, keyed by business, terminal and workflow. FindUsage
 * reads that same layout back: for each known name it intersects the per-day business and terminal
 * sets over a window of days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using MedicalManage.Model.Core;
using MedicalManage.Interface.DAL.GALNOVIK;
using MedicalManage.Common.Log4Net;
using Sider;
using MedicalManage.Business.Common;

namespace MedicalManage.Business.Core
{
    public class BusinessWorkflow : ServiceBusiness
    {
        /// <summary>
        /// Both Redis methods use this database index and these key parts, giving keys such as
        /// "ca:&lt;yyyyMMdd&gt;:b:&lt;business name&gt;", so FindUsage only sees what BeginBusiness
        /// wrote.
        /// </summary>
        private const Int32 RedisIndex = 0;
        private const String Separator = ":";
        private const String BusinessEnumKey = "be";
        private const String CreateActionKey = "ca";
        private const String BusinessKey = "b";
        private const String TerminalKey = "t";
        private const String WorkflowKey = "w";

        public void SaveResult(WorkflowResult result)
        {
            this.WriteMethodStartLog();

            this.WriteLog("SaveResult$查询问题 输入参数：" + this.Serialize<WorkflowResult>(result));

            using (var conn = DBClient.GetDBConnection())
            {
                conn.Open();
                // The result insert and every track insert share this transaction, so a failure
                // leaves none of them stored.
                var trans = conn.BeginTransaction();

                using (var cmd = DBClient.GetDBCommand(conn, trans))
                {
                    cmd.Parameters.Add(DBClient.GetDBParameter("@Id", result.Id));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@WorkflowName", result.WorkflowName));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@IsEnd", result.IsEnd));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@BeginTime", result.BeginTime));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@EndTime", result.EndTime));
                    
                    cmd.CommandText = @"insert into WorkflowResults(Id, WorkflowName, IsEnd, BeginTime, EndTime)
                                        values(@Id, @WorkflowName, @IsEnd, @BeginTime, @EndTime)";
                    RaltariaLogger.Info("操作Sql：" + cmd.CommandText);
                    
                    // Exactly one row must be inserted; any other count rolls back and throws
                    // before any track is written.
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        trans.Rollback();
                        String msg = "插入Result数据失败，返回数不为1。";
                        RaltariaLogger.Error(msg);
                        throw new ApplicationException(msg);
                    }
                }

                // Tracks are inserted one by one in the same transaction, so a failed track also
                // undoes the result row.
                foreach (WorkflowTrack track in result.Tracks)
                {
                    using (var cmd = DBClient.GetDBCommand(conn, trans))
                    {
                        cmd.Parameters.Add(DBClient.GetDBParameter("@Id", track.Id));
                        cmd.Parameters.Add(DBClient.GetDBParameter("@ResultId", track.ResultId));
                        cmd.Parameters.Add(DBClient.GetDBParameter("@HandleMode", track.HandleMode));
                        cmd.Parameters.Add(DBClient.GetDBParameter("@Path", track.Path));
                        cmd.Parameters.Add(DBClient.GetDBParameter("@Time", track.Time));
                        
                        cmd.CommandText = @"insert into WorkflowTracks(Id, ResultId, HandleMode, Path, Time)
                                        values(@Id, @ResultId, @HandleMode, @Path, @Time)";
                        RaltariaLogger.Info("操作Sql：" + cmd.CommandText);
                        
                        if (cmd.ExecuteNonQuery() != 1)
                        {
                            trans.Rollback();
                            String msg = "插入Track数据失败，返回数不为1。";
                            RaltariaLogger.Error(msg);
                            throw new ApplicationException(msg);
                        }
                    }
                }

                // Commit runs only after every track has inserted exactly one row.
                trans.Commit();
            }

            this.WriteMethodEndLog();
        }

        public void BeginBusiness(BeginBusinessArguments arguments)
        {
            this.WriteMethodStartLog();

            this.WriteLog("BeginBusiness$开启业务 输入参数：" + this.Serialize<BeginBusinessArguments>(arguments));

            BeginBusinessInformation info = new BeginBusinessInformation(arguments);
            // The day comes from info.Time rather than the current clock, so a start is filed
            // under the day it reports.
            var dateString = info.Time.ToString("yyyyMMdd");
            var client = this.GetRedisClient(RedisIndex);
            var isSuccess = false;

            // The return value is ignored, so a business name that is already known does not count
            // as a failure.
            client.SAdd(BusinessEnumKey, info.BusinessName);

            // SAdd is true only when the member is new, and && stops at the first false, so
            // beginning the same id twice on one day throws and skips the remaining sets.
            if (client.SAdd(CreateActionKey + Separator + dateString + Separator + BusinessKey + Separator + info.BusinessName, info.Id)
                && client.SAdd(CreateActionKey + Separator + dateString + Separator + TerminalKey + Separator + info.TerminalId, info.Id)
                && client.SAdd(CreateActionKey + Separator + dateString + Separator + WorkflowKey + Separator + info.WorkflowId, info.Id))
            {
                isSuccess = true;
            }

            if (!isSuccess)
            {
                var exce = new ApplicationException("BeginBusiness写入失败。");
                this.WriteError(exce);
                throw exce;
            }

            this.WriteMethodEndLog();
        }

        public String[] FindUsage(FindUsageArguments arguments)
        {
            var client = this.GetRedisClient(RedisIndex);
            // With no Days given, the window is the last 30 days.
            var days = arguments.Days ?? 30;
            var businessKeys = client.SMembers(BusinessEnumKey);
            Dictionary<String, Int32> usages = new Dictionary<String, Int32>();
            foreach (var key in businessKeys)
            {
                Int32 length = 0;
                // Index 0 is today: with days = 3 the loop reads today, yesterday and the day
                // before, by local time.
                for (Int32 index = 0; index < days; index++)
                {
                    var dateString = DateTime.Now.AddDays(-index).ToString("yyyyMMdd");
                    // The intersection holds the ids that started this business at this terminal
                    // on that day.
                    var ids = client.SInter(CreateActionKey + Separator + dateString + Separator + BusinessKey + Separator + key,
                        CreateActionKey + Separator + dateString + Separator + TerminalKey + Separator + arguments.TerminalId);
                    length += ids.Length;
                }
                // Names come from a set, so each key is added only once.
                usages.Add(key, length);
            }

            // Sorting is ascending, so the least-used business comes first: counts A=5 and B=2
            // give [B, A].
            return usages.OrderBy(r => r.Value).Select(r => r.Key).ToArray();
        }
    }
}
