/*
 * Drives DataExecute.NetCMDExecute with a FenrerexNetSqlCommand serialized to JSON, once on SQLite
 * and once on MariaDB, over the data seeded by TestEnv.UseSeeded. Run builds the command from
 * name/value pairs, and Plain unwraps replies that arrive as a JSON string. Failures come back as
 * raw text starting with a backspace and Error:, which is not JSON, so those replies are checked
 * unparsed. The last test calls FormHelper.SQLItemsCreater directly, with no database.
 */
using System;
using System.Collections;
using System.Linq;
using LanteVik;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>SQLCommand requests as the listener hands them on: the JSON between the markers to DataExecute.NetCMDExecute.</summary>
    public class SqlCommandTests
    {
        static string Run(string dataBase, string commandType, string text, params string[] nameValues)
        {
            FenrerexNetSqlCommand cmd = new FenrerexNetSqlCommand();
            cmd.DataBase = dataBase;
            cmd.CommandType = commandType;
            cmd.CommandText = text;
            // tester is the name later looked up in SystemConfig.CurrUser to see whether an
            // ExecuteNonQuery stamped it.
            cmd.CurrUser = "tester";
            cmd.Parameters = new FenrerexNetSqlCommandParameters[nameValues.Length / 2];
            for (int i = 0; i < cmd.Parameters.Length; i++)
            {
                cmd.Parameters[i] = new FenrerexNetSqlCommandParameters();
                cmd.Parameters[i].ParameterName = nameValues[2 * i];
                cmd.Parameters[i].Value = nameValues[2 * i + 1];
            }
            return new DataExecute().NetCMDExecute(JsonConvert.SerializeObject(cmd));
        }

        /// <summary>The reply of ExecuteNonQuery, ExecuteScalar and the others: JSON text on both databases.</summary>
        static string Plain(string reply)
        {
            // A count of 1 arrives as the JSON text "1", and deserializing it as a string gives 1.
            return JsonConvert.DeserializeObject<string>(reply);
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void ExecuteDataSet_RunsAQueryWithItsParameters(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            // The parsed reply maps each table name to an array of row objects, and a single query
            // fills Table1.
            JObject ds = JObject.Parse(Run(dataBase, "ExecuteDataSet", "select G_Name from Guest where G_Code=@G_Code;", "@G_Code", "A01"));
            Assert.Equal("ACME", (string)ds["Table1"][0]["G_Name"]);
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void ExecuteDataSet_RunsASerializedListOfQueriesIntoOneTableEach(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            ArrayList queries = new ArrayList { "select G_Name from Guest;", "select U_LoginName from Users where U_ID=@U_ID;" };
            // The command text is itself a serialized ArrayList of queries, and each query fills
            // its own table in list order: Table1, then Table2. The shared parameter @U_ID is used
            // only by the second query.
            JObject ds = JObject.Parse(Run(dataBase, "ExecuteDataSet", FormHelper.Serialize(queries), "@U_ID", "2"));
            Assert.Equal("ACME", (string)ds["Table1"][0]["G_Name"]);
            Assert.Equal("off", (string)ds["Table2"][0]["U_LoginName"]);
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void ExecuteDataSet_FillsAnEmptyResultWithOneMarkerRow(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            JObject ds = JObject.Parse(Run(dataBase, "ExecuteDataSet", "select G_ID,G_Name from Guest where G_ID=0;"));
            // G_ID 0 matches no seeded guest. Instead of an empty array, the table holds one row
            // whose G_ID is the value asserted here.
            Assert.Equal("-284435005", (string)ds["Table1"][0]["G_ID"]);
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void ExecuteDataSet_ReturnsADateRangeWholeFromItsWindows(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            string f = "yyyy-MM-dd HH:mm:ss";
            DateTime today = DateTime.Now.Date;
            // Rows sit 200, 95, 40 and 1 days back and one hour into today. The range from 120
            // days back to 2 days ahead keeps the last four: quantities 2, 3, 4 and 5.
            TestEnv.Sql("insert into UserOpreatorDetail (UD_Date,UD_Quantity) values ('" + today.AddDays(-200).ToString(f) + "',1),('" + today.AddDays(-95).AddHours(9).ToString(f)
                + "',2),('" + today.AddDays(-40).AddHours(9).ToString(f) + "',3),('" + today.AddDays(-1).AddHours(9).ToString(f) + "',4),('" + today.AddHours(1).ToString(f) + "',5);");

            JObject ds = JObject.Parse(Run(dataBase, "ExecuteDataSet", "select UD_Quantity from UserOpreatorDetail where UD_Date>=@BDate and UD_Date<=@EDate order by UD_Date;",
                "@BDate", today.AddDays(-120).ToString(f), "@EDate", today.AddDays(2).ToString(f)));

            // Ordering by UD_Date fixes the expected order as 2, 3, 4, 5.
            Assert.Equal(new[] { 2.0, 3.0, 4.0, 5.0 }, ((JArray)ds["Table1"]).Select(r => (double)r["UD_Quantity"]).ToArray());

            // A nested select inside the where clause still has to return the same range whole.
            // The subquery narrows it to quantities above 2, which gives 3, 4, 5.
            ds = JObject.Parse(Run(dataBase, "ExecuteDataSet", "select UD_Quantity from UserOpreatorDetail where UD_Date>=@BDate and UD_Date<=@EDate and UD_Quantity in (select UD_Quantity from UserOpreatorDetail where UD_Quantity>2) order by UD_Date;",
                "@BDate", today.AddDays(-120).ToString(f), "@EDate", today.AddDays(2).ToString(f)));
            Assert.Equal(new[] { 3.0, 4.0, 5.0 }, ((JArray)ds["Table1"]).Select(r => (double)r["UD_Quantity"]).ToArray());
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void ExecuteNonQuery_CountsTheRowsAndStampsSystemConfig(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            // One inserted row gives the count 1. The same call stamps SystemConfig with CurrUser
            // and an OperationTime.
            string reply = Run(dataBase, "ExecuteNonQuery", "insert into Guest (G_Name,G_Code) values (@G_Name,@G_Code);", "@G_Name", "Beta", "@G_Code", "B01");
            Assert.Equal("1", Plain(reply));
            Assert.Equal("tester", TestEnv.Scalar("select CurrUser from SystemConfig"));
            Assert.NotEqual("", TestEnv.Scalar("select OperationTime from SystemConfig"));
            // An update that matches no G_Code still succeeds, with the count 0.
            Assert.Equal("0", Plain(Run(dataBase, "ExecuteNonQuery", "update Guest set G_Name=@G_Name where G_Code=@G_Code;", "@G_Name", "X", "@G_Code", "none")));
        }

        [Theory]
        [InlineData("sqlite", "G_Code", "客户代码\"A01\"")]
        [InlineData("mysql", "G_Code", "客户代码\"A01\"")]
        public void ExecuteNonQuery_NamesTheDuplicatedValue(string dataBase, string column, string named)
        {
            TestEnv.UseSeeded(dataBase);
            // Only the column under test gets the seeded value. With G_Code A01 the insert
            // collides with ACME's code, while the name Beta is new.
            string reply = Run(dataBase, "ExecuteNonQuery", "insert into Guest (G_Name,G_Code) values (@G_Name,@G_Code);",
                "@G_Name", column == "G_Name" ? "ACME" : "Beta", "@G_Code", column == "G_Code" ? "A01" : "B01");
            // The reply is raw error text, not JSON, and it carries the duplicated value "A01".
            // The empty CurrUser shows that the failed insert left SystemConfig unstamped.
            Assert.Equal("\bError:您输入的" + named + "已存在，请更换后重试！", reply);
            Assert.Equal("", TestEnv.Scalar("select CurrUser from SystemConfig"));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void ExecuteScalar_AnswersTheFirstCell_OrTheError(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            // All three seeded users have U_ID above 0, so the first cell is 3.
            Assert.Equal("3", Plain(Run(dataBase, "ExecuteScalar", "select count(*) from Users where U_ID>@U_ID;", "@U_ID", "0")));
            // An error reply is raw text starting with \b, so it is checked without Plain.
            Assert.StartsWith("\bError:", Run(dataBase, "ExecuteScalar", "select count(*) from NoSuchTable;"));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void NewCreateDataString_AnswersTheFirstCellAsText(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            // PO_ID 1 is the seeded order PO-1, whose number comes back as text.
            Assert.Equal("PO-1", Plain(Run(dataBase, "NewCreateDataString", "select PO_NO from PurchaseOrder where PO_ID=@PO_ID;", "@PO_ID", "1")));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void SysExecuteNonQuery_RunsWithoutTheStamp(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            // With no where clause every guest is renamed. The seed holds one guest, so the count
            // is 1.
            Assert.Equal("1", Plain(Run(dataBase, "SysExecuteNonQuery", "update Guest set G_Name=@G_Name;", "@G_Name", "Gamma")));
            Assert.Equal("Gamma", TestEnv.Scalar("select G_Name from Guest"));
            // OperationTime stays empty because, unlike ExecuteNonQuery, this command type writes
            // no stamp.
            Assert.Equal("", TestEnv.Scalar("select OperationTime from SystemConfig"));
            // This insert is expected to fail, and the failure comes back as raw error text rather
            // than JSON.
            Assert.StartsWith("\bError:", Run(dataBase, "SysExecuteNonQuery", "insert into Guest (G_Name,G_Code) values (@G_Name,@G_Code);", "@G_Name", "Gamma", "@G_Code", "A09"));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void AFailingQueryAnswersWithTheError(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            Assert.StartsWith("\bError:", Run(dataBase, "ExecuteDataSet", "select * from NoSuchTable;"));
        }

        [Fact]
        public void SQLItemsCreater_SplitsAtTheOuterFrom()
        {
            string where = null, select = null;
            // The inner select's from, inside parentheses, is skipped. select gets the list
            // between select and the outer from, and where gets everything from that from onward,
            // without the trailing semicolon.
            FormHelper.SQLItemsCreater(ref where, ref select, "select a,(select max(x) from t2) as m from t1 where d>=@BDate;");
            Assert.Equal("a,(select max(x) from t2) as m", select.Trim());
            Assert.Equal("from t1 where d>=@BDate", where);
        }
    }
}
