/*
 * Backs up a database into a timestamped file under the configured target directory, mirrors the
 * resource directory beside it, and prunes old backups. DataBackup has the BackgroundWorker DoWork
 * signature and reads every setting from the shared static ServiceConfig._BackUPConfig, trimming
 * its directory paths in place. For "sqlite" it copies a file; for anything else it runs mysqldump
 * from the bin folder under the server's reported @@basedir. Only after a backup succeeds does it
 * stamp PUPDate, mirror resources, then delete all but the newest BackUPFilesCount files with that
 * backup's extension.
 */
using MySql.Data.MySqlClient;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;


namespace LanteVik
{
    public class DataBackUP
    {
        /// <summary>
        /// Writes the current local time into SystemConfig.PUPDate; DataBackup calls it only once a
        /// backup file has been produced.
        /// </summary>
        public void PUPDateUpdate() {
            MySqlCommand cmd = new MySqlCommand();
            cmd.CommandText = "update SystemConfig set PUPDate='" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "';";
            new DataExecute().ExecuteNonQuery(cmd);
        }
        public void DataBackup(Object sender, DoWorkEventArgs e)
        { 
            // An empty or whitespace-only target means backups are off, so the run ends with
            // nothing written.
            if (ServiceConfig._BackUPConfig.TargetDirectory.Trim() == string.Empty) return;
            string searcher = "*.bak";//默认，备份sqlite3所用到的搜索部分
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Removing the separators gives a 14-digit yyyyMMddHHmmss stem, so two runs within the
            // same second produce the same file name.
            sb.AppendFormat("{0}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss").Replace("-", "").Replace(":", "").Replace(" ", ""));
            string fileNameStem = sb.ToString();
            // Only one trailing backslash is removed, and it is written back to the shared config,
            // so later "\\" joins and ResSync see the trimmed path.
            if (ServiceConfig._BackUPConfig.TargetDirectory.EndsWith("\\"))
            {
                ServiceConfig._BackUPConfig.TargetDirectory = ServiceConfig._BackUPConfig.TargetDirectory.Substring(0, ServiceConfig._BackUPConfig.TargetDirectory.Length - 1);
            }
            if (!Directory.Exists(ServiceConfig._BackUPConfig.TargetDirectory))
            {
                // If the directory cannot be created, the run ends with no backup and no pruning.
                try
                {
                    Directory.CreateDirectory(ServiceConfig._BackUPConfig.TargetDirectory);
                }
                catch { return; }
            }
           
