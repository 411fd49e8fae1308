using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Valrania.XMLPrinter.Lib.Dom;
using Valrania.XMLPrinter.Lib.Utils;

using System.Windows.Forms;

namespace Valrania.XMLPrinter.Dom
{
   /// <summary>
   /// Process-wide cache of definitions keyed by name, loaded from the database on first access to
   /// Singleton. Reload drops the cache so the next access reads it again.
   /// </summary>
   internal class DefinitionManager
   {
      #region Singleton management

      private static DefinitionManager singleton = null;

      internal static DefinitionManager Singleton
      {
         get
         {
            if (DefinitionManager.singleton == null)
            {
               DefinitionManager.singleton = new DefinitionManager();
            }
            return DefinitionManager.singleton;
         }
      }

      #endregion


      private Dictionary<string, Definition> definitions = new Dictionary<string, Definition>();

      private DefinitionManager()
      {
         // Load all definitions
         using (IDataReader dr = DB.Singleton.GetDefinitions())
         {
            while (dr.Read())
            {
               Definition def = new Definition((string)dr["name"]);
               def.ID = (long)dr["id"];
               def.Tag = JSON.JsonDecode((string)dr["tag"]);
               // Fields load before the definition is added, so a load failure leaves it out of
               // the cache.
               this.LoadFields(def.RootField);
               this.definitions.Add(def.Name, def);
            }
         }
      }

      /// <summary>
      /// (Private) Load all fields that belong to the given field.
      /// </summary>
      /// <param name="parent">The field the load</param>
      private void LoadFields(Definition.Field parent)
      {
         // The query returns every descendant under the parent's full name. Names that still
         // contain '/' after the parent prefix are grandchildren and are loaded by the recursive
         // call.
         using (IDataReader dr = DB.Singleton.GetDefinitionFields(parent.FullName))
         {
            while (dr.Read())
            {
               string cname = (string)dr["name"];
               cname = cname.Substring(parent.FullName.Length + 1);
               if (cname.IndexOf('/') == -1)
               {
                  Hashtable data = (Hashtable)JSON.JsonDecode((string)dr["data"]);
                  data["id"] = dr["id"];
                  data["name"] = (parent.LocalName + "/" + cname).Trim(new char[] { '/' });
                  Definition.Field cfield = new Definition.Field(parent.Owner, parent, data);
                  if (cfield.Type == Definition.FieldType.Structure) LoadFields(cfield);

                  // Insert before the first child with a higher Order so ChildFields stays sorted
                  // whatever the row order. Equal orders keep arrival order.
                  for (int order = 0; order < parent.ChildFields.Count; order++)
                  {
                     if (cfield.Order < parent.ChildFields[order].Order)
                     {
                        parent.ChildFields.Insert(order, cfield);
                        cfield = null;
                        break;
                     }
                  }
                  if (cfield != null) parent.ChildFields.Add(cfield);
               }
            }
         }
      }

      #region Public manager methods

      /// <summary>
      /// (Readonly) The names of all currently known definitions
      /// </summary>
      internal Dictionary<string, Definition>.KeyCollection DefinitionNames
      {
         get
         {
            return this.definitions.Keys;
         }
      }

      /// <summary>
      /// Public accessor for definitions identified by their name
      /// </summary>
      /// <param name="name">The definition name</param>
      /// <returns>The requested definition</returns>
      internal Definition this[string name]
      {
         get
         {
            if (this.definitions.ContainsKey(name) == false) return null;
            return this.definitions[name];
         }
      }

      /// <summary>
      /// Creates a new, empty definition with the given name.
      /// </summary>
      /// <param name="name">The definition name</param>
      /// <returns>The new definition</returns>
      internal Definition AddDefinition(string name)
      {
         if (this.definitions.ContainsKey(name) == true) throw new Exception("Definition named " + name + " already exists");
         Definition def = new Definition(name);
         this.definitions.Add(name, def);
         return def;
      }

