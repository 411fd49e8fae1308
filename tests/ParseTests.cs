using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Xml;
using Valrania.XMLPrinter;
using Valrania.XMLPrinter.Dom;
using Valrania.XMLPrinter.Lib.Dom;
using Valrania.XMLPrinter.Lib.Utils;
using Valrania.XMLPrinter.Utils;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The parse job: data/invoice.json imported in-process, then `xmlprn /parse` run as a process.
	/// </summary>
	public class ParseTests
	{
		static readonly string Data = Path.Combine(Xmlprn.Dir, "data");

		static Definition Import()
		{
			DefinitionManager.Reload();
			DefinitionManager.Singleton.ImportDefinition((Hashtable)JSON.JsonDecode(File.ReadAllText(Path.Combine(Data, "invoice.json"))));
			return DefinitionManager.Singleton["Invoice"];
		}

		// Severity and message of the newest log entry at the level or above.
		static string LastLog(string level)
		{
			using (IDataReader r = DB.Singleton.GetLogs(level))
				return r.Read() ? r["severity"] + " " + r["message"] : null;
		}

		// JSON with every table's keys sorted, so equal tables compare equal whatever their order.
		static string Canon(object o)
		{
			Hashtable t = o as Hashtable;
			if (t != null)
			{
				ArrayList keys = new ArrayList(t.Keys);
				keys.Sort();
				return "{" + string.Join(",", Array.ConvertAll(keys.ToArray(), k => k + ":" + Canon(t[k]))) + "}";
			}
			if (o is ArrayList)
				return "[" + string.Join(",", Array.ConvertAll(((ArrayList)o).ToArray(), Canon)) + "]";
			return JSON.JsonEncode(o);
		}

		[Fact]
		public void ParseWritesTheBestDefinitionsDataOverTheInput()
		{
			Import();
			Xmlprn.EnsureDispatcher();
			string file = Path.Combine(Path.GetTempPath(), "invoice-parse.xml");
			File.Copy(Path.Combine(Data, "invoice-new.xml"), file, true);
			Assert.True(Xmlprn.Run(60, "/parse", file, "autoselect"));
			string text = File.ReadAllText(file);
			Assert.Equal('<', (char)File.ReadAllBytes(file)[0]);
			Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", text);
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(text);
			// number at the root, date placed relative to it, customer joined, note's default, two
			// items groups, line over its siblings and total over the lines.
			Assert.Equal("<Invoice><number>1003</number><date>2024-03-20</date><customer>Cobb GmbH</customer><note>none</note>"
				+ "<items><qty>4</qty><price>2.50</price><line>10</line></items>"
				+ "<items><qty>2</qty><price>1.25</price><line>2.5</line></items><total>12.5</total></Invoice>", xml.DocumentElement.OuterXml);
			Assert.Matches("^1 Definition \"Invoice\" scored [0-9.]+%$", LastLog("1"));
		}

		[Theory]
		[InlineData("Nope", "invoice-new.xml")]
		[InlineData("autoselect", "other.xml")]
		public void ParseWithoutAFittingDefinitionLogsNotFound(string definition, string input)
		{
			Import();
			Xmlprn.EnsureDispatcher();
			string output = Path.Combine(Path.GetTempPath(), "invoice-none.xml");
			File.Delete(output);
			Assert.True(Xmlprn.Run(60, "/parse", Path.Combine(Data, input), definition, output));
			Assert.False(File.Exists(output));
			Assert.Equal("2 Definition \"" + definition + "\" not found", LastLog("2"));
		}

		[Fact]
		public void SavedAndExportedDefinitionComesBackTheSame()
		{
			Hashtable first = DefinitionManager.Singleton.ExportDefinition(Import());
			Assert.Equal(9, ((ArrayList)first["fields"]).Count);
			Assert.Equal(2, ((ArrayList)first["documents"]).Count);
			string exported = Canon(first);
			DefinitionManager.Reload();
			Assert.Equal(exported, Canon(DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton["Invoice"])));
			string file = Path.Combine(Path.GetTempPath(), "invoice.dat");
			Util.SaveJsonDataFile(file, DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton["Invoice"]));
			DefinitionManager.Singleton.ImportDefinition(Util.LoadJsonDataFile(file));
			DefinitionManager.Reload();
			Assert.Equal(exported, Canon(DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton["Invoice"])));
		}

		[Theory]
		[InlineData("items/tax", "Element \"1001\" on page 1 is bound to \"items/tax\", which is no field of Invoice.")]
		[InlineData(null, "Field \"number\" is not bound.")]
		public void CheckConsistencyNamesTheSamplesFault(string id, string message)
		{
			Definition def = Import();
			Document sample = new DefinitionMapper(def).GetDocument(0);
			sample.GetElements(-1, "number", null)[0].ID = id;
			Assert.Equal(message, Assert.Throws<Exception>(() => def.CheckConsistency(sample)).Message);
		}
	}
}
