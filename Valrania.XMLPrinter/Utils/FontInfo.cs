/*
 * Resolves a font family and style for text being converted and maps glyph indices back to
 * characters. The constructor tries an installed family by exact name, then a family constructed
 * from the name, and skips names ending in ".tmp". It then narrows the requested style to one the
 * family supports. SetFamilyFromFile can later swap in a font loaded from a file into a private
 * collection. Dispose releases only families that this object created, along with the collection.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using Valrania.XMLPrinter.Lib.Custom;

namespace Valrania.XMLPrinter.Utils
{
	internal class FontInfo: IDisposable
	{
		#region public methods

		public FontInfo(string fontFamily, string fontStyle, Dictionary<int, char> charMap)
		{
		fontCollection=null;
		fontFilename=null;
		this.fontFamily=null;
		installedFont=false;

		// If font is a temp file, don't load it
		if (fontFamily.ToLowerInvariant().EndsWith(".tmp"))
			{
			DB.Singleton.Log(DB.LOG_INFO, "convert", "Temporary font: " + fontFamily);
			}
		else
			{
			// Try to use an installed font
			foreach (FontFamily family in FontFamily.Families)
				if (family.Name==fontFamily)
					{
					this.fontFamily=family;
					// Installed families are flagged so that Dispose and SetFamilyFromFile leave
					// them undisposed.
					installedFont=true;
					break;
					}

			if (this.fontFamily==null)
				{
				try { this.fontFamily=new FontFamily(fontFamily); }
				catch (ArgumentException)
					{
					DB.Singleton.Log(DB.LOG_WARNING, "convert", "Missing font: " + fontFamily);
					}
				}
			}

		// Set font style
		if (fontStyle.Contains("regular"))       this.fontStyle = FontStyle.Regular;
		// These are case-sensitive substring tests, so "bold italic" gives Bold|Italic.
		if (fontStyle.Contains("bold"))          this.fontStyle |= FontStyle.Bold;
		if (fontStyle.Contains("italic"))        this.fontStyle |= FontStyle.Italic;
		if (fontStyle.Contains("underline"))     this.fontStyle |= FontStyle.Underline;
		if (fontStyle.Contains("strikeout"))     this.fontStyle |= FontStyle.Strikeout;

		// Validate font style
		if (this.fontFamily!=null && !this.fontFamily.IsStyleAvailable(this.fontStyle))
			{
			this.fontStyle=FontStyle.Regular;
			// Falls back to the first available style among Regular, Bold, Italic, Bold|Italic and
			// so on, in ascending flag value.
			for (int i=0; !this.fontFamily.IsStyleAvailable(this.fontStyle); ++i)
				this.fontStyle=(FontStyle)i;
			}
		this.charMap = charMap;
		}

		public string FontFilename
		{
		get
			{
			return fontFilename;
			}
		}

		public FontFamily Family
		{
		get
			{
			return fontFamily;
			}
		}

		public FontStyle Style
		{
		get
			{
			return fontStyle;
			}
		}

		public char CharAt(int glyphIndex)
		{
		if (charMap.ContainsKey(glyphIndex))
			{
			return charMap[glyphIndex];
			}

		DB.Singleton.Log(DB.LOG_WARNING, "convert", "Unmapped glyph index: " + glyphIndex);

		// An unmapped glyph is logged and rendered as a space.
		return ' ';
		}

		public void SetFamilyFromFile(string filename)
		{
		if (fontCollection==null) fontCollection=new PrivateFontCollection();
		// The family replaced below is disposed unless it is a shared installed one.
		if (!installedFont && fontFamily!=null) fontFamily.Dispose();
		installedFont=false;
		try
			{
			fontCollection.AddFontFile(filename);
			// Takes the last family in the collection as the one just added.
			int idx=fontCollection.Families.Length-1;
			fontFamily=fontCollection.Families[idx];
			int i=0;
			while (!fontCollection.Families[idx].IsStyleAvailable(fontStyle))
				{
				fontStyle=(FontStyle)i; ++i;
				}
			// Set only on success and stored without its directory.
			fontFilename=Path.GetFileName(filename);
			}
		catch (FileNotFoundException)
			{
			DB.Singleton.Log(DB.LOG_WARNING, "convert", "File (" + filename + ") uses unsupported format");
			fontFamily=FontFamily.GenericSansSerif;
			}
		}

		public void Dispose()
		{
		if (!installedFont && fontFamily!=null) fontFamily.Dispose();
		// The collection is disposed after its family, and both fields are cleared.
		if (fontCollection!=null) fontCollection.Dispose();
		fontCollection=null;
		fontFamily=null;
		}

		#endregion

		#region private fields

		PrivateFontCollection fontCollection;
		FontFamily fontFamily;
		FontStyle fontStyle;
		Dictionary<int, char> charMap;
		bool installedFont;
		string fontFilename;

		#endregion
		}
	}