      /// <summary>
      /// Remove the definition with the given name
      /// </summary>
      /// <param name="name">The definition name</param>
      internal void RemoveDefinition(string name)
      {
         if (this.definitions.ContainsKey(name) == true)
         {
            DB.Singleton.RemoveDefinition(this.definitions[name].ID);
            this.definitions.Remove(name);
         }
      }

      /// <summary>
      /// Add a new field to the parent structure field
      /// </summary>
      /// <param name="parent">The structure field which should be the parent of the new field</param>
      /// <param name="name">The name of the field</param>
      /// <param name="type">The type of the field</param>
      /// <returns>The new field</returns>
      internal Definition.Field AddField(Definition.Field parent, string name, Definition.FieldType type)
      {
         // Only the root or a structure field can hold children.
         if (parent.Type != Definition.FieldType.Root && parent.Type != Definition.FieldType.Structure) throw new ArgumentException("'" + parent.Name + "' is not a structure.");
         if (parent.GetChildField(name) != null) throw new ArgumentException("Field '" + name + "' already exists.");
         Definition.Field cfield = new Definition.Field(parent.Owner, parent, name, type);
         // New fields go last; Order equals their index in ChildFields.
         cfield.Order = parent.ChildFields.Count;
         parent.ChildFields.Add(cfield);
         return cfield;
      }

      /// <summary>
      /// Removes the field and decrements the order of all following fields to correct the numbering
      /// </summary>
      /// <param name="field">The field which should be removed</param>
      internal void RemoveField(Definition.Field field)
      {
         bool foundField = false;
         for (int i = 0; i < field.Parent.ChildFields.Count; i++)
         {
            // After the field is removed, each later sibling's Order drops by one, so Order keeps
            // matching the list index. i-- makes up for the shift caused by RemoveAt.
            if (foundField == false && field.Parent.ChildFields[i] == field)
            {
               DB.Singleton.RemoveDefinitionField(field.FullName);
               field.Parent.ChildFields.RemoveAt(i);
               foundField = true;
               i--;
            }
            else if (foundField == true) field.Parent.ChildFields[i].Order--;
         }
      }

      /// <summary>
      /// Writes the definition and all fields of it to the database
      /// </summary>
      /// <param name="definition">The definition to save</param>
      internal void SaveDefinition(Definition definition)
      {
         // The definition row and all field rows are written in one transaction. Any failure rolls
         // back all of them and rethrows.
         DB.Singleton.BeginTransaction();
         try
         {
            definition.ID = DB.Singleton.SaveDefinition(definition.ID, definition.Name, JSON.JsonEncode(definition.Tag));
            this.SaveField(definition.RootField);
            DB.Singleton.EndTransaction(true);
         }
         catch
         {
            DB.Singleton.EndTransaction(false);
            throw;
         }
      }

      /// <summary>
      /// Writes the given field to the database
      /// </summary>
      /// <param name="field">The field to save</param>
      private void SaveField(Definition.Field field)
      {
         // The root field has no row of its own; only its descendants are saved.
         if (field.Type != Definition.FieldType.Root) field.ID = DB.Singleton.SaveDefinitionField(field.ID, field.FullName, JSON.JsonEncode(field.Data));
         if (field.Type == Definition.FieldType.Root || field.Type == Definition.FieldType.Structure)
         {
            foreach (Definition.Field childField in field.ChildFields)
            {
               this.SaveField(childField);
            }
         }
      }

