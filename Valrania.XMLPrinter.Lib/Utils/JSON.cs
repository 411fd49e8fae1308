/*
 * Converts between JSON text and plain .NET values. A recursive-descent parser moves one shared
 * index through the string, and an encoder appends to a StringBuilder. JsonDecode calls Parse for
 * a single value; Parse picks a branch from the first non-white character and recurses for object
 * members and array items, while ParseString and Expect advance the same index. JsonEncode walks
 * values the other way through Encode and EncodeString. Decoding yields only doubles, so readers
 * such as Definition.Field convert numbers back with Convert.ToInt32 or Convert.ToInt64.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Valrania.XMLPrinter.Lib.Utils
{
	/// <summary>
	/// Objects decode to Hashtable, arrays to ArrayList and every number to double.
	/// </summary>
	public class JSON
	{
		/// <summary>
		/// Only whitespace may follow the value: for "1 2" the number stops at index 1, SkipWhite
		/// moves to 2, and since 2 != 3 it throws.
		/// </summary>
		public static object JsonDecode(string json) {
			int i = 0;
			object value = Parse(json, ref i);
			SkipWhite(json, ref i);
			if(i != json.Length)
				throw new FormatException("Unexpected JSON text at " + i);
			return value;
		}

		public static string JsonEncode(object value) {
			StringBuilder sb = new StringBuilder();
			Encode(value, sb);
			return sb.ToString();
		}

		private static void SkipWhite(string s, ref int i) {
			while(i < s.Length && char.IsWhiteSpace(s[i])) i++;
		}

		private static object Parse(string s, ref int i) {
			SkipWhite(s, ref i);
			if(i >= s.Length)
				throw new FormatException("Unexpected end of JSON");
			char c = s[i];
			if(c == '{') {
				Hashtable table = new Hashtable();
				i++;
				SkipWhite(s, ref i);
				if(s[i] == '}') { i++; return table; }
				while(true) {
					SkipWhite(s, ref i);
					string key = ParseString(s, ref i);
					SkipWhite(s, ref i);
					Expect(s, ref i, ':');
					// A repeated key overwrites the earlier value, so the last one wins.
					table[key] = Parse(s, ref i);
					SkipWhite(s, ref i);
					if(s[i++] == '}') return table;
					if(s[i - 1] != ',') throw new FormatException("Expected , or } at " + (i - 1));
				}
			}
			if(c == '[') {
				ArrayList list = new ArrayList();
				i++;
				SkipWhite(s, ref i);
				if(s[i] == ']') { i++; return list; }
				while(true) {
					list.Add(Parse(s, ref i));
					SkipWhite(s, ref i);
					if(s[i++] == ']') return list;
					if(s[i - 1] != ',') throw new FormatException("Expected , or ] at " + (i - 1));
				}
			}
			if(c == '"') return ParseString(s, ref i);
			if(string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
			if(string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
			if(string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
			// NaN is what Encode writes for a mean over no values (a learned offset with no sample).
			if(string.CompareOrdinal(s, i, "NaN", 0, 3) == 0) { i += 3; return double.NaN; }
			// Any run of sign, digit, dot and exponent characters is taken as the number and
			// parsed with the invariant culture, so "-1.5e3" gives -1500.0 on any locale.
			int start = i;
			while(i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
			return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		private static void Expect(string s, ref int i, char c) {
			if(s[i++] != c) throw new FormatException("Expected " + c + " at " + (i - 1));
		}

		private static string ParseString(string s, ref int i) {
			Expect(s, ref i, '"');
			StringBuilder sb = new StringBuilder();
			while(s[i] != '"') {
				char c = s[i++];
				if(c == '\\') {
					c = s[i++];
					switch(c) {
						case 'b': sb.Append('\b'); break;
						case 'f': sb.Append('\f'); break;
						case 'n': sb.Append('\n'); break;
						case 'r': sb.Append('\r'); break;
						case 't': sb.Append('\t'); break;
						case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
						default: sb.Append(c); break;
					}
				} else sb.Append(c);
			}
			i++;
			return sb.ToString();
		}

		private static void Encode(object value, StringBuilder sb) {
			// String is tested before IDictionary, and IDictionary before IList. Doubles and
			// floats use the round-trip "R" format, which writes NaN as NaN, the token Parse reads
			// back. Any other value goes through Convert.ToString with the invariant culture.
			if(value == null || value is DBNull) sb.Append("null");
			else if(value is string) EncodeString((string)value, sb);
			else if(value is bool) sb.Append((bool)value ? "true" : "false");
			else if(value is IDictionary) {
				sb.Append('{');
				bool first = true;
				foreach(DictionaryEntry e in (IDictionary)value) {
					if(!first) sb.Append(',');
					first = false;
					EncodeString(e.Key.ToString(), sb);
					sb.Append(':');
					Encode(e.Value, sb);
				}
				sb.Append('}');
			} else if(value is IList) {
				sb.Append('[');
				bool first = true;
				foreach(object o in (IList)value) {
					if(!first) sb.Append(',');
					first = false;
					Encode(o, sb);
				}
				sb.Append(']');
			} else if(value is double || value is float) sb.Append(Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
			else sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		private static void EncodeString(string s, StringBuilder sb) {
			sb.Append('"');
			foreach(char c in s) {
				switch(c) {
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if(c < ' ') sb.Append("\\u" + ((int)c).ToString("x4"));
						else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}
	}
}
