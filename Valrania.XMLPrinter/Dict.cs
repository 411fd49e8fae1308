/*
 * Translates interface text from per-language XML files kept in a "languages" folder beside the
 * executable. The constructor lists the available languages, and setting Language loads that
 * language's entries, plus an optional plugin-specific file, into one shared table. The indexer,
 * FindKey and Replace all read that table, so until a language is set they hand back their input
 * or the bare key.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using Valrania.XMLPrinter.Lib.Custom;
using System.Text.RegularExpressions;
using System.Web;
using Valrania.XMLPrinter.Utils;
using Valrania.XMLPrinter.Lib;

namespace Valrania.XMLPrinter {
  class Dict : IDict {
    private static Dict singleton;

    internal static Dict Singleton {
      get {
        if (singleton == null)
          singleton = new Dict();
        return singleton;
      }
    }

    private string language = string.Empty;
    private Dictionary<string, string> dict;
    private Regex regex;
    private Dictionary<string, string> languages;

    private Dict() {
      languages = new Dictionary<string, string>();

      // Matches a path separator, then a code such as "de-DE", then ".xml" at the end of the path;
      // group 1 holds the code.
      Regex languageFilePattern = new Regex("[\\\\/]([a-z]{2}-[A-Z]{2})\\.xml$");
      string path = Path.Combine(Application.StartupPath, "languages");
      foreach (string file in Directory.GetFiles(path, "*.*")) {
        Match found = languageFilePattern.Match(file);
        if (found.Success) {
          XmlDocument langDok = new XmlDocument();
          langDok.Load(file);
          // A file is listed only when its root id attribute equals the code in its file name; the
          // root name attribute becomes the display name.
          if (langDok.DocumentElement.GetAttribute("id") == found.Groups[1].Value)
            languages.Add(langDok.DocumentElement.GetAttribute("id"), langDok.DocumentElement.GetAttribute("name"));
        }
      }

      dict = new Dictionary<string, string>();
      regex = new Regex("\\{dict:([a-zA-Z0-9_/]+)\\}");
    }

    public Dictionary<string, string> SupportedLanguages {
      get {
        return languages;
      }
    }

    private void LoadFile(string filename) {
      if (!File.Exists(filename))
        return;

      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.Load(filename);
      // Entries are added or overwritten but never cleared, so after a language switch any key
      // missing from the new file keeps its earlier text.
      foreach (XmlElement elem in xmlDoc.SelectNodes("language/entry"))
        dict[elem.GetAttribute("id")] = elem.InnerText;
    }

    public string Language {
      get { return language; }
      set {
        if (language == value)
          return;

        language = value;
        string filename = Path.Combine(Application.StartupPath, "languages", value + ".xml");

        // When the file is missing, any code other than "en-US" falls back to "en-US" through a
        // recursive call; if that file is missing as well, no entries are loaded.
        if (!File.Exists(filename)) {
          if (value != "en-US")
            this.Language = "en-US";
          return;
        }

        LoadFile(filename);
        // The suffixed file is loaded second, so its entries override those of the base file.
        if (Plugin.Current.LanguageSuffix != string.Empty) {
          LoadFile(Path.Combine(Application.StartupPath, "languages", value + Plugin.Current.LanguageSuffix + ".xml"));
        }
      }
    }

    public string this[string id] {
      get {
        // Unknown ids come back unchanged, e.g. this["save"] returns "save" when no entry exists.
        if (!dict.ContainsKey(id)) 
          return id;
        return dict[id];
      }
    }

    public string FindKey(string value) {
      // Reverse lookup: returns the first key in enumeration order whose text matches, or the text
      // itself when none does.
      foreach (KeyValuePair<string, string> entry in dict)
        if (entry.Value == value)
          return entry.Key;
      return value;
    }

    public string Replace(string text) {
      Match found;
      // Each pass replaces every occurrence of the first matched placeholder, and the new text is
      // scanned again, so placeholders inside translations expand too; an unknown key becomes its
      // bare name, e.g. "{dict:ok}" becomes "ok", which no longer matches and ends the loop.
      while ((found = regex.Match(text)).Success) {
        text = text.Replace("{dict:"+found.Groups[1].Value+"}", this[found.Groups[1].Value]);
      }
      return text;
    }
  }
}
