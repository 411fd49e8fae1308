// The README's example plugin: built as plugin.dll beside xmlprn.exe, it is asked first on every mode.
using Valrania.XMLPrinter.Lib.Custom;

namespace Valrania.XMLPrinter.Plugin
{
	public class Plugin : Valrania.XMLPrinter.Lib.Custom.Plugin
	{
		public Plugin(IDict dict, IDB db) : base(dict, db)
		{
		}

		public override string Name
		{
			get { return "Hello plugin"; }
		}

		// "xmlprn /hello name" is this plugin's own mode; every other mode goes on to xmlprn.exe.
		public override bool Init(string mode, string[] args)
		{
			if (mode != "hello" || args.Length != 2)
				return false;
			DB.Set("hello", args[1]);
			return true;
		}

		// "xmlprn /configure greeting=hi" hands the options xmlprn.exe doesn't know to the plugin.
		public override void Configure(string key, string value)
		{
			DB.Set("hello." + key, value);
		}
	}
}
