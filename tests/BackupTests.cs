/*
 * Tests AutoBackUpService's timer and DataBackUP against the SQLite or MySQL setup from TestEnv,
 * reaching private members by reflection. Tick writes a config file with the wanted BackUPTime,
 * runs one tick on a fresh service and deletes the file again. The static IsBackUped flag survives
 * from service to service, so each timer test sets it first. The timer tests poll the target
 * folder and the database instead of checking straight after the tick.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LanteVik;
using Xunit;

namespace BackEnd.Tests
{
    public class BackupTests
    {
        static readonly string Res = TestEnv.ResDirectory;
        static readonly string Target = TestEnv.TargetDirectory;

        /// <summary>One tick of the service's 10 s timer, with the given BackUPTime in its config file.</summary>
        static void Tick(BackUPConfig cfg, DateTime backUPTime)
        {
            cfg.BackUPTime = backUPTime;
            TestEnv.WriteConfigFile(cfg);
            try
            {
                // Calls the private timer handler with a null sender, as one firing of the timer
                // would.
                typeof(AutoBackUpService).GetMethod("t_Main_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(TestEnv.NewService(), new object[] { null, EventArgs.Empty });
            }
            finally
            {
                File.Delete(TestEnv.ConfigFile);
            }
        }

        static FieldInfo IsBackUped = typeof(AutoBackUpService).GetField("IsBackUped", BindingFlags.NonPublic | BindingFlags.Static);

        static string[] Baks()
        {
            return Directory.Exists(Target) ? Directory.GetFiles(Target, "*.bak") : new string[0];
        }

        [Fact]
        public void Timer_BacksUpSqliteAtBackUPTime()
        {
            BackUPConfig cfg = TestEnv.UseSqlite();
            IsBackUped.SetValue(null, false);
            TestEnv.Write(Path.Combine(Res, "UserFace", "u.png"), "face", new DateTime(2020, 1, 1));

            Tick(cfg, DateTime.Now);

            // Polls up to 100 × 100 ms for a single .bak and a PUPDate stamp; the name must be 14
            // digits, like the 20030101000000.bak names below.
            for (int i = 0; i < 100 && (Baks().Length == 0 || TestEnv.Scalar("select PUPDate from SystemConfig") == ""); i++)
                Thread.Sleep(100);
            Assert.Matches(@"^\d{14}\.bak$", Path.GetFileName(Baks().Single()));
            Assert.NotEqual("", TestEnv.Scalar("select PUPDate from SystemConfig"));
            // Files under Res are expected to reappear under Target/res.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(Target, "res", "UserFace", "u.png")); i++)
                Thread.Sleep(100);
            Assert.Equal("face", File.ReadAllText(Path.Combine(Target, "res", "UserFace", "u.png")));
        }

        [Fact]
        public void Timer_SkipsTheBackupBeforeBackUPTime_MoreThan8HoursAfter_AndOnceDone()
        {
            BackUPConfig cfg = TestEnv.UseSqlite();
            IsBackUped.SetValue(null, true);
            // Already done today: the flag stays true and nothing runs.
            Tick(cfg, DateTime.Now);
            Assert.True((bool)IsBackUped.GetValue(null));

            // A BackUPTime an hour ahead resets the flag for the next backup.
            Tick(cfg, DateTime.Now.AddHours(1));
            Assert.False((bool)IsBackUped.GetValue(null));

            IsBackUped.SetValue(null, true);
            // More than 8 hours past BackUPTime, the tick resets the flag instead of backing up.
            Tick(cfg, DateTime.Now.AddHours(-9));
            Assert.False((bool)IsBackUped.GetValue(null));

            // Gives any backup these ticks might have started 300 ms to appear before checking
            // that none did.
            Thread.Sleep(300);
            Assert.Empty(Baks());
        }

        [Fact]
        public void Backup_KeepsTheNewestBakFiles()
        {
            TestEnv.UseSqlite();
            // Three older .bak files from 2001 to 2003 plus one .adbk dump.
            for (int year = 2001; year <= 2003; year++)
                TestEnv.Write(Path.Combine(Target, year + "0101000000.bak"), "old", new DateTime(year, 1, 1));
            TestEnv.Write(Path.Combine(Target, "20000101000000.adbk"), "dump", new DateTime(2000, 1, 1));

            new DataBackUP().DataBackup(null, null);

            // After the new backup, two .bak files remain, the new one and 20030101000000, while
            // the .adbk is left alone.
            Assert.Equal(2, Baks().Length);
            Assert.True(File.Exists(Path.Combine(Target, "20030101000000.bak")));
            Assert.False(File.Exists(Path.Combine(Target, "20020101000000.bak")));
            Assert.True(File.Exists(Path.Combine(Target, "20000101000000.adbk")));
        }

        [Fact]
        public void Backup_MirrorsChangedFilesOnly()
        {
            TestEnv.UseSqlite();
            TestEnv.Write(Path.Combine(Res, "a.txt"), "a", new DateTime(2020, 1, 1));
            TestEnv.Write(Path.Combine(Res, "Material", "b.nst"), "b", new DateTime(2020, 1, 1));
            new DataBackUP().DataBackup(null, null);
            // Same write time as the source, so the target copy is kept; b.nst has a newer write
            // time and is copied again.
            TestEnv.Write(Path.Combine(Target, "res", "a.txt"), "copy kept", new DateTime(2020, 1, 1));
            TestEnv.Write(Path.Combine(Res, "Material", "b.nst"), "b changed", new DateTime(2021, 1, 1));

            new DataBackUP().DataBackup(null, null);

            Assert.Equal("copy kept", File.ReadAllText(Path.Combine(Target, "res", "a.txt")));
            Assert.Equal("b changed", File.ReadAllText(Path.Combine(Target, "res", "Material", "b.nst")));
        }

        [Fact]
        public void MySqlBackup_WithoutADumpToStartLeavesTheStampAndTheOldDumps()
        {
            TestEnv.UseMySql();
            // Even with no backups to keep, the old dump must survive and PUPDate stay empty when
            // no dump is made.
            ServiceConfig._BackUPConfig.BackUPFilesCount = 0;
            TestEnv.Write(Path.Combine(Target, "20000101000000.adbk"), "dump", new DateTime(2000, 1, 1));

            new DataBackUP().DataBackup(null, null);

            Assert.True(File.Exists(Path.Combine(Target, "20000101000000.adbk")));
            Assert.Equal("", TestEnv.Scalar("select PUPDate from SystemConfig"));
        }

        [Fact]
        public void QuoteArgument_EscapesQuotesAndTrailingBackslashes()
        {
            // The expected quoting follows the Windows command-line rules: backslashes before a
            // quote are doubled and the quote escaped, trailing backslashes are doubled so the
            // closing quote stays a quote, others are kept, and null gives "". For example a\"b
            // becomes "a\\\"b".
            MethodInfo quote = typeof(DataBackUP).GetMethod("QuoteArgument", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string> q = v => (string)quote.Invoke(null, new object[] { v });

            Assert.Equal("\"a b\"", q("a b"));
            Assert.Equal("\"a\\\\\\\"b\"", q("a\\\"b"));
            Assert.Equal("\"C:\\dir\\\\\"", q("C:\\dir\\"));
            Assert.Equal("\"C:\\a\\b\"", q("C:\\a\\b"));
            Assert.Equal("\"\"", q(null));
        }
    }
}
