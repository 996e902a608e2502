/*
 * Runs app messages through Operator.ResponseAppMessage against both SQLite and MySQL set up by
 * TestEnv, then checks the reply codes and, through TestEnv.Scalar, the rows in UserOpreator,
 * UserOpreatorDetail and PurchaseGoods. Message builds a request for one user and work order,
 * Insert opens an operation with insertuo, and Complete closes it with uocompleted. Most facts
 * chain these steps, so their order matters: an operation must be open before it can be completed,
 * and a completed one locks its name.
 */
using System;
using LanteVik;
using Newtonsoft.Json;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>App messages as the listener hands them on: JSON to AppMessage, Operator.ResponseAppMessage, back to JSON.</summary>
    public class AppMessageTests
    {
        /// <summary>
        /// The message goes to JSON and back before the call and again after it, so Operator and
        /// the assertions see only what survives serialisation.
        /// </summary>
        static AppMessage Respond(AppMessage am)
        {
            string json = JsonConvert.SerializeObject(am);
            AppMessage request = JsonConvert.DeserializeObject(json, typeof(AppMessage)) as AppMessage;
            return JsonConvert.DeserializeObject<AppMessage>(JsonConvert.SerializeObject(new Operator().ResponseAppMessage(request)));
        }

        /// <summary>
        /// Static, so the one-second offsets keep growing across every test in the class, not only
        /// within one.
        /// </summary>
        static int inserted;

        /// <summary>
        /// User 1 (login w1, name Worker) on work order 1 begun five hours ago, with an operation
        /// for 10 pieces begun an hour ago; only the action and operation name change per call.
        /// </summary>
        static AppMessage Message(string action, string oname)
        {
            AppMessage am = new AppMessage();
            am.Action = action;
            am.U_ID = "1";
            am.U_LoginName = "w1";
            am.PG_ID = "1";
            am.PO_BTime = DateTime.Now.AddHours(-5).ToString("yyyy-MM-dd HH:mm:ss");
            am.UO.UO_UID = "1";
            am.UO.UO_UName = "Worker";
            am.UO.UO_LCID = "1";
            am.UO.UO_FQuantity = "10";
            am.UO.UO_OName = oname;
            am.UO.UO_BDate = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss");
            // NewUOID finds the new operation by user and insert time, so each one gets its own second.
            am.UO.UO_InsertDate = DateTime.Now.AddSeconds(++inserted).ToString("yyyy-MM-dd HH:mm:ss");
            return am;
        }

        /// <summary>Starts an operation with insertuo and returns its UO_ID.</summary>
        static string Insert(string oname)
        {
            AppMessage reply = Respond(Message("insertuo", oname));
            Assert.Equal("true", reply.ResponseMessage);
            return reply.UO.UO_ID;
        }

        /// <summary>
        /// The counts go in as strings on a single detail entry; for example Complete(uoid, 8, 1)
        /// reports 8 good and 1 bad.
        /// </summary>
        static AppMessage Complete(string uoid, double quantity, double bad)
        {
            AppMessage am = Message("uocompleted", "");
            am.UO.UO_ID = uoid;
            UserOpreatorDetail_M uod = new UserOpreatorDetail_M();
            uod.UD_UOID = uoid;
            uod.UD_Quantity = quantity.ToString();
            uod.UD_BadQuantity = bad.ToString();
            am.UODS = new[] { uod };
            return Respond(am);
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void Connhand_AnswersConn(string dataBase)
        {
            TestEnv.Use(dataBase);
            // Only TestEnv.Use, not UseSeeded: connhand is expected to answer "conn" without any
            // seeded rows.
            Assert.Equal("conn", Respond(Message("connhand", "")).ResponseMessage);
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void Login_AnswersByPasswordAndUserState(string dataBase)
        {
            // Right password gives "true" with name, role and permissions joined by \b; a wrong
            // one gives "null", login off "disenabeld" and login none "none".
            TestEnv.UseSeeded(dataBase);
            AppMessage am = Message("login", "");
            am.U_password = TestEnv.Password;

            AppMessage ok = Respond(am);
            Assert.Equal("true", ok.ResponseMessage);
            Assert.Equal("Worker", ok.U_UserName);
            Assert.Equal("Workers", ok.R_Name);
            Assert.Equal("C01\bC02", ok.R_Permissions);

            am.U_password = "wrong";
            Assert.Equal("null", Respond(am).ResponseMessage);
            am.U_password = TestEnv.Password;
            am.U_LoginName = "off";
            Assert.Equal("disenabeld", Respond(am).ResponseMessage);
            am.U_LoginName = "none";
            Assert.Equal("none", Respond(am).ResponseMessage);
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void GetInfo_ReadsTheWorkOrderTheOpenOperationAndTheUser(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            // With no operation open yet, the reply is "flow_null" but still carries the work
            // order, supplier and role names.
            AppMessage empty = Respond(Message("getinfo", "车削"));
            Assert.Equal("flow_null", empty.ResponseMessage);
            Assert.Equal("Gear", empty.PG_Name);
            Assert.Equal("PO-1", empty.PO_NO);
            Assert.Equal("ACME", empty.G_Name);
            Assert.Equal("Workers", empty.R_Name);

            // Once an operation with one detail row exists, getinfo answers "flow" with that
            // operation, its single entry and the locked quantity of 10.
            string uoid = Insert("车削");
            TestEnv.Sql("insert into UserOpreatorDetail (UD_UOID,UD_Quantity) values (" + uoid + ",4);");
            AppMessage flow = Respond(Message("getinfo", "车削"));
            Assert.Equal("flow", flow.ResponseMessage);
            Assert.Equal(uoid, flow.UO.UO_ID);
            Assert.Single(flow.UODS);
            Assert.Equal("10", flow.PG_LockedQuantity);
            Assert.Equal("C01\bC02", flow.R_Permissions);
            // The password is expected to come back blanked.
            Assert.Equal("", flow.U_password);

            // After completion the same operation name is locked, and once the work order is
            // marked Y the answer becomes "completed".
            Complete(uoid, 9, 1);
            Assert.Equal("onameLock", Respond(Message("getinfo", "车削")).ResponseMessage);
            TestEnv.Sql("update PurchaseGoods set PG_Status='Y';");
            Assert.Equal("completed", Respond(Message("getinfo", "车削")).ResponseMessage);
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void InsertUO_LinksThePreviousOperationAndRefusesLockedOnes(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            string first = Insert("车削");
            // While 车削 is open, starting 铣削 gives "preLock"; after 车削 is completed, starting 车削
            // again gives "onameLock".
            Assert.Equal("preLock", Respond(Message("insertuo", "铣削")).ResponseMessage);
            Complete(first, 10, 0);
            Assert.Equal("onameLock", Respond(Message("insertuo", "车削")).ResponseMessage);

            AppMessage next = Message("insertuo", "铣削");
            // The insert time is sent with slashes instead of dashes; the reply must still carry
            // the newest UO_ID.
            next.UO.UO_InsertDate = next.UO.UO_InsertDate.Replace('-', '/');
            string second = Respond(next).UO.UO_ID;
            Assert.Equal(TestEnv.Scalar("select max(UO_ID) from UserOpreator"), second);
            // The new operation must point back to the completed one through UO_PreID and get a
            // flow time of zero or more.
            Assert.Equal(first, TestEnv.Scalar("select UO_PreID from UserOpreator where UO_ID=" + second));
            Assert.True(FormHelper.StrToDouble(TestEnv.Scalar("select UO_LiuZhuanTimeLong from UserOpreator where UO_ID=" + second)) >= 0);

            Complete(second, 10, 0);
            // 图纸下单 is expected to be stored as completed at once (status 1) with the full 10
            // pieces.
            Insert("图纸下单");
            Assert.Equal("1", TestEnv.Scalar("select UO_Status from UserOpreator where UO_OName='图纸下单'"));
            Assert.Equal("10", TestEnv.Scalar("select UO_CompletedQuantity from UserOpreator where UO_OName='图纸下单'"));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void UOCompleted_RecordsTheCountsAndWritesTheFlowCard(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            string uoid = Insert("车削");

            // With the ordered 10: 8 good and 1 bad.
            AppMessage reply = Complete(uoid, 8, 1);

            Assert.Equal("true", reply.ResponseMessage);
            Assert.Equal("1", TestEnv.Scalar("select UO_Status from UserOpreator where UO_ID=" + uoid));
            Assert.Equal("8", TestEnv.Scalar("select UO_CompletedQuantity from UserOpreator where UO_ID=" + uoid));
            Assert.Equal("1", TestEnv.Scalar("select UO_BadQuantity from UserOpreator where UO_ID=" + uoid));
            // Lost is 10 − 8 − 1 = 1.
            Assert.Equal("1", TestEnv.Scalar("select UO_LostQuantity from UserOpreator where UO_ID=" + uoid));
            // The current flow ends with the operation name and the worker marked (Y), each on its
            // own line; the work flow entry ends with \b.
            Assert.EndsWith("\r\n车削\r\nWorker(Y)", TestEnv.Scalar("select PG_CurrFlow from PurchaseGoods where PG_ID=1"));
            Assert.EndsWith("Worker(Y)\b", TestEnv.Scalar("select PG_WorkFlow from PurchaseGoods where PG_ID=1"));
            // A repeated completion still answers "true" but must not add a second detail row.
            Assert.Equal("true", Complete(uoid, 8, 1).ResponseMessage);
            Assert.Equal("1", TestEnv.Scalar("select count(*) from UserOpreatorDetail where UD_UOID=" + uoid));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void DeleteUO_MarksTheOperationAndItsEntriesDeleted(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            string uoid = Insert("车削");
            TestEnv.Sql("insert into UserOpreatorDetail (UD_UOID,UD_Quantity) values (" + uoid + ",4);");
            // The operation to delete is passed in UOS, not in UO.
            AppMessage am = Message("deleteuo", "");
            UserOpreator_M uo = new UserOpreator_M();
            uo.UO_ID = uoid;
            uo.UO_LCID = "1";
            am.UOS = new[] { uo };

            Assert.Equal("true", Respond(am).ResponseMessage);
            // Rows are flagged through is_delete rather than removed, and the work flow text is
            // emptied again.
            Assert.Equal("1", TestEnv.Scalar("select is_delete from UserOpreator where UO_ID=" + uoid));
            Assert.Equal("1", TestEnv.Scalar("select is_delete from UserOpreatorDetail where UD_UOID=" + uoid));
            Assert.Equal("", TestEnv.Scalar("select PG_WorkFlow from PurchaseGoods where PG_ID=1"));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void DeleteUOD_DeletesTheEntriesAndUpdatesTheTotals(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            string uoid = Insert("车削");
            // Two entries of 4 and 3 make the total of 7 set below.
            TestEnv.Sql("insert into UserOpreatorDetail (UD_UOID,UD_Quantity) values (" + uoid + ",4),(" + uoid + ",3);");
            TestEnv.Sql("update UserOpreator set UO_CompletedQuantity=7 where UO_ID=" + uoid + ";");
            AppMessage am = Message("deleteuod", "");
            am.UO.UO_ID = uoid;
            UserOpreatorDetail_M uod = new UserOpreatorDetail_M();
            // Deleting the lower UD_ID, the entry of 4, should leave 7 − 4 = 3.
            uod.UD_ID = TestEnv.Scalar("select min(UD_ID) from UserOpreatorDetail");
            am.UODS = new[] { uod };

            Assert.Equal("true", Respond(am).ResponseMessage);
            Assert.Equal("3", TestEnv.Scalar("select UO_CompletedQuantity from UserOpreator where UO_ID=" + uoid));
        }
    }
}
