/*
 * Parses JSON by recursive descent, with every helper advancing a shared index through the text.
 * ParseValue chooses the kind from the first non-space character and recurses for nested values.
 * Object members go into the dictionary. Array items are parsed only to check and skip them.
 * Numbers are stored as double, and the casts convert that stored value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace System.Json
{
	/// <summary>
	/// Json值：对象、数组、文本、数字、布尔或空。Parse reads JSON text; the string indexer reads
	/// an object's property, and the explicit casts read a number. The items of an array are read
	/// past and not kept.
	/// </summary>
	public class JsonObject
	{
		private readonly Dictionary<string, JsonObject> _properties = new Dictionary<string, JsonObject>();
		private readonly object _value;

		public JsonType JsonType { get; private set; }

		private JsonObject(JsonType jsonType, object value)
		{
			JsonType = jsonType;
			_value = value;
		}

		/// <summary>
		/// A missing property throws KeyNotFoundException.
		/// </summary>
		public JsonObject this[string name]
		{
			get { return _properties[name]; }
		}

		public bool HasProperty(string name)
		{
			return _properties.ContainsKey(name);
		}

		public static explicit operator double(JsonObject json)
		{
			// A null _value, as held by Null, Object and Array values, converts to 0; a String
			// value is parsed as a number.
			return Convert.ToDouble(json._value, CultureInfo.InvariantCulture);
		}

		public static explicit operator int(JsonObject json)
		{
			// Convert.ToInt32 rounds to even, so 2.5 gives 2 and 3.5 gives 4.
			return Convert.ToInt32(json._value, CultureInfo.InvariantCulture);
		}

		public static JsonObject Parse(string jsonString)
		{
			int index = 0;
			JsonObject json = ParseValue(jsonString, ref index);
			// Trailing whitespace is accepted, and any other leftover character is an error.
			SkipSpace(jsonString, ref index);
			if (index < jsonString.Length)
				throw new FormatException("Json文本结尾有多余字符");
			return json;
		}

		private static JsonObject ParseValue(string text, ref int index)
		{
			SkipSpace(text, ref index);
			if (index >= text.Length)
				throw new FormatException("Json文本意外结束");
			char c = text[index];
			if (c == '{')
			{
				JsonObject json = new JsonObject(JsonType.Object, null);
				index++;
				SkipSpace(text, ref index);
				if (Take(text, ref index, "}")) return json;
				do
				{
					SkipSpace(text, ref index);
					string name = ParseString(text, ref index);
					SkipSpace(text, ref index);
					Expect(text, ref index, ":");
					// When a name repeats, the later value replaces the earlier one.
					json._properties[name] = ParseValue(text, ref index);
					SkipSpace(text, ref index);
				} while (Take(text, ref index, ","));
				Expect(text, ref index, "}");
				return json;
			}
			if (c == '[')
			{
				JsonObject json = new JsonObject(JsonType.Array, null);
				index++;
				SkipSpace(text, ref index);
				if (Take(text, ref index, "]")) return json;
				do
				{
					// Each item is parsed only to move the index past it, so the array value holds
					// no items.
					ParseValue(text, ref index);
					SkipSpace(text, ref index);
				} while (Take(text, ref index, ","));
				Expect(text, ref index, "]");
				return json;
			}
			if (c == '"') return new JsonObject(JsonType.String, ParseString(text, ref index));
			if (Take(text, ref index, "true")) return new JsonObject(JsonType.Bool, true);
			if (Take(text, ref index, "false")) return new JsonObject(JsonType.Bool, false);
			if (Take(text, ref index, "null")) return new JsonObject(JsonType.Null, null);

			// The scan collects characters that can appear in a number, and double.Parse does the
			// real check. An empty span, from an unexpected character such as '}', also throws
			// FormatException.
			int start = index;
			while (index < text.Length && "+-0123456789.eE".IndexOf(text[index]) >= 0)
				index++;
			return new JsonObject(JsonType.Number, double.Parse(text.Substring(start, index - start), NumberStyles.Float, CultureInfo.InvariantCulture));
		}

		private static string ParseString(string text, ref int index)
		{
			Expect(text, ref index, "\"");
			StringBuilder sb = new StringBuilder();
			while (true)
			{
				if (index >= text.Length)
					throw new FormatException("Json文本意外结束");
				char c = text[index++];
				if (c == '"') return sb.ToString();
				if (c != '\\')
				{
					sb.Append(c);
					continue;
				}
				c = text[index++];
				switch (c)
				{
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					case 'u':
						sb.Append((char)int.Parse(text.Substring(index, 4), NumberStyles.HexNumber));
						index += 4;
						break;
					// This keeps \", \\ and \/ as the bare character, and any other escaped
					// character as well.
					default: sb.Append(c); break;
				}
			}
		}

		private static void SkipSpace(string text, ref int index)
		{
			while (index < text.Length && char.IsWhiteSpace(text[index]))
				index++;
		}

		private static bool Take(string text, ref int index, string token)
		{
			// Near the end of the text the shorter remainder compares unequal, so Take returns
			// false instead of reading past the end.
			if (string.CompareOrdinal(text, index, token, 0, token.Length) != 0)
				return false;
			index += token.Length;
			return true;
		}

		private static void Expect(string text, ref int index, string token)
		{
			if (!Take(text, ref index, token))
				throw new FormatException("Json文本在位置 " + index + " 处应为 " + token);
		}
	}
}
