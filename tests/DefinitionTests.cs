/*
 * Checks definition processing on an Invoice definition built in code and on small printjob
 * documents built from XML text. Process must write joined, default, grouped and computed values
 * and leave out temporary fields. CheckConsistency must throw with a message naming the field that
 * does not fit the document.
 */
using System;
using System.Collections;
using System.Xml;
using Valrania.XMLPrinter.Lib.Dom;
using Xunit;

namespace Tests
{
	public class DefinitionTests
	{
		static Definition.Field Add(Definition.Field parent, string name, Definition.FieldType type)
		{
			// Order is set to the number of siblings already present, so fields keep the order
			// they were added in.
			Definition.Field field = new Definition.Field(parent.Owner, parent, name, type);
			field.Order = parent.ChildFields.Count;
			parent.ChildFields.Add(field);
			return field;
		}

		// Invoice: customer (joined), note (optional, default), currency (temporary), items (structure of
		// qty, price and the function line), total (function over siblings).
		static Definition MakeDefinition()
		{
			Definition def = new Definition("Invoice");
			Definition.Field customer = Add(def.RootField, "customer", Definition.FieldType.Element);
			customer.Join = true;
			customer.JoinBond = " ";
			Definition.Field note = Add(def.RootField, "note", Definition.FieldType.Element);
			note.Optional = true;
			note.DefaultValue = "n/a";
			Add(def.RootField, "currency", Definition.FieldType.Element).Temporary = true;
			Definition.Field items = Add(def.RootField, "items", Definition.FieldType.Structure);
			Add(items, "qty", Definition.FieldType.Element);
			Add(items, "price", Definition.FieldType.Element);
			// As stored data comes back from JSON: numbers are doubles.
			items.ChildFields.Add(new Definition.Field(def, items, new Hashtable { { "name", "items/line" }, { "type", 3.0 }, { "order", 2.0 }, { "formula", "NUM({qty})*NUM({price})" } }));
			// The line values are 7 and 4, so SUM gives 11 and the total reads "11 EUR"; currency
			// feeds the formula although it never reaches the output.
			Add(def.RootField, "total", Definition.FieldType.Function).Formula = "SUM({items/line}) & ' ' & {currency}";
			return def;
		}

		static Document MakeDocument(string texts)
		{
			XmlDocument xml = new XmlDocument();
			// Every sample lies on one page of a 300 dpi printjob.
			xml.LoadXml("<printjob dpi=\"300\"><page number=\"1\" width-px=\"2480\" height-px=\"3508\">" + texts + "</page></printjob>");
			Document doc = new Document();
			doc.LoadFromXml(xml, string.Empty);
			return doc;
		}

		static string T(string id, string group, string content)
		{
			// All texts share one position and font; the group attribute is written only when a
			// group is given, and it is what separates one items row from the next.
			return "<text left=\"10\" top=\"10\" width=\"50\" height=\"10\" font-face=\"DejaVu Sans\" font-size=\"10\" id=\"" + id + "\""
				+ (group == null ? "" : " group=\"" + group + "\"") + ">" + content + "</text>";
		}

		/// <summary>
		/// A text without an id belongs to no field, and nothing of it appears in the output.
		/// </summary>
		const string Unbound = "<text left=\"1\" top=\"1\" width=\"5\" height=\"5\" font-face=\"DejaVu Sans\" font-size=\"10\">unbound</text>";

		static string Sample()
		{
			// Group 1 has qty 2 and price 3.5, giving a line of 7; group 2 has qty 1 and price 4,
			// giving a line of 4.
			return Unbound + T("customer", null, "ACME") + T("customer", null, "Ltd") + T("currency", null, "EUR")
				+ T("items/qty", "1", "2") + T("items/price", "1", "3.5") + T("items/qty", "2", "1") + T("items/price", "2", "4");
		}

		[Fact]
		public void ProcessWritesJoinedDefaultGroupedComputedAndDropsTemporary()
		{
			Definition def = MakeDefinition();
			XmlDocument output = new XmlDocument();
			output.AppendChild(output.CreateElement(def.Name));
			def.Process(MakeDocument(Sample()), output.DocumentElement);
			// The two customer texts are joined with the space bond. The note is unbound but
			// optional, so its default is written. Each items group becomes its own element with
			// the computed line, and currency is absent because it is temporary.
			Assert.Equal("<Invoice><customer>ACME Ltd</customer><note>n/a</note>"
				+ "<items><qty>2</qty><price>3.5</price><line>7</line></items>"
				+ "<items><qty>1</qty><price>4</price><line>4</line></items><total>11 EUR</total></Invoice>", output.OuterXml);
			// FullName starts with the definition's name.
			Assert.Equal("Invoice/items/line", def.GetField("items/line").FullName);
			Assert.Equal("price", def.GetField("items/qty").GetNextField().Name);
		}

		[Theory]
		[InlineData("", null)]
		[InlineData("x", "bound to \"items/tax\"")]
		[InlineData("-price2", "\"items/price\" is not bound in group 2")]
		[InlineData("-customer", "\"customer\" is not bound.")]
		public void CheckConsistencyNamesWhatDoesNotFit(string change, string message)
		{
			string texts = Sample();
			if (change == "x")
				texts += T("items/tax", "1", "0.5");
			else if (change == "-price2")
				texts = texts.Replace(T("items/price", "2", "4"), "");
			else if (change == "-customer")
				texts = texts.Replace(T("customer", null, "ACME") + T("customer", null, "Ltd"), "");
			Document doc = MakeDocument(texts);
			if (message == null)
				MakeDefinition().CheckConsistency(doc);
			else
				Assert.Contains(message, Assert.Throws<Exception>(() => MakeDefinition().CheckConsistency(doc)).Message);
		}
	}
}
