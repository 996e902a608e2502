using System;

namespace ObjectJson
{
    /// <summary>
    /// 数据库备份配置文件
    /// </summary>
    [Serializable]
    public class BackUPConfig
    {
        /// <summary>
        /// 备份时间
        /// </summary>
        public DateTime BackUPTime
        {
            // Defaults to the local time at which the object was created, because the backing
            // field is initialised with DateTime.Now. A deserialized object keeps its stored value
            // instead.
            get { return backUPTime; }
            // No range or DateTimeKind check is made, so any value, including DateTime.MinValue,
            // is stored as given.
            set { backUPTime = value; }
        }

        //备份目录
        /// <summary>
        /// 备份的目标目录
        /// </summary>
        public string TargetDirectory { get; set; }

        //源文件目录
        public string ResDirectory { get; set; }

        /// <summary>
        /// 备份的目标数据库
        /// </summary>
        public string DataBase { get; set; }

        /// <summary>
        /// 数据库名称
        /// </summary>
        public string DataBaseName { get; set; }

        /// <summary>
        /// 源数据库连接字符串
        /// </summary>
        public string DBConnStr { get; set; }

        /// <summary>
        /// 当前数据库已备份文件个数
        /// </summary>
        public int BackUPFilesCount { get; set; }

        /// <summary>
        /// 使用***工具连接时选择的服务器参数
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// 使用***工具连接时选择的用户名参数
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// 使用***工具连接时选择的密码参数
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// 备份时间
        /// </summary>
        protected DateTime backUPTime = DateTime.Now;
    }
}
