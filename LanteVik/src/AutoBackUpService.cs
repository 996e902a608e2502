/*
 * Runs as a Windows service that reloads its settings every 10 seconds, starts a database backup
 * once the configured time of day is reached, and writes a heartbeat time into the database. The
 * settings come from a compressed JSON file at the root of the Program Files drive and are stored
 * in ServiceConfig._BackUPConfig. The timer thread, the listener callbacks and the other classes
 * all read paths and connection strings from that one shared config. The first successful read
 * also starts a TCP listener on port 9458. Its accept callback reads one request per connection,
 * chooses a handler by the request's text prefix, writes the reply and then closes the connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Configuration.Install;
using System.Runtime.InteropServices;

namespace LanteVik
{
    /// <summary>
    /// Settings deserialized from the JSON config file; every property is a plain get/set over its
    /// field.
    /// </summary>
    [Serializable]
    public class BackUPConfig
    {
        /// <summary>
        /// The schedule check in t_Main_Tick uses only Hour and Minute; a config that lacks this
        /// value keeps the moment the object was created.
        /// </summary>
        protected DateTime backUPTime = DateTime.Now;
        private string targetDirectory;
        /// <summary>
        /// Root for resource files that are served and synchronized; most callers append "\\"
        /// before a relative name.
        /// </summary>
        private string resDirectory;

        private string dataBase;
        private string dataBaseName;
        /// <summary>
        /// When null or empty, every timer tick returns right after reloading the config, so
        /// neither the backup nor the heartbeat runs.
        /// </summary>
        private string dbConnStr;
        private int backUPFilesCount;
        private string server;
        private string port;
        private string user;
        private string password;

        public DateTime BackUPTime
        {
            get
            {
                return backUPTime;
            }
            set
            {
                backUPTime = value;
            }
        }

        public string TargetDirectory
        {
            get { return targetDirectory; }
            set { targetDirectory = value; }
        }

        public string ResDirectory
        {
            get { return resDirectory; }
            set { resDirectory = value; }
        }

        public string DataBase
        {
            get { return dataBase; }
            set { dataBase = value; }
        }

        public string DataBaseName
        {
            get { return dataBaseName; }
            set { dataBaseName = value; }
        }

        public string DBConnStr
        {
            get { return dbConnStr; }
            set { dbConnStr = value; }
        }

        public int BackUPFilesCount
        {
            get { return backUPFilesCount; }
            set { backUPFilesCount = value; }
        }

        public string Server
        {
            get { return server; }
            set { server = value; }
        }

        public string Port
        {
            get { return port; }
            set { port = value; }
        }

        public string User
        {
            get { return user; }
            set { user = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }
    }

    public class AutoBackUpService : ServiceBase
    {
        /// <summary>
        /// Win32 call; passing -1 for both sizes asks Windows to trim the process working set.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int SetProcessWorkingSetSize(IntPtr process, int minSize, int maxSize);

        private System.Timers.Timer t_Main = new System.Timers.Timer();
        /// <summary>
        /// Static flag that stops a second backup from starting in the same window; t_Main_Tick
        /// sets it when a backup starts and clears it before the backup time or once the hour is
        /// more than eight past the backup hour.
        /// </summary>
        static bool IsBackUped = false;
        /// <summary>
        /// True only after the config file was read and parsed; gates the heartbeat update at the
        /// end of each tick.
        /// </summary>
        static bool cfgisread = false;
        /// <summary>
        /// Ensures the listener is created once per service instance, even though the config is
        /// reloaded on every tick.
        /// </summary>
        private bool TcpListenerStart = false;

        private System.ComponentModel.IContainer components = null;

        public AutoBackUpService()
        {
            InitializeComponent();

            // The timer fires every 10 seconds on a thread-pool thread and is enabled here, so
            // ticks can run before OnStart.
            t_Main.Interval = 10 * 1000;
            t_Main.Enabled = true;
            t_Main.Elapsed += new System.Timers.ElapsedEventHandler(t_Main_Tick);
        }

        public static void ClearMemory()
        {
            // Forces a full collection and waits for finalizers, so freed memory is released
            // before the working set is trimmed.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
            }
        }

        protected override void OnStart(string[] args)
        {
            cfgisread = false;
            // Reads the config right away so the listener can start without waiting for the first
            // tick.
            BackUpConfigReader();
            ClearMemory();
        }

        private void clientConnect(IAsyncResult ar)
        {
            // BeginAcceptTcpClient passes the listener as the async state, which lets the finally
            // block re-arm the same listener.
            TcpListener listener = (TcpListener)ar.AsyncState;
            TcpClient client = null;

            try
            {
                //一个非阻塞方法，返回一个已连接的客户。和套接字
                //实例，在这个实例中我们将做提供真正的服务工作。
                client = listener.EndAcceptTcpClient(ar);
                //得到链接的IP
                string guestIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();

                //得到与客户端的网络流
                NetworkStream clientStream = client.GetStream();
                // Each Read fills at most 20480 bytes; every chunk is appended to ms and all the
                // text so far is decoded again.
                byte[] buffer = new byte[20480];

                MemoryStream ms = new MemoryStream();

                int length = 0;
                string strReceived = "";
                do
                {
                    length = clientStream.Read(buffer, 0, buffer.Length);
                    ms.Write(buffer, 0, length);
                    // TrimEnd(new char[1]) strips trailing NUL characters before the terminator
                    // checks.
                    strReceived = System.Text.Encoding.UTF8.GetString(ms.ToArray()).TrimEnd(new char[1]);
                    // Reading stops early only on a SQLCMDEnd or AppMessageEnd suffix or a "GET /"
                    // prefix; any other request is read until the client closes its side and Read
                    // returns 0.
                    if (strReceived.EndsWith("SQLCMDEnd") || strReceived.EndsWith("AppMessageEnd") || strReceived.StartsWith("GET /"))
                        break;
                }
                while (length > 0);

                strReceived = System.Text.Encoding.UTF8.GetString(ms.ToArray()).TrimEnd(new char[1]);
                // Only the AppMessageEnd suffix is removed here; the SQLCommand branch strips
                // SQLCMDEnd itself.
                if (strReceived.EndsWith("AppMessageEnd"))
                {
                    strReceived = strReceived.Substring(0, strReceived.Length - "AppMessageEnd".Length);
                }

                // Prefixes are tested top to bottom and the first match wins; the test is
                // case-sensitive, so "FileInfo" never matches "FILE".
                if (strReceived.StartsWith("LIST"))
                {
                    Synchronous syn = new Synchronous();

                    byte[] listBuff = syn.GetFileListBytes();
                    clientStream.Write(listBuff, 0, listBuff.Length);
                }
                 else if (strReceived.StartsWith("GET /APP "))
                 {
                     // Always serves app.apk from ResDirectory, sent as an HTTP download under
                     // another file name.
                     string fileName = "app.apk";

                     FileStream fr = new FileStream(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName, FileMode.Open, FileAccess.Read);

                     TCPHttpResponse(fr, clientStream, "FenrerexAS.apk", "application/x-apk");
                 }
                else if (strReceived.StartsWith("FileInfo"))
                {
                    Synchronous syn = new Synchronous();

                    //资源文件信息数组
                    byte[] returnParam = syn.GetResFileInfo();

                    clientStream.Write(returnParam, 0, returnParam.Length);
                }
                else if (strReceived.StartsWith("AppMessage:"))
                {
                    // Removes the 11 characters of "AppMessage:" and leaves only the JSON.
                    string jsonStr = strReceived.Remove(0, 11);

                    AppMessage userOperation = JsonConvert.DeserializeObject(jsonStr, typeof(AppMessage)) as AppMessage;

                    userOperation = new Operator().ResponseAppMessage(userOperation);

                    jsonStr = JsonConvert.SerializeObject(userOperation);

                    byte[] returnParam = System.Text.Encoding.UTF8.GetBytes(jsonStr);

                    clientStream.Write(returnParam, 0, returnParam.Length);
                }
                else if (strReceived.StartsWith("SQLCommand:"))
                {
                    string jsonStr = strReceived.Remove(0, "SQLCommand:".Length);

                    // Cuts the text at the last SQLCMDEnd, so the terminator and anything after it
                    // never reach the JSON parser.
                    jsonStr = jsonStr.Substring(0, jsonStr.LastIndexOf("SQLCMDEnd"));

                    string returnParam = new DataExecute().NetCMDExecute(jsonStr);
                    byte[] tempBuff = System.Text.Encoding.UTF8.GetBytes(returnParam);
                    clientStream.Write(tempBuff, 0, tempBuff.Length);
                }
                else if (strReceived.StartsWith("FILE"))
                {
                    // The name is the text between the first and second colon. GetResFilePath
                    // throws for paths outside ResDirectory, and the catch below then closes the
                    // connection.
                    string fileName = strReceived.Split(':')[1];
                    FileStream fr = new FileStream(GetResFilePath(fileName), FileMode.Open, FileAccess.Read);

                    int length1 = 0;
                    long totalLength = 0;
                    // Sends the file in blocks of up to 204800 bytes until the count sent reaches
                    // the file length.
                    while (totalLength < fr.Length)
                    {
                        byte[] buff1 = new byte[204800];
                        length1 = fr.Read(buff1, 0, buff1.Length);
                        clientStream.Write(buff1, 0, length1);
                        totalLength += length1;
                    }
                    fr.Flush();
                    fr.Close();
                }
                else if (strReceived.StartsWith("DFileDate"))
                {
                    string fileName = strReceived.Split(':')[1];
                    // Replies with the file's local last-write time as "yyyy-MM-dd HH:mm:ss".
                    string lastWriteTimeStr = new FileInfo(GetResFilePath(fileName)).LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");

                    byte[] lastWriteTimeByte = System.Text.Encoding.UTF8.GetBytes(lastWriteTimeStr);

                    clientStream.Write(lastWriteTimeByte, 0, lastWriteTimeByte.Length);
                }
                else if (strReceived.StartsWith("UFile"))
                {
                    Synchronous syn = new Synchronous();
                    // Sends no reply; Synchronous parses the request and pulls the file back from
                    // the sender on a background worker.
                    syn.UploadFiles(guestIP, strReceived);
                }
                
                clientStream.Flush();
                // Closing the stream marks the end of the reply for clients that read until EOF.
                clientStream.Close();

                // Runs after the reply is sent and the connection is closed: the service connects
                // back to the sender's IP on port 9458 and downloads any newer resources.
                if (strReceived.StartsWith("FileInfo"))
                {
                    Synchronous syn = new Synchronous();
                    syn.GetFileInfo(guestIP);
                }
            }
            catch
            {
                //出错(如拒绝的文件名)时关闭连接，客户端不再等待
                if (client != null)
                    client.Close();
            }
            finally
            {
                // Re-arms the accept whether the handler succeeded or threw. Because the next
                // accept starts only after this one finishes, connections are handled one after
                // another.
                listener.BeginAcceptTcpClient(new System.AsyncCallback(clientConnect), listener);
            }
        }
        /// <summary>
        /// Resolves a requested name under ResDirectory and rejects it if it leaves that folder.
        /// Names in the resource list begin with "\\", so they are appended directly. Example: with
        /// ResDirectory C:\Res, "\img\a.png" resolves to C:\Res\img\a.png and passes; "\..\x"
        /// resolves to C:\x and throws UnauthorizedAccessException.
        /// </summary>
        private static string GetResFilePath(string fileName)
        {
            string baseDir = Path.GetFullPath(ServiceConfig._BackUPConfig.ResDirectory + "\\");
            string fullPath = Path.GetFullPath(ServiceConfig._BackUPConfig.ResDirectory + fileName);
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException();
            return fullPath;
        }

        /// <summary>
        /// Writes a minimal HTTP 200 response by hand: header lines joined by CRLF, then the body
        /// streamed in 1024-byte chunks. Closes fs when done.
        /// </summary>
        public void TCPHttpResponse(FileStream fs, NetworkStream clientStream, string fileName, string contentType)
        {
            string normalResponse = "HTTP/1.1 200 OK";
            normalResponse += "\r\nServer: nginx/0.7.68";
            normalResponse = normalResponse + "\r\nContent-Type: " + contentType;
            normalResponse = normalResponse + "\r\nContent-Disposition: attachment; filename=" + fileName;
            normalResponse = normalResponse + "\r\nContent-Length:" + fs.Length.ToString();
            normalResponse = normalResponse + "\r\nConnection: Keep-Alive";
            // This CRLF ends the last header line, and the two bytes written next form the blank
            // line that ends the headers.
            normalResponse += "\r\n";

            byte[] mHeaders = Encoding.UTF8.GetBytes(normalResponse);
            clientStream.Write(mHeaders, 0, mHeaders.Length);
            clientStream.Write(new byte[] { 0x0D, 0x0A }, 0, 2);

            int i = 0;
            long totalLength = 0;

            while (totalLength < fs.Length)
            {
                byte[] buff = new byte[1024];
                i = fs.Read(buff, 0, buff.Length);
                clientStream.Write(buff, 0, i);
                totalLength += i;
            }

            fs.Flush();
            fs.Close();
        }

        protected override void OnStop()
        {
        }

        private void t_Main_Tick(object sender, EventArgs e)
        {
            BackUpConfigReader();
            // The config is reloaded on every tick, so edits to the file take effect without a
            // restart.
            if (ServiceConfig._BackUPConfig.DBConnStr == null || ServiceConfig._BackUPConfig.DBConnStr == string.Empty)
            {
                return;
            }
            #region 系统备份
            try
            {
                DateTime Time = ServiceConfig._BackUPConfig.BackUPTime;
                // Example with a backup time of 02:30. At 01:50 the hour is less than 2, so the
                // flag is cleared. At 02:40 the flag is false, so a backup starts and the flag is
                // set. Through 10:59 nothing happens. From 11:00 the hour difference is 9, more
                // than 8, so the flag is cleared but no backup starts until 02:30 the next day.
                // For a late time such as 22:00, the difference at 01:00 is -21, and the
                // before-time branch clears the flag.
                if (DateTime.Now.Hour - Time.Hour > 8)
                {
                    IsBackUped = false;
                }
                //备份时间未到时置备份标志为未备份
                else if (DateTime.Now.Hour < Time.Hour || (DateTime.Now.Hour == Time.Hour && DateTime.Now.Minute < Time.Minute))
                {
                    IsBackUped = false;
                }
                else if (IsBackUped == false)
                {
                    // The flag is set before the worker starts, so later ticks in the same window
                    // don't start a second backup.
                    IsBackUped = true;
                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork +=
                        new DoWorkEventHandler(new DataBackUP().DataBackup);
                    bw.RunWorkerAsync();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on every tick, even when the backup check throws.
                ClearMemory();
            }
            // Heartbeat only after a successful config read; its failures are ignored so the tick
            // completes.
            if (cfgisread == true)
            {
                try
                {
                    Serverhanding();
                }
                catch { }
            }
            #endregion
        }

        /// <summary>
        /// 更新备份服务状态建
        /// </summary>
        public void Serverhanding()
        {
            MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand();
            // Stores the current local time in PRCDate; with no WHERE clause, every SystemConfig
            // row is updated.
            cmd.CommandText = "update SystemConfig set PRCDate='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "';";

            // DataExecute chooses SQLite or MySQL from the config and converts this MySqlCommand
            // when SQLite is chosen.
            new DataExecute().ExecuteNonQuery(cmd);
        }

        #region 备份文件信息

        private void BackUpConfigReader()
        {
            cfgisread = false;
            // The config is replaced whole, and blanked only when it can't be read, so other threads
            // never see a blank config in between.
            string diskD = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles).PadRight(2).Substring(0, 2).Trim() + "\\";
            string filePath = diskD + "MeltaRoAutoBKConfig.db";
            if (File.Exists(filePath))
            {
                StreamReader sr = new StreamReader(filePath);
                string str = sr.ReadToEnd();
                sr.Close();
                try
                {
                    // The file text goes through FormHelper.GZipDecompressString before JSON
                    // parsing. A failure in either step installs an empty config and returns, so
                    // the listener is not started and cfgisread stays false.
                    str = FormHelper.GZipDecompressString(str);
                    ServiceConfig._BackUPConfig = JsonConvert.DeserializeObject(str, typeof(BackUPConfig)) as BackUPConfig;
                }
                catch//解密失败是的数据异常，应当抛弃
                {
                    ServiceConfig._BackUPConfig = new BackUPConfig();
                    return;
                }
            }
            else
            {
                ServiceConfig._BackUPConfig = new BackUPConfig();
                return;
            }

            // The listener starts only after the first successful read, and only once.
            if (!TcpListenerStart)
            {
                TcpListenerStart = true;
                // Listens on all interfaces on port 9458, the same port Synchronous connects to on
                // remote machines.
                TcpListener listener = new TcpListener(System.Net.IPAddress.Any, 9458);
                listener.Start();
                listener.BeginAcceptTcpClient(new System.AsyncCallback(clientConnect), listener);
            }
            cfgisread = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            //
            // Service1
            //
            this.ServiceName = "Service1";
        }
        #endregion
    }
}
