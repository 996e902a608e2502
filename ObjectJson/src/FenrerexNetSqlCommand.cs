using System;

namespace ObjectJson
{
    /// <summary>
    /// FenrerexNetSqlCommand 的概要说明
    /// </summary>
    [Serializable]
    public class FenrerexNetSqlCommand
    {
        /// <summary>
        /// 当前用户，用于无法区分当前用户的Web服务，在同一个Web服务中如果不需要区分当前用户，则可以使用默认
        /// </summary> 
        private string currUser;

        /// <summary>
        /// 用于多服务管理的情况下区分不同数据库操作，如区分不同数据库等，用于扩展应用
        /// </summary>
        private string dataBase;

        /// <summary>
        /// 当前用户
        /// </summary>
        public string CurrUser
        {
            // Unlike the command text and type, this and DataBase stay null until set.
            get { return currUser; }
            set { currUser = value; }
        }

        /// <summary>
        /// 数据库标识
        /// </summary>
        public string DataBase
        {
            get { return dataBase; }
            set { dataBase = value; }
        }

        /// <summary>
        /// 命令文本
        /// </summary>
        protected string commandText = string.Empty;

        /// <summary>
        /// 命令文本
        /// </summary>
        public string CommandText
        {
            // Starts as string.Empty, as does CommandType. An assigned null is kept as null.
            get { return commandText; }
            set { commandText = value; }
        }

        /// <summary>
        /// FenrerexNetSqlCommand 参数，如用于支持存储过程等参数功能
        /// </summary>
        protected FenrerexNetSqlCommandParameters[] parameters = new FenrerexNetSqlCommandParameters[0];

        /// <summary>
        /// FenrerexNetSqlCommand 命令参数
        /// </summary>
        public FenrerexNetSqlCommandParameters[] Parameters
        {
            // Starts as an empty array, so a new command can be enumerated without a null check.
            // The setter stores null or the caller's own array as given, and later changes to that
            // array show through here.
            get { return parameters; }
            set { parameters = value; }
        }

        /// <summary>
        /// FenrerexNetSqlCommand 命令类型
        /// </summary>
        protected string commandType = string.Empty;

        /// <summary>
        /// FenrerexNetSqlCommand 命令类型
        /// </summary>
        public string CommandType
        {
            get { return commandType; }
            set { commandType = value; }
        }
    }
}
