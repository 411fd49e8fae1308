/*
 * Declares string key-value storage, severity-tagged logging with a module name, and closing.
 */
using Valrania.XMLPrinter.Lib.Dom;
using Valrania.XMLPrinter.Lib.Utils;

namespace Valrania.XMLPrinter.Lib.Custom
{
	public interface IDB {
		void Set(string key, string value);
		string Get(string key);
		void Log(int severity, string module, string message);
		void Close();
	}
}
