/*
 * Synchronizes resource files between this machine and a remote machine on port 9458. For serving,
 * it builds two listings: a colon-separated list of background image names, and a serialized pair
 * of parallel lists of relative names and last-write times for the resource tree. For fetching, it
 * runs on background workers after a FileInfo or UFile request. It connects back to the
 * requester's IP, asks for each resource type's file info, and downloads each missing or older
 * file. Each download goes to a ".temp" file first and is then copied into place with the remote
 * timestamp.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace LanteVik
{
    public class Synchronous
    {
        public void UploadFiles(string guestIP, string request)
        {
            // Splits on character code 8, dropping empty parts. Example: "UFile:\img\a.png", code
            // 8, then a date-time text gives the name "\img\a.png" and the time text. Fewer than
            // two parts are ignored.
            string[] tempStrList = request.Split(((char)8).ToString().ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (tempStrList.Length >= 2)
            {
                string[] strList = tempStrList[0].Split(':');
                string fileName = strList[1];
                string lastWriteTime = tempStrList[1];

                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork +=
                    new DoWorkEventHandler(UploadFile);
                // Packs the IP, name and time into one worker argument joined by character code 8.
                bw.RunWorkerAsync("" + guestIP + ((char)8).ToString() + fileName + ((char)8).ToString() + lastWriteTime);
            }
        }

        public void GetFileInfo(string guestIP)
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork +=
                new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerAsync(guestIP);
        }

        void UploadFile(object sender, DoWorkEventArgs e)
        {
            string[] param = ((string)e.Argument).Split(((char)8).ToString().ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            // Needs exactly three parts; a date that won't parse or a failed download is silently
            // dropped.
            if (param.Length == 3)
            {
                try
                {
                    string guestIP = param[0];
                    string fileName = param[1];
                    DateTime lastWriteTime = Convert.ToDateTime(param[2]);

                    DownLoadFile(fileName, lastWriteTime, guestIP);
                }
                catch
                { }
            }
        }

        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The four resource types sync one after another on this worker thread.
            string guestIP = (string)e.Argument;

            //各储备服务重新获取资源文件
            ResSyn("Attachment", guestIP);
            ResSyn("Material", guestIP);
            ResSyn("UserFace", guestIP);
            ResSyn("DataFile", guestIP);
        }

        private TcpClient TcpClientCreater(string guestIP)
        {
            TcpClient client = new TcpClient();
            // Parse is outside the try, so malformed IP text throws to the caller; connection
            // failures return null.
            IPAddress ipAddress = IPAddress.Parse(guestIP);
            try
            {
                client.Connect(ipAddress, 9458);
            }
            catch (Exception)
            {
                client.Close();
                return null;
            }
            return client;
        }

        private void ResSyn(string resType, string guestIP)
        {
            ArrayList Param = GetServiceResFileInfoList(resType, guestIP);

            // Fewer than two entries means the connection or the parse failed, so this type is
            // skipped.
            if (Param.Count < 2)
                return;

            // Param[0] holds names and Param[1] holds DateTime values, matched by index.
            ArrayList fileName = Param[0] as ArrayList;
            ArrayList fileLastWriteTime = Param[1] as ArrayList;

            for (int i = 0; i < fileName.Count; i++)
            {
                string fileFullName = ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName[i].ToString();
                if (!IsInResDirectory(fileFullName))
                    continue;
                string dirStr = Path.GetDirectoryName(fileFullName); //不存在则创建文件目录
                if (!Directory.Exists(dirStr))
                    Directory.CreateDirectory(dirStr);

                //存在则校验
                DateTime dt = (DateTime)fileLastWriteTime[i];
                // Downloads only when the file is missing or its local copy is older; equal or
                // newer files are kept.
                if (!File.Exists(fileFullName) || File.GetLastWriteTime(fileFullName) < dt)
                {
                    DownLoadFile(fileName[i].ToString(), dt, guestIP);
                }
            }
        }

        /// <summary>
        /// Same containment rule as GetResFilePath. GetFullPath can throw for invalid names, and
        /// ResSyn does not catch that.
        /// </summary>
        private static bool IsInResDirectory(string path)
        {
            string baseDir = Path.GetFullPath(ServiceConfig._BackUPConfig.ResDirectory + "\\");
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private void DownLoadFile(string fileName, DateTime lastWriteTime, string guestIP)
        {
            try
            {
                // Checks both the final path and its ".temp" sibling; any exception here skips the
                // file.
                if (!IsInResDirectory(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName)
                    || !IsInResDirectory(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName + ".temp"))
                    return;
            }
            catch (Exception)
            {
                return;
            }

            TcpClient client = TcpClientCreater(guestIP);

            if (client == null)
                return;

            //得到网络流
            NetworkStream ns = client.GetStream();
            FileStream fs = null;
            try
            {
                //服务器端接受到文件名之后将其传到客
                string strFileName = "FILE:" + fileName;
                byte[] buffStr = Encoding.UTF8.GetBytes(strFileName);
                ns.Write(buffStr, 0, buffStr.Length);
                //每次传输的字节大小
                byte[] buffData = new byte[1024 * 4];
                //接受
                if (!Directory.Exists(Path.GetDirectoryName(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName));
                }

                // Create empties a temp file left by an earlier, broken transfer.
                fs = new FileStream(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName + ".temp", FileMode.Create, FileAccess.Write);
                int length = 0;
                do
                {
                    length = ns.Read(buffData, 0, buffData.Length);
                    fs.Write(buffData, 0, length);
                } while (length > 0);
                fs.Flush();
                fs.Close();
                ns.Close();
                client.Close();

                // Only a non-empty download replaces the target. The temp file is deleted in
                // either case.
                if (new FileInfo(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName + ".temp").Length > 0)
                {
                    File.Copy(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName + ".temp", ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName, true);

                    // Setting the remote time makes the two timestamps equal, so the next ResSyn
                    // check does not download the file again.
                    File.SetLastWriteTime(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName, lastWriteTime);
                }
                File.Delete(ServiceConfig._BackUPConfig.ResDirectory + "\\" + fileName + ".temp");
            }
            catch (Exception)
            {
                if (fs != null) fs.Close();
                client.Close();
                return;
            }
        }

        private ArrayList GetServiceResFileInfoList(string resType, string guestIP)
        {
            ArrayList Param = new ArrayList();
            TcpClient client = TcpClientCreater(guestIP);
            if (client == null)
                return Param;

            //得到网络流
            NetworkStream netStream = client.GetStream();
            //发送获取资源文件信息列表
            byte[] buffStr = Encoding.UTF8.GetBytes(resType);
            netStream.Write(buffStr, 0, buffStr.Length);

            //每次传输的字节大小
            byte[] buffData = new byte[1024 * 4];
            //接受
            MemoryStream ms = new MemoryStream();
            int length = 0;
            try
            {
                do
                {
                    length = netStream.Read(buffData, 0, buffData.Length);
                    ms.Write(buffData, 0, length);
                } while (length > 0);
            }
            catch (Exception)
            {
                // A dropped connection skips this type only; the other types still sync.
                return Param;
            }
            finally
            {
                // Closed in every case, including the early return from the catch.
                netStream.Close();
                client.Close();
            }

            // GetBuffer can return more bytes than were written, and the unused bytes are zero;
            // TrimEnd(new char[1]) strips the NUL characters they decode to.
            byte[] buffer = ms.GetBuffer();
            string strReceived = Encoding.UTF8.GetString(buffer);
            string paraStr = strReceived.TrimEnd(new char[1]);
            try
            {
                //反序列化对象
                Param = FormHelper.Desrialize<ArrayList>(Param, paraStr);
            }
            catch (Exception)
            {
                return Param;
            }

            return Param;
        }

        private string[] GetFileList()
        {
            // Lists only files directly inside StyleBGImage; subfolders are not included.
            string[] fileList = System.IO.Directory.GetFiles(ServiceConfig._BackUPConfig.ResDirectory + "\\StyleBGImage\\");

            for (int i = 0; i < fileList.Length; i++)
            {
                fileList[i] = System.IO.Path.GetFileName(fileList[i]);
            }

            return fileList;
        }

        public byte[] GetFileListBytes()
        {
            string[] fileList = GetFileList();

            StringBuilder sb = new StringBuilder();

            foreach (string fileName in fileList)
            {
                // Each name is followed by a colon, so "a.png" and "b.png" give "a.png:b.png:"; an
                // empty folder gives zero bytes.
                sb.Append(fileName);
                sb.Append(":");
            }

            byte[] buff = Encoding.UTF8.GetBytes(sb.ToString());

            return buff;
        }

        /// <summary>
        /// 获取设备资源文件信息
        /// </summary>
        /// <returns></returns>
        public byte[] GetResFileInfo()
        {
            // Param，返回参数列表

            ArrayList Param = new ArrayList();
            ArrayList fileName = new ArrayList();
            ArrayList fileLastWriteTime = new ArrayList();
            // Starts the walk at ResDirectory plus "\\", so files in the root folder are included.
            DirectoryFilesInfoAdd(ref fileName, ref fileLastWriteTime, ServiceConfig._BackUPConfig.ResDirectory + "\\", true);
            Param.Add(fileName);
            Param.Add(fileLastWriteTime);

            //序列化对象
            byte[] returnParam = FormHelper.SerializeToBytes<ArrayList>(Param);
            return returnParam;
        }

        /// <summary>
        /// 将指定目录下的文件信息添加到列表中
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileLastWriteTime"></param>
        /// <param name="directory"></param>
        /// <param name="containsFile"></param>
        private void DirectoryFilesInfoAdd(ref ArrayList fileName, ref ArrayList fileLastWriteTime, string directory, bool containsFile)
        {
            // 加载当前文件夹下的所有文件
            if (containsFile)
            {
                string[] files = Directory.GetFiles(directory);
                for (int j = 0; j < files.Length; j++)
                {
                    // Root detection compares strings exactly; subfolder paths from GetDirectories
                    // don't end in "\\", so they always take the else branch.
                    if (directory == ServiceConfig._BackUPConfig.ResDirectory + "\\")
                    {
                        // At the root, files with a ".db" extension or an extension containing
                        // ".cfg" are left out.
                        if (Path.GetExtension(files[j]).ToLower() != ".db" && !(Path.GetExtension(files[j]).ToLower()).Contains(".cfg"))
                        {
                            // Empty files are never listed, which pairs with the downloader
                            // ignoring empty transfers.
                            if (new FileInfo(files[j]).Length > 0)
                            {
                                // Keeps the leading separator: with ResDirectory C:\Res,
                                // C:\Res\img\a.png becomes "\img\a.png".
                                fileName.Add((files[j]).Remove(0, ServiceConfig._BackUPConfig.ResDirectory.Length));
                                fileLastWriteTime.Add(File.GetLastWriteTime(files[j]));
                            }
                        }
                    }
                    else
                    {
                        // Below the root, only .nst and .png files are listed.
                        if (Array.IndexOf(new[] { ".nst", ".png" }, Path.GetExtension(files[j]).ToLower()) >= 0)
                        {
                            if (new FileInfo(files[j]).Length > 0)
                            {
                                fileName.Add((files[j]).Remove(0, ServiceConfig._BackUPConfig.ResDirectory.Length));
                                fileLastWriteTime.Add(File.GetLastWriteTime(files[j]));
                            }
                        }
                    }
                }
            }
            string[] folders = Directory.GetDirectories(directory);
            for (int i = 0; i < folders.Length; i++)
            {
                // Recurses depth-first, and every level appends to the same two lists, so names
                // and times stay aligned by index.
                DirectoryFilesInfoAdd(ref fileName, ref fileLastWriteTime, folders[i], true);
            }
        }
    }
}
