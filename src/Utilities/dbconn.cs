/*
 * Runs SQL against the AuthConn connection string and opens a new connection for each call. Each
 * operation comes in two overloads. The one taking four optional strings ignores them and forwards
 * with no parameters, while the params MySqlParameter[] overload does the work. Errors are written
 * through cmnfunctions.LogForAudit to a daily /ErrorLog/dbconn file together with the query text.
 * Every operation except GetDataReader then returns "", 0 or an empty table. GetDataReader
 * rethrows.
 */
using MySql.Data.MySqlClient;
using System;
using System.Configuration;
using System.Data;

namespace ems.utilities.Functions
{
    /// <summary>
    /// Runs SQL on the AuthConn connection string; statements name the shop's database themselves.
    /// Failures are written to the audit log and answered with an empty result.
    /// </summary>
    public class dbconn
    {
        /// <summary>
        /// Used only by LogError. The lock inside LogForAudit is static, so log appends from
        /// separate dbconn instances are still serialized.
        /// </summary>
        cmnfunctions objcmnfunctions = new cmnfunctions();

        public string GetConnectionString()
        {
            // When AuthConn is absent from config, the indexer gives null and this throws.
            // GetDataReader calls it outside its try, so there the exception reaches the caller
            // unlogged.
            return ConfigurationManager.ConnectionStrings["AuthConn"].ConnectionString;
        }

        /// <summary>Returns the reader unread; closing it closes its connection.</summary>
        public MySqlDataReader GetDataReader(string query, string user_gid = null, string module_reference = null, string module_name = null, string log = null)
        {
            // user_gid, module_reference, module_name and log are accepted and dropped.
            return GetDataReader(query, new MySqlParameter[0]);
        }

        /// <summary>The same, the query's values given as parameters (@name).</summary>
        public MySqlDataReader GetDataReader(string query, params MySqlParameter[] parameters)
        {
            // Not wrapped in using, because the returned reader keeps it open.
            // CommandBehavior.CloseConnection ties the two together, so the caller must close or
            // dispose the reader to release the connection.
            MySqlConnection connection = new MySqlConnection(GetConnectionString());
            try
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.AddRange(parameters);
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                // No reader owns the connection yet, so it is closed here before the exception
                // goes on to the caller.
                connection.Close();
                LogError("GetDataReader", query, ex);
                throw;
            }
        }

        public string GetExecuteScalar(string query, string user_gid = null, string module_reference = null, string module_name = null, string log = null)
        {
            return GetExecuteScalar(query, new MySqlParameter[0]);
        }

        public string GetExecuteScalar(string query, params MySqlParameter[] parameters)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(GetConnectionString()))
                {
                    connection.Open();
                    MySqlCommand command = new MySqlCommand(query, connection);
                    command.Parameters.AddRange(parameters);
                    object value = command.ExecuteScalar();
                    // No row (null) and SQL NULL (DBNull) both become "". A lookup that finds
                    // nothing therefore gives the same "" as a failed query.
                    return value == null || value == DBNull.Value ? "" : value.ToString();
                }
            }
            catch (Exception ex)
            {
                LogError("GetExecuteScalar", query, ex);
                return "";
            }
        }

        /// <summary>1 when the statement ran, 0 when it failed.</summary>
        public int ExecuteNonQuerySQL(string query, string user_gid = null, string module_reference = null, string module_name = null, string log = null)
        {
            return ExecuteNonQuerySQL(query, new MySqlParameter[0]);
        }

        public int ExecuteNonQuerySQL(string query, params MySqlParameter[] parameters)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(GetConnectionString()))
                {
                    connection.Open();
                    MySqlCommand command = new MySqlCommand(query, connection);
                    command.Parameters.AddRange(parameters);
                    command.ExecuteNonQuery();
                    // Reports success, not a row count. An update matching zero rows still returns
                    // 1.
                    return 1;
                }
            }
            catch (Exception ex)
            {
                LogError("ExecuteNonQuerySQL", query, ex);
                return 0;
            }
        }

        /// <summary>The number of rows the statement matched, 0 when it failed.</summary>
        public int ExecuteNonQuerySQLForgot(string query, string user_gid = null, string module_reference = null, string module_name = null, string log = null)
        {
            return ExecuteNonQuerySQLForgot(query, new MySqlParameter[0]);
        }

        public int ExecuteNonQuerySQLForgot(string query, params MySqlParameter[] parameters)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(GetConnectionString()))
                {
                    connection.Open();
                    MySqlCommand command = new MySqlCommand(query, connection);
                    command.Parameters.AddRange(parameters);
                    // Example: an update touching 3 rows gives 3. A failure gives 0, the same as
                    // matching no rows.
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogError("ExecuteNonQuerySQLForgot", query, ex);
                return 0;
            }
        }

        public DataTable GetDataTable(string query, string user_gid = null, string module_reference = null, string module_name = null, string log = null)
        {
            return GetDataTable(query, new MySqlParameter[0]);
        }

        public DataTable GetDataTable(string query, params MySqlParameter[] parameters)
        {
            DataTable table = new DataTable();
            try
            {
                using (MySqlConnection connection = new MySqlConnection(GetConnectionString()))
                {
                    // Fill opens and closes the connection itself, which is why no Open call
                    // appears.
                    MySqlCommand command = new MySqlCommand(query, connection);
                    command.Parameters.AddRange(parameters);
                    new MySqlDataAdapter(command).Fill(table);
                }
            }
            catch (Exception ex)
            {
                LogError("GetDataTable", query, ex);
            }
            // Never null. After a failure the caller gets a table with no rows.
            return table;
        }

        private void LogError(string method, string query, Exception ex)
        {
            // Example line:
            // "*******Date*****<time>*****GetDataTable*****<message>*****Query****<sql>". Each day
            // gets its own file.
            objcmnfunctions.LogForAudit("*******Date*****" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "*****" + method + "*****" + ex.Message + "*****Query****" + query, "/ErrorLog/dbconn/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
        }
    }
}
