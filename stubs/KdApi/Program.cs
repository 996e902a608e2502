// Stand-in for the parcel tracking web API that KDInfo.KdApiOrderDistinguish posts to (not reachable here).
// An HTTP server on 127.0.0.1, reached as the client's proxy (http_proxy). It reads the form fields the class posts
// (RequestData, EBusinessID, RequestType, DataSign, DataType), refuses a DataSign that is not
// base64(lower-case hex MD5(RequestData + app key)), and answers from its data file:
//   2002: the carriers whose number rule fits the LogisticCode; 1002: that parcel's State and Traces;
//   1008: success for a request it can read.
// Usage: mono KdApi.exe <port> <app key> [data file, default kdapi-data.json beside it]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;

namespace KdApi
{
    class Program
    {
        static JavaScriptSerializer json = new JavaScriptSerializer();
        static string appKey;
        static Dictionary<string, object> data;

        static void Main(string[] args)
        {
            appKey = args[1];
            string file = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kdapi-data.json");
            data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        static void Serve(NetworkStream ns)
        {
            StreamReader reader = new StreamReader(ns, Encoding.ASCII);
            int length = 0;
            string line;
            while ((line = reader.ReadLine()) != "" && line != null)
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());
                if (line.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
                    Write(ns, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            char[] body = new char[length];
            for (int read = 0; read < length; )
                read += reader.Read(body, read, length - read);

            byte[] answer = Encoding.UTF8.GetBytes(json.Serialize(Answer(HttpUtility.ParseQueryString(new string(body), Encoding.UTF8))));
            Write(ns, "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
            ns.Write(answer, 0, answer.Length);
        }

        static void Write(NetworkStream ns, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            ns.Write(bytes, 0, bytes.Length);
        }

        static Dictionary<string, object> Answer(NameValueCollection form)
        {
            string requestData = form["RequestData"] ?? "";
            Dictionary<string, object> answer = new Dictionary<string, object>();
            answer["EBusinessID"] = form["EBusinessID"];
            answer["Success"] = false;
            if (form["DataSign"] != Sign(requestData))
            {
                answer["Reason"] = "DataSign error";
                return answer;
            }
            Dictionary<string, object> request;
            try
            {
                request = json.Deserialize<Dictionary<string, object>>(requestData);
            }
            catch (ArgumentException)
            {
                answer["Reason"] = "RequestData error";
                return answer;
            }
            string number = request != null && request.ContainsKey("LogisticCode") ? request["LogisticCode"] as string : null;
            if (number == null)
            {
                answer["Reason"] = "RequestData error";
                return answer;
            }
            answer["LogisticCode"] = number;

            if (form["RequestType"] == "2002")
            {
                List<object> shippers = new List<object>();
                foreach (Dictionary<string, object> shipper in (ArrayList)data["Shippers"])
                {
                    if (Regex.IsMatch(number, (string)shipper["Rule"]))
                        shippers.Add(new Dictionary<string, object> { { "ShipperCode", shipper["ShipperCode"] }, { "ShipperName", shipper["ShipperName"] } });
                }
                answer["Success"] = true;
                answer["Shippers"] = shippers;
            }
            else if (form["RequestType"] == "1002")
            {
                string shipperCode = request.ContainsKey("ShipperCode") ? request["ShipperCode"] as string : "";
                answer["ShipperCode"] = shipperCode;
                answer["Traces"] = new object[0];
                answer["Reason"] = "暂无轨迹信息";
                foreach (Dictionary<string, object> parcel in (ArrayList)data["Parcels"])
                {
                    if ((string)parcel["LogisticCode"] == number && (string)parcel["ShipperCode"] == shipperCode)
                    {
                        answer["Success"] = true;
                        answer["State"] = parcel["State"];
                        answer["Traces"] = parcel["Traces"];
                        answer.Remove("Reason");
                    }
                }
            }
            else if (form["RequestType"] == "1008")
            {
                answer["Success"] = true;
            }
            else
            {
                answer["Reason"] = "RequestType error";
            }
            return answer;
        }

        static string Sign(string content)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(content + appKey));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(BitConverter.ToString(hash).Replace("-", "").ToLower()));
        }
    }
}
