using System;
using System.Data;
using System.Data.SqlClient;
using MedicalManage.Common.Configs;

namespace MedicalManage.Interface.DAL.JGDQ
{
    /// <summary>
    /// Connections, commands and parameters on the SQL Server of the settings.
    /// </summary>
    public class DBClient
    {
        public static IDbConnection GetDBConnection()
        {
            return new SqlConnection(ServiceConfigHelper.ConnectionString);
        }

        public static IDbCommand GetDBCommand(IDbConnection conn)
        {
            return conn.CreateCommand();
        }

        public static IDbCommand GetDBCommand(IDbConnection conn, IDbTransaction tran)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tran;
            return cmd;
        }

        /// <summary>
        /// A null value is sent as DBNull.
        /// </summary>
        public static IDbDataParameter GetDBParameter(string name, object value)
        {
            return new SqlParameter(name, value ?? DBNull.Value);
        }
    }
}

namespace MedicalManage.Interface.DAL.GALNOVIK
{
    public class DBClient : MedicalManage.Interface.DAL.JGDQ.DBClient
    {
    }
}
