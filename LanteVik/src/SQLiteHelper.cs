/*
 * Runs SQL against SQLite databases through System.Data.SQLite and reports most failures through
 * the public ErrorMsg field instead of throwing. Commands arrive as SQLiteCommand objects, which
 * the two converters can build from a MySqlCommand or from the serializable FenrerexNetSqlCommand.
 * Each execute method creates its own connection from the given connection string and passes the
 * command through PrepareCommand, which binds the connection and, for writes, a ReadCommitted
 * transaction. ExecuteNonQuery also stamps SystemConfig with the time and CurrUser and turns
 * constraint errors into user messages. ExecuteDataSet can split a date-ranged query into 30-day
 * windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using MySql.Data.MySqlClient;
using System.Data;
using System.Data.SQLite;
using System.Data.Common;

namespace LanteVik
{
    /// <summary>
    /// 操作SQLite数据库
    /// </summary>
    public class SQLiteHelper
    {
        //当前时间格式
        private string NowSQLStr = " (select datetime('now','localtime')) ";

        /// <summary>
        /// SQLite数据库连接字符串
        /// </summary>
        public string ConnStr = string.Empty;
        /// <summary>
        /// 当前操作员编号
        /// </summary>
        public string CurrUser = string.Empty;
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMsg = string.Empty;


        /// <summary>
        /// 将自定义AiderNetSqlCommand转为SQLiteCommand
        /// </summary>
        /// <param name="cmd">自定义SqlCommand</param>
        /// <returns>SQLiteCommand指令</returns>
        public SQLiteCommand FenrerexNetSqlCommandToSQLiteCommand(FenrerexNetSqlCommand cmd)
        {
            // Only CommandText and the name/value pairs are copied; the new command has no
            // connection, which PrepareCommand supplies later.
            SQLiteCommand sqlcmd = new SQLiteCommand();
            sqlcmd.CommandText = cmd.CommandText;
            for (int i = 0; i < cmd.Parameters.Length; i++)
            {
                FenrerexNetSqlCommandParameters p = cmd.Parameters[i];
                // Values are the stored strings, so each parameter reaches SQLite as text; names
                // are passed as given, so they must match the placeholders in CommandText, prefix
                // included.
                sqlcmd.Parameters.AddWithValue(p.ParameterName, p.Value);
            }
            return sqlcmd;
        }

        /// <summary>
        /// 将MySqlCommand转为SQLiteCommand
        /// </summary>
        /// <param name="cmd">MySqlCommand</param>
        /// <returns>SQLiteCommand</returns>
        public SQLiteCommand MySqlCommandToSQLiteCommand(MySqlCommand cmd)
        {
            // Only the text and each parameter's name and value are copied, so MySQL parameter
            // types and the source command's connection and transaction do not carry over.
            SQLiteCommand sqlcmd = new SQLiteCommand();
            sqlcmd.CommandText = cmd.CommandText;
            for (int i = 0; i < cmd.Parameters.Count; i++)
            {
                sqlcmd.Parameters.AddWithValue(cmd.Parameters[i].ParameterName, cmd.Parameters[i].Value);
            }
            return sqlcmd;
        }

        /// <summary>
        /// Runs cmd as a scalar in its own transaction, with no SystemConfig stamp and no write
        /// lock, and returns the first column of the first row as text. On an execution failure the
        /// transaction is rolled back, ErrorMsg is set and an empty string is returned; a failure
        /// to open the connection propagates after disposal.
        /// </summary>
        public string NewCreateDataString(string connectionString, SQLiteCommand cmd)
        {
            object res = string.Empty;
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");

            SQLiteConnection conn = new SQLiteConnection(connectionString);
            try
            {
                SQLiteTransaction trans = null;
                PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText);
                try
                {
                    res = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row comes back; replacing it keeps the
                    // final ToString call from throwing.
                    if (res == null)
                    {
                        res = string.Empty;
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    this.ErrorMsg = ex.Message;
                }
            }
            finally
            {
                if (conn != null) conn.Dispose();
            }
            return res.ToString();
        }

        /// <summary>
        /// 执行非查询语句，如insert,delete,update，不记录操作过
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmd">SQL指令</param>
        /// <returns>整数，影响的记录数</returns>
        public int SysExecuteNonQuery(string connectionString, SQLiteCommand cmd)
        {
            // Whitespace-only text counts as nothing to do: it returns 0 without touching the
            // database or ErrorMsg.
            if (cmd.CommandText.Trim() == string.Empty)
            {
                return 0;
            }
            int val = 0;
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");

            // Unlike ExecuteNonQuery, this path adds no SystemConfig stamp, takes no write lock
            // and returns the raw affected count.
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            try
            {
                SQLiteTransaction trans = null;
                PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText);
                try
                {
                    val = cmd.ExecuteNonQuery();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A unique-key violation gets the friendly message, any other failure its own text.
                    trans.Rollback();
                    if (ex.Message.ToLower().Contains("uq_") && ex.Message.ToLower().Contains(" unique "))
                    {
                        this.ErrorMsg = "您输入的单号已存在，请更换后重试！";
                    }
                    else
                        this.ErrorMsg = ex.Message;
                }
            }
            finally
            {
                if (conn != null) conn.Dispose();
            }
            // Stays 0 when execution fails, so callers need ErrorMsg to tell a failure from a
            // statement that matched no rows.
            return val;
        }

        /// <summary>
        /// 执行非查询语句，如insert,delete,update
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmd">SQL指令</param>
        /// <returns>整数，影响的记录数</returns>
        public int ExecuteNonQuery(string connectionString, SQLiteCommand cmd)
        {
            // Besides skipping empty work, this check guarantees the split below yields at least
            // one token, so sArray[0] exists.
            if (cmd.CommandText.Trim() == string.Empty)
            {
                return 0;
            }
            string keyLog = string.Empty;
            string tableName = string.Empty;
            // The text is split on spaces only, and the table name is the raw token after INSERT
            // INTO or UPDATE, so a name written as T(...) or followed by a tab or newline will not
            // match the unique-key tables below.
            string[] sArray = (cmd.CommandText).Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (sArray[0].ToLower() == "insert")
            {
                if (sArray.Length >= 3)
                {
                    tableName = sArray[2];
                    keyLog = sArray[0] + " " + sArray[1] + " " + sArray[2];
                }
            }
            else if (sArray[0].ToLower() == "update")
            {
                tableName = sArray[1];
                if (sArray.Length >= 4)
                {
                    if (sArray[3].ToLower().Contains("is_delete"))
                    {
                        keyLog = sArray[0] + " " + sArray[1] + " " + sArray[2] + " " + sArray[3];
                    }
                    else
                    {
                        keyLog = sArray[0] + " " + sArray[1];
                    }
                }
            }

            // The stamp runs first in the same command and transaction, so SystemConfig changes
            // only if the caller's statement also succeeds. cmd itself is modified: its text and
            // its parameters now include the stamp.
            cmd.CommandText = "update SystemConfig set OperationTime=" + NowSQLStr + ",CurrUser=@CurrUser;" + cmd.CommandText;
            cmd.Parameters.AddWithValue("@CurrUser", this.CurrUser);
            int val = 0;
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            {
                // The lock is created before the connection and released in the finally after the
                // using block ends, so it spans the whole write, including the rollback and the
                // error mapping.
                SQLiteWriteLock wl = new SQLiteWriteLock(connectionString);
                try
                {
                    using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                    {
                        SQLiteTransaction trans = null;
                        PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText);
                        try
                        {
                            // The prepended stamp changes every SystemConfig row; those rows are not
                            // the caller's, so they are left out of the count.
                            int stamped;
                            // The count runs on the same connection and transaction before cmd
                            // executes; e.g. one SystemConfig row plus three rows changed by the
                            // caller gives 4 - 1 = 3.
                            using (SQLiteCommand count = new SQLiteCommand("select count(*) from SystemConfig;", conn, trans))
                                stamped = Convert.ToInt32(count.ExecuteScalar());
                            val = cmd.ExecuteNonQuery() - stamped;
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // A rollback failure is swallowed so that the original exception
                                // still drives ErrorMsg below.
                                trans.Rollback();
                            }
                            catch
                            {

                            }
                            // SQLite reports a unique violation as "UNIQUE constraint failed: Table.Column".
                            if ((ex.Message.ToLower().Contains("uq_") && ex.Message.ToLower().Contains(" unique ")) || ex.Message.ToLower().Contains("unique constraint failed"))
                            {
                                // The three arrays are parallel: index i pairs a table with the
                                // display name and column of its unique field. Guest appears
                                // twice, so G_Name is tested before G_Code; e.g. a message naming
                                // Guest.G_Code skips index 2 and matches index 3, giving 客户代码 plus
                                // the quoted @G_Code value.
                                string[] tableArray = new string[] { "AllType", "Baojiadan", "Guest", "Guest", "GuestType", "Permission", "PurchaseOrder", "Roles", "SGMaterial", "Songhuodan", "Users", "Jiagongdan", "Fapiao", "Zhanghu" };
                                string[] itemArray = new string[] { "物料类别名称", "单号", "客户名称", "客户代码", "客户类别名称", "权限名称", "单号", "用户组名", "物料编号", "单号", "用户工号", "单号", "申请单号", "账户名称" };
                                string[] fieldArray = new string[] { "AT_Name", "BD_NO", "G_Name", "G_Code", "GT_Name", "P_Name", "PO_NO", "R_Name", "SM_NO", "SD_NO", "U_LoginName", "JD_NO", "F_NO", "Z_Name" };
                                string itemName = string.Empty;
                                for (int i = 0; i < tableArray.Length; i++)
                                {
                                    if (tableArray[i].ToLower() == tableName.ToLower())
                                    {
                                        // The column must appear in the exception text, and the
                                        // first match ends the loop.
                                        if (ex.Message.ToLower().Contains(fieldArray[i].ToLower()))
                                        {
                                            string parameterName = "@" + fieldArray[i];
                                            try
                                            {
                                                // The value is read from the parameter named @ plus
                                                // the column, so it appears only when the caller
                                                // used that naming; a missing parameter or a null
                                                // value leaves itemName empty.
                                                if (cmd.Parameters[parameterName] != null)
                                                {
                                                    itemName = itemArray[i] + "\"" + cmd.Parameters[parameterName].Value.ToString() + "\"";
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            break;
                                        }
                                    }
                                }

                                // With no match itemName is empty, and the text reads as a generic
                                // already-exists message.
                                this.ErrorMsg = "您输入的" + itemName + "已存在，请更换后重试！";
                            }
                            else if (ex.Message.ToLower().Contains("violates foreign key"))
                            {
                                // The remaining mappings test substrings of the lower-cased
                                // message only when the unique check did not match; anything
                                // unmatched keeps its original text.
                                this.ErrorMsg = "此数据资料已被其它数据引用，不允许删除！";
                            }
                            else if (ex.Message.ToLower().Contains("sm_quantity is not enough"))
                            {
                                this.ErrorMsg = "库存不足！";
                            }
                            else
                                this.ErrorMsg = ex.Message;
                        }
                    }
                }
                finally
                {
                    if (wl != null) wl.Dispose();
                }
            }
            // After a failure val is 0 and ErrorMsg holds the mapped message; the exception is not
            // rethrown.
            return val;
        }

        /// <summary>
        /// 执行非查询语句，如insert,delete,update
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmd">SQL指令</param>
        /// <returns>执行结果首行首列</returns>
        public object ExecuteScalar(string connectionString, SQLiteCommand cmd)
        {
            // Starts at 0; a failure rolls back, returns that 0 and sets ErrorMsg, as the MySQL
            // helper does. No SystemConfig stamp is added here.
            object val = 0;
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");

            // The same write lock as in ExecuteNonQuery wraps the connection and transaction and
            // is released in the finally.
            SQLiteWriteLock wl = new SQLiteWriteLock(connectionString);
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    SQLiteTransaction trans = null;
                    PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText);
                    try
                    {
                        val = cmd.ExecuteScalar();
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        this.ErrorMsg = ex.Message;
                    }
                }
            }
            finally
            {
                if (wl != null) wl.Dispose();
            }
            return val;
        }

        /// <summary>
        /// 执行查询语句，如select
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmd">SQL指令</param>
        /// <returns>DbDataReader</returns>
        public DbDataReader ExecuteReader(string connectionString, SQLiteCommand cmd)
        {
            // Returns a live reader or null, with no transaction. CloseConnection ties the
            // connection to the reader, so the caller must close the reader to release it.
            DbDataReader dbdr = null;
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException("connectionString");
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            SQLiteTransaction trans = null;

            // PrepareCommand sits outside the try, so a failure to open the connection propagates
            // instead of setting ErrorMsg.
            PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
            try
            {
                dbdr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                this.ErrorMsg = ex.Message;
                // The connection is disposed here because no reader exists to close it.
                conn.Dispose();
            }
            return dbdr;
        }

        /// <summary>
        /// 执行DataSet语句，如select
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        /// <param name="cmd">SQL指令</param>
        /// <returns>DataSet</returns>
        public DataSet ExecuteDataSet(string connectionString, SQLiteCommand cmd)
        {
            // Returns a DataSet that may be empty or only partly filled; errors inside the main
            // try go only to ErrorMsg.
            DataSet ds = new DataSet();
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            SQLiteTransaction trans = null;

            ArrayList alist = new ArrayList();
            try
            {
                // The text is first handed to FormHelper.Desrialize. If that throws or yields an
                // empty list, the text runs as one query; otherwise each list entry runs as its
                // own query.
                alist = FormHelper.Desrialize<ArrayList>(alist, cmd.CommandText);
            }
            catch
            {
                alist = new ArrayList();
            }
            try
            {
                if (alist.Count == 0)
                {
                    DataTable dt1 = new DataTable();
                    // Windowed fetching needs both parameters to exist and each placeholder to
                    // appear exactly once in the text, since the date field is read from the text
                    // just before the single @BDate.
                    if (cmd.Parameters.Contains("@BDate") && cmd.Parameters.Contains("@EDate") && cmd.CommandText.Contains("@BDate") && cmd.CommandText.Contains("@EDate") && cmd.CommandText.IndexOf("@BDate") == cmd.CommandText.LastIndexOf("@BDate") && cmd.CommandText.IndexOf("@EDate") == cmd.CommandText.LastIndexOf("@EDate"))
                    {
                        string whereString = string.Empty;
                        string selectItems = string.Empty;
                        FormHelper.SQLItemsCreater(ref whereString, ref selectItems, cmd.CommandText);

                        // dateField becomes the last word before @BDate, with comparison signs and
                        // opening parentheses removed; e.g. a whereString of from T where D >=
                        // @BDate and D <= @EDate gives from T where D, then D.
                        int rightIndex = whereString.LastIndexOf("@BDate");
                        string dateField = whereString.Substring(0, rightIndex).Replace(">", string.Empty).Replace("<", string.Empty).Replace("=", string.Empty).Trim();
                        rightIndex = dateField.LastIndexOf(" ");
                        dateField = dateField.Remove(0, rightIndex).Trim();
                        rightIndex = whereString.ToLower().LastIndexOf(" order by ");
                        if (rightIndex > 0)
                        {
                            whereString = whereString.Substring(0, rightIndex);
                        }
                        dateField = dateField.Replace("(", string.Empty);
                        SQLiteDataAdapter SDA = new SQLiteDataAdapter(cmd);
                        DateTime BDate = FormHelper.ConvertToDateTime(cmd.Parameters["@BDate"].Value);
                        DateTime EDate = FormHelper.ConvertToDateTime(cmd.Parameters["@EDate"].Value);
                        // The probe reuses the caller's FROM and WHERE with all its parameters to
                        // fetch the earliest dateField value in the range. It opens conn itself
                        // before cmd is bound to it.
                        SQLiteCommand scmd = new SQLiteCommand("select " + dateField + " " + whereString + " order by " + dateField + " ASC LIMIT 1;", conn);
                        for(int i = 0;i<cmd.Parameters.Count;i++)
                        {
                            scmd.Parameters.AddWithValue(cmd.Parameters[i].ParameterName, cmd.Parameters[i].Value);
                        }
                        conn.Open();
                        DateTime minDate = FormHelper.ConvertToDateTime(scmd.ExecuteScalar()).Date;
                        conn.Close();
                        // A probe result below the cutoff is replaced with today, capped at EDate,
                        // so the windows still have a start point.
                        if (minDate < Convert.ToDateTime("2010-01-01 01:01:01"))
                        {
                            minDate = DateTime.Now.Date;
                            if (minDate > EDate)
                            {
                                minDate = EDate;
                            }
                        }
                        // Time before the first matching row is fetched in one pass, from the
                        // original @BDate to one second before minDate; the windows then start at
                        // minDate.
                        if (BDate < minDate)
                        {
                            cmd.Parameters["@EDate"].Value = minDate.AddSeconds(-1).ToString(DateTimeFormatStr);
                            PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                            SDA.Fill(dt1);
                            BDate = minDate;
                        }
                        DateTime maxDate = EDate;
                        // Windows stop at today's midnight; any later part of the range is fetched
                        // in one extra pass below, from the second after it.
                        if (EDate > DateTime.Now.Date)
                        {
                            maxDate = DateTime.Now.Date;
                        }
                        // Each pass adds a 30-day window to the same dt1, ending one second before
                        // the next window starts. E.g. BDate Jan 1 and maxDate Feb 15 give one
                        // pass from Jan 1 00:00:00 to Jan 30 23:59:59; the final fill then covers
                        // Jan 31 to Feb 15 00:00:00.
                        while (BDate.AddDays(30) < maxDate)
                        {
                            cmd.Parameters["@BDate"].Value = BDate.ToString(DateTimeFormatStr);
                            cmd.Parameters["@EDate"].Value = BDate.AddDays(30).AddSeconds(-1).ToString(DateTimeFormatStr);
                            // Calling PrepareCommand reopens conn after the probe closed it. SDA
                            // holds this same cmd, so it sees the new parameter values.
                            PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                            SDA.Fill(dt1);
                            BDate = BDate.AddDays(30);
                        }
                        cmd.Parameters["@BDate"].Value = BDate.ToString(DateTimeFormatStr);
                        cmd.Parameters["@EDate"].Value = maxDate.ToString(DateTimeFormatStr);
                        PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                        SDA.Fill(dt1);
                        if (EDate > maxDate)
                        {
                            cmd.Parameters["@BDate"].Value = maxDate.AddSeconds(1).ToString(DateTimeFormatStr);
                            cmd.Parameters["@EDate"].Value = EDate.ToString(DateTimeFormatStr);
                            PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                            SDA.Fill(dt1);
                        }
                    }
                    else
                    {
                        PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                        SQLiteDataAdapter SDA = new SQLiteDataAdapter(cmd);
                        SDA.Fill(dt1);
                    }
                    // In this path dt1 is added only after every fill succeeds, so an error leaves
                    // ds with no table.
                    ds.Tables.Add(dt1);
                }
                else
                {
                    for (int i = 0; i < alist.Count; i++)
                    {
                        // Each entry replaces cmd's text but keeps its parameters, and each result
                        // becomes its own table in list order. Tables filled before an error stay
                        // in ds.
                        cmd.CommandText = alist[i] as string;
                        PrepareCommand(cmd, conn, ref trans, false, cmd.CommandType, cmd.CommandText);
                        SQLiteDataAdapter SDA = new SQLiteDataAdapter(cmd);
                        DataTable dt1 = new DataTable();
                        SDA.Fill(dt1);
                        ds.Tables.Add(dt1);
                    }
                }
            }
            catch (Exception ex)
            {
                this.ErrorMsg = ex.Message;
            }
            finally
            {
                // Closes whatever connection cmd was last given, and this one, which the date
                // probe may have opened before cmd had it; errors above are reported only
                // through ErrorMsg.
                if (cmd.Connection != null)
                {
                    if (cmd.Connection.State == ConnectionState.Open)
                    {
                        cmd.Connection.Close();
                    }
                }
                conn.Dispose();
            }
            return ds;
        }

        /// <summary>
        /// Parallel arrays: the table name at each index pairs with the display text at the same
        /// index in SItemArray, and several entries keep the table name as their display text.
        /// </summary>
        private string[] STableArray = new string[] { "AllType", "BJGoods", "Baojiadan", "Guest", "GuestType", "Guest_Type", "History", "LogDetail", "LogMain", "Permission", "PurchaseGoods", "PurchaseOrder", "RecordsOfGOP", "Role_Permission", "Roles", "SGMaterial", "SGMaterial_Type", "SHGoods", "Songhuodan", "SystemConfig", "UserCurrData", "User_Guest", "User_Role", "Users", "Fapiao" };
        private string[] SItemArray = new string[] { "物料类别", "报价产品", "报价单", "客户", "客户类别", "客户分类", "History", "LogDetail", "LogMain", "权限", "PurchaseGoods", "PurchaseOrder", "产品打包纪录", "用户组权限", "用户组", "物料", "物料分类", "SHGoods", "Songhuodan", "SystemConfig", "UserCurrData", "用户跟单客户", "用户组用户", "用户", "申请单" };

        #region Private Function
        #region 日期格式化

        string DateTimeFormatStr = "yyyy-MM-dd HH:mm:ss";
        #endregion

        /// <summary>
        /// 事务数据库操作
        /// </summary>
        /// <param name="cmd">SqlCommand</param>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="trans">事务</param>
        /// <param name="useTrans">是否使用事务</param>
        /// <param name="cmdType">SQL指令类型</param>
        /// <param name="cmdText">SQL文本</param>
        /// <param name="cmdParms">SQLiteCommand</param>
        private void PrepareCommand(SQLiteCommand cmd, SQLiteConnection conn, ref SQLiteTransaction trans, bool useTrans, CommandType cmdType, string cmdText, params SQLiteParameter[] cmdParms)
        {
            //打开连接
            if (conn.State != ConnectionState.Open)
                conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = cmdText;

            // The transaction goes back through trans, and the caller commits or rolls it back;
            // reads pass false and run without one.
            if (useTrans)
            {
                trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                cmd.Transaction = trans;
            }

            cmd.CommandType = cmdType;

            // Callers here pass no cmdParms, so the array is empty and cmd keeps only its own
            // parameters.
            if (cmdParms != null)
            {
                foreach (SQLiteParameter parm in cmdParms)
                    cmd.Parameters.Add(parm);
            }
        }

        #endregion
    }
}
