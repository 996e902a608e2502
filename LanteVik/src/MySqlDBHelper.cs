/*
 * Runs MySQL commands for the application. Each public method opens its own connection from the
 * given connection string and sets it up through PrepareCommand. Most failures are recorded in
 * ErrorMsg rather than thrown; an empty connection string, and a failed open outside
 * ExecuteDataSet, still throw. Write paths run in a ReadCommitted transaction that is committed on
 * success and rolled back on error. ExecuteNonQuery also prepends a SystemConfig stamp and turns
 * key errors into Chinese user messages. ExecuteDataSet can split a dated query into 30-day
 * windows or run several deserialized statements. No method here resets ErrorMsg, so it keeps the
 * last failure.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Linq;
using Newtonsoft.Json;

namespace LanteVik
{
    public class MySqlDBHelper
    {

        #region MySqlDBHelper

        /// <summary>
        /// A subquery spliced into SQL text, so the stamp takes the database server's clock rather
        /// than the client's.
        /// </summary>
        private string NowSQLStr = " (select now()) ";

        public string ConnStr = string.Empty;
        public string CurrUser = string.Empty;
        /// <summary>
        /// Holds the text of the last failure from any method; a later successful call leaves it
        /// unchanged.
        /// </summary>
        public string ErrorMsg = string.Empty;

        /// <summary>
        /// Index-aligned with SItemArray; both hold 24 entries, pairing a table name with its
        /// display label.
        /// </summary>
        private string[] STableArray ={ 
            "AllType","BJGoods","Baojiadan","Guest","GuestType","Guest_Type","History","LogDetail","LogMain","Permission",
            "PurchaseGoods","PurchaseOrder","RecordsOfGOP","Role_Permission","Roles","SGMaterial","SGMaterial_Type","SHGoods",
            "Songhuodan","SystemConfig", "UserCurrData", "User_Guest","User_Role","Users"
        };

        private string[] SItemArray ={ 
            "物料类别","报价产品","报价单","客户","客户类别","客户分类","History","LogDetail","LogMain","权限",
            "PurchaseGoods","PurchaseOrder","产品打包纪录","用户组权限","用户组","物料","物料分类","SHGoods",
            "Songhuodan","SystemConfig", "UserCurrData", "用户跟单客户", "用户组用户","用户"
        };

        private string DateTimeFormatStr = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Copies only CommandText and each parameter name/value pair; the command type, timeout
        /// and connection keep MySqlCommand defaults.
        /// </summary>
        public MySqlCommand FenrerexNetSqlCommandToMySqlCommand(FenrerexNetSqlCommand cmd)
        {
            MySqlCommand aMySqlCmd = new MySqlCommand();
            aMySqlCmd.CommandText = cmd.CommandText;
            for (int j = 0; j < cmd.Parameters.Length; j++)
            {
                FenrerexNetSqlCommandParameters apm = cmd.Parameters[j];
                aMySqlCmd.Parameters.AddWithValue(apm.ParameterName, apm.Value);
            }

            return aMySqlCmd;
        }

        /// <summary>
        /// Returns the scalar as text: an empty string for no row, SQL NULL (DBNull prints empty)
        /// or a failed statement, so only ErrorMsg tells these apart.
        /// </summary>
        public string NewCreateDataString(string connectionString, MySqlCommand cmd)
        {
            object obj = string.Empty;

            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                MySqlTransaction trans = null;
                // Called outside the try, so a connection that cannot be opened propagates as an
                // exception, after PrepareCommand has set ErrorMsg.
                PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText);
                try
                {
                    obj = cmd.ExecuteScalar();
                      
                    trans.Commit();
                }
                catch (Exception ex)
                {
                     
                        trans.Rollback(); 
                        ErrorMsg = ex.Message;  
                }
           

            }

            if (obj == null)
            {
                return string.Empty;
            }
            else
            {
                return obj.ToString();
            }
        }

        #region sysExecuteNonQuery

        /// <summary>
        /// Like ExecuteNonQuery, but with no SystemConfig stamp and no table lookup; it returns the
        /// raw affected-row count.
        /// </summary>
        public int SysExecuteNonQuery(string connectionString, MySqlCommand cmd)
        {
            int obj = 0;

            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                MySqlTransaction trans = null;
                PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText);
                try
                {
                    obj = cmd.ExecuteNonQuery();
                         
                 
                    trans.Commit();
                }
                catch (Exception ex)
                { 
                        trans.Rollback();
                  
                    
                    #region 报错检查

                    // MySQL reports it as "Duplicate entry '...' for key 'uq_...'".
                    if (ex.Message.ToLower().Contains("uq_") && ex.Message.ToLower().Contains("duplicate entry"))
                    {
                        // Any duplicate on a key whose name holds "uq_" gets this one fixed
                        // message, whatever column clashed.
                        ErrorMsg = "您输入的单号已存在，请更换后重试！";
                    }
                    else
                    {
                        ErrorMsg = ex.Message;
                    }

                        #endregion

                         
                }
             
            }
             
            // Stays 0 when the statement fails, so 0 alone does not tell failure apart from no
            // rows matched.
            return obj;
        }

        #endregion

        #region ExecuteNonQuery

        /// <summary>
        /// Reads the table name from the leading words, prepends the SystemConfig stamp, runs both
        /// in one transaction, and maps key errors to user messages.
        /// </summary>
        public int ExecuteNonQuery(string connectionString, MySqlCommand cmd)
        {
            #region 参数定义

            string tableName = string.Empty;
            string fieldsStr = string.Empty;

            // Splits on spaces only, so "insert into Guest(G_Name)" yields "Guest(G_Name)" as the
            // third word and the table lookup below finds no match. The text must hold at least
            // one word, since cmdSplit[0] is read unconditionally.
            string[] cmdSplit = cmd.CommandText.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            #region 日期与会话信息

            // This is for "insert into T ...", where T is the third word.
            if (cmdSplit[0].ToLower() == "insert")
            {
                if (cmdSplit.Length >= 3)
                {
                    tableName = cmdSplit[2];
                    fieldsStr = cmdSplit[0] + " " + cmdSplit[1] + " " + cmdSplit[2];
                }
            }
            else if (cmdSplit[0].ToLower() == "update")
            {
                // This is for "update T set ...", where T is the second word.
                tableName = cmdSplit[1];

                if (cmdSplit.Length >= 4)
                {
                    if (cmdSplit[3].ToLower().Contains("is_delete"))
                    {
                        fieldsStr = cmdSplit[0] + " " + cmdSplit[1] + " " + cmdSplit[2] + " " + cmdSplit[3];
                    }
                    else
                    {
                        fieldsStr = cmdSplit[0] + " " + cmdSplit[1];
                    }
                }
            }

            // Must follow the parsing above, because afterwards the first words are always "update
            // SystemConfig". The stamp runs first in the same command and transaction, so it rolls
            // back with the caller's statement, e.g. "update SystemConfig set OperationTime=
            // (select now()) ,CurrUser=@CurrUser;delete from Guest ...".
            cmd.CommandText = "update SystemConfig set OperationTime=" + NowSQLStr + ",CurrUser=@CurrUser;" + cmd.CommandText;
            cmd.Parameters.AddWithValue("@CurrUser", CurrUser);

            #endregion

            int obj = 0;

            #endregion

            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                MySqlTransaction trans = null;

                PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText);
                #region Transaction 的执行

                try
                {
                    // The prepended stamp changes every SystemConfig row; those rows are not the
                    // caller's, so they are left out of the count.
                    int stamped = Convert.ToInt32(new MySqlCommand("select count(*) from SystemConfig;", conn, trans).ExecuteScalar());
                    // The count runs on the same connection and transaction before the main
                    // command. Example: 1 SystemConfig row and a caller update touching 3 rows
                    // gives 4 affected, and 4 - 1 = 3 is returned.
                    obj = cmd.ExecuteNonQuery() - stamped;
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // The rollback has its own catch so a failed rollback cannot skip the message
                    // mapping below.
                    try
                    {
                        trans.Rollback();
                    }
                    catch { }

                    #region 报错检查

                    // The three arrays below are index-aligned, 14 entries each: table name,
                    // display label, and the column named in the duplicate-key message.
                    if (ex.Message.ToLower().Contains("duplicate entry") && ex.Message.ToLower().Contains("for key "))
                    {
                        string[] tableArray ={ 
                            "AllType","Baojiadan","Guest","Guest","GuestType","Permission","PurchaseOrder","Roles",
                            "SGMaterial","Songhuodan","Users","Jiagongdan","Fapiao","Zhanghu"
                        };
                        string[] itemArray ={ 
                            "物料类别名称","单号","客户名称","客户代码","客户类别名称","权限名称","单号","用户组名","物料编号","单号","用户工号","单号","申请单号","账户名称"
                        };
                        string[] fieldArray ={ 
                            "AT_Name","BD_NO","G_Name","G_Code","GT_Name","P_Name","PO_NO","R_Name","SM_NO","SD_NO","U_LoginName","JD_NO","F_NO","Z_Name"
                        };

                        string nameStr = string.Empty;
                        for (int i = 0; i < tableArray.Length; i++)
                        {
                            // "Guest" has two unique columns: the entry whose column is in the message is the one.
                            if (tableArray[i].ToLower() == tableName.ToLower() && ex.Message.ToLower().Contains(fieldArray[i].ToLower()))
                            {
                                nameStr = itemArray[i];

                                #region zhuyao

                                // Splitting on commas lets one entry name several columns, and
                                // each column's @parameter value is appended in quotes. Example: a
                                // duplicate G_Name on Guest with @G_Name = "A01" gives the label
                                // followed by "A01" in the message.
                                string[] arrs = fieldArray[i].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                for (int j = 0; j < arrs.Length; j++)
                                {
                                    string par = "@" + arrs[j];
                                    if (cmd.Parameters[par] != null)
                                    {
                                        nameStr += "\"" + cmd.Parameters[par].Value.ToString() + "\"";
                                    }

                                }

                                #endregion

                                break;
                            }

                        }

                        if (nameStr.Contains("单号"))
                        {
                            ErrorMsg = "您输入的" + nameStr + "已存在，请更换后重试！";
                        }
                        else
                        {
                            ErrorMsg = "您输入的" + nameStr + "已存在，请更换后重试！";
                        }
                    }
                    else if (ex.Message.ToLower().Contains("violates foreign key") || ex.Message.ToLower().Contains("cannot delete or update a parent row"))
                    {
                        ErrorMsg = "此数据资料已被其它数据引用，不允许删除！";
                    }
                    else
                    {
                        ErrorMsg = ex.Message;
                    }

                    #endregion
                }

                #endregion
            }

            // Returns the caller's affected rows without the stamped SystemConfig rows; it is 0
            // when the count query or the statement fails.
            return obj;
        }

        #endregion

        #region ExecuteScalar

        /// <summary>
        /// Returns boxed 0 on failure, null when no row comes back, and DBNull for SQL NULL, so
        /// callers must handle all three.
        /// </summary>
        public object ExecuteScalar(string connectionString, MySqlCommand cmd)
        {
            object obj = 0;
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                MySqlTransaction trans = null;

                PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText);
                try
                {
                    obj = cmd.ExecuteScalar();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    ErrorMsg = ex.Message;
                }

            }
            return obj;
        }

        #endregion

        #region ExecuteReader

        /// <summary>
        /// Runs without a transaction or using block. With CommandBehavior.CloseConnection, closing
        /// the returned reader closes the connection, so the caller owns the reader and must
        /// dispose it. On a failed execute it returns null and the connection is disposed here.
        /// </summary>
        public System.Data.Common.DbDataReader ExecuteReader(string connectionString, MySqlCommand cmd)
        {
            System.Data.Common.DbDataReader rd = null;
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            MySqlConnection conn = new MySqlConnection(connectionString);
            MySqlTransaction trans = null;

            PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);

            try
            {
                rd = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);

            }
            catch (Exception objError)
            {
                ErrorMsg = objError.Message;
                conn.Dispose();
            }


            return rd;
        }

        #endregion

        #region ExecuteDataSet

        public System.Data.DataSet ExecuteDataSet(string connectionString, MySqlCommand cmd)
        {
            // A timeout of 0 lets the command wait with no limit, so the long windowed fills below
            // are not cut off.
            cmd.CommandTimeout = 0;

            System.Data.DataSet themydataset = new System.Data.DataSet();
            MySqlConnection conn = new MySqlConnection(connectionString);   
            MySqlTransaction trans = null;


            System.Collections.ArrayList AL = new System.Collections.ArrayList();
            try
            {
                // When the text deserializes into a list of statements, each runs as its own
                // table; a throw or an empty list sends the text down the single-query path.
                AL = FormHelper.Desrialize(AL, cmd.CommandText);
            }
            catch
            {
                AL = new ArrayList();
            }

            #region 报价单专用

            try
            {
                if (AL.Count == 0)
                {
                    System.Data.DataTable dt = new System.Data.DataTable();

                    #region 报价单专用

                    // Date splitting applies only when both parameters are present and each
                    // placeholder appears exactly once in the text.
                    if (cmd.Parameters.Contains("@BDate")
                    && cmd.Parameters.Contains("@EDate")
                    && cmd.CommandText.Contains("@BDate") && cmd.CommandText.Contains("@EDate")
                    && cmd.CommandText.IndexOf("@BDate") == cmd.CommandText.LastIndexOf("@BDate")
                    && cmd.CommandText.IndexOf("@EDate") == cmd.CommandText.LastIndexOf("@EDate"))
                    {
                        string whereString = string.Empty;
                        string selectItems = string.Empty;
                        // whereString is later appended right after "select <dateField>", so it
                        // must carry the from/where part of the query.
                        FormHelper.SQLItemsCreater(ref whereString, ref selectItems, cmd.CommandText);

                        #region SQL语句拆分

                        // Example: "from Baojiadan where BD_Date>=@BDate ..." is cut before the
                        // last @BDate and loses >, < and =. The last space-separated word,
                        // "BD_Date", is kept as the date column.
                        int rightIndex = whereString.LastIndexOf("@BDate");
                        string dateField = whereString.Substring(0, rightIndex).Replace(">", string.Empty).Replace("<", string.Empty).Replace("=", string.Empty).Trim();
                        rightIndex = dateField.LastIndexOf(" ");
                        dateField = dateField.Remove(0, rightIndex).Trim();

                        // The trailing order by is dropped so the probe can append its own
                        // ordering on the date column.
                        rightIndex = whereString.ToLower().LastIndexOf(" order by ");
                        if (rightIndex > 0)
                        {
                            whereString = whereString.Substring(0, rightIndex);
                        }

                        // This handles a condition written as "(BD_Date>=@BDate", which would
                        // otherwise leave "(BD_Date".
                        dateField = dateField.Replace("(", string.Empty);

                        #endregion #region SQL语句拆分

                        // The adapter holds cmd itself, so each Fill below runs with whatever
                        // @BDate/@EDate values are set just before it.
                        MySqlDataAdapter da = new MySqlDataAdapter(cmd);

                        DateTime firstDate = FormHelper.ConvertToDateTime(cmd.Parameters["@BDate"].Value);
                        DateTime lastDate = FormHelper.ConvertToDateTime(cmd.Parameters["@EDate"].Value);
                        // The probe keeps the caller's original parameter values, so it finds the
                        // earliest matching date inside the requested range.
                        MySqlCommand cmdDate = new MySqlCommand(("select " + dateField + " " + whereString + " order by " + dateField + " ASC LIMIT 1;"), conn);
                        for (int i = 0; i < cmd.Parameters.Count; i++)
                        {
                            cmdDate.Parameters.AddWithValue(cmd.Parameters[i].ParameterName, cmd.Parameters[i].Value);
                        }

                        #region 最早日期的查找

                        // cmdDate does not go through PrepareCommand, so the connection is opened
                        // here and closed again; later PrepareCommand calls reopen it.
                        conn.Open();
                        DateTime minDate = FormHelper.ConvertToDateTime(cmdDate.ExecuteScalar()).Date;
                        conn.Close();

                        // A probe result before the fixed cutoff falls back to today, capped at
                        // lastDate.
                        if (minDate < Convert.ToDateTime("2010-01-01 01:01:01"))
                        {
                            minDate = DateTime.Now.Date;
                            if (minDate > lastDate)
                            {
                                minDate = lastDate;
                            }
                        }

                        // Days before the first matching date are covered by one fill ending at
                        // minDate minus one second. The caller's @BDate is still set for it, so
                        // the 30-day windows then start at minDate.
                        if (firstDate < minDate)
                        {
                            cmd.Parameters["@EDate"].Value = minDate.AddSeconds(-1).ToString(DateTimeFormatStr);

                            PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);

                            da.Fill(dt);
                            firstDate = minDate;
                        }


                        #endregion

                        DateTime maxDateTm = lastDate;//最大时间
                        // Windows never run past today's midnight; any later part of the range
                        // gets the single extra fill at the end.
                        if (maxDateTm > DateTime.Now.Date)
                        {
                            maxDateTm = DateTime.Now.Date;
                        }
                        // Example: firstDate on day 0 and maxDateTm on day 75 fills windows [0,
                        // 30) and [30, 60). At 60 the check 90 < 75 fails, so the final fill
                        // covers day 60 to day 75 00:00:00.
                        while ((firstDate.AddDays(30)) < maxDateTm)
                        {
                            cmd.Parameters["@BDate"].Value = firstDate.ToString(DateTimeFormatStr);
                            cmd.Parameters["@EDate"].Value = firstDate.AddDays(30).AddSeconds(-1).ToString(DateTimeFormatStr);
                            PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                            da.Fill(dt);
                            firstDate = firstDate.AddDays(30);
                        }

                        cmd.Parameters["@BDate"].Value = firstDate.ToString(DateTimeFormatStr);
                        cmd.Parameters["@EDate"].Value = maxDateTm.ToString(DateTimeFormatStr);
                        PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                        da.Fill(dt);

                        if (lastDate > maxDateTm)
                        {
                            // From the second after the window above, which already holds midnight.
                            cmd.Parameters["@BDate"].Value = maxDateTm.AddSeconds(1).ToString(DateTimeFormatStr);
                            cmd.Parameters["@EDate"].Value = lastDate.ToString(DateTimeFormatStr);
                            PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                            da.Fill(dt);
                        }
                    }
                    else
                    {
                        // When the dates cannot be split, the query runs once, as given.
                        PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                        MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                        da.Fill(dt);
                    }

                    #endregion


                    themydataset.Tables.Add(dt);
                }
                else
                {

                    // Each statement replaces cmd.CommandText and shares the same parameters, so
                    // the caller's command ends holding the last statement. Tables are added in
                    // list order.
                    for (int i = 0; i < AL.Count; i++)
                    {
                        cmd.CommandText = AL[i] as string;
                        PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                        MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                        System.Data.DataTable dt = new System.Data.DataTable();
                        da.Fill(dt);
                        themydataset.Tables.Add(dt);
                    }
                }


            }
            catch (Exception objError)
            {
                // An empty table is always added, so Tables[0] exists after a failure. On the
                // windowed path, rows filled before the error are lost, because dt is added only
                // at the end; on the multi-statement path, earlier tables are kept.
                if (objError.Message.Contains("Timeout expired"))
                {
                    ErrorMsg = "查询超时，请缩小查询的日期区间或者增加约束条件后重试";
                }
                else
                {
                    ErrorMsg = objError.Message;
                }

                System.Data.DataTable dt = new System.Data.DataTable();
                themydataset.Tables.Add(dt);

                #endregion
            }
            finally
            {
                // PrepareCommand attached conn to cmd, and this closes it whenever it is still
                // open.
                if (cmd.Connection != null)
                {
                    if (cmd.Connection.State == System.Data.ConnectionState.Open)
                    {
                        cmd.Connection.Close();
                    }

                }
                // The date probe may have opened conn before cmd had it.
                conn.Dispose();

            }


            // Never null; on failure the set holds an empty table as its last entry and ErrorMsg
            // has the reason.
            return themydataset;
        }

        #endregion

        #region PrepareCommand

        /// <summary>
        /// Opens conn only when it is not already open, so repeated calls reuse one connection. On
        /// a failed open it sets a fixed disconnect message and rethrows. With useTrans, it starts
        /// a ReadCommitted transaction and hands it back through trans for the caller to commit or
        /// roll back.
        /// </summary>
        private void PrepareCommand(MySqlCommand cmd, MySqlConnection conn, ref MySqlTransaction trans, bool useTrans, CommandType cmdType, string cmdText, params MySqlParameter[] cmdParms)
        {


            if (conn.State != ConnectionState.Open)
            {
                try
                {
                    conn.Open();
                }
                catch (Exception)
                {
                    ErrorMsg = "客户端与服务器的连接已断开，请联系管理员。";
                    throw;
                }
            }

            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            if (useTrans)
            {
                // Each call with useTrans begins a new transaction, so each method calls it only
                // once per connection when useTrans is true.
                trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                cmd.Transaction = trans;
            }

            cmd.CommandType = cmdType;

            if (cmdParms != null)
            {
                foreach (MySqlParameter parm in cmdParms)
                {
                    // Extra parameters are appended after those already on cmd.
                    cmd.Parameters.Add(parm);
                }
            }

        }

        #endregion
        #endregion

    }
}
