/*
 * Loads a print-job XML document into a model of pages holding text, path and image elements, and
 * can print it or hand it to a PDF converter. Each element keeps its XmlElement and reads most
 * values from its attributes on every access, so setting IDs or groups, or adding text, writes
 * straight into the XML. Load, LoadFromXml and the XmlDocument setter all end in Init, which
 * rebuilds the Page objects; while doing so, text elements resolve their fonts through caches held
 * by the Document. Print attaches a page handler that draws one Page per PrintPage event, scaling
 * coordinates from the document's DPI to the printer's resolution.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Schema;

using Valrania.XMLPrinter.Lib.Utils;

namespace Valrania.XMLPrinter.Lib.Dom {
	/// <summary>
	/// Enumerating a Document yields its Page objects in the order their page elements appear under
	/// the root.
	/// </summary>
	public class Document : IEnumerable {
		protected string filename;
		protected string baseDir;
		protected XmlDocument xmlDocument;
		protected Collection<Page> pages;
		/// <summary>
		/// Caches the family returned for each requested font name, including the generic
		/// sans-serif fallback for names that could not be resolved, so a failing name is looked up
		/// only once.
		/// </summary>
		protected Dictionary<string, FontFamily> fontsDict; 
		/// <summary>
		/// Holds the private collections built from .ttf files, keyed by the same requested name,
		/// so later lookups reuse the loaded file.
		/// </summary>
		protected Dictionary<string, PrivateFontCollection> tempFontsDict;
	
		public Document() {
			filename = string.Empty;
			
			pages = new Collection<Page>();
			fontsDict = new Dictionary<string, FontFamily>();
			tempFontsDict = new Dictionary<string, PrivateFontCollection>();
		}
		
		/// <summary>
		/// Relative font and image paths found later are resolved against the directory of this
		/// file.
		/// </summary>
		public virtual void Load(string fileName) {
			filename = fileName;
			xmlDocument = new XmlDocument();
			xmlDocument.Load(fileName);
			Init();
		}		

		/// <summary>
		/// The given XmlDocument is used as is, so edits made through the elements change the
		/// caller's document; an empty fileName leaves baseDir at its earlier value.
		/// </summary>
		public void LoadFromXml(XmlDocument xmlDoc, string fileName) {
			filename = fileName;
			xmlDocument = xmlDoc;
			Init();
		}
		
		public void ConvertToPdf(string outputFile) {
			XmlToPdfConverter.Convert(this, outputFile);
		}

		/// <summary>
		/// Earlier Page and Element objects are dropped, so references held from before a reload no
		/// longer reflect the XML; a missing or wrongly named root element throws FormatException.
		/// </summary>
		protected void Init() {
			pages.Clear();
		
			if(xmlDocument.DocumentElement == null || xmlDocument.DocumentElement.Name != "printjob")
				throw new FormatException("Document doesn't contain printjob element");

			// baseDir keeps a trailing directory separator and is only set when a file name is known.
			// Otherwise it keeps its previous value.
			if(filename != string.Empty)
				baseDir = Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar;

			// Only direct page children of the root are read; baseDir is set before this loop
			// because building each Page creates text elements that resolve .ttf fonts against it.
			foreach(XmlElement pageElement in xmlDocument.DocumentElement.SelectNodes("page"))
				pages.Add(new Page(pageElement, this));			
		}
		
		public virtual string BaseDirectory {
			get {
				return(baseDir);
			}
		}

		/// <summary>
		/// Number of coordinate units per inch used by every position and size in the XML; a
		/// missing or non-numeric dpi attribute makes int.Parse throw.
		/// </summary>
		public int DPI {
			get {
				return(int.Parse(xmlDocument.DocumentElement.GetAttribute("dpi")));
			}
		}

		public string Origin {
			get {
				return(xmlDocument.DocumentElement.GetAttribute("origin"));
			}
		}
				
		public string Name {
			get {
				return(xmlDocument.DocumentElement.GetAttribute("document"));
			}
		}

		/// <summary>
		/// Zero-based index, unlike GetElements, which takes one-based page numbers.
		/// </summary>
		public Page this[int i] {
			get {
				return(pages[i]);
			}
		}

		public int PageCount {
			get {
				return(pages.Count);
			}
		}
		
		protected virtual bool Dirty {
			get {
				return(false);
			}
			
			set { }
		}
		
		/// <summary>
		/// Lookup order is the resolved-name cache, then the loaded .ttf collections, then a .ttf
		/// file next to the document, then an installed family of that name, and finally the
		/// generic sans-serif family.
		/// </summary>
		internal FontFamily GetFontFamily(string name) {
			if(fontsDict.ContainsKey(name))
				return(fontsDict[name]);
			
			if(tempFontsDict.ContainsKey(name))
				return(tempFontsDict[name].Families[0]);

			if(name.EndsWith(".ttf")) {
				try {
					// A null baseDir, as after loading with no file name, passes this check and
					// ResolvePathInDirectory then falls back to the current directory.
					if(baseDir == string.Empty)
						throw new FileNotFoundException();
					
					string fontPath = ResolvePathInDirectory(baseDir, name);
					if(fontPath == null)
						throw new FileNotFoundException();
					
					PrivateFontCollection privateFontCollection = new PrivateFontCollection();
					privateFontCollection.AddFontFile(fontPath);					
					
					// The first family of the file is the one returned both now and by later
					// lookups through tempFontsDict.
					tempFontsDict[name] = privateFontCollection;					
					return(privateFontCollection.Families[0]);
				} catch (FileNotFoundException) {
					FontFamily fallbackFontFamily = FontFamily.GenericSansSerif;
					fontsDict[name] = fallbackFontFamily;
					return(fallbackFontFamily);
				};
			}

			// The FontFamily constructor throws ArgumentException for a name that is not
			// installed, which falls through to the sans-serif default below.
			try {
				FontFamily fontFamily = new FontFamily(name);
				fontsDict[name] = fontFamily;
				return(fontFamily);
			} catch (ArgumentException) { };

			FontFamily defaultFontFamily = FontFamily.GenericSansSerif;
			fontsDict[name] = defaultFontFamily;
			return(defaultFontFamily);
		}

		/// <summary>
		/// Returns the absolute path of name inside directory, or null when it lands elsewhere; for
		/// directory C:\docs and name ..\x.ttf the full path C:\x.ttf does not start with C:\docs\
		/// and null is returned, and a rooted name is rejected the same way because Path.Combine
		/// keeps it as is.
		/// </summary>
		internal static string ResolvePathInDirectory(string directory, string name) {
			string root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
			// The trailing separator stops a sibling such as C:\docs2 from passing the prefix test
			// for C:\docs.
			if(!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(root, name));
			if(!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				return(null);
			return(fullPath);
		}

		/// <summary>
		/// Sets Selected on every element of the zero-based page, so elements away from the point
		/// lose any earlier selection.
		/// </summary>
		internal void SelectElementsIntersectingPoint(int page, double x, double y) {
			Vector pointVector = new Vector(x, y);

			Page pageElement = this[page];
			
			foreach(Element element in pageElement.AllChilds)
				element.Selected = element.IntersectingPoint(pointVector);						
		}

		/// <summary>
		/// Only text elements are considered, and every one carrying the ID is changed, since IDs
		/// are not required to be unique.
		/// </summary>
		internal void SelectElement(string id, int page, bool select) {
			Document.Page pageElement = this[page];
			
			foreach(Document.TextElement element in pageElement.TextElements)
				if(element.ID == id)
					element.Selected = select;
		}

		/// <summary>
		/// Returns the last text element in AllChilds order that contains the point, which is the
		/// one printed on top, or null when none does.
		/// </summary>
		internal Document.TextElement SelectElement(int page, double x, double y) {
			Vector pointVector = new Vector(x, y);

			Page pageElement = this[page];
			Document.TextElement foundElement = null;
			
			foreach(Element element in pageElement.AllChilds)
				if(element.IntersectingPoint(pointVector) && element is Document.TextElement)
					foundElement = (Document.TextElement)element;
			
			return(foundElement);
		}

		internal void DeselectElements(int page) {
			Page pageElement = this[page];
			foreach(Element element in pageElement.AllChilds)
				element.Selected = false;
		}

		public virtual void Save() { }

		/// <summary>
		/// Clears the id attribute of every text element on every page, leaving group attributes in
		/// place.
		/// </summary>
		internal void RemoveIds() {
			foreach(Page page in pages)
				foreach(TextElement textElement in page.TextElements)
					textElement.ID = null;
		}

		/// <summary>
		/// A match loses both id and group when it has no group or its group number is above
		/// startGroupIndex; for startGroupIndex 1, elements in groups 2 and 3 are cleared while
		/// group 1 keeps them, and a non-numeric group makes int.Parse throw.
		/// </summary>
		public void RemoveId(string id, int startGroupIndex) {
			foreach(Page page in pages)
				foreach(TextElement textElement in page.TextElements) {
					if(textElement.ID == id) {
						if(textElement.Group == null || startGroupIndex < int.Parse(textElement.Group)) {
							textElement.ID = null;
							textElement.Group = null;
						}
					}
				}		
		}

		/// <summary>
		/// Removes one group from a numbered series and renumbers the rest: the part of id before
		/// the first slash is matched as a prefix, so with group 2 removed, elements in group 3
		/// move to 2, elements in group 2 lose id and group, and group 1 is untouched; returns
		/// false without changes when id has no slash or group is null.
		/// </summary>
		internal bool RemoveGroupElements(string id, string group) {
			if(id.IndexOf('/') == -1 || group == null)
				return(false);			
			string basicId = id.Substring(0, id.IndexOf('/'));
			foreach(Page page in pages)
				foreach(TextElement textElement in page.TextElements) {
					if(textElement.ID != null && textElement.ID.StartsWith(basicId)) {
						if(textElement.Group != null && int.Parse(textElement.Group) > int.Parse(group)) {
							textElement.Group = (int.Parse(textElement.Group) - 1).ToString();
						} else if(textElement.Group == group) {
							textElement.ID = null;
							textElement.Group = null;
						}
					}
				}
			return(true);
		}

		/// <summary>
		/// Returns the highest group number among text elements whose ID starts with id, or -1 when
		/// none has a group.
		/// </summary>
		public int GetNextGroupIndex(string id) {
			int highestIndex = -1;
			foreach(Page page in pages)
				foreach(TextElement textElement in page.TextElements) {
					if(textElement.ID != null && textElement.ID.StartsWith(id) 
						&& textElement.Group != null && int.Parse(textElement.Group) > highestIndex)
							highestIndex = int.Parse(textElement.Group);
				}
			return(highestIndex);
		}
		
		/// <summary>
		/// pageNumber is one-based, or -1 to search every page; a null group matches any group,
		/// including none, while a given group is compared as a string.
		/// </summary>
		public List<TextElement> GetElements(int pageNumber, string id, string group) {
			Collection<Page> pagesToCheck;
			List<TextElement> found;
			
			if(pageNumber == -1)
				pagesToCheck = pages;			
			else if(pageNumber > 0 && pageNumber <= pages.Count) {
				Collection<Page> singleCollection = new Collection<Page>();
				singleCollection.Add(pages[pageNumber - 1]);
				pagesToCheck = singleCollection;
			} else
				throw new ArgumentOutOfRangeException("pageNumber", pageNumber, "Page number must be within range <1; count> or equal to -1.");
			
			found = new List<TextElement>();
			foreach(Page page in pagesToCheck)
				foreach(TextElement textElement in page.TextElements) {
					if(textElement.ID == id) {
						if(group == null || textElement.Group == group)
							found.Add(textElement);
					}
				}
			
			return(found);
		}

		/// <summary>
		/// The setter needs a document already loaded, because it swaps the root of the existing
		/// xmlDocument for a deep copy of value's root and then rebuilds the pages from it.
		/// </summary>
		public XmlDocument XmlDocument {
			get { return(xmlDocument); }
			set {
				xmlDocument.RemoveChild(xmlDocument.DocumentElement);
				xmlDocument.AppendChild(xmlDocument.ImportNode(value.DocumentElement, true));
				Init();
			}
		}

		public virtual void Close() { }

		public override string ToString() {
			return(Name + " (" + filename + ")");
		}

		///print stuff
		
		private int printPage;
	
		/// <summary>
		/// printPage is reset so each call starts at the first page; the handler is attached only
		/// for the duration of printDocument.Print, and removing a new delegate works because
		/// delegates with the same target and method compare equal.
		/// </summary>
		public void Print(PrintDocument printDocument) {
			printPage = 0;
			printDocument.PrintPage += new PrintPageEventHandler(printDocument_PrintPage);
			printDocument.Print();
			printDocument.PrintPage -= new PrintPageEventHandler(printDocument_PrintPage);
			
		}
		
		/// <summary>
		/// Runs once per printed sheet; with three pages, printPage reaches 3 after the third call
		/// and HasMorePages becomes false, ending the job.
		/// </summary>
		private void printDocument_PrintPage(object sender, PrintPageEventArgs e) {
			Graphics g = e.Graphics;
			// Pixel units at scale 1 let elements draw in printer device pixels, which they
			// compute from the document DPI and the printer resolution.
			g.PageUnit = GraphicsUnit.Pixel;
			g.PageScale = 1.0f;
				
			this[printPage].Print(e);

			++printPage;		
			e.HasMorePages = printPage < PageCount;
		}
		
		public IEnumerator GetEnumerator() {
			return(pages.GetEnumerator());
		}

		/// <summary>
		/// Position and size are in document DPI units; Selected lives only in memory and is never
		/// written to the XML.
		/// </summary>
		public abstract class Element {
			protected XmlElement xmlElement;
			protected Vector position;
			protected Vector size;
			
			private bool selected;

			internal abstract void Print(Document doc, PrintPageEventArgs e);
			
			protected Element(XmlElement xmlElement) {
				this.xmlElement = xmlElement;
			}
			
			public int Left {
				get { return((int)position.X); }
			}
		
			public int Top {
				get { return((int)position.Y); }
			}

			public int Width {
				get { return((int)size.X); }
			}
			
			public int Height {
				get { return((int)size.Y); }
			}

			/// <summary>
			/// Read from the parent element's number attribute, so it needs the element to sit
			/// directly under a page element carrying that attribute.
			/// </summary>
			public int Page {
				get { return(int.Parse(((XmlElement)(xmlElement.ParentNode)).GetAttribute("number"))); }
			}
			
			public string ID {
				get {
					if(!xmlElement.HasAttribute("id"))
						return(null);
					return(xmlElement.GetAttribute("id"));
				}
				// A null or empty value removes the attribute when present and otherwise does
				// nothing; any other value sets it.
				set {
					if(value == null || value == string.Empty)
						if(xmlElement.HasAttribute("id")) {
							xmlElement.RemoveAttribute("id");
							return;
						}
					if(value != null && value != string.Empty)
						xmlElement.SetAttribute("id", value);
				}
			}

			public string Group {
				get {
					if(!xmlElement.HasAttribute("group"))
						return(null);
					return(xmlElement.GetAttribute("group"));
				}
				set {
					if(value == null || value == string.Empty)
						if(xmlElement.HasAttribute("group")) {
							xmlElement.RemoveAttribute("group");
							return;
						}
					if(value != null && value != string.Empty)
						xmlElement.SetAttribute("group", value);
				}
			}
			
			public bool Selected {
				get { return(selected); }
				set { selected = value; }
			}

			/// <summary>
			/// Hit test against the box from position to position + size, using the comparison and
			/// addition operators defined by Vector.
			/// </summary>
			internal bool IntersectingPoint(Vector v) {
				return(v > position && v < position + size);
			}

			public XmlElement XmlElement {
				get { return(xmlElement); }
			}
		}

		/// <summary>
		/// The font family is resolved once at construction, so a later change to font-face in the
		/// XML is not reflected by Family, while the other properties reread their attributes on
		/// each access.
		/// </summary>
		public class TextElement : Element {
			private FontFamily fontFamily;

			internal TextElement(XmlElement xmlElement, Document doc) : base(xmlElement) {
				position = new Vector(int.Parse(xmlElement.GetAttribute("left")),
						int.Parse(xmlElement.GetAttribute("top")));
				size = new Vector(int.Parse(xmlElement.GetAttribute("width")),
						int.Parse(xmlElement.GetAttribute("height")));
				// A missing font-face attribute makes GetNamedItem return null, and reading Value
				// then throws.
				fontFamily = doc.GetFontFamily(xmlElement.Attributes.GetNamedItem("font-face").Value);
			}

			public string Content {
				get { return(xmlElement.InnerText); }
			}
			
			public FontFamily Family {
				get { return(fontFamily); }
			}

     		/// <summary>
     		/// Matching is by substring, so a value such as bold italic sets both flags.
     		/// </summary>
     		public FontStyle Style {
     			get {
     				FontStyle f = FontStyle.Regular;
					string style = xmlElement.GetAttribute("font-style");
					if(style.Contains("bold"))
						f |= FontStyle.Bold;
					if(style.Contains("italic"))
						f |= FontStyle.Italic;
					if(style.Contains("underline"))
						f |= FontStyle.Underline;
					return(f);
				}
			}

			public double FontSize {
				get { return(double.Parse(xmlElement.GetAttribute("font-size"), NumberFormatInfo.InvariantInfo)); }
			}

			/// <summary>
			/// Parsed as hexadecimal ARGB with an optional leading #; absence gives opaque black,
			/// and a six-digit value such as #FF0000 leaves the top byte zero, so its alpha is 0.
			/// </summary>
			public long Color {
				get {
					if(!xmlElement.HasAttribute("color"))
						return 0xFF000000;

					return(long.Parse(xmlElement.GetAttribute("color").Replace("#", ""), NumberStyles.AllowHexSpecifier));
				}
			}
			
			public int Angle {
	     		get {
     				if(!xmlElement.HasAttribute("angle"))
     					return 0;
     				return(int.Parse(xmlElement.GetAttribute("angle")));			
				}
			}
			
			public double OffsetX {
	     		get {
     				if(!xmlElement.HasAttribute("angle"))
     					return 0;
     				return(double.Parse(xmlElement.GetAttribute("offset-x"), NumberFormatInfo.InvariantInfo));
				}
			}

			public double OffsetY {
	     		get {
     				if(!xmlElement.HasAttribute("angle"))
     					return 0;
     				return(double.Parse(xmlElement.GetAttribute("offset-y"), NumberFormatInfo.InvariantInfo));
				}
			}
			
			/// <summary>
			/// GetAttribute returns an empty string when the attribute is absent, which Print uses
			/// to fall back to Content.
			/// </summary>
			public string FontChars {
				get {
					return(xmlElement.GetAttribute("font-characters"));
				}
			}

			public string FontFamilyFile {
				get {
					return(xmlElement.GetAttribute("font-face"));
				}
			}

			public override string ToString() {
				return("Document.TextElement (" + Content + ")");
			}
			
			internal override void Print(Document doc, PrintPageEventArgs e) {
				// Splits the ARGB value into bytes; for FF00FF00 this gives alpha 255, red 0,
				// green 255, blue 0.
				int alpha = (int)((Color >> 24) & 0xFF);
                int red = (int)((Color >> 16) & 0xFF);
                int green = (int)((Color >> 8) & 0xFF);
                int blue = (int)((Color >> 0) & 0xFF);

                // Document units are converted to printer pixels; Left 300 at DPI 300 on a 600 dpi
                // printer lands at x 600.
                PointF textLocation = new PointF((float)Left*e.PageSettings.PrinterResolution.X/doc.DPI, (float)Top * e.PageSettings.PrinterResolution.Y / doc.DPI);
				StringFormat stringFormat = StringFormat.GenericTypographic;
				// Clearing LineLimit and setting NoWrap with no trimming keeps the text on one
				// line at the given point instead of fitting it into a box.
				stringFormat.FormatFlags &= ~StringFormatFlags.LineLimit;
				stringFormat.FormatFlags |= StringFormatFlags.NoWrap;
				stringFormat.Trimming = StringTrimming.None;
				string textToDraw = FontChars == string.Empty ? Content : FontChars;
				
				// Points are converted to printer pixels at 72 points per inch; 12 points at 600
				// dpi gives a 100 pixel font.
				using (Font font = new Font(Family, (float)FontSize * e.PageSettings.PrinterResolution.X / 72, Style, GraphicsUnit.Pixel))
					using (Brush fontBrush = new SolidBrush(System.Drawing.Color.FromArgb(alpha, red, green, blue))) {
						// Rotated text is drawn at the origin of a transform moved to the location
						// plus the scaled offset and turned by -Angle degrees, which is
						// counter-clockwise on the page since GDI+ rotates clockwise for positive
						// angles.
						if(Angle != 0) {
							GraphicsState state = e.Graphics.Save();
							
							e.Graphics.TranslateTransform(textLocation.X + (float)OffsetX * e.PageSettings.PrinterResolution.X / doc.DPI, textLocation.Y + (float)OffsetY * e.PageSettings.PrinterResolution.Y / doc.DPI);
							e.Graphics.RotateTransform(-Angle);
							e.Graphics.DrawString(textToDraw, font, fontBrush, PointF.Empty, stringFormat);
						
							// Restoring the saved state keeps the transform from leaking into
							// elements drawn afterwards on the same page.
							e.Graphics.Restore(state);
						} else
							e.Graphics.DrawString(textToDraw, font, fontBrush, textLocation, stringFormat);
				}
			}
		}
		
		/// <summary>
		/// Position and size form the bounding box of all segment points; clip children are kept
		/// separately and do not count toward it.
		/// </summary>
		public class PathElement : Element {
			private ClipElement clip;
			private List<PathLine> segments;

			/// <summary>
			/// Each PathLine lowers position to the smallest coordinates and raises size to the
			/// largest, starting from the extreme values here; for points (10,20) and (50,80) this
			/// gives position (10,20) and maximum (50,80).
			/// </summary>
			internal PathElement(XmlElement xmlElement) : base(xmlElement) {
				position = new Vector(double.MaxValue, double.MaxValue);
				size = new Vector(double.MinValue, double.MinValue);

				segments = new List<PathLine>();
				clip = null;

				foreach (XmlElement pathElement in xmlElement.ChildNodes)
					if (pathElement.Name == "clip") {
						clip = new ClipElement(pathElement);
					} else {
						segments.Add(new PathLine(pathElement, size, position));					
					}
													
				// The maximum corner becomes a width and height, (40,60) in the example above.
				size = size - position;
			}
			
			/// <summary>
			/// An explicit strokecolor wins; otherwise the path is stroked in opaque black when it
			/// has no fill or a positive line width, and is left unstroked when it only has a fill.
			/// </summary>
			public long StrokeColor {
				get {
					if(xmlElement.HasAttribute("strokecolor"))
						return(long.Parse(xmlElement.GetAttribute("strokecolor").Replace("#", ""), NumberStyles.AllowHexSpecifier));
					if (FillColor == 0 || LineWidth > 0) return 0xFF000000;
					return(0);
				}
			}

			public bool IsStroked {
				get {
					return(StrokeColor != 0);
				}
			}

			public long FillColor {
				get {
					if(xmlElement.HasAttribute("fillcolor"))
						return(long.Parse(xmlElement.GetAttribute("fillcolor").Replace("#", ""), NumberStyles.AllowHexSpecifier));
					return(0);
				}
			}

			public bool IsFilled {
				get {
					return(FillColor != 0);
				}
			}
			
			public double LineWidth {
	     		get {
     				if(!xmlElement.HasAttribute("width"))
     					return 0;
     				return(double.Parse(xmlElement.GetAttribute("width"), NumberFormatInfo.InvariantInfo));			
				}
			}

			/// <summary>
			/// Only the value F1 selects winding; any other value, or none, gives alternate
			/// filling.
			/// </summary>
			public FillMode FillMode {
				get {
					return(xmlElement.GetAttribute("fillmode") == "F1" ? FillMode.Winding : FillMode.Alternate);
				}
			}
						
			public ClipElement Clip {
				get { return(clip); }
			}

			public List<PathLine> Segments {
				get { return(segments); }
			}

			public override string ToString() {
				return("Document.PathElement");
			}
			
			internal override void Print(Document doc, PrintPageEventArgs e) {
			}
		}
		
		/// <summary>
		/// Bounds come directly from the left, top, width and height attributes, and the clip is
		/// taken from the first clip child if any.
		/// </summary>
		public class ImageElement : Element {
			private ClipElement clip;
			
			internal ImageElement(XmlElement xmlElement) : base(xmlElement) {
				position = new Vector(int.Parse(xmlElement.GetAttribute("left")),
						int.Parse(xmlElement.GetAttribute("top")));
				size = new Vector(int.Parse(xmlElement.GetAttribute("width")),
						int.Parse(xmlElement.GetAttribute("height")));
					
				XmlNode clipNode = xmlElement.SelectSingleNode("clip");
				clip = clipNode == null ? null : new ClipElement((XmlElement) clipNode);
			}
	
			public string Src {
				get { return(xmlElement.GetAttribute("src")); }
			}
			
			public ClipElement Clip {
				get { return(clip); }
			}
			
			public override string ToString() {
				return("Document.ImageElement (" + Src + ")");
			}
			
			/// <summary>
			/// Src is resolved against the directory of the document file and drawn stretched over
			/// the scaled element box; any failure, including a path outside that directory or an
			/// unreadable image, is caught and the page prints without this image.
			/// </summary>
			internal override void Print(Document doc, PrintPageEventArgs e) {
				try {
					string imagePath = ResolvePathInDirectory(Path.GetDirectoryName(doc.filename), Src);
					if(imagePath == null)
						throw new FileNotFoundException();
					using (Image image = Image.FromFile(imagePath)) {
						RectangleF sourceRect = new RectangleF(0, 0, image.Width, image.Height);
						RectangleF destRect = new RectangleF(Left * e.PageSettings.PrinterResolution.X/doc.DPI, Top * e.PageSettings.PrinterResolution.Y/doc.DPI,
								Width * e.PageSettings.PrinterResolution.X/doc.DPI, Height * e.PageSettings.PrinterResolution.Y/doc.DPI);
						e.Graphics.DrawImage(image, destRect, sourceRect, GraphicsUnit.Pixel);
					}
				} catch {}
			}
		}

		/// <summary>
		/// Built with null bounds, so clip points never change the bounding box of any element.
		/// </summary>
		public class ClipElement {
			private Collection<PathLine> segments;

			internal ClipElement(XmlElement elem) {
				segments = new Collection<PathLine>();

				foreach (XmlElement pathElement in elem.ChildNodes)
					segments.Add(new PathLine(pathElement, null, null));					
			}
			
			public Collection<PathLine> Segments {
				get { return(segments); }
			}
		}

		public class PathLine {
			private bool curve;
			private bool beginning;
			private Point[] points;
			
			/// <summary>
			/// Only line and curve elements are accepted; each child supplies integer x and y
			/// attributes, and when area and position are given the same Vector objects held by the
			/// calling PathElement are widened to include each point.
			/// </summary>
			internal PathLine(XmlElement elem, Vector area, Vector position) {
				if (elem.Name != "line" && elem.Name != "curve")					
					throw new ArgumentException("Supported element is not line or curve (it's " + elem.Name + ")");

				curve = (elem.Name == "curve");

				XmlAttribute styleAttr = (XmlAttribute)elem.Attributes.GetNamedItem("style");
				if(styleAttr != null && styleAttr.Value == "beginning")
					beginning = true;
				else beginning = false;
					
				int i = 0;
				points = new Point[elem.ChildNodes.Count];
				
				foreach (XmlElement pointElem in elem.ChildNodes) {
					Point p = new Point(int.Parse(pointElem.Attributes.GetNamedItem("x").Value),
							int.Parse(pointElem.Attributes.GetNamedItem("y").Value));
					points[i++] = p;

					if (position != null && area != null) {
						if(p.X < position.X) 
							position.X = p.X;
						if(p.Y < position.Y) 
							position.Y = p.Y;
						if(p.X > area.X) 
							area.X = p.X;
						if(p.Y > area.Y) 
							area.Y = p.Y;
					}
				}
			}
			
			public bool Curved {
				get { return(curve); }
			}
			
			public bool Beginning {
				get { return(beginning); }
			}
						
			public Point[] Points {
				get { return(points); }
			}
		}
			
		/// <summary>
		/// Holds the elements of one page element, each in its typed collection and all together in
		/// AllChilds in XML order.
		/// </summary>
		public class Page {
			private Document document;
			private XmlElement xmlElement;
			private Collection<Element> allChilds;
			private Collection<TextElement> texts;
			private Collection<PathElement> paths;
			private Collection<ImageElement> images;

			internal Page(XmlElement xmlElement, Document doc) {
				document = doc;
				this.xmlElement = xmlElement;				

				allChilds = new Collection<Element>();
				texts = new Collection<TextElement>();
				paths = new Collection<PathElement>();
				images = new Collection<ImageElement>();

				// Children with other names are ignored; AllChilds keeps the XML order, which
				// Print and the point hit tests rely on.
				foreach (XmlElement childElem in xmlElement.ChildNodes) {
					if (childElem.Name == "text") {
						TextElement text = new TextElement(childElem, doc);
						texts.Add(text);
						allChilds.Add(text);
					} else if (childElem.Name == "path") {
						PathElement path = new PathElement(childElem);
						paths.Add(path);
						allChilds.Add(path);
					} else if (childElem.Name == "image") {
						ImageElement image = new ImageElement(childElem);
						images.Add(image);
						allChilds.Add(image);
					}
				}
			}

			public int Number {
				get { return(int.Parse(xmlElement.GetAttribute("number"))); }
			}

			public int Width {
				get { return(int.Parse(xmlElement.GetAttribute("width-px"))); }
			}
			
			public int Height {
				get { return(int.Parse(xmlElement.GetAttribute("height-px"))); }
			}

			public string Orientation {
				get { return(xmlElement.GetAttribute("orientation")); }
			}
			
			public Collection<Element> AllChilds {
				get { return(allChilds); }
			}
			
			public Collection<TextElement> TextElements {
				get { return(texts); }
			}

			public Collection<PathElement> PathElements {
				get { return(paths); }
			}

			public Collection<ImageElement> ImageElements {
				get { return(images); }
			}

			/// <summary>
			/// Copies the font face and size used by the most text elements on this page; on a tie
			/// the value that first reached the top count is kept, so sizes 10, 12, 12 give 12.
			/// </summary>
			public TextElement AddTextElement(string content, Point location) {
				Dictionary<string, int> fontsUsage = new Dictionary<string, int>();
				string mostUsedFont = string.Empty;
				Dictionary<double, int> sizesUsage = new Dictionary<double, int>();
				double mostUsedSize = 0;
				foreach(TextElement text in texts) {
					fontsUsage[text.FontFamilyFile] = (fontsUsage.ContainsKey(text.FontFamilyFile) ? fontsUsage[text.FontFamilyFile] : 0) + 1;
					if(mostUsedFont == string.Empty || fontsUsage[text.FontFamilyFile] > fontsUsage[mostUsedFont])
						mostUsedFont = text.FontFamilyFile;
					
					sizesUsage[text.FontSize] = (sizesUsage.ContainsKey(text.FontSize) ? sizesUsage[text.FontSize] : 0) + 1;					
					if(mostUsedSize == 0 || sizesUsage[text.FontSize] > sizesUsage[mostUsedSize])
						mostUsedSize = text.FontSize;					
				}
				// A page without text has no size to copy, so 10 points is used.
				return(AddTextElement(content, location, new Font(mostUsedFont, mostUsedSize == 0 ? 10f : (float)mostUsedSize)));
			}
				
			/// <summary>
			/// Appends a new text element to the page XML; the measured size is treated as 96 units
			/// per inch and converted to document units, so a width of 96 at DPI 300 is stored as
			/// 300.
			/// </summary>
			public TextElement AddTextElement(string content, Point location, Font font) {
				XmlElement newElement = (XmlElement)xmlElement.AppendChild(xmlElement.OwnerDocument.CreateElement("text"));
				newElement.SetAttribute("left", location.X.ToString());
				newElement.SetAttribute("top", location.Y.ToString());
				using(Bitmap bitmap = new Bitmap(1,1)) { 
					using(Graphics graphics = Graphics.FromImage(bitmap)) { 
						SizeF textSize = graphics.MeasureString(content, font);
						newElement.SetAttribute("width", ((int)(textSize.Width * document.DPI / 96)).ToString());
						newElement.SetAttribute("height", ((int)(textSize.Height * document.DPI / 96)).ToString());
						}
					}
				// The font name is stored as font-face, so the TextElement built below resolves it
				// through GetFontFamily like any loaded text.
				newElement.SetAttribute("font-face", font.Name);
				newElement.SetAttribute("font-size", font.SizeInPoints.ToString(NumberFormatInfo.InvariantInfo));
				newElement.InnerText = content;
				TextElement text = new TextElement(newElement, document);
				texts.Add(text);
				allChilds.Add(text);
				return(text);
			}

			/// <summary>
			/// Elements draw in AllChilds order, so later elements paint over earlier ones.
			/// </summary>
			internal void Print(PrintPageEventArgs e) {
				foreach(Element element in AllChilds)
					element.Print(document, e);
			}

			public override string ToString() {
				return("Document.Page (" + Number + ")");
			}
		}
	}
}
