/*
 * Declares a keyed string lookup with a selectable language, reverse lookup by value, and text
 * substitution.
 */
using System.Collections.Generic;

namespace Valrania.XMLPrinter.Lib.Custom
{
	public interface IDict {
		Dictionary<string, string> SupportedLanguages { get; }
		string Language { get; set; }
		string this [string key] { get; }
		string FindKey(string value);
		string Replace(string text);
	}
}