      /// <summary>
      /// Imports a definition and all belonging fields from a JSON structure
      /// </summary>
      /// <param name="data">The definition data with its fields and documents</param>
      internal void ImportDefinition(Hashtable data)
      {
         // The removal, both saves and the documents are one transaction; on a failure the old
         // definition is back in the database and in the cache.
         Definition old = this[(string)data["name"]];
         DB.Singleton.BeginTransaction();
         try
         {
            // remove the definition if it already exists
            this.RemoveDefinition((string)data["name"]);

            // create the new definition and save it to get an id
            Definition def = this.AddDefinition((string)data["name"]);
            // The first save gives the definition an ID before the documents and the mapper use it.
            this.SaveDefinition(def);

            // create definition mapper
            DefinitionMapper mapper = new DefinitionMapper(def);

            // add all documents
            ArrayList documents = (ArrayList)data["documents"];
            foreach (string xmlString in documents)
            {
               System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
               xmlDocument.LoadXml(xmlString);
               Document doc = new Document();
               doc.LoadFromXml(xmlDocument, string.Empty);
               mapper.AddDocument(doc);
            }

            // import fields
            ArrayList fields = (ArrayList)data["fields"];
            foreach (Hashtable field in fields)
            {
               // find parent
               string fname = def.Name + "/" + (string)field["name"];
               string pname = fname.Substring(0, fname.LastIndexOf('/'));
               fname = fname.Substring(fname.LastIndexOf('/') + 1);

               // create new field and insert in the field collection
               field.Remove("ann");
               // A pname with no '/' is the definition name itself, so the field belongs under the
               // root. Parents must appear earlier in the fields list than their children, as
               // ExportFields writes them in depth-first order.
               Definition.Field parent = pname.IndexOf('/') == -1 ? def.RootField : def.GetField(pname.Substring(pname.IndexOf('/') + 1));
               Definition.Field cfield = new Definition.Field(def, parent, field);
               for (int order = 0; order < parent.ChildFields.Count; order++)
               {
                  if (cfield.Order < parent.ChildFields[order].Order)
                  {
                     parent.ChildFields.Insert(order, cfield);
                     cfield = null;
                     break;
                  }
               }
               if (cfield != null) parent.ChildFields.Add(cfield);
            }
            mapper.Learn();
            // The second save stores the imported fields and any changes made by Learn.
            this.SaveDefinition(def);

            DB.Singleton.EndTransaction(true);
         }
         catch
         {
            DB.Singleton.EndTransaction(false);
            this.definitions.Remove((string)data["name"]);
            if (old != null) this.definitions.Add(old.Name, old);
            throw;
         }
      }

      /// <summary>
      /// Embed the given definition in a Hashtable to prepare the serialization of it to JSON
      /// </summary>
      /// <param name="def">The definition to embed</param>
      /// <returns>The embedding Hashtable</returns>
      internal Hashtable ExportDefinition(Definition def)
      {
         DefinitionMapper mapper = new DefinitionMapper(def);

         Hashtable data = new Hashtable();
         data["type"] = "definition";
         data["name"] = def.Name;

         ArrayList fields = new ArrayList();
         this.ExportFields(def.RootField, fields, mapper);
         data["fields"] = fields;

         ArrayList documents = new ArrayList();
         foreach (KeyValuePair<long, Document> doc in mapper.Documents)
         {
            documents.Add(doc.Value.XmlDocument.OuterXml);
         }
         data["documents"] = documents;

         return data;
      }

      /// <summary>
      /// Embed all fields in the child items ArrayList to prepare their serialization
      /// </summary>
      /// <param name="parent">The parent field with the list of child fields</param>
      /// <param name="fields">The ArrayList where all serializable items are collected</param>
      /// <param name="mapper">Mapper object for the definition</param>
      private void ExportFields(Definition.Field parent, ArrayList fields, DefinitionMapper mapper)
      {
         if (parent.Type != Definition.FieldType.Root)
         {
            Hashtable data = parent.Data;
            // The name is set in the live Data table, not a copy, so exporting changes the field's
            // Data.
            data["name"] = parent.LocalName;
            fields.Add(data);
         }

         if (parent.Type == Definition.FieldType.Root || parent.Type == Definition.FieldType.Structure)
         {
            foreach (Definition.Field cfield in parent.ChildFields)
            {
               this.ExportFields(cfield, fields, mapper);
            }
         }
      }
      
      /// <summary>
      /// Reloads the DefinitionManager
      /// </summary>
      internal static void Reload()
      {
          DefinitionManager.singleton = null;
      }

      #endregion
   }
}
