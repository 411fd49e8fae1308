/*
 * Converts a scanned image into an XML print-job description of the text that Microsoft Office
 * Document Imaging (MODI) recognises in it. Process saves the image as a TIFF and runs MODI OCR on
 * it. It turns each recognised word into a ModiOcrText and merges neighbouring words that share a
 * font and line into runs. WriteXML then pushes down runs that would overlap ones already placed,
 * and writes them as text elements of a single page. GetCharWidth and ModiOcrText.Height measure
 * with System.Drawing fonts at the caller's dpi, so positions, widths and heights are all in image
 * pixels.
 */
using MODI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Printing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;


namespace Valrania.XMLPrinter.OCR
{
	/// <summary>
	/// Wraps the MODI COM objects; an instance holds no state, so one can serve any number of
	/// Process calls.
	/// </summary>
	class ModiOcr
	{
		/// <summary>
		/// provera da li je Mdi dostupan
		/// </summary>
		/// <returns></returns>
		public static bool IsModiAvailable()
		{
			// Any failure to create the COM document, of whatever exception type, is reported as
			// unavailable; on success the probe document is closed without saving.
			DocumentClass doc = null;
			try
			{
				doc = new DocumentClass();
			}
			catch
			{
				return false;
			}
			doc.Close(false);
			return true;			
		}

		#region privates
		/// <summary>
		/// jezici za OCR
		/// </summary>
		public static Dictionary<string, MiLANGUAGES> Languages
		{
			get
			{
				// A new dictionary is built on every read, so callers may change the returned copy
				// freely.
				return new Dictionary<string, MiLANGUAGES>()
				{ { "Czech",              MiLANGUAGES.miLANG_CZECH },
				  { "Danish",             MiLANGUAGES.miLANG_DANISH },
				  { "Dutch",              MiLANGUAGES.miLANG_DUTCH },
				  { "English",            MiLANGUAGES.miLANG_ENGLISH },
				  { "Finnish",            MiLANGUAGES.miLANG_FINNISH },
				  { "French",             MiLANGUAGES.miLANG_FRENCH },
				  { "German",             MiLANGUAGES.miLANG_GERMAN },
				  { "Greek",              MiLANGUAGES.miLANG_GREEK },
				  { "Hungarina",          MiLANGUAGES.miLANG_HUNGARIAN },
				  { "Chinese simplified",       MiLANGUAGES.miLANG_CHINESE_SIMPLIFIED },
				  { "Chinese traditional",      MiLANGUAGES.miLANG_CHINESE_TRADITIONAL },
				  { "Italian",            MiLANGUAGES.miLANG_ITALIAN },
				  { "Japanese",           MiLANGUAGES.miLANG_JAPANESE },
				  { "Korean",             MiLANGUAGES.miLANG_KOREAN },
				  { "Norwegian",          MiLANGUAGES.miLANG_NORWEGIAN },
				  { "Polish",             MiLANGUAGES.miLANG_POLISH },
				  { "Portuguese",         MiLANGUAGES.miLANG_PORTUGUESE },
				  { "Russian",            MiLANGUAGES.miLANG_RUSSIAN },
				  { "Spanish",            MiLANGUAGES.miLANG_SPANISH },
				  { "Swedish",            MiLANGUAGES.miLANG_SWEDISH },
				  { "System default",     MiLANGUAGES.miLANG_SYSTEM_DEFAULT },
				  { "Turkish",            MiLANGUAGES.miLANG_TURKISH }
				  };
			}
		}

