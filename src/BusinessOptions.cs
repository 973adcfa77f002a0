/*
 * Finds when a terminal should shut down today, using shutdown configurations in the database.
 * GetTerminalOptions wraps GetShutdownTime with logging. GetShutdownTime loads the configs linked
 * to the terminal plus the default ones, each with today's exception if it has one, and collects
 * the start-up and shutdown times that apply today. Terminal-specific times win. Default times are
 * used only when every loaded row is a default. It returns null when no time applies, the current
 * time when start-up is more than 30 minutes away, and otherwise today's date plus the earliest
 * shutdown time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MedicalManage.Business.Common;
using MedicalManage.Common.Log4Net;
using MedicalManage.Interface.DAL.JGDQ;
using MedicalManage.Model.Core;

namespace MedicalManage.Business.Core
{
    public class BusinessOptions : ServiceBusiness
    {
        public DateTime? GetTerminalOptions(string terminalNo)
        {
            DateTime? shutdownTime = null;

            WriteMethodStartLog();

            WriteLog("GetTerminalOptions$获取终端选项");
            shutdownTime = GetShutdownTime(terminalNo);

            WriteMethodEndLog();

            return shutdownTime;
        }

        private DateTime? GetShutdownTime(string terminalNo)
        {
            DataTable shutdownConfigTable;
            using(var conn = DBClient.GetDBConnection())
            {
                conn.Open();

                using(var cmd = DBClient.GetDBCommand(conn))
                {
                    // A null terminal number becomes an empty string, so it matches no real
                    // terminal and mostly only default configs come back.
                    cmd.Parameters.Add(DBClient.GetDBParameter("@terminalNo", terminalNo ?? string.Empty));
                    // Only today's exceptions are joined, so an exception on another day adds no row
                    // that would fall to the weekday check.
                    cmd.Parameters.Add(DBClient.GetDBParameter("@today", DateTime.Today));
                    // A default config linked to several terminals comes back once per link; the
                    // copies repeat the same times, so Max and Min below are unchanged.
                    cmd.CommandText = @"select c.*,e.type,e.date
                        from shutdownconfigs c
                        left join shutdownconfigexceptions e on c.id = e.shutdownconfigid and e.date = @today
                        left join shutdownconfigterminalrelations r on c.id = r.shutdownconfigid
                        where r.terminalid = @terminalNo or c.isdefault = 1";

                    RaltariaLogger.Info("操作Sql：" + cmd.CommandText);
                    shutdownConfigTable = new DataTable();
                    using (var adapter = new SqlDataAdapter((SqlCommand)cmd))
                    {
                        adapter.Fill(shutdownConfigTable);
                    }
                }
            }

            if (shutdownConfigTable.Rows.Count == 0)
            {
                RaltariaLogger.Info("没有关机配置数据。");
                return null;
            }

            var now = DateTime.Now;
            // The weekday name, such as "Monday", picks the column of that name in each row, which
            // says whether the config applies on that day.
            var todayDayOfWeek = now.DayOfWeek.ToString();

            // Stays true only while every row is a default; one terminal-specific row makes the
            // default times ignored.
            var shutdownConfigTableIsdefault = true;
            List<TimeSpan> startupTimes = new List<TimeSpan>(),
                shutdownTimes = new List<TimeSpan>(),
                lockStartupTimes = new List<TimeSpan>(),
                lockShutdownTimes = new List<TimeSpan>();
            var day = now.Date;
            foreach (DataRow row in shutdownConfigTable.Rows)
            {
                var isdefault = bool.Parse(row["isdefault"].ToString());
                if (isdefault == false)
                {
                    shutdownConfigTableIsdefault = false;
                }

                // Times are parsed from their text form, for example "07:30:00" gives 7 h 30 min.
                var startupTime = TimeSpan.Parse(row["startuptime"].ToString());
                var shutdownTime = TimeSpan.Parse(row["shutdowntime"].ToString());

                if (row["date"] != DBNull.Value && DateTime.Parse(row["date"].ToString()) == day) // 今天有关机例外
                {
                    var shutdownConfigExceptionType = (ShutdownConfigExceptionType)row["type"];
                    switch (shutdownConfigExceptionType)
                    {
                        // A Disable exception drops the config for today even if its weekday flag
                        // is set; continue skips the weekday check.
                        case ShutdownConfigExceptionType.Disable:
                            continue;
                        // A SpecialTime exception applies the config's own times today, even when
                        // its weekday flag is off.
                        case ShutdownConfigExceptionType.SpecialTime:
                            if (isdefault)
                            {
                                startupTimes.Add(startupTime);
                                shutdownTimes.Add(shutdownTime);
                            }
                            else
                            {
                                lockStartupTimes.Add(startupTime);
                                lockShutdownTimes.Add(shutdownTime);
                            }
                            break;
                        // Any other exception type fails the whole call.
                        default:
                            throw new NotSupportedException();
                    }
                }
                else if (row[todayDayOfWeek].Equals(true)) // 今天需要关机
                {
                    if (isdefault)
                    {
                        startupTimes.Add(startupTime);
                        shutdownTimes.Add(shutdownTime);
                    }
                    else
                    {
                        lockStartupTimes.Add(startupTime);
                        lockShutdownTimes.Add(shutdownTime);
                    }
                }
            }

            // If terminal rows exist but all are disabled today, the lists stay empty and null is
            // returned; the default times are not used.
            if (shutdownConfigTableIsdefault) // 如果全部都是默认的
            {
                lockStartupTimes = startupTimes;
                lockShutdownTimes = shutdownTimes;
            }

            if (lockShutdownTimes.Count == 0) // 无关机配置
            {
                return null;
            }
            else
            {
                // Times are added in pairs, so both lists are non-empty here. With several
                // configs, the latest start-up and the earliest shutdown win.
                TimeSpan latestStartupTime = lockStartupTimes.Max(),
                    earliestShutdownTime = lockShutdownTimes.Min();

                // At 06:00 with start-up at 07:00 the gap is 60 minutes, so the current time is
                // returned. At 06:45 the gap is 15 minutes, and once start-up has passed it is
                // negative. In both of those cases the result is today plus the earliest shutdown,
                // such as 22:00.
                if ((latestStartupTime - now.TimeOfDay).TotalMinutes > 30)
                {
                    return now;
                }
                else
                {
                    return day.Add(earliestShutdownTime);
                }
            }
        }
    }
}
