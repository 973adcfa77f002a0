/*
 * Keeps a per-product list of module names in table SSMModules. It can list the names still marked
 * Available = 0, and it can add newly reported names with Available = 0. Both paths read through
 * QueryModules, which opens a connection of its own for each call. UpdateTerminalModules then
 * opens a second connection for its inserts.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace MedicalManage.Interface.DAL.GALNOVIK
{
    /// <summary>
    /// The desktop modules of each product (table SSMModules); a stored module is unavailable
    /// until it is marked available.
    /// </summary>
    public class SSMProvider
    {
        public List<string> QueryUnAvailableModules(string productName)
        {
            return QueryModules(productName, "select ModuleName from SSMModules where ProductName = @ProductName and Available = 0");
        }

        /// <summary>
        /// Stores the product's modules that are not stored yet, as not available.
        /// </summary>
        public void UpdateTerminalModules(string productName, List<string> modules)
        {
            // These are the names already stored for the product, whatever their availability, so
            // existing rows are never changed or reset.
            var stored = QueryModules(productName, "select ModuleName from SSMModules where ProductName = @ProductName");
            using (var conn = DBClient.GetDBConnection())
            {
                conn.Open();
                // modules must not be null. An empty list inserts nothing.
                foreach (string module in modules)
                {
                    if (stored.Contains(module))
                    {
                        continue;
                    }
                    using (var cmd = DBClient.GetDBCommand(conn))
                    {
                        cmd.Parameters.Add(DBClient.GetDBParameter("@ProductName", productName));
                        cmd.Parameters.Add(DBClient.GetDBParameter("@ModuleName", module));
                        cmd.CommandText = "insert into SSMModules(ProductName, ModuleName, Available) values(@ProductName, @ModuleName, 0)";
                        cmd.ExecuteNonQuery();
                    }
                    // Adding each inserted name stops a name repeated in modules from being
                    // inserted twice, so ["a","a"] gives one row.
                    stored.Add(module);
                }
            }
        }

        private List<string> QueryModules(string productName, string sql)
        {
            var modules = new List<string>();
            using (var conn = DBClient.GetDBConnection())
            {
                conn.Open();
                using (var cmd = DBClient.GetDBCommand(conn))
                {
                    cmd.Parameters.Add(DBClient.GetDBParameter("@ProductName", productName));
                    cmd.CommandText = sql;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            modules.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return modules;
        }
    }
}
