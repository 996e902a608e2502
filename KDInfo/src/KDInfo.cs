/*
 * Turns a courier company name into a tracking-site query URL, and turns the returned tracking
 * page into plain text. KDGS_NameToCode lazily loads name/code pairs from a file into the static
 * NRCS cache, which every Kuaidi instance shares. The file holds Base64 text of a BinaryFormatter
 * stream of KD_NameRefCode objects. URLCreater calls KDGS_NameToCode and retries it with other
 * suffixes. GuijiGetFromHTML works on its own, on whatever page text the caller passes in.
 */
using System;
using System.Web;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace KDInfo
{
    /// <summary>
    /// One name-to-code pair and the element type of the array read into Kuaidi.NRCS. It must stay
    /// serializable and inside the binder's allowed assembly, and renaming its fields changes what
    /// BinaryFormatter expects in the stored data.
    /// </summary>
    [Serializable]
    public class KD_NameRefCode
    {
        // Fields
        protected string name = string.Empty;
        protected string code = string.Empty;

        // Properties
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        public string Code
        {
            get
            {
                return code;
            }
            set
            {
                code = value;
            }
        }
    } 
    public class Kuaidi
    {
        #region 初始化反序列化方法

        /// <summary>
        /// Stays null until a load succeeds, so a missing or unreadable file is checked again on
        /// every lookup.
        /// </summary>
        public static KD_NameRefCode[] NRCS = null;

        /// <summary>
        /// 反序列化
        /// </summary>
        public static T Desrialize<T>(T obj, string str)
        {
            try
            {
                // The incoming obj is discarded and serves only to let the compiler infer T.
                obj = default(T);
                IFormatter formatter = new BinaryFormatter();
                // Limits the stream to types from T's assembly, primitives and strings, including
                // arrays of these.
                formatter.Binder = new AllowedTypesBinder(typeof(T).Assembly);
                Byte[] ba = Convert.FromBase64String(str);
                MemoryStream serializationStream = new MemoryStream(ba);
                obj = (T)formatter.Deserialize(serializationStream);
                serializationStream.Flush();
                serializationStream.Close();
            }
            catch (Exception ex)
            {

                // Every failure, including a type the binder rejects, surfaces as a plain
                // Exception carrying only the inner message.
                throw new Exception("反序列化失败,原因:" + ex.Message);
            }
            return obj;
        }

        /// <summary>
        /// 只允许反序列化本程序集的类型及基础类型
        /// </summary>
        private sealed class AllowedTypesBinder : SerializationBinder
        {
            private readonly Assembly allowedAssembly;

            public AllowedTypesBinder(Assembly allowedAssembly)
            {
                this.allowedAssembly = allowedAssembly;
            }

            /// <summary>
            /// Resolves the assembly-qualified name and unwraps array types down to their element,
            /// so KD_NameRefCode[] is checked as KD_NameRefCode. A name that does not resolve, or
            /// an element outside the allowed set, throws and aborts the whole Deserialize call.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type != null)
                {
                    Type baseType = type;
                    while (baseType.IsArray)
                    {
                        baseType = baseType.GetElementType();
                    }
                    if (baseType.Assembly == allowedAssembly || baseType.IsPrimitive || baseType == typeof(string))
                    {
                        return type;
                    }
                }
                throw new SerializationException("不允许反序列化的类型:" + typeName);
            }
        }

        #endregion

        /// <summary>
        /// 快递公司名称转换为对应的编码
        /// </summary>
        private string KDGS_NameToCode(string kdgs, string filePath)
        {
            // Only the first successful load reads a file, and later calls reuse NRCS even if
            // filePath differs.
            if (NRCS == null)
            {
                if (System.IO.File.Exists(filePath))
                {
                    StreamReader sr = null;
                    try
                    {
                        sr = new StreamReader(filePath);

                        NRCS = Desrialize(NRCS, sr.ReadToEnd());

                        sr.Close();
                        sr.Dispose();
                    }
                    catch
                    {
                        // A read or deserialize failure leaves NRCS null and reports no match as
                        // an empty string.
                        if (sr != null) sr.Close();
                        return string.Empty;
                    }
                }
                else
                {
                    return string.Empty;
                }
            }

            string kdgscode = string.Empty;
            if (NRCS != null)
            {
                // Exact, case-sensitive match on the name. The first entry wins when names repeat,
                // and an empty Code reads the same as no match.
                for (int i = 0; i < NRCS.Length; i++)
                {
                    if (NRCS[i].Name == kdgs)
                    {
                        kdgscode = NRCS[i].Code;
                        break;
                    }
                }
            }

            return kdgscode;
        }


        /// <summary>
        /// 快递查询URL构造器
        /// </summary>
        public string URLCreater(string kdgs, string kdno,string filePath)
        {
            //将公司转化为代码
            string kdgscode = KDGS_NameToCode(kdgs,filePath);

            //将没有转化成功的公司尝试用不同的后缀转化
            if (kdgscode == string.Empty)
            {
                // Removes all four suffixes, then tries each one in turn. For example, 'X快运'
                // misses, so base 'X' is tried as X快递, X速递, X速运 and X快运, and the first hit wins.
                string kdstr = kdgs.Replace("速递",string.Empty).Replace("快递",string.Empty).Replace("速运",string.Empty).Replace("快运",string.Empty);
                // From here kdgs holds the code rather than the name, and empty means nothing
                // matched.
                kdgs = string.Empty;
                string[] kdsorts = new string[] { "快递", "速递", "速运", "快运" };
                for (int i = 0; i < kdsorts.Length; i++)
                {
                    kdgscode = KDGS_NameToCode(kdstr + kdsorts[i], filePath);
                    if (kdgscode != string.Empty)
                    {
                        kdgs = kdgscode;
                        break;
                    }
                }
            }
            else
            {
                kdgs = kdgscode;
            }

            if (kdgs == string.Empty)
            {
                return "http://www.kuaidi.com/";
            }

            // The time value is only the millisecond part of the current clock, from 0 to 999.
            string surl = "http://www.kuaidi.com/chaxun?com=" + kdgs + "&nu=" + kdno + "&time=" + DateTime.Now.Millisecond.ToString();

            return surl;
        }


        /// <summary>
        /// 快递接口物流信息解析
        /// </summary>
        /// <param name="html">网页源代码</param>
        public string GuijiGetFromHTML(string html)
        {
            if(html == string.Empty)
            {
                return "暂不支持此快递公司";
            }

            try
            {
                // Keeps only the first timeline list: everything before its opening tag is
                // dropped, and the text is cut after the first </ul>, where 5 is that tag's
                // length.
                int pos = html.IndexOf("<ul class=\"timeline a_timeline js_data\"");
                if (pos < 0)
                    return "解析错误,单号不存在或者已经过期";

                html = html.Remove(0, pos);
                pos = html.IndexOf("</ul>");
                html = html.Substring(0, pos + 5);

                // Deletes each link from its opening tag up to, but not including, </a>. The
                // leftover </a> is removed by the tag-stripping loop below, and a link without
                // </a> gives a negative length that lands in the catch.
                while (pos != -1)
                {
                    pos = html.IndexOf("<a target=");
                    if (pos >= 0)
                    {
                        int getpos = html.IndexOf("</a>", pos);
                        html = html.Remove(pos, getpos - pos);
                    }

                }
                html = html.Replace("\t", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
                // Each list item ends in a blank line, and the content span becomes a full-width
                // space between time and text.
                html = html.Replace("</li>","\r\n\r\n").Replace("<span class=\"kd_con\">","　");

                pos = 0;
                // Strips each remaining tag by removing from the first '<' through the first '>',
                // and stops when no '<' is left.
                while (pos != -1)
                {
                    pos = html.IndexOf("<");
                    if (pos >= 0)
                    {
                        int getpos = html.IndexOf(">");
                        html = html.Remove(pos, getpos + 1 - pos);
                    }

                }
                return html;
            }
            catch
            {
                return "解析错误,单号不存在或者已经过期";
            }
        }
    }
}
