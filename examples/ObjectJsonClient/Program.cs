using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using ObjectJson;

namespace ObjectJsonClient
{
    /// <summary>
    /// Example client of the service: sends one SQL command with two parameters and prints the reply.
    /// ObjectJsonClient.exe host dataBase commandType "sql" @name1 value1 @name2 value2
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            FenrerexNetSqlCommand cmd = new FenrerexNetSqlCommand();
            cmd.DataBase = args[1];
            cmd.CommandType = args[2];
            cmd.CommandText = args[3];
            cmd.CurrUser = Environment.UserName;
            cmd.Parameters = new FenrerexNetSqlCommandParameters[2];
            for (int i = 0; i < cmd.Parameters.Length; i++)
            {
                cmd.Parameters[i] = new FenrerexNetSqlCommandParameters();
                cmd.Parameters[i].ParameterName = args[4 + 2 * i];
                cmd.Parameters[i].Value = args[5 + 2 * i];
            }

            using (TcpClient client = new TcpClient(args[0], 9458))
            {
                NetworkStream ns = client.GetStream();
                byte[] request = Encoding.UTF8.GetBytes("SQLCommand:" + JsonConvert.SerializeObject(cmd) + "SQLCMDEnd");
                ns.Write(request, 0, request.Length);
                Console.WriteLine(new StreamReader(ns, Encoding.UTF8).ReadToEnd());
            }
        }
    }
}
