using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using Valrania.XMLPrinter.Lib.Utils;

namespace Valrania.XMLPrinter.Lib.Dom {
	/// <summary>
	/// A document type: a tree of fields whose LocalNames are the IDs that text elements of a
	/// printjob carry ("total", "items/qty"); the group attribute tells the instances of a
	/// structure apart.
	/// </summary>
	public class Definition {
		public enum FieldType {
			Root, Element, Structure, Function, StructureSequence
		}

		private string name;
		private Field rootField;

		public Definition(string name) {
			this.name = name;
			rootField = new Field(this, null, string.Empty, FieldType.Root);
		}

		public string Name {
			get { return(name); }
		}

		public long ID { get; set; }

		public object Tag { get; set; }

		public Field RootField {
			get { return(rootField); }
		}

		public Field GetField(string localName) {
			Field field = rootField;
			while((field = field.GetNextField()) != null)
				if(field.LocalName == localName)
					return(field);
			return(null);
		}

		/// <summary>
		/// Throws with a message naming the first binding that does not fit the fields.
		/// </summary>
		public void CheckConsistency(Document document) {
			foreach(Document.Page page in document)
				foreach(Document.TextElement text in page.TextElements) {
					Field field = text.ID == null ? null : GetField(text.ID);
					if(text.ID != null && (field == null || field.Type != FieldType.Element))
						throw new Exception("Element \"" + text.Content + "\" on page " + page.Number + " is bound to \"" + text.ID + "\", which is no field of " + name + ".");
				}
			CheckFields(document, rootField, null);
		}

		private static void CheckFields(Document document, Field parent, string group) {
			foreach(Field field in parent.ChildFields) {
				if(field.Type == FieldType.Element && !field.Optional && document.GetElements(-1, field.LocalName, group).Count == 0)
					throw new Exception("Field \"" + field.LocalName + "\" is not bound" + (group == null ? "." : " in group " + group + "."));
				if(field.Type == FieldType.Structure) {
					List<string> groups = GetGroups(document, field, group);
					// A required structure with no bound elements still needs its required fields.
					if(groups.Count == 0 && !field.Optional)
						groups.Add(group);
					foreach(string g in groups)
						CheckFields(document, field, g);
				}
			}
		}

		/// <summary>
		/// The groups of the elements bound to the structure's own element fields, in field and
		/// document order; elements without a group give one null group, which matches any group.
		/// </summary>
		private static List<string> GetGroups(Document document, Field structure, string group) {
			List<string> groups = new List<string>();
			foreach(Field field in structure.ChildFields)
				if(field.Type == FieldType.Element)
					foreach(Document.TextElement text in document.GetElements(-1, field.LocalName, group))
						if(!groups.Contains(text.Group))
							groups.Add(text.Group);
			return(groups);
		}

		/// <summary>
		/// Writes the document's data under target: elements and structures in field order,
		/// then the functions of each level, then the level's temporary fields are removed.
		/// </summary>
		public void Process(Document document, XmlElement target) {
			ProcessFields(document, rootField, target, null);
		}

		private static void ProcessFields(Document document, Field parent, XmlElement target, string group) {
			List<XmlElement> temporary = new List<XmlElement>();
			Dictionary<XmlElement, Field> functions = new Dictionary<XmlElement, Field>();
			foreach(Field field in parent.ChildFields) {
				List<XmlElement> made = new List<XmlElement>();
				if(field.Type == FieldType.Element) {
					List<string> values = new List<string>();
					foreach(Document.TextElement text in document.GetElements(-1, field.LocalName, group))
						values.Add(text.Content);
					if(field.Join && values.Count > 0)
						values = new List<string>(new string[] { string.Join(field.JoinBond, values.ToArray()) });
					if(values.Count == 0 && !string.IsNullOrEmpty(field.DefaultValue))
						values.Add(field.DefaultValue);
					else if(values.Count == 0 && !field.Optional)
						values.Add(string.Empty);
					foreach(string value in values) {
						XmlElement element = Append(target, field, made);
						element.InnerText = value;
						// An element's formula reads only the value itself ({_self}).
						if(!string.IsNullOrEmpty(field.Formula))
							element.InnerText = new Formula(field.Formula).Eval(element);
					}
				} else if(field.Type == FieldType.Structure) {
					foreach(string g in GetGroups(document, field, group))
						ProcessFields(document, field, Append(target, field, made), g);
				} else if(field.Type == FieldType.Function)
					functions[Append(target, field, made)] = field;
				if(field.Temporary)
					temporary.AddRange(made);
			}
			// Functions run once the whole level exists, so their references read any sibling.
			foreach(KeyValuePair<XmlElement, Field> function in functions)
				if(!string.IsNullOrEmpty(function.Value.Formula))
					function.Key.InnerText = new Formula(function.Value.Formula).Eval(function.Key);
			foreach(XmlElement element in temporary)
				target.RemoveChild(element);
		}

