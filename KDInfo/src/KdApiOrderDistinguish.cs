/*
 * Queries a courier tracking API with form POSTs and turns the JSON reply into readable trace
 * text. getOrderTracesByJson stores the caller's key in the AppKey field and finds a shipper code.
 * It tries a tab-separated code/name list first and otherwise a number-recognition request
 * (DHorderTracesSubByJson), then sends a trace request and formats the returned KDGuiji. Every
 * request signs its JSON with encrypt and goes through sendPost. The other two public methods also
 * read AppKey, so on a fresh instance they sign with an empty key until getOrderTracesByJson has
 * run.
 */
using System;
using System.Net;
using System.Web;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace KDInfo
{
    public class KdApiOrderDistinguish
    {
        /// <summary>
        /// Sent as the EBusinessID form field with every request; the signing key is kept apart in
        /// AppKey.
        /// </summary>
        private string EBusinessID = "YOUR_EBUSINESS_ID"; //电商用户ID
        private string AppKey = string.Empty;  //电商APPKey

        /// <summary>
        /// Recognition (2002) and trace (1002) requests go to DHReqURL, and only the 1008 request
        /// goes to ZTReqURL.
        /// </summary>
        private string DHReqURL = "http://api.kdniao.cc/Ebusiness/EbusinessOrderHandle.aspx";
        private string ZTReqURL = "http://api.kdniao.cc/api/dist";

        public string getOrderTracesByJson(string kdno,string defaultKDGS,string appkey,string[] express)
        {
            // Kept in a field so the request methods below sign with the same key.
            AppKey = appkey;

            try
            {
                string shippercode = string.Empty;
                // Strips common suffixes so the bare name can be found inside list lines; for
                // example, 'ABC快递' becomes 'ABC'. An empty result skips the list lookup entirely.
                string gs = defaultKDGS.Replace("快递", string.Empty).Replace("快运", string.Empty).Replace("物流", string.Empty).Replace("速递", string.Empty).Replace("速运", string.Empty).Replace("Express", string.Empty).Trim();

                // Each express entry is read as code, tab, name, and the first line that contains
                // the bare name anywhere wins. For example, 'ABC\tABC快递' gives code 'ABC' and
                // display name 'ABC快递', while a matching line without a tab still ends the search
                // with no code.
                for (int i = 0; i < express.Length; i++)
                {
                    if (gs != string.Empty && express[i].Contains(gs))
                    {
                        string[] temp = express[i].Split("\t".ToCharArray());
                        if (temp.Length > 1)
                        {
                            shippercode = temp[0];
                            defaultKDGS = temp[1];
                        }
                        break;
                    }
                }

                if(shippercode == string.Empty)
                {
                    //根据单号查询快递公司
                    string chaxunjson = DHorderTracesSubByJson(kdno);
                    // The recognition reply lists candidate shippers for the number. A reply that
                    // is not valid JSON, such as exception text from sendPost, throws into the
                    // catch.
                    KDNO2KDGS kdgs = new JavaScriptSerializer().Deserialize<KDNO2KDGS>(chaxunjson);
                    for (int i = 0; i < kdgs.Shippers.Length; i++)
                    {
                        // Compares the first two characters of the names, and the space padding
                        // keeps a one-character display name from throwing. A shipper name shorter
                        // than two characters throws into the catch.
                        if (kdgs.Shippers[i].ShipperName.Substring(0, 2) == defaultKDGS.PadRight(2, ' ').Substring(0, 2))
                        {
                            defaultKDGS = kdgs.Shippers[i].ShipperName;
                            shippercode = kdgs.Shippers[i].ShipperCode;
                            break;
                        }
                    }
                    // Without a prefix match the first candidate is taken; with no candidates the
                    // trace request goes out with an empty shipper code.
                    if(shippercode == string.Empty && kdgs.Shippers.Length > 0)
                    {
                        defaultKDGS = kdgs.Shippers[0].ShipperName;
                        shippercode = kdgs.Shippers[0].ShipperCode;
                    }
                }

                // The signature below is computed over this exact text before URL encoding, so
                // RequestData and DataSign must come from the same string.
                string reqjson = "{'OrderCode':'','ShipperCode':'" + shippercode + "','LogisticCode':'" + kdno + "'}";

                Dictionary<String, String> param = new Dictionary<string, string>();
                param.Add("RequestData", HttpUtility.UrlEncode(reqjson, System.Text.Encoding.UTF8));
                param.Add("EBusinessID", EBusinessID);
                // Every request in this class sends the same five fields, and only RequestData,
                // RequestType and the signature change.
                param.Add("RequestType", "1002");
                string dataSign = encrypt(reqjson, AppKey, "UTF-8");
                param.Add("DataSign", HttpUtility.UrlEncode(dataSign, System.Text.Encoding.UTF8));
                param.Add("DataType", "2");

                // A reply without Traces leaves the array null, and the loop below then throws
                // into the catch instead of reaching the Reason branch.
                KDGuiji gj = new JavaScriptSerializer().Deserialize<KDGuiji>(sendPost(DHReqURL, param));
                string tracestr = string.Empty;
                // Walks the array from last to first, so lines come out in the reverse of the
                // reply's order. Each time is padded to 20 characters with full-width spaces to
                // line up the station text.
                for (int i = gj.Traces.Length - 1; i >= 0; i--)
                {
                    tracestr += (gj.Traces[i].AcceptTime.PadRight(20, '　') + gj.Traces[i].AcceptStation + "\r\n\r\n");
                }

                if(tracestr != string.Empty)
                {
                    string zhuangtai = "在途";
                    // State 3 reads as signed and 4 as a problem parcel; 2 and every other value
                    // read as in transit.
                    if(gj.State == 3)
                    {
                        zhuangtai = "已签收";
                    }
                    else
                        if (gj.State == 4)
                        {
                            zhuangtai = "问题件";
                        }
                        else if (gj.State == 2)
                        {
                            zhuangtai = "在途";
                        }
                    // The result is 'name：number（status）', then a backspace character, then the
                    // trace lines; the two results below use the same layout.
                    return defaultKDGS + "：" + kdno + "（" + zhuangtai + "）\b" + tracestr;
                }

                // When there are no traces, the service's Reason text follows the separator.
                return defaultKDGS + "：" + kdno + "（暂无信息）\b" + gj.Reason;

               
            }
            catch (Exception)
            {
                // Any failure ends here, whether network error text, unparseable JSON or a missing
                // field. The fixed message carries the last display name the method had reached.
                return defaultKDGS + "：" + kdno + "（暂无信息）\b暂无此快递单号的物流信息，您可以通过其官网进行查询";

            }
        }


        /// <summary>
        /// 订单跟踪查询(增值服务)
        /// </summary>
        public string ZTorderTracesSubByJson(string kdno)
        {
            // Uses the raw recognition reply as RequestData, so that text is both signed and sent
            // unchanged.
            String dhresult = DHorderTracesSubByJson(kdno);

            Dictionary<String, String> param = new Dictionary<string, string>();
            param.Add("RequestData", HttpUtility.UrlEncode(dhresult, System.Text.Encoding.UTF8));
            param.Add("EBusinessID", EBusinessID);
            param.Add("RequestType", "1008");
            string dataSign = encrypt(dhresult, AppKey, "UTF-8");
            param.Add("DataSign", HttpUtility.UrlEncode(dataSign, System.Text.Encoding.UTF8));
            param.Add("DataType", "2");

            string result = sendPost(ZTReqURL, param);

            return result;
        }


        /// <summary>
        /// 单号识别查询
        /// </summary>
        public string DHorderTracesSubByJson(string kdno)
        {

            // Sends only the tracking number and returns the reply raw for the caller to parse.
            string requestData = "{'LogisticCode': '" + kdno + "'}";

            Dictionary<String, String> param = new Dictionary<string, string>();
            param.Add("RequestData", HttpUtility.UrlEncode(requestData, System.Text.Encoding.UTF8));
            param.Add("EBusinessID", EBusinessID);
            param.Add("RequestType", "2002");
            string dataSign = encrypt(requestData, AppKey, "UTF-8");
            param.Add("DataSign", HttpUtility.UrlEncode(dataSign, System.Text.Encoding.UTF8));
            param.Add("DataType", "2");

            string result = sendPost(DHReqURL, param);

            return result;
        }

        #region Post方式发出请求
        private string sendPost(string url, Dictionary<string, string> param)
        {
            string result = "";
            StringBuilder postData = new StringBuilder();
            if (param != null && param.Count > 0)
            {
                // Joins the pairs as key=value with '&'. Values are not encoded here, so callers
                // pass them already URL-encoded.
                foreach (KeyValuePair<string, string> kvp in param)
                {
                    if (postData.Length > 0)
                    {
                        postData.Append("&");
                    }
                    postData.Append(kvp.Key);
                    postData.Append("=");
                    postData.Append(kvp.Value);
                }
            }
            // ContentLength below is set from this byte count, not from the string length.
            byte[] btBodys = Encoding.GetEncoding("UTF-8").GetBytes(postData.ToString());
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                httpWebRequest.Referer = url;
                httpWebRequest.Accept = "*/*";
                // 30000 milliseconds, that is 30 seconds, covering GetRequestStream and
                // GetResponse.
                httpWebRequest.Timeout = 30000;
                httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)";
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentLength = btBodys.Length;
                Stream stream = httpWebRequest.GetRequestStream();
                stream.Write(btBodys, 0, btBodys.Length);
                stream.Flush();
                stream.Close();

                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Stream responseStream = httpWebResponse.GetResponseStream();
                StreamReader streamReader = new StreamReader(responseStream, Encoding.GetEncoding("UTF-8"));

                result = streamReader.ReadToEnd();

                streamReader.Close();
                responseStream.Close();
                httpWebResponse.Close();
                httpWebRequest.Abort();
            }
            catch (Exception ex)
            {
                // On failure the exception message stands in for the response body. Callers see it
                // as the reply and fail when they parse it as JSON.
                result = ex.Message;
            }

            return result;
        }
        #endregion

        #region 电商Sign签名生成

        /// <summary>
        /// The signature is Base64 of the charset bytes of the lowercase hex MD5 of content plus
        /// key, and a null key signs the content alone. The Base64 covers the 32-character hex
        /// text, not the 16 raw digest bytes.
        /// </summary>
        private string encrypt(string content, string keyValue, string charset)
        {
            if (keyValue != null)
            {
                return base64(MD5(content + keyValue, charset), charset);
            }
            return base64(MD5(content, charset), charset);
        }

        private string MD5(string str, string charset)
        {
            byte[] bytes = Encoding.GetEncoding(charset).GetBytes(str);
            try
            {

                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                byte[] outputBytes = md5.ComputeHash(bytes);
                string sign = "";
                // Two uppercase hex digits per byte, zero-padded below 16, so 0x0A becomes '0A'
                // and later '0a'. Sixteen bytes give 32 characters.
                foreach (byte b in outputBytes)
                {
                    if (b < 16)
                        sign += "0" + b.ToString("X");
                    else
                        sign += b.ToString("X");
                }
                return sign.ToLower();
            }
            catch
            {
                throw;
            }
        }

        private string base64(String str, string charset)
        {

            return Convert.ToBase64String(Encoding.GetEncoding(charset).GetBytes(str));
        }

        #endregion
    }
    #region 物流信息
    [Serializable]
    public class KDNO2KDGS
    {
        
        protected string eBusinessID = string.Empty;
        protected bool success = false;
        protected string logisticCode = string.Empty;
        /// <summary>
        /// Starts as an empty array, so a reply with no Shippers key yields a zero-length loop in
        /// getOrderTracesByJson.
        /// </summary>
        protected Shipper[] shippers = new Shipper[0];

        public string EBusinessID
        {
            get
            {
                return eBusinessID;
            }
            set
            {
                eBusinessID = value;
            }
        }
        public bool Success
        {
            get
            {
                return success;
            }
            set
            {
                success = value;
            }
        }
        public string LogisticCode
        {
            get
            {
                return logisticCode;
            }
            set
            {
                logisticCode = value;
            }
        }
        public Shipper[] Shippers
        {
            get
            {
                return shippers;
            }
            set
            {
                shippers = value;
            }
        }
    }


    [Serializable]
    public class Shipper
    {
        
        protected string shipperCode = string.Empty;
        protected string shipperName = string.Empty;

        // Properties
        public string ShipperCode
        {
            get
            {
                return shipperCode;
            }
            set
            {
                shipperCode = value;
            }
        }
        public string ShipperName
        {
            get
            {
                return shipperName;
            }
            set
            {
                shipperName = value;
            }
        }
    }

    [Serializable]
    public class KDGuiji
    {
        private string EBusinessID_value;

        public string EBusinessID
        {
            get { return EBusinessID_value; }
            set { EBusinessID_value = value; }
        }
        private string OrderCode_value;

        public string OrderCode
        {
            get { return OrderCode_value; }
            set { OrderCode_value = value; }
        }
        private string ShipperCode_value;

        public string ShipperCode
        {
            get { return ShipperCode_value; }
            set { ShipperCode_value = value; }
        }
        private string LogisticCode_value;

        public string LogisticCode
        {
            get { return LogisticCode_value; }
            set { LogisticCode_value = value; }
        }
        private bool Success_value;

        public bool Success
        {
            get { return Success_value; }
            set { Success_value = value; }
        }
        /// <summary>
        /// Numeric status that getOrderTracesByJson turns into text; only 2, 3 and 4 are checked
        /// there.
        /// </summary>
        private int State_value;

        public int State
        {
            get { return State_value; }
            set { State_value = value; }
        }
        private string Reason_value;

        public string Reason
        {
            get { return Reason_value; }
            set { Reason_value = value; }
        }
        /// <summary>
        /// Has no default value, so it is null when the reply carries no Traces.
        /// </summary>
        private Trace[] Traces_value;

        public Trace[] Traces
        {
            get { return Traces_value; }
            set { Traces_value = value; }
        }
    }

    [Serializable]
    public class Trace
    {
        /// <summary>
        /// Printed padded to 20 characters, with AcceptStation following it on the same line.
        /// </summary>
        private string AcceptTime_value;

        public string AcceptTime
        {
            get { return AcceptTime_value; }
            set { AcceptTime_value = value; }
        }
        private string AcceptStation_value;

        public string AcceptStation
        {
            get { return AcceptStation_value; }
            set { AcceptStation_value = value; }
        }
        private string Remark_value;

        public string Remark
        {
            get { return Remark_value; }
            set { Remark_value = value; }
        }
    }

    #endregion
}
