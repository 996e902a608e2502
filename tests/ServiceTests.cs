/*
 * Sends requests over port 9458 to a real service process started by the ServiceProcess fixture,
 * which serves its own ResDirectory. ServiceStartTests instead drive an AutoBackUpService made
 * in-process by TestEnv.NewService. TestEnv.SendText shuts down the sending side by default, so
 * the service sees where a request without an end marker stops, and the reply is read until the
 * service closes the connection.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Sockets;
using LanteVik;
using MySql.Data.MySqlClient;
using Xunit;

namespace BackEnd.Tests
{
    public class ServiceTests : IClassFixture<ServiceProcess>
    {
        /// <summary>
        /// The fixture's ResDirectory; files written here are the ones the running service reads.
        /// </summary>
        readonly string res;

        public ServiceTests(ServiceProcess service)
        {
            res = service.ResDirectory;
        }

        [Fact]
        public void Start_ReadsTheConfigFileAndOpensPort9458()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 9458))
                Assert.True(client.Connected);
        }

        [Fact]
        public void List_NamesTheStyleBGImageFiles()
        {
            File.WriteAllText(Path.Combine(res, "StyleBGImage", "bg1.png"), "1");

            // With the single file written, the reply is its name followed by a colon.
            Assert.Equal("bg1.png:", TestEnv.SendText("LIST"));
        }

        [Fact]
        public void GetApp_AnswersWithTheApkAsAnHttpDownload()
        {
            File.WriteAllText(Path.Combine(res, "app.apk"), "APK");

            // Passing false keeps the send side open, because this request ends with its blank
            // line as an HTTP request does.
            string reply = TestEnv.SendText("GET /APP HTTP/1.1\r\n\r\n", false);

            Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
            Assert.Contains("filename=FenrerexAS.apk", reply);
            Assert.EndsWith("\r\n\r\nAPK", reply);
        }

        [Fact]
        public void File_SendsTheBytes_AndRefusesANameOutsideResDirectory()
        {
            File.WriteAllText(Path.Combine(res, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(TestEnv.Root, "secret.txt"), "secret");

            Assert.Equal("hello", TestEnv.SendText("FILE:\\a.txt"));
            // A name that climbs out of ResDirectory with .. gets an empty reply, not the contents
            // of secret.txt in Root.
            Assert.Equal("", TestEnv.SendText("FILE:\\..\\secret.txt"));
        }

        [Fact]
        public void DFileDate_GivesTheLastWriteTime()
        {
            string file = Path.Combine(res, "d.txt");
            File.WriteAllText(file, "hello");
            File.SetLastWriteTime(file, new DateTime(2020, 5, 6, 7, 8, 9));

            // The reply uses the yyyy-MM-dd HH:mm:ss form, so 7:08:09 comes back zero-padded as
            // 07:08:09.
            Assert.Equal("2020-05-06 07:08:09", TestEnv.SendText("DFileDate:\\d.txt"));
        }
    }

    public class ServiceStartTests
    {
        [Fact]
        public void Start_WithAnUnreadableConfigLeavesNoSettings()
        {
            File.WriteAllText(TestEnv.ConfigFile, "not base64 gzip");
            try
            {
                // The config file holds text that is not base64 gzip, so OnStart cannot read it
                // and DBConnStr is expected to stay null.
                AutoBackUpService service = TestEnv.NewService();
                TestEnv.Start(service);
                Assert.Null(ServiceConfig._BackUPConfig.DBConnStr);
            }
            finally
            {
                File.Delete(TestEnv.ConfigFile);
            }
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void Heartbeat_WritesPRCDate(string dataBase)
        {
            TestEnv.Use(dataBase);
            // One second of slack on each side lets the stamp pass when the clock second turns
            // over between these calls.
            DateTime before = DateTime.Now.AddSeconds(-1);

            // Serverhanding is called directly, without OnStart, using the settings that Use just
            // placed in ServiceConfig.
            TestEnv.NewService().Serverhanding();

            // A MySqlCommand is passed for SQLite too, because DataExecute runs it on whichever
            // database is configured.
            MySqlCommand cmd = new MySqlCommand("select PRCDate from SystemConfig;");
            DataTable dt = new DataExecute().ExecuteDataSet(cmd).Tables[0];
            Assert.InRange(FormHelper.ConvertToDateTime(dt.Rows[0][0]), before, DateTime.Now.AddSeconds(1));
        }
    }
}
