/*
 * Tests the definition workflow: importing the invoice definition, parsing an XML file against it
 * in a separate xmlprn process, checking the log, and round-tripping the definition through
 * export, reload and a saved file. Most tests start from Import, which reloads the manager and
 * re-imports invoice.json, so each test sees the same Invoice definition. Mapper tests drive
 * DefinitionMapper directly, either on the imported samples or on small page documents built in
 * memory. Exports are compared through Canon, so the order of Hashtable keys cannot affect a
 * comparison.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Threading;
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
		/// <summary>
		/// Test data lies in a data folder next to the test assembly, the same folder where
		/// xmlprn.exe runs.
		/// </summary>
		static readonly string Data = Path.Combine(Xmlprn.Dir, "data");

		static Definition Import()
		{
			// Reload runs before the import, and the result is looked up by the name "Invoice", so
			// invoice.json must define a definition with that name.
			DefinitionManager.Reload();
			DefinitionManager.Singleton.ImportDefinition((Hashtable)JSON.JsonDecode(File.ReadAllText(Path.Combine(Data, "invoice.json"))));
			return DefinitionManager.Singleton["Invoice"];
		}

		// Severity and message of the newest log entry at the level or above.
		static string LastLog(string level)
		{
			// Only the first row is read, and null is returned when the reader has no rows.
			using (IDataReader r = DB.Singleton.GetLogs(level))
				return r.Read() ? r["severity"] + " " + r["message"] : null;
		}

		// JSON with every table's keys sorted, so equal tables compare equal whatever their order.
		static string Canon(object o)
		{
			// For example, {b:1,a:[2]} becomes {a:[2],b:1}: keys are written bare and values go
			// through Canon again.
			Hashtable t = o as Hashtable;
			if (t != null)
			{
				ArrayList keys = new ArrayList(t.Keys);
				// ArrayList.Sort uses the default comparer, so the keys of any one table must be
				// comparable with each other, such as all strings.
				keys.Sort();
				return "{" + string.Join(",", Array.ConvertAll(keys.ToArray(), k => k + ":" + Canon(t[k]))) + "}";
			}
			// Arrays keep their order, because element order is part of what an export means.
			if (o is ArrayList)
				return "[" + string.Join(",", Array.ConvertAll(((ArrayList)o).ToArray(), Canon)) + "]";
			return JSON.JsonEncode(o);
		}

		[Fact]
		public void ParseWritesTheBestDefinitionsDataOverTheInput()
		{
			// The import happens in this process, yet the /parse process below must select
			// Invoice, so the test depends on the import being stored where that process can load
			// it.
			Import();
			Xmlprn.EnsureDispatcher();
			string file = Path.Combine(Path.GetTempPath(), "invoice-parse.xml");
			// No output path is passed to /parse, so the result replaces the input; a temp copy
			// keeps the data file untouched.
			File.Copy(Path.Combine(Data, "invoice-new.xml"), file, true);
			// Run returning true only means the process exited within 60 seconds; the file's
			// contents show whether it succeeded.
			Assert.True(Xmlprn.Run(60, "/parse", file, "autoselect"));
			string text = File.ReadAllText(file);
			// A byte order mark would make the first byte something other than '<', so this check
			// rules one out.
			Assert.Equal('<', (char)File.ReadAllBytes(file)[0]);
			Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", text);
			XmlDocument xml = new XmlDocument();
			// LoadXml drops whitespace between elements, so the OuterXml comparison does not
			// depend on the output's indentation.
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
			// Deleting first means that File.Exists below can only be true if this run wrote the
			// file.
			File.Delete(output);
			Assert.True(Xmlprn.Run(60, "/parse", Path.Combine(Data, input), definition, output));
			Assert.False(File.Exists(output));
			// With autoselect, the message names "autoselect" itself, not a definition it tried.
			Assert.Equal("2 Definition \"" + definition + "\" not found", LastLog("2"));
		}

		[Fact]
		public void SavedAndExportedDefinitionComesBackTheSame()
		{
			Hashtable first = DefinitionManager.Singleton.ExportDefinition(Import());
			// These counts come from invoice.json: 9 fields and 2 sample documents.
			Assert.Equal(9, ((ArrayList)first["fields"]).Count);
			Assert.Equal(2, ((ArrayList)first["documents"]).Count);
			string exported = Canon(first);
			// Comparing after a Reload shows that the import is stored, not only held in memory.
			DefinitionManager.Reload();
			Assert.Equal(exported, Canon(DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton["Invoice"])));
			string file = Path.Combine(Path.GetTempPath(), "invoice.dat");
			// The second round trip goes through a saved data file and a fresh import over the
			// existing Invoice.
			Util.SaveJsonDataFile(file, DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton["Invoice"]));
			DefinitionManager.Singleton.ImportDefinition(Util.LoadJsonDataFile(file));
			DefinitionManager.Reload();
			Assert.Equal(exported, Canon(DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton["Invoice"])));
		}

		[Fact]
		public void FailedImportOverADefinitionKeepsTheOldOne()
		{
			string before = Canon(DefinitionManager.Singleton.ExportDefinition(Import()));
			Hashtable data = (Hashtable)JSON.JsonDecode(File.ReadAllText(Path.Combine(Data, "invoice.json")));
			((ArrayList)data["documents"])[1] = "<printjob";
			// ThrowsAny also accepts types derived from XmlException.
			Assert.ThrowsAny<XmlException>(() => DefinitionManager.Singleton.ImportDefinition(data));
			Assert.Equal(before, Canon(DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton["Invoice"])));
			DefinitionManager.Reload();
			// The old definition must survive a reload too, so the failed import cannot have
			// stored part of itself.
			Assert.Equal(before, Canon(DefinitionManager.Singleton.ExportDefinition(DefinitionManager.Singleton["Invoice"])));
		}

		[Fact]
		public void LearnEndsWhenAReferenceIsNeverTaggedAndMapScoresZeroWhenNothingFits()
		{
			Definition def = Import();
			// date placed relative to note, which no sample binds.
			new FieldExt(def.GetField("date")).RelativeTo = "note";
			DefinitionMapper mapper = new DefinitionMapper(def);
			// A background thread with a 10-second Join means a Learn that never ends fails the
			// test and does not keep the test host alive.
			Thread learn = new Thread(mapper.Learn) { IsBackground = true };
			learn.Start();
			Assert.True(learn.Join(10000));
			// The date learned no alignment, because its reference is never tagged, while number
			// still learned one.
			Assert.Equal("", new FieldExt(def.GetField("date")).Alignment);
			Assert.NotEqual("", new FieldExt(def.GetField("number")).Alignment);

			Document other = new Document();
			other.Load(Path.Combine(Data, "other.xml"));
			Assert.Equal(0.0, mapper.MapDocument(other));
		}

		// number and date on each of two pages; the decoy has the date's size and column but lies lower.
		static Document Pages(bool tagged, bool decoy)
		{
			// Placeholders: {0} is the page, {1} and {2} are the tops of number and date, {3} is
			// the decoy's top, and {4} and {5} are the optional id attributes. On both pages the
			// date lies 60 px below the number.
			string page = "<page number='{0}' width-px='2480' height-px='3508'>"
				+ (decoy ? "<text left='400' top='{3}' width='250' height='40' font-face='DejaVu Sans'>decoy</text>" : "")
				+ "<text left='400' top='{1}' width='120' height='40' font-face='DejaVu Sans'{4}>100{0}</text>"
				+ "<text left='400' top='{2}' width='250' height='40' font-face='DejaVu Sans'{5}>date {0}</text></page>";
			XmlDocument xml = new XmlDocument();
			xml.LoadXml("<printjob dpi='300'>" + string.Format(page, 1, 100, 160, 700, tagged ? " id='number'" : "", tagged ? " id='date'" : "")
				+ string.Format(page, 2, 1100, 1160, 1700, tagged ? " id='number'" : "", tagged ? " id='date'" : "") + "</printjob>");
			Document doc = new Document();
			doc.LoadFromXml(xml, string.Empty);
			return doc;
		}

		[Fact]
		public void LearnMeasuresFromTheReferenceOnTheSamePageAsMappingDoes()
		{
			Definition def = new Definition("Pages");
			foreach (string name in new[] { "number", "date" })
			{
				Definition.Field field = new Definition.Field(def, def.RootField, name, Definition.FieldType.Element);
				// Order is set to the count before Add, so number gets 0 and date gets 1.
				field.Order = def.RootField.ChildFields.Count;
				def.RootField.ChildFields.Add(field);
			}
			new FieldExt(def.GetField("date")).RelativeTo = "number";
			DefinitionMapper mapper = new DefinitionMapper(def);
			mapper.Documents.Add(1, Pages(true, false));
			mapper.Documents.Add(2, Pages(true, false));
			mapper.Learn();
			// Untagged pages with decoys: on page 2 the right date is at 1160, 60 px under that
			// page's number at 1100, and the decoy at 1700 is the only other text with the date's
			// size and column.
			Document doc = Pages(false, true);
			mapper.MapDocument(doc);
			Assert.Equal(new[] { "date 1", "date 2" }, doc.GetElements(-1, "date", null).ConvertAll(t => t.Content));
		}

		[Theory]
		[InlineData("items/tax", "Element \"1001\" on page 1 is bound to \"items/tax\", which is no field of Invoice.")]
		[InlineData(null, "Field \"number\" is not bound.")]
		public void CheckConsistencyNamesTheSamplesFault(string id, string message)
		{
			Definition def = Import();
			Document sample = new DefinitionMapper(def).GetDocument(0);
			// The first number element found is rebound: to an id that no field has, or to none,
			// which leaves the number field unbound.
			sample.GetElements(-1, "number", null)[0].ID = id;
			// Assert.Throws needs exactly Exception here; a derived exception type fails the test.
			Assert.Equal(message, Assert.Throws<Exception>(() => def.CheckConsistency(sample)).Message);
		}
	}
}
