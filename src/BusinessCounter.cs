/*
 * Adds one to a counter stored by name in the Counter table and writes one CounterRecord row for
 * that call, then returns the new count. Count reads the counter row, creates it at 1 or raises it
 * by one, and writes it back through a data adapter. It then inserts the record with the caller's
 * IP, the API and business outcomes, the new count and the call time. Both writes use one
 * transaction on one connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MedicalManage.Business.Common;
using MedicalManage.Common.Log4Net;
using MedicalManage.Interface.DAL.JGDQ;
using MedicalManage.Model.Core;

namespace MedicalManage.Business.Core
{
    public class BusinessCounter : ServiceBusiness
    {
        public int Count(CountEntity countEntity)
        {
            WriteMethodStartLog();
            // The string form of countEntity.Counter is the key matched against the name column,
            // so every call with the same Counter value shares one row.
            var counterName = countEntity.Counter.ToString();
            WriteLog("Count$计数 输入参数：" + counterName);

            // Taken once, before any database work, so the stored Time is when the call started,
            // not when it committed.
            var now = DateTime.Now;

            Guid counterId;
            int count;
            using(var conn = DBClient.GetDBConnection())
            {
                conn.Open();
                // The read, the update and the record insert share this transaction; if either
                // step throws, nothing is committed. The read's lock hints hold the counter (or,
                // for a new name, its place) until the commit, so calls on one name run in turn.
                var tran = conn.BeginTransaction();

                // 更新计数器操作
                using (var cmd = DBClient.GetDBCommand(conn, tran))
                {
                    cmd.Parameters.Add(DBClient.GetDBParameter("@name", counterName));
                    cmd.CommandText = "select * from Counter with (updlock, holdlock) where name = @name";

                    RaltariaLogger.Info("操作Sql：" + cmd.CommandText);

                    var counterTable = new DataTable();
                    using (var adapter = new SqlDataAdapter((SqlCommand)cmd))
                    {
                        // Fill takes its columns from the result set even when no row matches, so
                        // NewRow below already has the id, name and count columns.
                        adapter.Fill(counterTable);

                        DataRow counterRow;
                        // With no row, this is the first call for the name: the new row starts at
                        // 1 and is added to the table, so Update inserts it. With one row, a
                        // stored 41 becomes 42, and Update writes it back as an update.
                        if (counterTable.Rows.Count == 0)
                        {
                            counterRow = counterTable.NewRow();
                            counterRow["id"] = Guid.NewGuid();
                            counterRow["name"] = counterName;
                            counterRow["count"] = 1;
                            counterTable.Rows.Add(counterRow);
                        }
                        else if (counterTable.Rows.Count == 1)
                        {
                            counterRow = counterTable.Rows[0];
                            counterRow["count"] = (int)counterRow["count"] + 1;
                        }
                        else
                        {
                            // Two or more rows for one name count as a data error: the transaction
                            // is rolled back and nothing is written.
                            tran.Rollback();
                            var errorMsg = "计数器【" + counterName + "】查询到多条计数记录。";
                            RaltariaLogger.Error(errorMsg);

                            throw new ApplicationException(errorMsg);
                        }

                        // Read before Update so the record below gets the same values; for a new
                        // counter this is the Guid made above.
                        counterId = (Guid)counterRow["id"];
                        count = (int)counterRow["count"];

                        // The builder attaches to the adapter and generates the insert and update
                        // commands from the select text that Update needs.
                        new SqlCommandBuilder(adapter);
                        adapter.Update(counterTable);
                    }
                }

                // 计数记录保存操作
                using (var cmd = DBClient.GetDBCommand(conn, tran))
                {
                    cmd.Parameters.Add(DBClient.GetDBParameter("@Id", Guid.NewGuid()));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@CounterId", counterId));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@Ip", countEntity.Ip));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@ApiIsSuccessed", countEntity.ApiIsSuccessed));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@ApiMessage", string.IsNullOrWhiteSpace(countEntity.ApiMessage) ? (object)DBNull.Value : countEntity.ApiMessage));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@BusinessIsSuccessed", countEntity.BusinessIsSuccessed));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@BusinessMessage", string.IsNullOrWhiteSpace(countEntity.BusinessMessage) ? (object)DBNull.Value : countEntity.BusinessMessage));
                    // The count after this call, so each record shows which number it took.
                    cmd.Parameters.Add(DBClient.GetDBParameter("@Count", count));
                    cmd.Parameters.Add(DBClient.GetDBParameter("@Time", now));
                    cmd.CommandText = @"insert into CounterRecord(Id, CounterId, Ip, ApiIsSuccessed, ApiMessage, BusinessIsSuccessed, BusinessMessage, Count, Time)
                                        values(@Id, @CounterId, @Ip, @ApiIsSuccessed, @ApiMessage, @BusinessIsSuccessed, @BusinessMessage, @Count, @Time)";

                    RaltariaLogger.Info("操作Sql：" + cmd.CommandText);

                    // Exactly one inserted row is expected; any other result also undoes the
                    // counter change, because both writes share the transaction.
                    if(cmd.ExecuteNonQuery() != 1)
                    {
                        tran.Rollback();

                        string errorMsg = "插入CounterRecord数据失败，返回数不为1。";
                        RaltariaLogger.Error(errorMsg);
                        throw new ApplicationException(errorMsg);
                    }
                }

                tran.Commit();
            }

            WriteMethodEndLog();
            // Reached only after the commit, so a returned count is always stored.
            return count;
        }
    }
}