            // Trimmed for both databases, as ResSync swaps this prefix for TargetDirectory\res.
            if (ServiceConfig._BackUPConfig.ResDirectory.EndsWith("\\"))
            {
                ServiceConfig._BackUPConfig.ResDirectory = ServiceConfig._BackUPConfig.ResDirectory.Substring(0, ServiceConfig._BackUPConfig.ResDirectory.Length - 1);
            }
            if (ServiceConfig._BackUPConfig.DataBase == "sqlite")
            {
                string fileName = ServiceConfig._BackUPConfig.ResDirectory + "\\Grids.dll";
                // A missing source file ends the run before the timestamp, resource mirroring and
                // pruning.
                if (!File.Exists(fileName))
                {
                    return;
                }

                searcher = "*.bak";
                string fileNameTarget = ServiceConfig._BackUPConfig.TargetDirectory + "\\" + fileNameStem + ".bak";
                // Overwrite is allowed, so a second backup in the same second replaces the first.
                File.Copy(fileName, fileNameTarget, true);
                PUPDateUpdate();
            }
            else
            {
                try
                {
                    System.Text.StringBuilder sbCommand = new System.Text.StringBuilder();
                    searcher = "*.adbk";
                    string fileNameTarget = ServiceConfig._BackUPConfig.TargetDirectory + "\\" + fileNameStem + ".adbk";
                    // Every value goes through QuoteArgument, so spaces or quotes in the password
                    // or paths stay inside one argument; -r sends the dump to the target file.
                    sbCommand.AppendFormat("--quick --host=localhost --default-character-set=utf8 --lock-tables --verbose  --force --port={0} --user={1} --password={2} {3} -r {4}",
                   QuoteArgument(Convert.ToString(ServiceConfig._BackUPConfig.Port)), QuoteArgument(ServiceConfig._BackUPConfig.User), QuoteArgument(ServiceConfig._BackUPConfig.Password), QuoteArgument(ServiceConfig._BackUPConfig.DataBaseName), QuoteArgument(fileNameTarget));
                    string command = sbCommand.ToString();
                    // If the basedir query fails, GetMysqlPath returns empty and this becomes just
                    // "bin\".
                    string bin = BinPath();
                    // Blocks the worker until mysqldump exits; a failed dump throws, so the
                    // timestamp below is written only after a dump that succeeded.
                    StartCmd(bin, command);
                    PUPDateUpdate();
                }
                catch (Exception ex)
                {                    
                    // Any failure (path query, process start or non-zero exit from StartCmd) ends
                    // the run before the timestamp, mirroring and pruning.
                    return;
                }                
            }
            ResSync();
            string[] files = Directory.GetFiles(ServiceConfig._BackUPConfig.TargetDirectory, searcher);
            // After sorting newest first, indices from BackUPFilesCount onward are deleted; with a
            // count of 5 and 7 files, the two oldest go.
            files = CDateTimeSort(files);           
            for (int i = ServiceConfig._BackUPConfig.BackUPFilesCount; i < files.Length; i++)
            {               
                File.Delete(files[i]);
            }
            
        }
        /// <summary>
        /// Mirrors the top level of ResDirectory into TargetDirectory\res and hands each subfolder
        /// to FileSyn. A file is copied when its last-write time differs from the copy's; a missing
        /// copy compares against DateTime.MinValue, so it is always copied.
        /// </summary>
        private void ResSync()
        {
            string resFolder = ServiceConfig._BackUPConfig.ResDirectory;//源目录
            string bakFolder = ServiceConfig._BackUPConfig.TargetDirectory + "\\res";//目标目录
            if (!System.IO.Directory.Exists(bakFolder)) 
            {
                System.IO.Directory.CreateDirectory(bakFolder);
            }
            string[] files = System.IO.Directory.GetFiles(resFolder);
            string[] folders = System.IO.Directory.GetDirectories(resFolder);
            for (int i = 0; i < files.Length; i++)
            {
                DateTime ft = DateTime.MinValue;
                // Swapping the ResDirectory prefix for the res folder keeps the relative path,
                // which is why both paths were trimmed earlier.
                string strTarget = files[i].Replace(resFolder, bakFolder);
                if (System.IO.File.Exists(strTarget))
                {
                    ft = System.IO.File.GetLastWriteTime(strTarget);
                }
                if (System.IO.File.GetLastWriteTime(files[i]) != ft)
                {
                    try
                    {
                        // A failed copy is skipped; the times still differ, so the next run tries
                        // again.
                        System.IO.File.Copy(files[i], strTarget, true);
                    }
                    catch (Exception ext)
                    {
                    }
                }
            }
            for (int i = 0; i < folders.Length; i++)
            {
                // Folders whose paths contain System Volume Information or RECYCLE.bin, in any
                // letter case, are not mirrored.
                if (folders[i].ToLower().Contains("System Volume Information".ToLower()) ||
                   folders[i].ToLower().Contains("RECYCLE.bin".ToLower()) || folders[i].ToLower() == "thumbs.db")
                {
                    continue;
                }
                string strTarget = folders[i].Replace(resFolder, bakFolder);
                if (!System.IO.Directory.Exists(strTarget))
                {
                    System.IO.Directory.CreateDirectory(strTarget);
                }
                if (!FileSyn(folders[i]))
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Applies the same last-write-time copy rule to every file at any depth below the top
        /// level, mapping paths through the config directories rather than a passed prefix and
        /// recursing into each subfolder, where no folder names are excluded.
        /// </summary>
        private bool FileSyn(string path)
        {
            string resFolder = path;//源目录
            string[] files = System.IO.Directory.GetFiles(resFolder);
            for (int i = 0; i < files.Length; i++)
            {
                DateTime ft = DateTime.MinValue;
                string strTarget = files[i].Replace(ServiceConfig._BackUPConfig.ResDirectory, ServiceConfig._BackUPConfig.TargetDirectory + "\\res");
                if (System.IO.File.Exists(strTarget))
                {
                    ft = System.IO.File.GetLastWriteTime(strTarget);
                }
                if (System.IO.File.GetLastWriteTime(files[i]) != ft)
                {
                    try
                    {
                        System.IO.File.Copy(files[i], strTarget, true);
                    }
                    catch (Exception ext)
                    {
                    }
                }
            }
            var folders = System.IO.Directory.GetDirectories(resFolder);
            for (int i = 0; i < folders.Length; i++)
            {
                string strTarget = folders[i].Replace(ServiceConfig._BackUPConfig.ResDirectory, ServiceConfig._BackUPConfig.TargetDirectory + "\\res");
                if (!System.IO.Directory.Exists(strTarget))
                {
                    System.IO.Directory.CreateDirectory(strTarget);
                }
                FileSyn(folders[i]);
            }
            return true;
        }
        /// <summary>
        /// Selection sort, in place, by creation time, newest first: each pass swaps the latest
        /// remaining file to position i, so times 1, 3, 2 end as 3, 2, 1. The same array is
        /// returned.
        /// </summary>
        private string[] CDateTimeSort(string[] files)
        {
            for (int i = 0; i < files.Length - 1; i++)
            {
                int min = i;
                for (int j = i + 1; j < files.Length; j++)
                {
                    DateTime ft = System.IO.File.GetCreationTime(files[j]);
                    if (ft.CompareTo(System.IO.File.GetCreationTime(files[min])) == 1)
                    {
                        min = j;
                    }
                }
                string temp;
                temp = files[min];
                files[min] = files[i];
                files[i] = temp;
            }
            return files;

        }
        /// <summary>
        /// Runs mysqldump.exe from the given directory in a hidden window and blocks until it
        /// exits; a non-zero exit code becomes an exception for the caller.
        /// </summary>
        private static void StartCmd(string workingDirectory, string command)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = Path.Combine(workingDirectory, "mysqldump.exe");
            proc.StartInfo.WorkingDirectory = workingDirectory;//命令位置
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.RedirectStandardInput = false;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.StartInfo.Arguments = command;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;//隐藏
            proc.Start();
            proc.WaitForExit();
            if (proc.ExitCode != 0)
                throw new Exception("mysqldump exit code " + proc.ExitCode);
        }
        /// <summary>
        /// Wraps a value in double quotes so the Windows command-line parser reads it back
        /// unchanged. Backslashes before a quote are doubled plus one, so a\"b becomes "a\\\"b";
        /// trailing backslashes are doubled so C:\d\ becomes "C:\d\\" and the closing quote is not
        /// escaped; other backslashes stay as they are. Null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null) value = string.Empty;
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        private string BinPath()
        {
            // A basedir of C:/MySQL/ becomes C:\MySQL\bin\, since GetMysqlPath turns slashes into
            // backslashes.
            return GetMysqlPath() + @"bin\";
        }
        private string GetMysqlPath()
        {
            string returnStr = string.Empty;
            MySqlConnection conn = new MySqlConnection(ServiceConfig._BackUPConfig.DBConnStr);
            // Any connection or query failure leaves returnStr empty rather than throwing.
            try
            {
                conn.Open();
                MySqlCommand  cmd = new MySqlCommand("select @@basedir as basePath from dual;", conn);
                MySqlDataReader reader = cmd.ExecuteReader();
                // Null rows are skipped; if several rows came back the last non-null one would
                // win.
                while (reader.Read())
                {
                    if (reader.IsDBNull(0)) continue;
                    returnStr = reader.GetString("basePath");
                }
                reader.Close();
                reader.Dispose();
            }
            catch (Exception ex)
            { 
            }
            conn.Close();
            conn.Dispose();            
            returnStr = returnStr.Replace(@"/", @"\");
            return returnStr;
        }      
        public string getMySqlConn()
        {
            string Stringformat = @"server={0};uid={1};pwd={2};database={3};port={4};AllowUserVariables=true;";
            return string.Format(Stringformat, ServiceConfig._BackUPConfig.Server, ServiceConfig._BackUPConfig.User, ServiceConfig._BackUPConfig.Password, ServiceConfig._BackUPConfig.DataBaseName, ServiceConfig._BackUPConfig.Port);
        }
    }
   
}
