using System;
using System.Security.Cryptography;

namespace System.Json
{
	/// <summary>
	/// Json基础类型枚举
	/// </summary>
	public enum JsonType
	{
		/// <summary>
		/// 文本类型
		/// </summary>
		String  = 0,
		/// <summary>
		/// Json对象类型
		/// </summary>
		Object  = 1,
		/// <summary>
		/// Json数组类型
		/// </summary>
		Array   = 2,
		/// <summary>
		/// 数字类型
		/// </summary>
		Number  = 3,
		/// <summary>
		/// 布尔类型
		/// </summary>
		Bool    = 4,
		/// <summary>
		/// 空指针类型
		/// </summary>
		Null
	}
}
