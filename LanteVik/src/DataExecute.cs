/*
 * Runs database commands for the service against SQLite or MySQL. NetCMDExecute handles JSON
 * commands received over the network. It takes the engine from the command's own DataBase field
 * and the connection string from the shared config, and runs one of five named operations. It
 * returns JSON text, or character code 8 followed by "Error:" and the helper's message. The other
 * four methods serve local callers: they take a MySqlCommand, choose the engine from the config,
 * and convert the command for SQLite when needed.
 */
using System;
using System.Data;
using System.Data.SQLite;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace LanteVik
{
    public class DataExecute
    {
        public string NetCMDExecute(string jsonStr)
        {
            // Stays "error" when parsing or execution throws, or when CommandType matches none of
            // the five names.
            string resultStr = "error";
            try
            {
                FenrerexNetSqlCommand cmd = JsonConvert.DeserializeObject(jsonStr, typeof(FenrerexNetSqlCommand)) as FenrerexNetSqlCommand;

                // The test is case-insensitive here, so "SQLite" or "SQLITE" both select SQLite;
                // any other value goes to MySQL. A null DataBase throws and leaves "error".
                if (cmd.DataBase.ToLower() == "sqlite")
                {
                    SQLiteHelper sqlite = new SQLiteHelper();
                    sqlite.CurrUser = cmd.CurrUser;
                    sqlite.ConnStr = ServiceConfig._BackUPConfig.DBConnStr;

                    SQLiteCommand sqliteCommand = sqlite.FenrerexNetSqlCommandToSQLiteCommand(cmd);
                    if (cmd.CommandType == "ExecuteDataSet")
                    {
                        DataSet ds = sqlite.ExecuteDataSet(sqlite.ConnStr, sqliteCommand);

                        for (int i = 0; i < ds.Tables.Count; i++)
                        {
                            // An empty table that has columns gets one added row. Its first column
                            // holds a fixed date string when that column is DateTime and a fixed
                            // numeric string otherwise; all other columns stay null.
                            if (ds.Tables[i].Rows.Count == 0 && ds.Tables[i].Columns.Count > 0)
                            {
                                DataRow dr = ds.Tables[i].NewRow();

                                if (ds.Tables[i].Columns[0].DataType == typeof(DateTime))
                                {
                                    dr[0] = "1111-11-11 00:00:00";
                                }
                                else
                                {
                                    dr[0] = "-284435005";
                                }
                                ds.Tables[i].Rows.Add(dr);
                            }
                        }

                        resultStr = JsonConvert.SerializeObject(ds);
                    }
                    else if (cmd.CommandType == "ExecuteNonQuery")
                    {
                        string result = sqlite.ExecuteNonQuery(sqlite.ConnStr, sqliteCommand).ToString();

                        // The count becomes a string and is then serialized, so the reply is a
                        // quoted JSON string: 3 affected rows give "\"3\"".
                        resultStr = JsonConvert.SerializeObject(result);

                    }
                    else if (cmd.CommandType == "ExecuteScalar")
                    {
                        string result = sqlite.ExecuteScalar(sqlite.ConnStr, sqliteCommand).ToString();

                        resultStr = JsonConvert.SerializeObject(result);
                    }
                    else if (cmd.CommandType == "NewCreateDataString")
                    {
                        string result = sqlite.NewCreateDataString(sqlite.ConnStr, sqliteCommand);

                        resultStr = JsonConvert.SerializeObject(result);
                    }
                    else if (cmd.CommandType == "SysExecuteNonQuery")
                    {
                        string result = sqlite.SysExecuteNonQuery(sqlite.ConnStr, sqliteCommand).ToString();

                        resultStr = JsonConvert.SerializeObject(result);
                    }
                    // A message reported by the helper replaces any result already built.
                    if (sqlite.ErrorMsg != string.Empty)
                    {
                        resultStr = "" + (char)8 + "Error:" + sqlite.ErrorMsg;
                    }
                }
                else
                {
                    MySqlDBHelper mysql = new MySqlDBHelper();
                    mysql.CurrUser = cmd.CurrUser;
                    mysql.ConnStr = ServiceConfig._BackUPConfig.DBConnStr;

                    // Same dispatch as the SQLite branch, but the MySQL helper takes the command
                    // without conversion.
                    MySqlCommand mysqlCommand = mysql.FenrerexNetSqlCommandToMySqlCommand(cmd);
                    if (cmd.CommandType == "ExecuteDataSet")
                    {
                        DataSet ds = mysql.ExecuteDataSet(mysql.ConnStr, mysqlCommand);

                        for (int i = 0; i < ds.Tables.Count; i++)
                        {
                            if (ds.Tables[i].Rows.Count == 0 && ds.Tables[i].Columns.Count > 0)
                            {
                                DataRow dr = ds.Tables[i].NewRow();

                                if (ds.Tables[i].Columns[0].DataType == typeof(DateTime))
                                {
                                    dr[0] = "1111-11-11 00:00:00";
                                }
                                else
                                {
                                    dr[0] = "-284435005";
                                }
                                ds.Tables[i].Rows.Add(dr);
                            }
                        }

                        resultStr = JsonConvert.SerializeObject(ds);
                    }
                    else if (cmd.CommandType == "ExecuteNonQuery")
                    {
                        resultStr = JsonConvert.SerializeObject(mysql.ExecuteNonQuery(mysql.ConnStr, mysqlCommand).ToString());

                    }
                    else if (cmd.CommandType == "ExecuteScalar")
                    {
                        resultStr = JsonConvert.SerializeObject(mysql.ExecuteScalar(mysql.ConnStr, mysqlCommand).ToString());
                    }
                    else if (cmd.CommandType == "NewCreateDataString")
                    {
                        resultStr = JsonConvert.SerializeObject(mysql.NewCreateDataString(mysql.ConnStr, mysqlCommand));
                    }
                    else if (cmd.CommandType == "SysExecuteNonQuery")
                    {
                        resultStr = JsonConvert.SerializeObject(mysql.SysExecuteNonQuery(mysql.ConnStr, mysqlCommand).ToString());
                    }

                    if (mysql.ErrorMsg != string.Empty)
                    {
                        resultStr = "" + (char)8 + "Error:" + mysql.ErrorMsg;
                    }
                }
            }
            catch
            { }

            return resultStr;
        }

        public string NewCreateDataString(MySqlCommand cmd)
        {
            // Unlike NetCMDExecute, this test is exact and case-sensitive: only "sqlite" selects
            // SQLite.
            if (ServiceConfig._BackUPConfig.DataBase == "sqlite")
            {
                // One helper instance converts the command and a new one executes it, so no helper
                // state carries between the two steps.
                SQLiteCommand sqliteCommand = new SQLiteHelper().MySqlCommandToSQLiteCommand(cmd);
                return new SQLiteHelper().NewCreateDataString(ServiceConfig._BackUPConfig.DBConnStr, sqliteCommand);
            }
            else
                return new MySqlDBHelper().NewCreateDataString(ServiceConfig._BackUPConfig.DBConnStr, cmd);
        }

        public int SysExecuteNonQuery(MySqlCommand cmd)
        {
            if (ServiceConfig._BackUPConfig.DataBase == "sqlite")
            {
                SQLiteCommand sqliteCommand = new SQLiteHelper().MySqlCommandToSQLiteCommand(cmd);
                return new SQLiteHelper().SysExecuteNonQuery(ServiceConfig._BackUPConfig.DBConnStr, sqliteCommand);
            }
            else
                return new MySqlDBHelper().SysExecuteNonQuery(ServiceConfig._BackUPConfig.DBConnStr, cmd);
        }

        /// <summary>
        /// Used by the service heartbeat; returns the helper's count.
        /// </summary>
        public int ExecuteNonQuery(MySqlCommand cmd)
        {
            if (ServiceConfig._BackUPConfig.DataBase == "sqlite")
            {
                SQLiteCommand sqliteCommand = new SQLiteHelper().MySqlCommandToSQLiteCommand(cmd);
                return new SQLiteHelper().ExecuteNonQuery(ServiceConfig._BackUPConfig.DBConnStr, sqliteCommand);
            }
            else
                return new MySqlDBHelper().ExecuteNonQuery(ServiceConfig._BackUPConfig.DBConnStr, cmd);
        }

        /// <summary>
        /// The DataSet is returned as the helper builds it; empty tables get no placeholder row
        /// here.
        /// </summary>
        public DataSet ExecuteDataSet(MySqlCommand cmd)
        {
            if (ServiceConfig._BackUPConfig.DataBase == "sqlite")
            {
                SQLiteCommand sqliteCommand = new SQLiteHelper().MySqlCommandToSQLiteCommand(cmd);
                return new SQLiteHelper().ExecuteDataSet(ServiceConfig._BackUPConfig.DBConnStr, sqliteCommand);
            }
            else
                return new MySqlDBHelper().ExecuteDataSet(ServiceConfig._BackUPConfig.DBConnStr, cmd);
        }
    }
}
