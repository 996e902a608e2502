/*
 * Checks that the ObjectJson types match what the service reads. A command built from them and
 * serialized with Json.NET is run by DataExecute.NetCMDExecute. A config written from them through
 * TestEnv.WriteConfigFile is read back by OnStart into ServiceConfig._BackUPConfig. Each test has
 * TestEnv prepare the database or the config file first.
 */
using System;
using System.IO;
using System.Linq;
using LanteVik;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class ObjectJsonTests
    {
        [Theory]
        [InlineData("sqlite")]
        [InlineData("mysql")]
        public void ACommandBuiltFromObjectJsonIsRunByTheService(string dataBase)
        {
            TestEnv.UseSeeded(dataBase);
            // Parameters are matched to the placeholders by name. With U_Enabled 0 and U_Type 1,
            // only the seeded user off matches, so Single() throws if the seed ever holds more or
            // fewer such users.
            ObjectJson.FenrerexNetSqlCommand cmd = new ObjectJson.FenrerexNetSqlCommand();
            cmd.DataBase = dataBase;
            cmd.CommandType = "ExecuteDataSet";
            cmd.CommandText = "select U_LoginName from Users where U_Enabled=@U_Enabled and U_Type=@U_Type;";
            cmd.Parameters = new[] { new ObjectJson.FenrerexNetSqlCommandParameters(), new ObjectJson.FenrerexNetSqlCommandParameters() };
            cmd.Parameters[0].ParameterName = "@U_Enabled";
            cmd.Parameters[0].Value = "0";
            cmd.Parameters[1].ParameterName = "@U_Type";
            cmd.Parameters[1].Value = "1";

            JObject ds = JObject.Parse(new DataExecute().NetCMDExecute(JsonConvert.SerializeObject(cmd)));

            Assert.Equal("off", (string)ds["Table1"].Single()["U_LoginName"]);
        }

        [Fact]
        public void AConfigWrittenFromObjectJsonIsReadBackByTheService()
        {
            ObjectJson.BackUPConfig written = new ObjectJson.BackUPConfig();
            written.BackUPTime = new DateTime(2020, 1, 2, 3, 4, 0);
            written.TargetDirectory = "/srv/bak";
            written.ResDirectory = "/srv/res";
            written.DataBase = "mysql";
            written.DataBaseName = "lantevik";
            written.DBConnStr = "server=localhost;database=lantevik";
            written.BackUPFilesCount = 7;
            written.Server = "localhost";
            written.Port = "3306";
            written.User = "u";
            written.Password = "p";
            TestEnv.WriteConfigFile(written);
            try
            {
                // Start invokes OnStart by reflection on a service whose timer is stopped. The
                // finally removes the shared config file even if OnStart throws, so later tests do
                // not pick it up.
                TestEnv.Start(TestEnv.NewService());
            }
            finally
            {
                File.Delete(TestEnv.ConfigFile);
            }

            // Comparing the two serializations checks every property at once, the DateTime
            // included, rather than field by field.
            Assert.Equal(JsonConvert.SerializeObject(written), JsonConvert.SerializeObject(ServiceConfig._BackUPConfig));
        }
    }
}
