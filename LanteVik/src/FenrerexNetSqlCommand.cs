using System;

namespace LanteVik
{
    /// <summary>
    /// 自定义SqlCommand类，因MySqlCommand无法在.Net3.5中序列化
    /// </summary>
    [Serializable]
    public class FenrerexNetSqlCommand
    {
        protected string commandText = string.Empty;      //SQL语句
        /// <summary>
        /// Kept as a string; FenrerexNetSqlCommandToSQLiteCommand does not copy it, so the SQLite
        /// command keeps its default type.
        /// </summary>
        protected string commandType = string.Empty;          //命令类型
        /// <summary>
        /// Starts as an empty array so a new instance converts with no parameters; setting
        /// Parameters to null makes the conversion loop throw.
        /// </summary>
        protected FenrerexNetSqlCommandParameters[] parameters = new FenrerexNetSqlCommandParameters[] { }; //参数列表

        /// <summary>
        /// SQL语句
        /// </summary>
        public string CommandText
        {
            get
            {
                return commandText;
            }
            set
            {
                commandText = value;
            }
        }

        /// <summary>
        /// 命令参数数组
        /// </summary>
        public FenrerexNetSqlCommandParameters[] Parameters
        {
            get
            {
                return parameters;
            }
            set
            {
                parameters = value;
            }
        }

        /// <summary>
        /// 命令类型
        /// </summary>
        public string CommandType
        {
            get
            {
                return commandType;
            }
            set
            {
                commandType = value;
            }
        }

        /// <summary>
        /// CurrUser and DataBase are not carried over by the conversion; callers pass them
        /// separately, e.g. through SQLiteHelper.CurrUser.
        /// </summary>
        private string currUser;
        /// <summary>
        /// 执行SQL操作时的操作人
        /// </summary>
        public string CurrUser
        {
            get { return currUser; }
            set { currUser = value; }
        }

        private string dataBase;
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public string DataBase
        {
            get { return dataBase; }
            set { dataBase = value; }
        }
    }

    /// <summary>
    /// 自定义SqlCommand参数类，因MySqlParameter无法在.Net3.5中序列化
    /// </summary>
    [Serializable]
    public class FenrerexNetSqlCommandParameters
    {

        protected string parameterName = string.Empty;      //参数名
        /// <summary>
        /// Values travel only as a string or null, so the converted parameter is bound as text.
        /// </summary>
        protected string pvalue = null;          //参数值

        /// <summary>
        /// 参数名
        /// </summary>
        public string ParameterName
        {
            get
            {
                return parameterName;
            }
            set
            {
                parameterName = value;
            }
        }

        /// <summary>
        /// 参数值
        /// </summary>
        public string Value
        {
            get
            {
                return pvalue;
            }
            set
            {
                pvalue = value;
            }
        }
    }

}
