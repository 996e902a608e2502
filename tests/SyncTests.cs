using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using LanteVik;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The stand-in for a client's own listener (stubs/GuestListener), on 127.0.0.2:9458 with a folder of its own.</summary>
    public class Guest : IDisposable
    {
        /// <summary>
        /// The guest's folder, handed to GuestListener on its command line.
        /// </summary>
        public readonly string Folder = Path.Combine(TestEnv.Root, "guest");
        Process process;

        public Guest()
        {
            Directory.CreateDirectory(Folder);
            // mono runs GuestListener.exe from the test output directory. Standard output is
            // redirected so that the constructor can wait on it.
            process = Process.Start(new ProcessStartInfo("mono", "GuestListener.exe 127.0.0.2 " + Folder) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
            // Waiting for the first output line keeps the tests from connecting before the
            // listener has written anything.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // WaitForExit blocks until the killed process is gone.
            process.Kill();
            process.WaitForExit();
        }
    }

    public class SyncTests : IClassFixture<Guest>
    {
        readonly string guest;
        readonly string res = TestEnv.ResDirectory;

        public SyncTests(Guest guest)
        {
            this.guest = guest.Folder;
            // xUnit runs this constructor before each test, so the shared guest folder is emptied
            // and the guest holds only the current test's files.
            if (Directory.Exists(guest.Folder))
                Directory.Delete(guest.Folder, true);
            // UseSqlite also empties ResDirectory, through TestEnv's directory reset.
            TestEnv.UseSqlite();
        }

        static void WaitFor(Func<bool> done)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, and returns quietly on timeout,
            // leaving the assertions to fail.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void FileInfo_ListsResDirectoryByItsRules()
        {
            TestEnv.Write(Path.Combine(res, "a.txt"), "a", new DateTime(2020, 1, 1));
            TestEnv.Write(Path.Combine(res, "x.cfg"), "x", new DateTime(2020, 1, 1));
            TestEnv.Write(Path.Combine(res, "UserFace", "u.png"), "u", new DateTime(2021, 1, 1));
            TestEnv.Write(Path.Combine(res, "UserFace", "u.txt"), "u", new DateTime(2021, 1, 1));

            // GetResFileInfo returns the UTF-8 bytes of a serialized list. Item 0 holds the file
            // names, and item 1 holds the write times at the same index.
            ArrayList list = FormHelper.Desrialize(new ArrayList(), System.Text.Encoding.UTF8.GetString(new Synchronous().GetResFileInfo()));

            ArrayList names = (ArrayList)list[0];
            Assert.Contains(names.ToArray(), n => ((string)n).EndsWith("a.txt"));
            Assert.Contains(names.ToArray(), n => ((string)n).EndsWith("u.png"));
            // The same .txt extension is listed in the root and left out of UserFace, and x.cfg in
            // the root is left out too.
            Assert.DoesNotContain(names.ToArray(), n => ((string)n).EndsWith("x.cfg") || ((string)n).EndsWith("u.txt"));
            Assert.Equal(new DateTime(2021, 1, 1), ((ArrayList)list[1])[names.IndexOf(names.ToArray().Single(n => ((string)n).EndsWith("u.png")))]);
        }

        [Fact]
        public void FileInfo_ThenFetchesTheGuestsNewerAndMissingFiles()
        {
            TestEnv.Write(Path.Combine(guest, "Attachment", "a.png"), "missing here", new DateTime(2021, 1, 1));
            TestEnv.Write(Path.Combine(guest, "UserFace", "u.png"), "newer there", new DateTime(2022, 1, 1));
            TestEnv.Write(Path.Combine(guest, "Material", "m.nst"), "older there", new DateTime(2019, 1, 1));
            TestEnv.Write(Path.Combine(res, "UserFace", "u.png"), "older here", new DateTime(2020, 1, 1));
            TestEnv.Write(Path.Combine(res, "Material", "m.nst"), "newer here", new DateTime(2020, 1, 1));

            // The guest has a.png missing here, u.png newer there and m.nst older there, so only
            // the first two should be fetched.
            new Synchronous().GetFileInfo("127.0.0.2");

            WaitFor(() => File.Exists(Path.Combine(res, "Attachment", "a.png")) && File.ReadAllText(Path.Combine(res, "UserFace", "u.png")) == "newer there");
            Assert.Equal("missing here", File.ReadAllText(Path.Combine(res, "Attachment", "a.png")));
            // The copied file keeps the guest's write time, not the time of the copy.
            Assert.Equal(new DateTime(2021, 1, 1), File.GetLastWriteTime(Path.Combine(res, "Attachment", "a.png")));
            Assert.Equal("newer there", File.ReadAllText(Path.Combine(res, "UserFace", "u.png")));
            // The local m.nst (2020) is newer than the guest's (2019), so it is kept.
            Assert.Equal("newer here", File.ReadAllText(Path.Combine(res, "Material", "m.nst")));
        }

        [Fact]
        public void UFile_FetchesTheFileAndStampsItsTime()
        {
            TestEnv.Write(Path.Combine(guest, "DataFile", "d.txt"), "data", DateTime.Now);
            // A .temp file left by an earlier transfer sits beside the target, and the fetch is
            // still expected to complete.
            TestEnv.Write(Path.Combine(res, "DataFile", "d.txt.temp"), "left by a broken transfer", DateTime.Now);

            // The request is UFile: followed by the path under the guest folder, then \b and the
            // write time to set on the copy.
            new Synchronous().UploadFiles("127.0.0.2", "UFile:/DataFile/d.txt\b2020-01-02 03:04:05");

            string file = Path.Combine(res, "DataFile", "d.txt");
            // The wait ends only when the file exists with the time from the request, not the
            // guest file's own write time.
            WaitFor(() => File.Exists(file) && File.GetLastWriteTime(file) == new DateTime(2020, 1, 2, 3, 4, 5));
            Assert.Equal("data", File.ReadAllText(file));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), File.GetLastWriteTime(file));
        }
    }
}
