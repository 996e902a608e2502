using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace LanteVik
{
    public class FormHelper
    {
        /// <summary>
        /// 验证MD5的16进制hash值是否与传入值匹配
        /// </summary>
        /// <param name="input"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static bool verifyMd5Hash(string input, string hash)
        {
            // Hash the input.
            string hashOfInput = getMd5Hash(input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // Case-insensitive, so upper- and lower-case hex digests both match.
            if (0 == comparer.Compare(hashOfInput, hash))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 计算出input的MD5考校,16进制表示
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string getMd5Hash(string input)
        {
            // Convert the input string to a byte array and compute the hash.

            StringBuilder sBuilder = new StringBuilder();

            // Any failure returns an empty string rather than throwing.
            try
            {
                MD5 md5Hash = MD5.Create();

                // Encoding.Default is the machine's ANSI code page, so the same text can hash
                // differently on machines with other code pages.
                byte[] data = md5Hash.ComputeHash(Encoding.Default.GetBytes(input));

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("x2"));
                }
            }
            catch
            {
            }
            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// 将字符串转化为Double
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static double StrToDouble(object str)
        {
            try
            {
                return Convert.ToDouble(str);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 把字符串转化为日期格式。如果不成功，就为系统时间
        /// </summary>
        /// <param name="dateValue"></param>
        /// <returns></returns>
        public static DateTime ConvertToDateTime(object dateValue)
        {
            DateTime temp;
            try
            {
                // Convert.ToDateTime turns null into DateTime.MinValue. Only values that fail to
                // parse fall back to the current time.
                temp = Convert.ToDateTime(dateValue);
            }
            catch (Exception)
            {
                temp = DateTime.Now;
            }
            return temp;
        }

        /// <summary>
        /// 序列化对象为字符串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string Serialize<T>(T obj)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                MemoryStream stream = new MemoryStream();
                formatter.Serialize(stream, obj);
                // Rewinds the stream before reading the serialized bytes back out.
                stream.Position = 0;
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                stream.Flush();
                stream.Close();
                return Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                throw new Exception("序列化失败,原因:" + ex.Message);
            }
        }

        /// <summary>
        /// 序列化对象为字节数组
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static byte[] SerializeToBytes<T>(T obj)
        {
            string str = Serialize<T>(obj);
            return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// 将字符串反序列化为对象
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static T Desrialize<T>(T obj, string str)
        {
            try
            {
                obj = default(T);
                IFormatter formatter = new BinaryFormatter();
                // Types are resolved by the binder against this assembly and the core library.
                formatter.Binder = new UBinder();
                byte[] bytes = Convert.FromBase64String(str);
                MemoryStream stream = new MemoryStream(bytes);
                obj = (T)formatter.Deserialize(stream);
                stream.Flush();
                stream.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("反序列化失败,原因:" + ex.Message);
            }
            return obj;
        }


        #region SQL语句解析器

        /// <summary>
        /// 解析得到的where部分和显示项
        /// </summary>
        /// <param name="where">返回的where部分</param>
        /// <param name="selectItems">显示项</param>
        /// <param name="sqlCmdText">原生的SQL语句</param>
        public static void SQLItemsCreater(ref string where, ref string selectItems, string sqlCmdText)
        {            
            selectItems = where = string.Empty;
            var segments = (" " + sqlCmdText).ToLower().Replace(" from ", "\u000C").Replace(" select ", "\u0008").Replace("(select ", "\u0008").Split('\u000C');
            int select = 0;
            if (segments.Length == 2)
            {
                segments = sqlCmdText.Replace(" from ", "\u000C").Replace(" FROM ", "\u000C").Replace(" From ", "\u000C").Split('\u000C');
                selectItems = segments[0].Trim().Remove(0, 6);//6是select的长度
                where = " from " + segments[1];
            }
            else
            {
                //解析
                for (int count = 0; count < segments.Length - 1; count++)
                {
                    // Ends with select holding the last segment that has no nested select, which
                    // is taken to be the outer FROM boundary.
                    if (!segments[count].Contains("\u0008"))
                    {
                        select = count;
                    }
                }
                // Splits the original text, keeping its case. Only the from, FROM and From
                // spellings are recognized.
                segments = sqlCmdText.Replace(" from ", "\u000C").Replace(" FROM ", "\u000C").Replace(" From ", "\u000C").Split('\u000C');
                for (int count = 0; count < select; count++)
                {
                   selectItems = selectItems + segments[count] + " from ";
                }
                // With select 0 (a subquery only after the outer FROM) the list is the first segment alone.
                selectItems = (selectItems + segments[select]).Trim().Remove(0, 6);
                for (int count = select + 1; count < segments.Length; count++)
                {
                    where = where + " from " + segments[count];
                }
            }
            where = where.Trim();
            if (where.EndsWith(";"))
            {
                where = where.Substring(0, where.Length - 1);
            }
        }
        #endregion


        /// <summary>
        /// GZip压缩的字符串解压     
        /// </summary>
        /// <param name="zippedString">被压缩的文本</param>
        /// <returns></returns>
        public static string GZipDecompressString(string zippedString)
        {
            // Null or empty input returns an empty string without decoding.
            if (string.IsNullOrEmpty(zippedString) || zippedString.Length == 0)
            {
                return "";
            }
            else
            {
                byte[] zippedData = Convert.FromBase64String(zippedString);
                return Encoding.UTF8.GetString(Decompress(zippedData));
            }
        }


        /// <summary>
        /// 解压:硬编码
        /// </summary>
        /// <param name="zippedData">压缩的数据</param>
        /// <returns>解压后的数据</returns>
        public static byte[] Decompress(byte[] zippedData)
        {
            MemoryStream ms = new MemoryStream(zippedData);
            GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Decompress);
            MemoryStream outBuffer = new MemoryStream();
            byte[] block = new byte[1024];
            // Reads 1 KB blocks until Read returns 0, which marks the end of the GZip stream.
            while (true)
            {
                int bytesRead = compressedzipStream.Read(block, 0, block.Length);
                if (bytesRead > 0)
                    outBuffer.Write(block, 0, bytesRead);
                else
                    break;
            }
            compressedzipStream.Close();
            return outBuffer.ToArray();
        }

    }

    public class UBinder : SerializationBinder
    {
        //解决跨DLL序列化问题
        public override Type BindToType(string assemblyName, string typeName)
        {
            // assemblyName is ignored, so a type serialized from another assembly binds to the
            // type with the same full name here or in the core library (ArrayList, String,
            // DateTime). An unknown name throws SerializationException.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Type type = assembly.GetType(typeName) ?? typeof(object).Assembly.GetType(typeName);
            if (type == null)
            {
                throw new SerializationException("Type not found: " + typeName);
            }
            return type;
        }
    }


}
