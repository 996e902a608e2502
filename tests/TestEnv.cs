using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Text;
using System.Data.SQLite;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using LanteVik;
using Xunit;

// ServiceConfig._BackUPConfig and port 9458 are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// A ResDirectory with its SQLite database, the MariaDB test database, the config file and a client of port 9458.
    /// </summary>
    static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "lantevik-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string ResDirectory = Path.Combine(Root, "res");
        public static readonly string TargetDirectory = Path.Combine(Root, "bak");
        public static readonly string MySqlServer = Environment.GetEnvironmentVariable("LANTEVIK_TEST_MYSQL") ?? "server=localhost;port=3306;uid=lantevik;pwd=lantevik";
        public const string MySqlDatabase = "lantevik_test";
        public const string ConfigFile = "/MeltaRoAutoBKConfig.db";

        static string Schema(string name)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema", name));
        }

        /// <summary>A fresh ResDirectory/Grids.dll from the schema, and the service's settings pointing at it.</summary>
        public static BackUPConfig UseSqlite()
        {
            ResetDirectories();
            string db = Path.Combine(ResDirectory, "Grids.dll");
            File.Delete(db);
            BackUPConfig cfg = NewConfig("sqlite", "Data Source=" + db);
            using (SQLiteConnection conn = new SQLiteConnection(cfg.DBConnStr))
            {
                conn.Open();
                new SQLiteCommand(Schema("sqlite.sql"), conn).ExecuteNonQuery();
            }
            return ServiceConfig._BackUPConfig = cfg;
        }

        /// <summary>A fresh MariaDB test database from the schema, and the service's settings pointing at it.</summary>
        public static BackUPConfig UseMySql()
        {
            ResetDirectories();
            using (MySqlConnection conn = new MySqlConnection(MySqlServer))
            {
                conn.Open();
                new MySqlCommand("DROP DATABASE IF EXISTS " + MySqlDatabase + "; CREATE DATABASE " + MySqlDatabase + " CHARACTER SET utf8mb4; USE " + MySqlDatabase + ";" + Schema("mysql.sql"), conn).ExecuteNonQuery();
            }
            return ServiceConfig._BackUPConfig = NewConfig("mysql", MySqlServer + ";database=" + MySqlDatabase);
        }

        static void ResetDirectories()
        {
            foreach (string dir in new[] { ResDirectory, TargetDirectory })
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
        }

        public static BackUPConfig Use(string dataBase)
        {
            return dataBase == "sqlite" ? UseSqlite() : UseMySql();
        }

        public const string Password = "secret";

        /// <summary>
        /// A fresh database with users w1 (role Workers: C01, C02 and a menu entry), off (disabled) and none (U_Type 0),
        /// and one work order: PurchaseGoods 1 (Gear, 100) of PurchaseOrder PO-1 for Guest ACME.
        /// </summary>
        public static void UseSeeded(string dataBase)
        {
            Use(dataBase);
            string md5 = FormHelper.getMd5Hash(Password);
            Sql("insert into Users (U_LoginName,U_UserName,U_password,U_Enabled,U_Type) values ('w1','Worker','" + md5 + "',1,1),('off','Off','" + md5 + "',0,1),('none','None','" + md5 + "',1,0);"
                + "insert into Roles (R_Name) values ('Workers'); insert into User_Role (UR_UID,UR_RID) values (1,1);"
                + "insert into Permission (P_Name,P_Code,P_Type) values ('Count','C01',1),('Report','C02',1),('Menu','M01',0);"
                + "insert into Role_Permission (RP_RID,RP_PID) values (1,1),(1,2),(1,3);"
                + "insert into Guest (G_Name,G_Code) values ('ACME','A01');"
                + "insert into PurchaseOrder (PO_NO,PO_GuestID,PO_BTime,PO_ETime,PO_YWY,PO_Dis) values ('PO-1',1,'2026-01-01 08:00:00','2026-02-01 08:00:00','Li','rush');"
                + "insert into PurchaseGoods (PG_POID,PG_Name,PG_GM,PG_Dis,PG_Quantity) values (1,'Gear','M8','steel',100);");
        }

        /// <summary>Runs SQL through the service's own helper for the configured database, without the SystemConfig stamp.</summary>
        public static void Sql(string sql)
        {
            new DataExecute().SysExecuteNonQuery(new MySqlCommand(sql));
        }

        /// <summary>The first cell of a query, as text.</summary>
        public static string Scalar(string sql)
        {
            DataTable dt = new DataExecute().ExecuteDataSet(new MySqlCommand(sql)).Tables[0];
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0].ToString();
        }

        static BackUPConfig NewConfig(string dataBase, string connStr)
        {
            BackUPConfig cfg = new BackUPConfig();
            cfg.DataBase = dataBase;
            cfg.DBConnStr = connStr;
            cfg.ResDirectory = ResDirectory;
            cfg.TargetDirectory = TargetDirectory;
            cfg.BackUPFilesCount = 2;
            return cfg;
        }

        /// <summary>Writes the config file as the README makes it: the JSON, gzip-compressed, base64-encoded.</summary>
        public static void WriteConfigFile(object config)
        {
            MemoryStream ms = new MemoryStream();
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
            {
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(config));
                gz.Write(json, 0, json.Length);
            }
            File.WriteAllText(ConfigFile, Convert.ToBase64String(ms.ToArray()));
        }

        /// <summary>
        /// The service's class with its 10 s timer stopped, so that it does not re-read the config file during a test,
        /// and its listener taken as started, so that port 9458 stays free for the service process and the stand-in guest.
        /// </summary>
        public static AutoBackUpService NewService()
        {
            AutoBackUpService service = new AutoBackUpService();
            ((System.Timers.Timer)typeof(AutoBackUpService).GetField("t_Main", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Stop();
            typeof(AutoBackUpService).GetField("TcpListenerStart", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, true);
            return service;
        }

        public static void Start(AutoBackUpService service)
        {
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
        }

        /// <summary>Writes a file, with its folder, and sets its write time.</summary>
        public static void Write(string path, string text, DateTime time)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTime(path, time);
        }

        /// <summary>Sends one request to port 9458; shutdown ends a request that has no end marker.</summary>
        public static byte[] Send(string request, bool shutdown = true)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 9458))
            {
                NetworkStream ns = client.GetStream();
                byte[] buff = Encoding.UTF8.GetBytes(request);
                ns.Write(buff, 0, buff.Length);
                if (shutdown)
                    client.Client.Shutdown(SocketShutdown.Send);
                MemoryStream ms = new MemoryStream();
                ns.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static string SendText(string request, bool shutdown = true)
        {
            return Encoding.UTF8.GetString(Send(request, shutdown));
        }
    }

    /// <summary>
    /// The service as the README starts it: mono-service running LanteVik.exe with MONO_IOMAP=all, from a config file
    /// for SQLite with a ResDirectory of its own. It is stopped when the test class that uses it is done.
    /// </summary>
    public class ServiceProcess : IDisposable
    {
        public readonly string ResDirectory = Path.Combine(TestEnv.Root, "service-res");
        Process process;

        public ServiceProcess()
        {
            Directory.CreateDirectory(Path.Combine(ResDirectory, "StyleBGImage"));
            BackUPConfig cfg = new BackUPConfig();
            cfg.DataBase = "sqlite";
            cfg.DBConnStr = "Data Source=" + Path.Combine(ResDirectory, "Grids.dll");
            cfg.ResDirectory = ResDirectory;
            cfg.TargetDirectory = Path.Combine(TestEnv.Root, "service-bak");
            cfg.BackUPTime = DateTime.Now.AddHours(1);
            TestEnv.WriteConfigFile(cfg);

            ProcessStartInfo psi = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(TestEnv.Root, "service.lock") + " LanteVik.exe");
            psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(psi);
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 9458)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            Dispose();
            throw new Exception("port 9458 did not open");
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            File.Delete(TestEnv.ConfigFile);
        }
    }
}
