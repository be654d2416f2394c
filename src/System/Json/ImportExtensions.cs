using JC = System.Json;

namespace System.Json
{
	/// <summary>
	/// Json对象写属性事件委托
	/// </summary>
	/// <param name="Property"></param>
	public delegate void SetProperties(JsonObject Property);
}