		private static XmlElement Append(XmlElement target, Field field, List<XmlElement> made) {
			XmlElement element = (XmlElement)target.AppendChild(target.OwnerDocument.CreateElement(field.Name));
			made.Add(element);
			return(element);
		}

		/// <summary>
		/// A field keeps its settings in the Data table, which is what the database stores as JSON
		/// and what an export writes: "name" (LocalName), "type" (FieldType as a number), "order",
		/// "optional", "temporary", "join", "single", "joinbond", "formula", "default" and "tag".
		/// Numbers read back from JSON are doubles.
		/// </summary>
		public class Field {
			private Definition owner;
			private Field parent;
			private Hashtable data;
			private List<Field> childFields = new List<Field>();

			public Field(Definition owner, Field parent, Hashtable data) {
				this.owner = owner;
				this.parent = parent;
				this.data = data;
				// The row id is not data: an exported table must not carry it into another database.
				if(data.ContainsKey("id"))
					ID = Convert.ToInt64(data["id"]);
				data.Remove("id");
			}

			public Field(Definition owner, Field parent, string name, FieldType type) : this(owner, parent, new Hashtable()) {
				data["name"] = (parent == null ? name : (parent.LocalName + "/" + name).Trim('/'));
				data["type"] = (int)type;
			}

			public Definition Owner {
				get { return(owner); }
			}

			public Field Parent {
				get { return(parent); }
			}

			public List<Field> ChildFields {
				get { return(childFields); }
			}

			public string Name {
				get { return(LocalName.Substring(LocalName.LastIndexOf('/') + 1)); }
			}

			public string LocalName {
				get { return((string)data["name"]); }
			}

			public string FullName {
				get { return(LocalName == string.Empty ? owner.Name : owner.Name + "/" + LocalName); }
			}

			public long ID { get; set; }

			public FieldType Type {
				get { return((FieldType)Convert.ToInt32(data["type"])); }
			}

			public int Order {
				get { return(Convert.ToInt32(data["order"])); }
				set { data["order"] = value; }
			}

			public bool Optional {
				get { return(true.Equals(data["optional"])); }
				set { data["optional"] = value; }
			}

			public bool Temporary {
				get { return(true.Equals(data["temporary"])); }
				set { data["temporary"] = value; }
			}

			public bool Join {
				get { return(true.Equals(data["join"])); }
				set { data["join"] = value; }
			}

			public bool Single {
				get { return(true.Equals(data["single"])); }
			}

			public string JoinBond {
				get { return((string)data["joinbond"]); }
				set { data["joinbond"] = value; }
			}

			public string Formula {
				get { return((string)data["formula"]); }
				set { data["formula"] = value; }
			}

			public string DefaultValue {
				get { return((string)data["default"]); }
				set { data["default"] = value; }
			}

			public object Tag {
				get { return(data["tag"]); }
				set { data["tag"] = value; }
			}

			public Hashtable Data {
				get { return(data); }
			}

			public Field GetChildField(string name) {
				foreach(Field field in childFields)
					if(field.Name == name)
						return(field);
				return(null);
			}

			/// <summary>
			/// Depth-first pre-order over the whole definition: the first child, else the next
			/// sibling of this field or of the nearest ancestor that has one.
			/// </summary>
			public Field GetNextField() {
				if(childFields.Count > 0)
					return(childFields[0]);
				for(Field field = this; field.parent != null; field = field.parent) {
					int index = field.parent.childFields.IndexOf(field);
					if(index + 1 < field.parent.childFields.Count)
						return(field.parent.childFields[index + 1]);
				}
				return(null);
			}
		}
	}
}
