/*
 * Answers app requests by their action string: each handler reads and writes MySQL tables for
 * operation records (UserOpreator), their detail counts (UserOpreatorDetail), users, roles,
 * permissions and order lines. A handler takes the AppMessage, runs parameterized MySqlCommand
 * objects through DE, writes results back onto the same message and sets ResponseMessage to a
 * status string, starting from a failure value. Detail inserts and deletes append the statement
 * from UOUpdateAfterUDActionCMDStr to their own command, so the totals are recomputed in the same
 * call. After a write that affects rows, UOCompleted and DeleteUO call PGFlowStatusCreater to
 * rebuild the workflow text on PurchaseGoods, and InsertUO calls it either directly or through
 * UOCompleted.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace LanteVik
{
    public class Operator
    {
        public DataExecute DE = new DataExecute();
        public string DBConnStr = string.Empty;
        /// <summary>
        /// Every date the handlers write or read back is formatted with this pattern, so dates are
        /// stored and compared as text in a single layout. NewUOID depends on InsertUO and itself
        /// producing identical text for the same insert date.
        /// </summary>
        public string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public Operator()
        {
        }


        //响应接口命令

        public AppMessage ResponseAppMessage(AppMessage am)
        {
            // An unknown action reaches the default branch and returns the message unchanged, with
            // whatever ResponseMessage the caller sent.
            switch (am.Action)
            {
                case "connhand":
                    {
                        // connhand makes no database access and only answers "conn".
                        am.ResponseMessage = "conn";
                        break;
                    }
                case "insertuo":
                    {
                        // Handlers mutate and return the same message, and the result is assigned
                        // back so the switch returns what the handler produced.
                        am = InsertUO(am);
                        break;
                    }
                case "uocompleted":
                    {
                        am = UOCompleted(am);
                        break;
                    }
                case "deleteuo":
                    {
                        am = DeleteUO(am);
                        break;
                    }
                case "deleteuod":
                    {
                        am = DeleteUOD(am);
                        break;
                    }
                case "login":
                    {
                        am = Login(am);
                        break;
                    }
                case "getinfo":
                    {
                        am = GetInfo(am);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            return am;
        }


        //系统方法

        /// <summary>
        /// 创建流转卡片
        /// </summary>
        /// <param name="PG_ID"></param>
        public void PGFlowStatusCreater(string PG_ID)
        {
            // Rebuilds PG_WorkFlow and PG_CurrFlow on the PurchaseGoods row whose PG_ID is the
            // argument, from every non-deleted UserOpreator row whose UO_LCID equals it, oldest
            // UO_BDate first. Each row becomes start time, CRLF, UO_OName, CRLF, UO_UName,
            // followed by (Y) or (N). With no matching rows, both fields are written as empty
            // strings.
            MySqlCommand cmd = new MySqlCommand();
            cmd.CommandText = "Select UO_OName,UO_UName,UO_BDate,UO_Status from UserOpreator where is_delete=0 and UO_LCID=@PG_ID order by UO_BDate ASC;";
            cmd.Parameters.AddWithValue("@PG_ID", PG_ID);
            DataTableReader dtr = DE.ExecuteDataSet(cmd).CreateDataReader();
            string PG_WorkFlow = string.Empty;
            string PG_CurrFlow = string.Empty;

            while (dtr.Read())
            {
                string yn = "(Y)";

                // Only the text "0" gives (N). Any other status, including a null column (which
                // reads as empty text), gives (Y).
                if (dtr["UO_Status"].ToString() == "0")
                {
                    yn = "(N)";
                }

                PG_CurrFlow = FormHelper.ConvertToDateTime(dtr["UO_BDate"]).ToString(DateTimeFormat) + "\r\n" + dtr["UO_OName"].ToString() + "\r\n" + dtr["UO_UName"].ToString() + yn;

                PG_WorkFlow = PG_WorkFlow + PG_CurrFlow + "\u0008";
            }

            // The command is reused, so @PG_ID bound above also serves this UPDATE and only the
            // two text parameters are added.
            cmd.CommandText = "Update PurchaseGoods set PG_WorkFlow=@PG_WorkFlow,PG_CurrFlow=@PG_CurrFlow where PG_ID=@PG_ID;";
            cmd.Parameters.AddWithValue("@PG_WorkFlow", PG_WorkFlow);
            cmd.Parameters.AddWithValue("@PG_CurrFlow", PG_CurrFlow);

            DE.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// 订单(任务)完成申请
        /// </summary>
        /// <param name="am"></param>
        /// <returns></returns>
        public AppMessage UOCompleted(AppMessage am)
        {

            // Stays "false" unless the already-completed shortcut or the final UPDATE succeeds.
            am.ResponseMessage = "false";

            UserOpreator_M uo = am.UO;


            //检测这单是不是已经完工，如果状态已经为1就表示完工过
            MySqlCommand cmd = new MySqlCommand();
            cmd.CommandText = "Select UO_Status from UserOpreator where UO_ID=@UO_ID;";
            cmd.Parameters.AddWithValue("@UO_ID", uo.UO_ID);


            // A stored status of "1" means the record was completed before. The call then clears
            // the detail list and UO and answers "true" without writing, so a resubmitted request
            // does not insert its details a second time.
            if (DE.NewCreateDataString(cmd) == "1")
            {
                am.UODS = new UserOpreatorDetail_M[] { };
                am.UO = new UserOpreator_M();
                am.ResponseMessage = "true";
                return am;
            }

            //如果还没有提交，就说明还没有完工

            am = this.InsertUOD(am);//插入明细保证之前上报的资料不会丢失
            am.ResponseMessage = "false";

            uo.UO_Status = "1";

            // Elapsed minutes from UO_BDate to now, stored as fractional text. A record started 90
            // minutes and 30 seconds ago gives "90.5".
            uo.UO_UseTimeLong = (DateTime.Now - FormHelper.ConvertToDateTime(uo.UO_BDate)).TotalMinutes.ToString();

            // UO_LostQuantity is computed by SQL from the stored columns. For example, FQuantity
            // 100, completed 90 and bad 4 give 6. The command still carries @UO_ID from the status
            // check.
            cmd.CommandText = "Update UserOpreator Set UO_Status=@UO_Status,UO_LostQuantity=(UO_FQuantity-UO_CompletedQuantity-UO_BadQuantity),UO_UseTimeLong=@UO_UseTimeLong,UO_EDate=@UO_EDate,UO_ModifyDate=@UO_ModifyDate where UO_ID=@UO_ID;";
            cmd.Parameters.AddWithValue("@UO_EDate", DateTime.Now.ToString(DateTimeFormat));
            cmd.Parameters.AddWithValue("@UO_ModifyDate", DateTime.Now.ToString(DateTimeFormat));
            cmd.Parameters.AddWithValue("@UO_UseTimeLong", uo.UO_UseTimeLong);
            cmd.Parameters.AddWithValue("@UO_Status", uo.UO_Status);

            int result = DE.ExecuteNonQuery(cmd);
            if (result > 0)
            {
                // am.UO is replaced with an empty model first, so the flow rebuild reads UO_LCID
                // from the local reference taken before, not from the message.
                am.UO = new UserOpreator_M();
                am.ResponseMessage = "true";

                this.PGFlowStatusCreater(uo.UO_LCID);
            }

            return am;
        }

        /// <summary>
        /// 增加订单操作主单
        /// </summary>
        /// <param name="am"></param>
        /// <returns></returns>
        public AppMessage InsertUO(AppMessage am)
        {
            am.ResponseMessage = "false";

            // This is the fallback start of the elapsed-time measure. It is replaced by the
            // UO_EDate of the latest completed record on the same UO_LCID when one exists.
            DateTime PO_BTime = FormHelper.ConvertToDateTime(am.PO_BTime);
            // "0" is stored when no earlier completed record exists.
            string UO_PreID = "0";

            UserOpreator_M uo = am.UO;

            MySqlCommand cmd = new MySqlCommand();
            // The three query texts are collected in order and passed through FormHelper.Serialize
            // into one command. The checks below read the result tables by position 0, 1 and 2, so
            // the order of the Add calls must stay as it is.
            ArrayList al = new ArrayList();

            //检测是否有未完工的锁定数量
            cmd.CommandText = "select sum(UO_FQuantity-UO_BadQuantity-UO_CompletedQuantity) as LockedQ from UserOpreator where is_delete=0 and UO_Status=0 and UO_LCID=@LCID;";
            al.Add(cmd.CommandText);

            //检测是否允许开工?
            cmd.CommandText = "select Count(*) from UserOpreator  where is_delete=0  and UO_OName=@UO_OName and UO_LCID=@LCID;";
            al.Add(cmd.CommandText);

            //读取上一道完工的工序
            cmd.CommandText = "select UO_EDate,UO_ID from UserOpreator  where is_delete=0  and UO_Status=1 and UO_LCID=@LCID order by UO_EDate Desc limit 1;";
            al.Add(cmd.CommandText);

            // Bound once and shared by all three queries.
            cmd.Parameters.AddWithValue("@LCID", uo.UO_LCID);
            cmd.Parameters.AddWithValue("@UO_OName", uo.UO_OName);
            cmd.CommandText = FormHelper.Serialize(al);
            DataSet ds = DE.ExecuteDataSet(cmd);

            // Any table count other than three returns "false" with nothing written.
            if (ds.Tables.Count != 3)
            {
                return am;
            }

            // Answers preLock when unfinished records on this UO_LCID still hold a positive
            // remainder. For example, FQuantity 50, completed 30 and bad 5 leave 15, which blocks
            // the insert.
            if (ds.Tables[0].Rows.Count > 0 && FormHelper.StrToDouble(ds.Tables[0].Rows[0][0]) > 0)
            {
                am.ResponseMessage = "preLock";
                return am;
            }

            // Answers onameLock when any non-deleted record with the same UO_OName already exists
            // for this UO_LCID, whatever its status.
            if (ds.Tables[1].Rows.Count > 0 && FormHelper.StrToDouble(ds.Tables[1].Rows[0][0]) > 0)
            {
                am.ResponseMessage = "onameLock";
                return am;
            }

            DataTableReader rd = ds.Tables[2].CreateDataReader();
            // The query has limit 1, so this loop reads at most one row; with none, the defaults
            // above stay.
            while (rd.Read())
            {
                PO_BTime = FormHelper.ConvertToDateTime(rd["UO_EDate"]);
                UO_PreID = rd["UO_ID"].ToString();
            }

            uo.UO_PreID = UO_PreID;
            // Minutes between the previous completion (or PO_BTime) and now. A previous step that
            // ended 45 minutes ago gives "45".
            uo.UO_LiuZhuanTimeLong = (DateTime.Now - PO_BTime).TotalMinutes.ToString();

            // UO_ID is not among the inserted columns. It is looked up afterwards through NewUOID.
            cmd.CommandText = "insert into UserOpreator (UO_LiuZhuanTimeLong,UO_PreID,UO_OName,UO_UID,UO_UName,UO_LCID,UO_Type,UO_FQuantity,UO_Weight,UO_Status,UO_BDate,UO_UPrice,UO_Dis,UO_Mark,UO_InsertDate,UO_ModifyDate) Values(@UO_LiuZhuanTimeLong,@UO_PreID,@UO_OName,@UO_UID,@UO_UName,@UO_LCID,@UO_Type,@UO_FQuantity,@UO_Weight,@UO_Status,@UO_BDate,@UO_UPrice,@UO_Dis,@UO_Mark,@UO_InsertDate,@UO_ModifyDate)";
            cmd.Parameters.AddWithValue("@UO_UID", uo.UO_UID);
            cmd.Parameters.AddWithValue("@UO_UName", uo.UO_UName);
            cmd.Parameters.AddWithValue("@UO_LCID", uo.UO_LCID);
            cmd.Parameters.AddWithValue("@UO_Type", uo.UO_Type);
            cmd.Parameters.AddWithValue("@UO_FQuantity", uo.UO_FQuantity);
            cmd.Parameters.AddWithValue("@UO_Weight", uo.UO_Weight);
            cmd.Parameters.AddWithValue("@UO_Status", uo.UO_Status);
            cmd.Parameters.AddWithValue("@UO_BDate", FormHelper.ConvertToDateTime(uo.UO_BDate).ToString(DateTimeFormat));
            cmd.Parameters.AddWithValue("@UO_UPrice", uo.UO_UPrice);
            cmd.Parameters.AddWithValue("@UO_Dis", uo.UO_Dis);
            cmd.Parameters.AddWithValue("@UO_Mark", uo.UO_Mark);
            cmd.Parameters.AddWithValue("@UO_InsertDate", FormHelper.ConvertToDateTime(uo.UO_InsertDate).ToString(DateTimeFormat));
            cmd.Parameters.AddWithValue("@UO_ModifyDate", FormHelper.ConvertToDateTime(uo.UO_ModifyDate).ToString(DateTimeFormat));
            cmd.Parameters.AddWithValue("@UO_PreID", uo.UO_PreID);
            cmd.Parameters.AddWithValue("@UO_LiuZhuanTimeLong", uo.UO_LiuZhuanTimeLong);
            int result = DE.ExecuteNonQuery(cmd);

            if (result > 0)
            {
                am.ResponseMessage = "true";
                // The key is found by matching the message's U_ID against UO_UID and the record's
                // insert date, formatted as it was stored above.
                uo.UO_ID = NewUOID(am.U_ID, uo.UO_InsertDate);
                am.UO = uo;

                //图纸下单直接完工
                if (am.UO.UO_OName == "图纸下单")
                {
                    am.UODS = new UserOpreatorDetail_M[1];
                    UserOpreatorDetail_M uod = new UserOpreatorDetail_M();
                    uod.UD_Quantity = am.UO.UO_FQuantity;
                    uod.UD_UOID = am.UO.UO_ID;
                    am.UODS[0] = uod;
                    UOCompleted(am);
                }
                else
                {
                    this.PGFlowStatusCreater(uo.UO_LCID);
                }
            }

            return am;
        }


        /// <summary>
        /// 获取最新添加的ID
        /// </summary>
        /// <param name="U_ID"></param>
        /// <param name="UO_InsertDate"></param>
        /// <returns></returns>
        public string NewUOID(string U_ID, string UO_InsertDate)
        {
            // Ordering by UO_ID descending puts the highest matching key first.
            MySqlCommand cmd = new MySqlCommand();
            cmd.CommandText = "select UO_ID from UserOpreator where UO_UID=@U_ID and UO_InsertDate=@UO_InsertDate order by UO_ID desc;";
            cmd.Parameters.AddWithValue("@U_ID", U_ID);
            // Compared in the form InsertUO stored it; the newest match is this insert.
            cmd.Parameters.AddWithValue("@UO_InsertDate", FormHelper.ConvertToDateTime(UO_InsertDate).ToString(DateTimeFormat));

            return DE.NewCreateDataString(cmd);
        }


        /// <summary>
        /// 增加计数菜单
        /// </summary>
        /// <param name="am"></param>
        /// <returns></returns>
        public AppMessage InsertUOD(AppMessage am)
        {
            am.ResponseMessage = "false";

            // With an empty detail array nothing is written and "false" is returned.
            if (am.UODS.Length == 0) return am;

            MySqlCommand cmd = new MySqlCommand();

            // All inserts are appended to one command text, and each parameter name carries the
            // item index so names stay distinct. The second item, for example, binds
            // @UD_Quantity1.
            for (int i = 0; i < am.UODS.Length; i++)
            {
                UserOpreatorDetail_M item = am.UODS[i];
                // Only an empty UD_UOID is filled from am.UO.UO_ID; a null value is left as it is.
                if (item.UD_UOID == string.Empty)
                {
                    item.UD_UOID = am.UO.UO_ID;
                }

                //动态构造SQL命令
                cmd.CommandText = cmd.CommandText + "insert into UserOpreatorDetail (UD_UOID,UD_Date,UD_Quantity,UD_Weight,UD_BadQuantity,UD_BadWeight,UD_UPrice,UD_Koukuan,UD_Mark,UD_Dis,UD_NO,UD_GM,UD_InsertDate,UD_LastModifyDate) Values(@UD_UOID" + i.ToString() + ",@UD_Date" + i.ToString() + ",@UD_Quantity" + i.ToString() + ",@UD_Weight" + i.ToString() + ",@UD_BadQuantity" + i.ToString() + ",@UD_BadWeight" + i.ToString() + ",@UD_UPrice" + i.ToString() + ",@UD_Koukuan" + i.ToString() + ",@UD_Mark" + i.ToString() + ",@UD_Dis" + i.ToString() + ",@UD_NO" + i.ToString() + ",@UD_GM" + i.ToString() + ",@UD_InsertDate" + i.ToString() + ",@UD_LastModifyDate" + i.ToString() + ");";

                //增加参数绑定
                 cmd.Parameters.AddWithValue("@UD_UOID" + i.ToString(), item.UD_UOID);
                cmd.Parameters.AddWithValue("@UD_Date" + i.ToString(), FormHelper.ConvertToDateTime(item.UD_Date).ToString(DateTimeFormat));
                cmd.Parameters.AddWithValue("@UD_Quantity" + i.ToString(), item.UD_Quantity);
                cmd.Parameters.AddWithValue("@UD_Weight" + i.ToString(), item.UD_Weight);
                cmd.Parameters.AddWithValue("@UD_BadQuantity" + i.ToString(), item.UD_BadQuantity);
                cmd.Parameters.AddWithValue("@UD_BadWeight" + i.ToString(), item.UD_BadWeight);
                cmd.Parameters.AddWithValue("@UD_UPrice" + i.ToString(), item.UD_UPrice);
                cmd.Parameters.AddWithValue("@UD_Koukuan" + i.ToString(), item.UD_Koukuan);
                cmd.Parameters.AddWithValue("@UD_Mark" + i.ToString(), item.UD_Mark);
                cmd.Parameters.AddWithValue("@UD_Dis" + i.ToString(), item.UD_Dis);
                cmd.Parameters.AddWithValue("@UD_NO" + i.ToString(), item.UD_NO);
                cmd.Parameters.AddWithValue("@UD_GM" + i.ToString(), item.UD_GM);
                cmd.Parameters.AddWithValue("@UD_InsertDate" + i.ToString(), FormHelper.ConvertToDateTime(item.UD_InsertDate).ToString(DateTimeFormat));
                cmd.Parameters.AddWithValue("@UD_LastModifyDate" + i.ToString(), FormHelper.ConvertToDateTime(item.UD_LastModifyDate).ToString(DateTimeFormat));

            }
            //构造SQL命令
            cmd.CommandText = cmd.CommandText + UOUpdateAfterUDActionCMDStr();

            //附加参数
            cmd.Parameters.AddWithValue("@UO_ID", am.UO.UO_ID);


            int result = DE.ExecuteNonQuery(cmd);
            if (result > 0)
            {
                // On success the detail array is emptied in the returned message.
                am.UODS = new UserOpreatorDetail_M[] { };
                am.ResponseMessage = "true";

            }
            else
            {
                am.ResponseMessage = "false";
            }

            return am;
        }

        /// <summary>
        /// 在计数菜单添加后，应当更新订单计数菜单的统计值
        /// </summary>
        /// <returns></returns>
        public string UOUpdateAfterUDActionCMDStr()
        {
            // Builds one UPDATE that recomputes UO_CompletedQuantity, UO_BadQuantity and UO_Weight
            // for the record bound to @UO_ID. Each value is the sum over that record's non-deleted
            // detail rows, where UD_UOID=UO_ID refers to the outer row, and ifnull gives 0 when
            // none remain. For example, details of 10 and 15 with the 15 soft-deleted give a
            // completed quantity of 10. Callers must bind @UO_ID.
            string completedQuantity = " ifnull((select Sum(UD_Quantity) from UserOpreatorDetail where is_delete=0 and UD_UOID=UO_ID),0)";
            string badQuantity = " ifnull((select Sum(UD_BadQuantity) from UserOpreatorDetail where is_delete=0 and UD_UOID=UO_ID),0)";
            string weight = " ifnull((select Sum(UD_Weight) from UserOpreatorDetail where is_delete=0 and UD_UOID=UO_ID),0)";
            // Sql命令语句构造
            return "Update UserOpreator set UO_CompletedQuantity=" + completedQuantity + ", UO_BadQuantity=" + badQuantity + ", UO_Weight=" + weight + " where UO_ID=@UO_ID;";
        }


        /// <summary>
        /// 删除工单
        /// </summary>
        /// <param name="am"></param>
        /// <returns></returns>
        public AppMessage DeleteUO(AppMessage am)
        {
            am.ResponseMessage = "false";

            MySqlCommand cmd = new MySqlCommand();
            string UOIDS = string.Empty;
            // 构造参数语句
            for (int i = 0; i < am.UOS.Length; i++)
            {
                UOIDS = UOIDS + "@UO_ID" + i.ToString() + ",";
                cmd.Parameters.AddWithValue("@UO_ID" + i.ToString(), am.UOS[i].UO_ID);
            }
            // An empty UOS array sends no command and returns "false".
            if (UOIDS.Length > 0)
            {
                UOIDS = UOIDS.Substring(0, UOIDS.Length - 1);

                //动态构造语句
                cmd.CommandText = cmd.CommandText + "Update UserOpreatorDetail set is_delete=1 where UD_UOID in ( " + UOIDS + " );";

                //动态构造语句
                cmd.CommandText = cmd.CommandText + "Update UserOpreator set is_delete=1 where UO_ID in ( " + UOIDS + " );";


                int result = DE.ExecuteNonQuery(cmd);
                if (result > 0)
                {

                    // Only the UO_LCID of the first item is rebuilt, so a batch is expected to
                    // share one order line.
                    this.PGFlowStatusCreater(am.UOS[0].UO_LCID);//更新流转卡片

                    am.UODS = new UserOpreatorDetail_M[] { };
                    am.UOS = new UserOpreator_M[] { };
                    am.UO = new UserOpreator_M();
                    am.ResponseMessage = "true";

                }
            }
            return am;
        }

        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="am"></param>
        /// <returns></returns>
        public AppMessage DeleteUOD(AppMessage am)
        {
            am.ResponseMessage = "false";

            MySqlCommand cmd = new MySqlCommand();
            string UODIDS = string.Empty;
            // Same placeholder pattern as DeleteUO, using @UD_ID plus the item index.
            for (int i = 0; i < am.UODS.Length; i++)
            {
                UODIDS = UODIDS + "@UD_ID" + i.ToString() + ",";
                cmd.Parameters.AddWithValue("@UD_ID" + i.ToString(), am.UODS[i].UD_ID);
            }
            if (UODIDS.Length > 0)
            {
                UODIDS = UODIDS.Substring(0, UODIDS.Length - 1);
                cmd.CommandText = cmd.CommandText + "Update UserOpreatorDetail set is_delete=1 where UD_ID in ( " + UODIDS + " );";
                // Totals are recomputed only for am.UO.UO_ID, so the caller must send the owning
                // record in am.UO.
                cmd.CommandText += UOUpdateAfterUDActionCMDStr();

                cmd.Parameters.AddWithValue("@UO_ID", am.UO.UO_ID);


                int result = DE.ExecuteNonQuery(cmd);
                if (result > 0)
                {
                    am.UODS = new UserOpreatorDetail_M[] { };
                    am.ResponseMessage = "true";

                }
            }

            return am;
        }


        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="am"></param>
        /// <returns></returns>
        public AppMessage Login(AppMessage am)
        {
            // "null" remains when no user row is found or the table count is not three.
            am.ResponseMessage = "null";

            MySqlCommand cmd = new MySqlCommand();
            ArrayList al = new ArrayList();
            // Three queries whose result tables are read by position: user, role and permission
            // codes.
            cmd.CommandText = "select * from Users  where is_delete=0  and  U_LoginName=@U_LoginName limit 1;";
            al.Add(cmd.CommandText);
            cmd.CommandText = "select * from Roles  where is_delete=0  and  R_ID=(select UR_RID from User_Role where UR_UID=(select U_ID from Users where U_LoginName=@U_LoginName ));";
            al.Add(cmd.CommandText);
            cmd.CommandText = "select Permission.P_Code from Permission,Role_Permission,User_Role where Permission.is_delete=0 and Permission.P_Type=1 and Permission.P_ID=Role_Permission.RP_PID and Role_Permission.RP_RID=User_Role.UR_RID and User_Role.UR_UID=(select U_ID from Users where U_LoginName=@U_LoginName ) ";
            al.Add(cmd.CommandText);


            cmd.Parameters.AddWithValue("@U_LoginName", am.U_LoginName);
            cmd.CommandText = FormHelper.Serialize(al);
            DataSet ds = DE.ExecuteDataSet(cmd);

            if (ds.Tables.Count == 3)
            {
                DataTableReader rd = ds.Tables[0].CreateDataReader();

                while (rd.Read())
                {

                    // U_Type "0" answers "none", and U_Enabled "0" answers "disenabeld". Either
                    // one stops reading the user row before any fields are copied.
                    if (rd["U_Type"].ToString() == "0")
                    {
                        am.ResponseMessage = "none";
                        break;
                    }


                    if (rd["U_Enabled"].ToString() == "0")
                    {
                        am.ResponseMessage = "disenabeld";
                        break;
                    }
                    am.U_ID = rd["U_ID"].ToString();
                    am.U_LoginName = rd["U_LoginName"].ToString();
                    am.U_UserName = rd["U_UserName"].ToString();


                    //验证Md5加密密码
                    string U_password = rd["U_password"].ToString();
                    // The supplied password is checked against the stored value through
                    // FormHelper.verifyMd5Hash. On a mismatch the user fields are still filled,
                    // but ResponseMessage stays "null".
                    if (FormHelper.verifyMd5Hash(am.U_password, U_password))
                    {
                        am.ResponseMessage = "true";
                        am.U_password = rd["U_password"].ToString();
                    }

                    am.U_Enabled = rd["U_Enabled"].ToString();
                }

                // The role and permission tables are read even when the user check above ended
                // early. Only the first role row is used.
                DataTableReader rd1 = ds.Tables[1].CreateDataReader();

                while (rd1.Read())
                {
                    am.R_Name = rd1["R_Name"].ToString();
                    break;
                }

                DataTableReader rd2 = ds.Tables[2].CreateDataReader();

                am.R_Permissions = string.Empty;
                while (rd2.Read())
                {
                    am.R_Permissions = am.R_Permissions + rd2["P_Code"].ToString() + "\u0008";
                }

                if (am.R_Permissions != string.Empty)
                {
                    am.R_Permissions = am.R_Permissions.Substring(0, am.R_Permissions.Length - 1);
                }
            }

            return am;
        }

        /// <summary>
        /// 获取订单(任务)信息
        /// </summary>
        /// <param name="am"></param>
        /// <returns></returns>
        public AppMessage GetInfo(AppMessage am)
        {
            am.ResponseMessage = "null";

            // Only UO_OName survives from the incoming UO, so the onameLock count below uses the
            // requested operation name while every other field starts empty.
            string oname = am.UO.UO_OName;
            am.UO = new UserOpreator_M();
            am.UO.UO_OName = oname;
            am.UODS = new UserOpreatorDetail_M[] { };
            am.UOS = new UserOpreator_M[] { };

            MySqlCommand cmd = new MySqlCommand();
            ArrayList al = new ArrayList();

            //首先计算该订单已经锁定的数量 锁定值 = 任务数量 - 缺失数量 - 完工数量
            string PG_LockedQuantity = "ifnull((select sum(UO_FQuantity-UO_BadQuantity-UO_CompletedQuantity) from UserOpreator where is_delete=0 and UO_Status=0 and UO_LCID=pg.PG_ID),0)";

            string selectItems = "pg.PG_Name,pg.PG_GM,pg.PG_Dis,pg.PG_Status,pg.PG_Quantity," + PG_LockedQuantity + " as PG_LockedQuantity,po.PO_NO,po.PO_Status,po.PO_BTime,po.PO_ETime,po.PO_YWY,po.PO_Dis,g.G_Name,g.G_Code ";

            //获取任务单所有发送过来的字段
            cmd.CommandText = "select " + selectItems + " from PurchaseGoods as pg,PurchaseOrder as po,Guest as g where pg.is_delete=0 and  pg.PG_ID=@PG_ID and po.PO_ID=pg.PG_POID and g.G_ID=po.PO_GuestID;";
            al.Add(cmd.CommandText);
            // At most one open record (status 0) of this user on this order line.
            cmd.CommandText = "select * from UserOpreator  where is_delete=0  and UO_Status=0 and UO_LCID=@PG_ID and UO_UID=@U_ID limit 1;";
            al.Add(cmd.CommandText);
            // Details of that same open record, chosen by the same subquery.
            cmd.CommandText = "select * from UserOpreatorDetail  where is_delete=0  and UD_UOID=(select UO_ID from UserOpreator  where is_delete=0  and UO_Status=0 and UO_LCID=@PG_ID and UO_UID=@U_ID limit 1);";
            al.Add(cmd.CommandText);
            cmd.CommandText = "select * from Users  where is_delete=0  and  U_LoginName=@U_LoginName  limit 1;";
            al.Add(cmd.CommandText);
            cmd.CommandText = "select * from Roles  where is_delete=0  and  R_ID=(select UR_RID from User_Role where UR_UID=@U_ID);";
            al.Add(cmd.CommandText);
            cmd.CommandText = "select Permission.P_Code from Permission,Role_Permission,User_Role where Permission.is_delete=0 and Permission.P_Type=1 and Permission.P_ID=Role_Permission.RP_PID and Role_Permission.RP_RID=User_Role.UR_RID and User_Role.UR_UID=@U_ID; ";
            al.Add(cmd.CommandText);
            // Counts completed records on this line whose UO_OName equals the requested one or
            // starts with the prefix in the LIKE pattern.
            cmd.CommandText = "select Count(*) from UserOpreator  where is_delete=0  and (UO_OName=@UO_OName or UO_OName like '出货%') and UO_Status=1 and UO_LCID=@LCID;";
            al.Add(cmd.CommandText);


            cmd.CommandText = FormHelper.Serialize(al);

            cmd.Parameters.AddWithValue("@PG_ID", am.PG_ID);
            cmd.Parameters.AddWithValue("@U_LoginName", am.U_LoginName);
            cmd.Parameters.AddWithValue("@U_ID", am.U_ID);
            cmd.Parameters.AddWithValue("@UO_OName", am.UO.UO_OName);
            // @LCID and @PG_ID are both bound to am.PG_ID.
            cmd.Parameters.AddWithValue("@LCID", am.PG_ID);

            DataSet ds = DE.ExecuteDataSet(cmd);
            // Any other table count returns the reset message with "null".
            if (ds.Tables.Count == 7)
            {
                #region 读取订单信息
                DataTable dt = ds.Tables[0];
                DataTableReader rd = dt.CreateDataReader();
                while (rd.Read())
                {
                    // A "Y" in either status ends the call with "completed", before user, role and
                    // permission data are read. PG_Status "N" with PO_Status "Y" gives "NY", which
                    // matches.
                    if ((rd["PG_Status"].ToString() + rd["PO_Status"].ToString()).Contains("Y"))
                    {
                        am.ResponseMessage = "completed";
                        return am;
                    }

                    am.PG_Name = rd["PG_Name"].ToString();
                    am.PG_GM = rd["PG_GM"].ToString();
                    am.PG_Dis = rd["PG_Dis"].ToString();
                    am.PG_LockedQuantity = rd["PG_LockedQuantity"].ToString(); //锁定的数量
                    am.PG_OQuantity = rd["PG_Quantity"].ToString();

                    am.PO_BTime = FormHelper.ConvertToDateTime(rd["PO_BTime"]).ToString(DateTimeFormat);
                    am.PO_ETime = FormHelper.ConvertToDateTime(rd["PO_ETime"]).ToString(DateTimeFormat);
                    am.PO_NO = rd["PO_NO"].ToString();
                    am.PO_Dis = rd["PO_Dis"].ToString();
                    am.PO_YWY = rd["PO_YWY"].ToString();
                    am.G_Code = rd["G_Code"].ToString();
                    am.G_Name = rd["G_Name"].ToString();
                    // "flow_null" means the order line was found but no open record yet. It
                    // becomes "flow" below when one exists.
                    am.ResponseMessage = "flow_null";
                    break;
                }
                #endregion

                #region 读取工时清单操作
                dt = ds.Tables[1];
                rd = dt.CreateDataReader();
                while (rd.Read())
                {
                    UserOpreator_M uo = new UserOpreator_M();
                    uo.UO_ID = rd["UO_ID"].ToString();
                    uo.UO_UID = rd["UO_UID"].ToString();
                    uo.UO_UName = rd["UO_UName"].ToString();
                    uo.UO_LCID = rd["UO_LCID"].ToString();
                    uo.UO_Type = rd["UO_Type"].ToString();
                    uo.UO_FQuantity = rd["UO_FQuantity"].ToString();
                    uo.UO_Quantity = rd["UO_Quantity"].ToString();
                    uo.UO_BadQuantity = rd["UO_BadQuantity"].ToString();
                    uo.UO_LostQuantity = rd["UO_LostQuantity"].ToString();
                    uo.UO_Weight = rd["UO_Weight"].ToString();
                    uo.UO_BWeight = rd["UO_BWeight"].ToString();
                    uo.UO_EWeight = rd["UO_EWeight"].ToString();
                    uo.UO_Status = rd["UO_Status"].ToString();
                    uo.UO_BDate = FormHelper.ConvertToDateTime(rd["UO_BDate"]).ToString(DateTimeFormat);
                    uo.UO_EDate = FormHelper.ConvertToDateTime(rd["UO_EDate"]).ToString(DateTimeFormat);
                    uo.UO_KouKuan = rd["UO_KouKuan"].ToString();
                    uo.UO_UPrice = rd["UO_UPrice"].ToString();
                    uo.UO_JijiaQuantity = rd["UO_JijiaQuantity"].ToString();
                    uo.UO_Date = FormHelper.ConvertToDateTime(rd["UO_Date"]).ToString(DateTimeFormat);
                    uo.UO_Dis = rd["UO_Dis"].ToString();
                    uo.UO_Mark = rd["UO_Mark"].ToString();
                    uo.UO_InsertDate = FormHelper.ConvertToDateTime(rd["UO_InsertDate"]).ToString(DateTimeFormat);
                    uo.UO_ModifyDate = FormHelper.ConvertToDateTime(rd["UO_ModifyDate"]).ToString(DateTimeFormat);
                    uo.UO_CompletedQuantity = rd["UO_CompletedQuantity"].ToString();
                    uo.UO_UseTimeLong = rd["UO_UseTimeLong"].ToString();
                    uo.UO_LiuZhuanTimeLong = rd["UO_LiuZhuanTimeLong"].ToString();
                    uo.UO_PreID = rd["UO_PreID"].ToString();
                    uo.UO_OName = rd["UO_OName"].ToString();
                    uo.UO_NextOName = rd["UO_NextOName"].ToString();
                    am.UO = uo;
                    am.ResponseMessage = "flow";
                }
                #endregion

                #region 读取计件列表
                dt = ds.Tables[2];
                // The array is sized to the row count, so every slot is filled by the loop.
                am.UODS = new UserOpreatorDetail_M[dt.Rows.Count];
                rd = dt.CreateDataReader();
                int i = 0;
                while (rd.Read())
                {
                    UserOpreatorDetail_M uod = new UserOpreatorDetail_M();
                    uod.UD_ID = rd["UD_ID"].ToString();
                    uod.UD_UOID = rd["UD_UOID"].ToString();
                    uod.UD_Date = FormHelper.ConvertToDateTime(rd["UD_Date"]).ToString(DateTimeFormat);
                    uod.UD_Quantity = rd["UD_Quantity"].ToString();
                    uod.UD_Weight = rd["UD_Weight"].ToString();
                    uod.UD_BadQuantity = rd["UD_BadQuantity"].ToString();
                    uod.UD_BadWeight = rd["UD_BadWeight"].ToString();
                    uod.UD_UPrice = rd["UD_UPrice"].ToString();
                    uod.UD_Koukuan = rd["UD_Koukuan"].ToString();
                    uod.UD_Mark = rd["UD_Mark"].ToString();
                    uod.UD_Dis = rd["UD_Dis"].ToString();
                    uod.UD_NO = rd["UD_NO"].ToString();
                    uod.UD_GM = rd["UD_GM"].ToString();
                    uod.UD_InsertDate = FormHelper.ConvertToDateTime(rd["UD_InsertDate"]).ToString(DateTimeFormat);
                    uod.UD_LastModifyDate = FormHelper.ConvertToDateTime(rd["UD_LastModifyDate"]).ToString(DateTimeFormat);
                    am.UODS[i] = uod;
                    i++;
                }
                #endregion

                #region 读取用户信息
                dt = ds.Tables[3];
                rd = dt.CreateDataReader();
                while (rd.Read())
                {
                    am.U_ID = rd["U_ID"].ToString();
                    am.U_LoginName = rd["U_LoginName"].ToString();
                    am.U_UserName = rd["U_UserName"].ToString();
                    // getinfo needs no password, so the stored hash is not handed out.
                    am.U_password = string.Empty;
                    am.U_Enabled = rd["U_Enabled"].ToString();
                    // Disabled users and U_Type "0" users get the text "false"; otherwise the raw
                    // column value is kept.
                    if (am.U_Enabled == "0" || rd["U_Type"].ToString() == "0")
                    {
                        am.U_Enabled = "false";
                    }
                }
                #endregion

                #region 读取角色
                dt = ds.Tables[4];
                rd = dt.CreateDataReader();
                while (rd.Read())
                {
                    // Only the first role row is used.
                    am.R_Name = rd["R_Name"].ToString();
                    break;
                }
                #endregion

                #region 读取权限
                dt = ds.Tables[5];
                rd = dt.CreateDataReader();
                am.R_Permissions = string.Empty;
                while (rd.Read())
                {
                    am.R_Permissions = am.R_Permissions + rd["P_Code"].ToString() + "\u0008";
                }
                if (am.R_Permissions != string.Empty)
                {
                    // Same U+0008 joining and trailing trim as in Login.
                    am.R_Permissions = am.R_Permissions.Substring(0, am.R_Permissions.Length - 1);
                }
                #endregion

                #region 读取工序完工记录
                dt = ds.Tables[6];
                // A completed matching record overrides whichever status was set above, including
                // "flow" and "flow_null".
                if (dt.Rows.Count > 0 &&  FormHelper.StrToDouble(dt.Rows[0][0]) > 0)
                {
                    am.ResponseMessage = "onameLock";
                }
                #endregion
            }
            return am;
        }
    }
}
