/*
 * A thin MySQL access layer. DBInit proves the credentials by opening one connection and only then
 * keeps the connection string. Every later query or statement opens and disposes its own
 * connection. Errors never propagate: they are logged with the SQL text and reported as an empty
 * DataSet or -1. Calls made before a successful DBInit use an empty connection string.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// MySQL/MariaDB 数据库访问基础类
    /// </summary>
    public class DBBase
    {
        string _connStr = "";

        /// <summary>
        /// 打开一次测试连接并保存连接字符串，失败时返回false，错误信息在err中
        /// </summary>
        public bool DBInit(string db, string usr, string pswd, string ip, ref string err)
        {
            try
            {
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder
                {
                    Server = ip,
                    Database = db,
                    UserID = usr,
                    Password = pswd,
                    CharacterSet = "utf8mb4"
                };
                using (MySqlConnection conn = new MySqlConnection(builder.ConnectionString))
                {
                    conn.Open();
                }
                // Saved only after the test connection opens, so a failed DBInit keeps the
                // previous string.
                _connStr = builder.ConnectionString;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // err is written only on failure; on success the caller's value is left as it was.
                err = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// 查询，出错时返回没有表的DataSet
        /// </summary>
        public DataSet GetDataSet(CommandType cmdType, string cmdText, MySqlParameter[] pars)
        {
            try
            {
                DataSet ds = new DataSet();
                using (MySqlConnection conn = new MySqlConnection(_connStr))
                using (MySqlDataAdapter adapter = new MySqlDataAdapter(CreateCommand(conn, cmdType, cmdText, pars)))
                {
                    // Fill opens and closes the connection itself, so no explicit Open is needed
                    // here.
                    adapter.Fill(ds);
                }
                return ds;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + " SQL:" + cmdText);
                // The returned set has no tables, so callers must check Tables.Count before
                // reading Tables[0].
                return new DataSet();
            }
        }
        /// <summary>
        /// 执行语句，返回影响的行数，出错时返回-1
        /// </summary>
        public int ExecuteNonQuery(CommandType cmdType, string cmdText, MySqlParameter[] pars)
        {
            try
            {
                using (MySqlConnection conn = new MySqlConnection(_connStr))
                {
                    conn.Open();
                    return CreateCommand(conn, cmdType, cmdText, pars).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + " SQL:" + cmdText);
                return -1;
            }
        }
        MySqlCommand CreateCommand(MySqlConnection conn, CommandType cmdType, string cmdText, MySqlParameter[] pars)
        {
            MySqlCommand cmd = new MySqlCommand(cmdText, conn) { CommandType = cmdType };
            if (pars != null)
            {
                // A null array means the command runs with no parameters.
                cmd.Parameters.AddRange(pars);
            }
            return cmd;
        }
    }
}