		/// <summary>
		/// ocr procesiranje slika na Modi servisu
		/// </summary>
		/// <param name="imageFile">ulozna jpg datoteka</param>
		/// <param name="fileName">izlazna xml datoteka</param>
		/// <param name="language">jezik teksta</param>
		/// <returns>da li je uspesno urdjeno OCR procesiranje</returns>
		public bool Process(string imageFile, string fileName, int dpi, int width, int height, string language)
		{
			// The TIFF is written beside the source under its name plus ".tif", so neither the
			// source path nor the user's image is overwritten or deleted, whatever its extension.
			string tiffFile = imageFile + ".tif";
			// The image is disposed in the finally block before MODI opens the TIFF, which
			// releases the GDI+ hold on the source file.
			System.Drawing.Image img = System.Drawing.Image.FromFile(imageFile);
			try
			{
				img.Save(tiffFile, ImageFormat.Tiff);
			}
			finally
			{
				if (img != null)
					img.Dispose();
			}

			DocumentClass doc = null;
			try
			{
				// Only a COMException while creating the MODI document yields false, after the
				// TIFF is removed; exceptions from loading or saving the image, or from OCR, reach
				// the caller.
				doc = new DocumentClass();
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				File.Delete(tiffFile);
				return false;
			}

			doc.Create(tiffFile);
			// pozove se servis za OCR
			Dictionary<string, MiLANGUAGES> dlangs = ModiOcr.Languages;
			// A language name that is not a key falls back to the "English" entry.
			doc.OCR(dlangs.ContainsKey(language) ? dlangs[language] : dlangs["English"], true, true);

			// pozove se servis za dohvatanje XML dokumenta i napravi se XML reprezentacija OCR teksta
			List<ModiOcrText> texts = new List<ModiOcrText>();
			foreach (MODI.Image image in doc.Images)
			{
				foreach (Word word in image.Layout.Words)
				{
					// Words without a bounding rectangle are skipped; for the rest only the first
					// rectangle gives the position.
					if (word.Rects.Count == 0)
						continue;
					IMiRect rect = (word.Rects[0] as IMiRect);
					string fontFamily = string.Empty;
					string fontStyle = string.Empty;
					// Words whose Font is null produce no output at all.
					if (word.Font != null)
					{
						switch (word.Font.Family)
						{
							case MiFONT_FAMILY.miFAMILY_COMIC:					fontFamily = "Century Gothic"; break;
							case MiFONT_FAMILY.miFAMILY_COURIER:				fontFamily = "Times New Roman"; break;
							case MiFONT_FAMILY.miFAMILY_SAN_SERIF:				fontFamily = "Helvetica"; break;
							case MiFONT_FAMILY.miFAMILY_SCRIPT:					fontFamily = "Helvetica"; break;
							case MiFONT_FAMILY.miFAMILY_SERIF:					fontFamily = "Times New Roman"; break;
							case MiFONT_FAMILY.miFAMILY_TIMES_ROMAN:			fontFamily = "Times New Roman"; break;
							default:											fontFamily = "Times New Roman"; break;
						}
						fontFamily = "Times New Roman";

						switch (word.Font.FaceStyle)
						{
							case MiFONT_FACE_STYLE.miFACE_STYLE_BOLD:				fontStyle = "bold"; break;
							case MiFONT_FACE_STYLE.miFACE_STYLE_BOLD_ITALIC:		fontStyle = "bold,italic"; break;
							case MiFONT_FACE_STYLE.miFACE_STYLE_ITALIC:				fontStyle = "italic"; break;
							case MiFONT_FACE_STYLE.miFACE_STYLE_REGULAR:			fontStyle = string.Empty; break;
							default:												fontStyle = string.Empty; break;
						}

						// A word joins the previous run when family, style and size match, the
						// tops differ by less than one font size in pixels, and a space is wider
						// than two thirds of the gap. Example: 12 pt at 300 dpi gives 12*300/72 =
						// 50, so the tops must be within 49 px. With a 30 px gap, 2*30/3 = 20, so
						// the space must measure over 20 px.
						ModiOcrText my_text = new ModiOcrText(word.Text, (int)word.Font.FontSize, rect.Left, rect.Top, rect.Right, rect.Bottom, fontFamily, fontStyle, dpi);
						// ako je ista osobina prethodne i tekuce reci onda se te dve reci sjedinjuju
						if (texts.Count > 0
							&& texts[texts.Count - 1].fontFamily == my_text.fontFamily
							&& texts[texts.Count - 1].fontStyle == my_text.fontStyle
							&& texts[texts.Count - 1].fontSize == my_text.fontSize
							&& Math.Abs(texts[texts.Count - 1].top - my_text.top) < my_text.fontSize * dpi / 72
							&& GetCharWidth(" ", my_text, dpi) > 2 * (my_text.left - texts[texts.Count - 1].right) / 3)
						{
							texts[texts.Count - 1].AddText(my_text);
						}
						else
							texts.Add(my_text);
					}
				}
			}

			// pozove se servis za snimanje Xml dokumenta
			WriteXML(texts, fileName, dpi, width, height);

			// zatvori se Tiff dokument
			doc.Close(false);

			// oslobadja se Mdi	
			Marshal.ReleaseComObject(doc);
			// The reference to the MODI document is fully released before the TIFF is deleted.
			Marshal.FinalReleaseComObject(doc);
			doc = null;

			// File.Delete failures are ignored and retried once a second until the TIFF is gone.
			// The thread is a background thread, so it does not keep the process alive, and
			// Process returns without waiting for it.
			new Thread(new ThreadStart(delegate
			{
				while (File.Exists(tiffFile))
				{
					try
					{
						File.Delete(tiffFile);
					}
					catch
					{ }
					Thread.Sleep(1000);
				}

			})) { IsBackground = true }.Start();

			return true;
		}

