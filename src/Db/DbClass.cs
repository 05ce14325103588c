/*
 * Wraps SqlClient calls in static helpers that run text or stored-procedure commands and map the
 * results to typed objects through reader extension methods. Most overloads share one lazily
 * created static connection. They open it for each call and close it afterwards, or leave the
 * closing to CommandBehavior.CloseConnection when the reader is closed. The overloads that take a
 * connection and a transaction leave opening, committing and closing to the caller, who can get a
 * separate, already open connection from InitNewCon.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Z.Core.ExtentionMethods;

namespace Z.Core.Db
{
    public class DbClass
    {
        #region Helper Variables
        /// <summary>
        /// Read from application configuration on every access, so a missing entry only surfaces
        /// when a connection is first built.
        /// </summary>
        private static string SqlConnectionString { get { return ConfigurationManager.ConnectionStrings["AdvancedIAP_WinForms_SqlClient"].ConnectionString; } }
        private static SqlConnection _con;
        /// <summary>
        /// Created on first read and reused afterwards; assigning a new value changes the
        /// connection that every later non-transactional helper uses.
        /// </summary>
        public static SqlConnection con
        {
            get
            {
                if (_con == null)
                {
                    _con = new SqlConnection(SqlConnectionString);
                }
                return _con;
            }
            set { _con = value; }
        }

        /// <summary>
        /// Returns a new, already opened connection that is independent of con; the caller owns it
        /// and must close or dispose it.
        /// </summary>
        public static SqlConnection InitNewCon()
        {
            var con = new SqlConnection(SqlConnectionString);
            con.Open();
            return con;
        }
        #endregion

        /// <summary>
        /// A Broken connection cannot be reopened directly, so it is closed first and the next
        /// check reopens it. A connection that is already Open is left as it is.
        /// </summary>
        public static void Open(SqlConnection con)
        {
            if (con.State == ConnectionState.Broken)
            {
                con.Close();
            }
            if (con.State != ConnectionState.Open)
            {
                con.Open();
            }
        }

        public static void Close(SqlConnection con)
        {
            if(con.State == ConnectionState.Open)
            {
                con.Close();
            }
        }

        /// <summary>
        /// Opens the shared connection and maps every row to T. Because of
        /// CommandBehavior.CloseConnection, the connection closes when the reader is closed rather
        /// than in this method.
        /// </summary>
        public static List<T> ExecuteQuery<T>(string cmdText, CommandType commandType, SqlParameter[] Params = null) where T : new()
        {
            var cmd = new SqlCommand(cmdText, con)
            {
                CommandType = commandType
            };
            if (Params != null && Params.Length > 0)
            {
                cmd.Parameters.AddRange(Params);
            }
            Open(con);
            return cmd.ExecuteReader(CommandBehavior.CloseConnection).ToList<T>();
        }

        /// <summary>
        /// Runs inside the caller's transaction, so the command must carry that transaction. The
        /// connection is neither opened nor closed here, and the caller decides when to commit.
        /// </summary>
        public static List<T> ExecuteQuery<T>(SqlConnection TransCon, SqlTransaction transaction, string cmdText, CommandType commandType, SqlParameter[] Params = null) where T : new()
        {
            var cmd = new SqlCommand(cmdText, TransCon)
            {
                CommandType = commandType,
                Transaction = transaction
            };
            if (Params != null && Params.Length > 0)
            {
                cmd.Parameters.AddRange(Params);
            }
            return cmd.ExecuteReader().ToList<T>();
        }

        /// <summary>
        /// On failure the shared connection is closed before the exception is rethrown, so a later
        /// call starts from a closed connection.
        /// </summary>
        public static void ExecuteNonQuery(string cmdText, CommandType commandType, SqlParameter[] Params)
        {
            try
            {
                var cmd = new SqlCommand(cmdText, con)
                {
                    CommandType = commandType
                };
                if (Params != null && Params.Length > 0)
                {
                    cmd.Parameters.AddRange(Params);
                }
                Open(con);
                cmd.ExecuteNonQuery();
                Close(con);
            }
            catch (Exception)
            {
                Close(con);
                throw;
            }
        }

        /// <summary>
        /// Runs under the caller's open connection and transaction without changing the
        /// connection's state.
        /// </summary>
        public static void ExecuteNonQuery(SqlConnection TransCon, SqlTransaction transaction, string cmdText, CommandType commandType, SqlParameter[] Params)
        {
            var cmd = new SqlCommand(cmdText, TransCon)
            {
                CommandType = commandType,
                Transaction = transaction
            };
            if (Params != null && Params.Length > 0)
            {
                cmd.Parameters.AddRange(Params);
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Executes a reader, not a non-query, and maps the result to a single T; the shared
        /// connection closes along with the reader.
        /// </summary>
        public static T ExecuteNonQuery<T>(string cmdText, CommandType commandType, SqlParameter[] Params) where T : new()
        {
            var cmd = new SqlCommand(cmdText, con)
            {
                CommandType = commandType
            };
            if (Params != null && Params.Length > 0)
            {
                cmd.Parameters.AddRange(Params);
            }
            Open(con);
            return cmd.ExecuteReader(CommandBehavior.CloseConnection).ToObject<T>();
        }

        public static T ExecuteNonQuery<T>(SqlConnection TransCon, SqlTransaction transaction, string cmdText, CommandType commandType, SqlParameter[] Params) where T : new()
        {
            var cmd = new SqlCommand(cmdText, TransCon)
            {
                CommandType = commandType,
                Transaction = transaction
            };
            if (Params != null && Params.Length > 0)
            {
                cmd.Parameters.AddRange(Params);
            }
            return cmd.ExecuteReader().ToObject<T>();
        }

        /// <summary>
        /// Returns the first column of the first row through the caller's transaction, leaving the
        /// connection open.
        /// </summary>
        public static object ExecuteScalar(SqlConnection TransCon, SqlTransaction transaction, string cmdText, CommandType commandType, SqlParameter[] Params)
        {
            var cmd = new SqlCommand(cmdText, TransCon)
            {
                CommandType = commandType,
                Transaction = transaction
            };
            if (Params != null && Params.Length > 0)
            {
                cmd.Parameters.AddRange(Params);
            }
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Returns the first column of the first row, or null when no rows come back, then closes
        /// the shared connection.
        /// </summary>
        public static object ExecuteScalar(string cmdText, CommandType commandType, SqlParameter[] Params)
        {
            var cmd = new SqlCommand(cmdText, con)
            {
                CommandType = commandType
            };
            if (Params != null && Params.Length > 0)
            {
                cmd.Parameters.AddRange(Params);
            }
            Open(con);
            var result = cmd.ExecuteScalar();
            Close(con);
            return result;
        }

        /// <summary>
        /// Reads the whole file and sends its text to the shared connection as one command batch.
        /// </summary>
        public static void RunSqlScriptFile(string SqlScriptFilePath)
        {
            FileInfo file = new FileInfo(SqlScriptFilePath);
            using (var reader = file.OpenText())
            {
                ExecuteNonQuery(reader.ReadToEnd(), CommandType.Text, null);
            }
        }

        /// <summary>
        /// Lists the database names on the server by reading sys.databases; any error, such as a
        /// failed connection, yields an empty list instead of an exception.
        /// </summary>
        public static List<DataBaseFields> GetDatabases()
        {
            try
            {
                List<DataBaseFields> list = new List<DataBaseFields>();
                Open(con);
                SqlCommand cmd = new SqlCommand("SELECT name from sys.databases", con);
                SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                while (rdr.Read())
                {
                    list.Add(new DataBaseFields()
                    {
                        Name = rdr[0].ToString(),
                    });
                }
                rdr.Close();
                return list;
            }
            catch (Exception)
            {
                return new List<DataBaseFields>();
            }
        }
        
    }

    /// <summary>
    /// Holds one database name as returned by GetDatabases.
    /// </summary>
    public class DataBaseFields
    {
        public string Name { get; set; }
    }
}
