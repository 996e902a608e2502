/*
 * Holds one command parameter as a serializable pair of strings, where the name starts empty and
 * the value starts null until set.
 */
using System;

namespace ObjectJson
{
	[Serializable]
	public class FenrerexNetSqlCommandParameters
	{
		/// <summary>
		/// 变量的标识
		/// </summary>
		protected string parameterName = string.Empty;

		/// <summary>
		/// 变量的变化值
		/// </summary>
		protected string pvalue = null;

		public FenrerexNetSqlCommandParameters()
		{
		}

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

		public string Value
		{
			get
			{
				return pvalue;
			}
			// Any string, null included, is stored as given.
			set
			{
				pvalue = value;
			}
		}
	}
}