		/// <summary>
		/// dohvatanje sirine tekuceg karaktera
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		private int GetCharWidth(string c, ModiOcrText text, int dpi)
		{
			using System.Windows.Forms.Form frm = new Form();
			using Graphics graph = frm.CreateGraphics();
			// Document units are 1/300 inch, so the measured width is scaled by dpi/300 to give
			// pixels at the caller's resolution. Example: 20 units at 150 dpi becomes 10 px.
			graph.PageUnit = GraphicsUnit.Document;
			using System.Drawing.Font font = new Font(text.fontFamily, text.fontSize, text.fontStyle == string.Empty ? FontStyle.Regular : text.fontStyle == "bold" ? FontStyle.Bold : text.fontStyle == "italic" ? FontStyle.Italic : text.fontStyle == "bold,italic" ? FontStyle.Bold | FontStyle.Italic : FontStyle.Regular, GraphicsUnit.Point);

			return (int)(graph.MeasureString(c, font).Width * (dpi / 300.0d));
		}

		/// <summary>
		/// pisanje modi teksta u Xml datoteku
		/// </summary>
		/// <param name="output"></param>
		private void WriteXML(List<ModiOcrText> texts, string fileName, int docDpi, int docWidth, int docHeight)
		{
			// Builds a printjob root holding a single page numbered 1, with one text element per
			// run, and saves it to fileName, replacing any existing file.
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
			XmlElement printjob = doc.CreateElement("printjob");
			printjob.SetAttribute("document", "Scanned document");
			printjob.SetAttribute("origin", @"\\" + System.Environment.MachineName + @"\" + System.Environment.UserName);
			printjob.SetAttribute("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
			printjob.SetAttribute("dpi", docDpi.ToString());
			doc.AppendChild(printjob);

			XmlElement page = doc.CreateElement("page");
			page.SetAttribute("number", "1");
			page.SetAttribute("type", "");
			page.SetAttribute("width-px", docWidth.ToString());
			page.SetAttribute("height-px", docHeight.ToString());
			// Millimetres are pixels divided by dpi times 25.4, truncated. Example: 2480 px at 300
			// dpi gives 209.97, so 209.
			page.SetAttribute("width-mm", ((int)(((double)docWidth / (double)docDpi) * 25.4)).ToString());
			page.SetAttribute("height-mm", ((int)(((double)docHeight / (double)docDpi) * 25.4)).ToString());
			page.SetAttribute("orientation", "portrait");
			printjob.AppendChild(page);

			// final_texts holds the runs already written, in order. Each new run is compared with
			// them to decide whether it must move down.
			List<ModiOcrText> final_texts = new List<ModiOcrText>();
			foreach (ModiOcrText text in texts)
			{
				foreach (ModiOcrText final_text in final_texts)
				{
					// Here top is the bottom edge of an already placed run, its top plus its
					// font-metric Height.
					int top = final_text.top + final_text.Height;
					// If a placed run overlaps the new run horizontally and its bottom lies below
					// the new run's top, the new run's top is moved to that bottom. Later
					// comparisons use the moved top, so a run can be pushed down more than once.
					// The run object itself is changed, not a copy.
					if ((final_text.left <= text.left && final_text.right >= text.left && top > text.top)
					   || (final_text.left <= text.right && final_text.right >= text.right && top > text.top)
					   || (final_text.left <= text.left && final_text.right >= text.right && top > text.top)
					   || (final_text.left > text.left && final_text.right < text.right && top > text.top))
						text.top = top;
				}

				XmlElement xmltext = page.AppendChild(doc.CreateElement("text")) as XmlElement;
				xmltext.InnerText = text.text;
				xmltext.Attributes.Append(doc.CreateAttribute("left")).Value = text.left.ToString();
				xmltext.Attributes.Append(doc.CreateAttribute("top")).Value = text.top.ToString();
				xmltext.Attributes.Append(doc.CreateAttribute("width")).Value = (text.right - text.left).ToString();
				xmltext.Attributes.Append(doc.CreateAttribute("height")).Value = text.Height.ToString();
				xmltext.Attributes.Append(doc.CreateAttribute("font-face")).Value = text.fontFamily;
				// The font-style attribute is written only for bold or italic runs.
				if (text.fontStyle != string.Empty)
					xmltext.Attributes.Append(doc.CreateAttribute("font-style")).Value = text.fontStyle;
				xmltext.Attributes.Append(doc.CreateAttribute("font-size")).Value = text.fontSize.ToString();

				final_texts.Add(text);
			}
			doc.Save(fileName);
		}


		#endregion

		#region konstruktori
		public ModiOcr()
		{ }
		#endregion
	}

	/// <summary>
	/// One word, or a merged run of words, with its pixel bounds and the font data used to measure
	/// and write it.
	/// </summary>
	class ModiOcrText
	{
		public string text;
		public int fontSize;
		public int left;
		public int top;
		public int right;
		public int bottom;
		public string fontFamily;
		public string fontStyle;
		/// <summary>
		/// Resolution used by Height to turn points into pixels.
		/// </summary>
		public int dpi;

		public ModiOcrText(string text, int fontSize, int left, int top, int right, int bottom, string fontFamily, string fontStyle)
		{
			this.text = text;
			this.fontSize = fontSize;
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
			this.fontFamily = fontFamily;
			this.fontStyle = fontStyle;
			// Without an explicit resolution, 300 dpi is assumed.
			this.dpi = 300;
		}
		public ModiOcrText(string text, int fontSize, int left, int top, int right, int bottom, string fontFamily, string fontStyle, int dpi)
		{
			this.text = text;
			this.fontSize = fontSize;
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
			this.fontFamily = fontFamily;
			this.fontStyle = fontStyle;
			this.dpi = dpi;
		}

		/// <summary>
		/// Appends the other run's text after one space, takes its right edge, and widens top and
		/// bottom to cover both. It returns this object, so callers can keep the earlier run as the
		/// merged one.
		/// </summary>
		public ModiOcrText AddText(ModiOcrText text)
		{
			this.text += " " + text.text;
			right = text.right;
			if (text.top < top)
				top = text.top;
			if (text.bottom > bottom)
				bottom = text.bottom;
			using Font font = new Font(text.fontFamily, text.fontSize, text.fontStyle == string.Empty ? FontStyle.Regular : text.fontStyle == "bold" ? FontStyle.Bold : text.fontStyle == "italic" ? FontStyle.Italic : text.fontStyle == "bold,italic" ? FontStyle.Bold | FontStyle.Italic : FontStyle.Regular, GraphicsUnit.Point);
			return this;
		}

		/// <summary>
		/// visina slova
		/// </summary>
		public int Height
		{
			// Gives the line height in pixels from the font's cell ascent plus descent. Example:
			// 12 pt at 300 dpi is 50 px per em. A family with em height 2048, ascent 1854 and
			// descent 434 gives (1854+434)*50/2048 = 55.86, truncated to 55.
			get
			{
				FontStyle style = fontStyle == string.Empty ? FontStyle.Regular : fontStyle == "bold" ? FontStyle.Bold : fontStyle == "italic" ? FontStyle.Italic : fontStyle == "bold,italic" ? FontStyle.Bold | FontStyle.Italic : FontStyle.Regular;
				using System.Drawing.Font font = new System.Drawing.Font(fontFamily, fontSize, style, GraphicsUnit.Point);
				FontFamily family = font.FontFamily;
				double emSize = (fontSize * dpi / 72.0d) / family.GetEmHeight(style);
				double cellAscent = family.GetCellAscent(style) * emSize;
				double cellDescent = family.GetCellDescent(style) * emSize;
				return (int)(cellAscent + cellDescent);
			}
		}
	}
}
