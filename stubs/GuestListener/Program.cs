// Stand-in for the client program's own listener on port 9458 (the client program is not part of this project).
// The service connects to it after a FileInfo request and for UFile. It answers, from the folder it is given:
//   "Attachment", "Material", "UserFace", "DataFile": base64 of a BinaryFormatter ArrayList holding an ArrayList of
//   the names of that subfolder's files (their paths less the folder, as the service writes its own names) and an
//   ArrayList of their write times;
//   "FILE:<name>": that file's bytes.
// Usage: mono GuestListener.exe <address> <folder>
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace GuestListener
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
            TcpListener listener = new TcpListener(IPAddress.Parse(args[0]), 9458);
            listener.Start();
            Console.WriteLine("listening on " + args[0] + ":9458");
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream ns = client.GetStream();
                    byte[] buffer = new byte[4096];
                    string request = Encoding.UTF8.GetString(buffer, 0, ns.Read(buffer, 0, buffer.Length));
                    byte[] answer = Answer(folder, request);
                    ns.Write(answer, 0, answer.Length);
                }
            }
        }

        static byte[] Answer(string folder, string request)
        {
            if (request.StartsWith("FILE:"))
            {
                string path = Path.GetFullPath(folder + "/" + request.Substring(5).Replace('\\', '/'));
                return path.StartsWith(folder + "/") && File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            }

            ArrayList names = new ArrayList();
            ArrayList times = new ArrayList();
            string dir = Path.Combine(folder, request);
            if (request.IndexOfAny(new[] { '/', '\\', '.' }) < 0 && Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    names.Add(file.Remove(0, folder.Length));
                    times.Add(File.GetLastWriteTime(file));
                }
            }
            MemoryStream ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, new ArrayList { names, times });
            return Encoding.UTF8.GetBytes(Convert.ToBase64String(ms.ToArray()));
        }
    }
}
