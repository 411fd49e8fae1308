/*
 * Converts an XPS print file into an XML description of its pages, with text runs, vector paths
 * and images, and writes embedded images and fonts out as numbered files next to the XML output.
 * Convert opens the XPS package, sets up a GDI device context for font metrics, and feeds every
 * fixed page to XpsPage2XmlPage. That method streams the page markup and hands each Path to
 * XpsPath2XmlPathOrImage and each Glyphs to XpsGlyphs2XmlTexts. Text runs that sit next to each
 * other are buffered in lastTextInfo and merged, so the buffer must be flushed before any path and
 * at the end of each page. The dpi, the font and image caches and the timing counters are shared
 * instance state that lasts across all pages of one conversion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Printing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Windows.Xps.Packaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Xml.Xsl;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;

using Valrania.XMLPrinter.Utils;
using Valrania.XMLPrinter.Lib.Utils;

namespace Valrania.XMLPrinter.Dispatcher {
    
    /// <summary>
    /// Each instance handles one conversion: the output flags and file names are fixed in the
    /// constructor, Convert runs once, and GetStats reports the timings that Convert collected.
    /// </summary>
    internal class XpsToXmlConverter {
        /// <summary>
        /// The XML file name also sets the prefix for extracted files: the text before its last dot
        /// gets a five-digit counter and an extension, so out.xml gives out_00000.png or
        /// out_00000.ttf.
        /// </summary>
        private string xpsFilename, xmlFilename;
        /// <summary>
        /// dpi starts at 300 and may be replaced from a print ticket; every pixel value written to
        /// the XML is scaled by it. fontCount numbers the font files saved to disk.
        /// </summary>
        private int dpi, fontCount;
        /// <summary>
        /// Keyed by the Glyphs FontUri, so each font part is parsed once per conversion; Convert
        /// disposes every entry in its finally block.
        /// </summary>
        private Dictionary<string, FontInfo> fontNames;
        private int imageCount;
        /// <summary>
        /// Maps an ImageSource path to the file name already written for it, so an image used
        /// several times is stored only once.
        /// </summary>
        private Dictionary<string, string> imageNames;
        /// <summary>
        /// Set from the five characters of the constructor's flags string; they switch text, image
        /// and path output, UTF-16 encoding and the DTD.
        /// </summary>
        private bool outputText, outputImage, outputPath, outputUnicode, outputDtd;
        /// <summary>
        /// Holds a device context only while Convert is running and is IntPtr.Zero otherwise; the
        /// glyph code selects fonts into it to measure text.
        /// </summary>
        private IntPtr hDC;
        /// <summary>
        /// The pending horizontal text run that later glyph pieces may join; it stays null when
        /// nothing is buffered.
        /// </summary>
        private LastTextInfo lastTextInfo;
        
        // Statistics
        private int processingTime;
        /// <summary>
        /// Each time/count pair holds milliseconds from Environment.TickCount and the number of
        /// items; GetStats turns these into averages.
        /// </summary>
        private int processingPageTime, processingPageCount;
        private int processingTextTime, processingTextCount;
        private int processingPathTime, processingPathCount;
        private int processingImageTime, processingImageCount;
        
        /// <summary>
        /// SelectObject puts a GDI font into the device context and returns the previous object,
        /// which must be put back before the font handle is deleted.
        /// </summary>
        [DllImport("gdi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr handle);
        
        [DllImport("gdi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern bool DeleteObject(IntPtr objectHandle);

        /// <summary>
        /// GDI mapping modes for SetMapMode; only Text is used, so one logical unit equals one
        /// device pixel.
        /// </summary>
        private enum MapMode {
            Text = 1,
            LoMetric = 2,
            HiMetric = 3,
            LoEnglish = 4,
            HiEnglish = 5,
            Twips = 6,
            Isotropic = 7,
            Anisotropic = 8
        };
        
        /// <summary>
        /// Returns zero on failure, which Convert turns into a Win32Exception.
        /// </summary>
        [DllImport("gdi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern int SetMapMode(IntPtr hDC, MapMode mode);

        /// <summary>
        /// outputFlags must have at least five characters; positions 0 to 4 switch text, image,
        /// path, UTF-16 and DTD in that order, and only the character '1' enables a feature, so
        /// "11001" gives text and images in UTF-8 with a DTD.
        /// </summary>
        internal XpsToXmlConverter(string inputFile, string outputFile, string outputFlags) {
            this.xpsFilename = inputFile;
            this.xmlFilename = outputFile;
            this.fontCount = 0;
            this.imageCount = 0;
            this.dpi = 300;
            this.fontNames = new Dictionary<string, FontInfo>();
            this.imageNames = new Dictionary<string, string>();
            this.outputText = (outputFlags[0] == '1');
            this.outputImage = (outputFlags[1] == '1');
            this.outputPath = (outputFlags[2] == '1');
            this.outputUnicode = (outputFlags[3] == '1');
            this.outputDtd = (outputFlags[4] == '1');
            this.lastTextInfo = null;
            this.hDC = IntPtr.Zero;
            
            // Statistics
            this.processingTime = 0;
            this.processingPageTime = 0;
            this.processingPageCount = 0;
            this.processingTextTime = 0;
            this.processingTextCount = 0;
            this.processingPathTime = 0;
            this.processingPathCount = 0;
            this.processingImageTime = 0;
            this.processingImageCount = 0;
            
            // Logs a summary of the requested conversion; the encoding part always appears, so
            // with no other flags the message ends in "including in UTF-8".
            DB.Singleton.Log(DB.LOG_INFO, "convert", "Converting " + this.xpsFilename + " to XML including" + (this.outputDtd ? " DTD" : "") + (this.outputText ? " text" : "") + (this.outputImage ? " image" : "") + (this.outputPath ? " path" : "") + (this.outputUnicode ? " in UTF-16" : " in UTF-8"));
        }
        
        /// <summary>
        /// Returns true once the XML file is saved; any failure while reading, measuring or saving
        /// is thrown instead of returned. The four arguments are copied as attributes onto the root
        /// printjob element.
        /// </summary>
        internal bool Convert(string document, string origin, string version, string printer) {
            int startTick = Environment.TickCount;
            
            // Load the XPS document
            using (XpsDocument xpsDocument = new XpsDocument(this.xpsFilename, FileAccess.Read)) {
                // The XML document is built in memory and written only after every page is done,
                // so nothing is saved when a page throws.
                XmlDocumentWrapper xmlDocument = new XmlDocumentWrapper(this.outputDtd, this.outputUnicode, version);
                
                // Get the print job resolution
                if(xpsDocument.FixedDocumentSequenceReader.PrintTicket != null && xpsDocument.FixedDocumentSequenceReader.PrintTicket.PageResolution != null)
                    dpi = xpsDocument.FixedDocumentSequenceReader.PrintTicket.PageResolution.X.GetValueOrDefault();

                // The dpi attribute shows the resolution at this point; a page ticket may still
                // change this.dpi later in XpsPage2XmlPage without updating the attribute.
                XmlElementWrapper xmlPrintjob = xmlDocument.AddElement("printjob", null);
                xmlPrintjob["@document"] = document;
                xmlPrintjob["@origin"] = origin;
                xmlPrintjob["@version"] = version;
                xmlPrintjob["@dpi"] = dpi.ToString();
                xmlPrintjob["@printer"] = printer;

                int pageCount = 0;
                
                // Get the HDC for metrics calculations
                using (Control control = new Control()) {
                    // A temporary control supplies a Graphics object only to get a device context
                    // for GDI text metrics; nothing is drawn on it.
                    using (Graphics graphics = control.CreateGraphics()) {
                        graphics.PageUnit = GraphicsUnit.Pixel;
                        // hDC is stored in a field because XpsGlyphs2XmlTexts, called deep inside
                        // the page loop, selects fonts into it.
                        this.hDC = graphics.GetHdc();
                        
                        // The try covers the whole page loop, so the DC is released and the cached
                        // fonts are disposed even when a page throws.
                        try {
                            // Enable Text mode
                            if(SetMapMode(hDC, MapMode.Text) == 0)
                                throw new Win32Exception(Marshal.GetLastWin32Error());

                            // Process the document
                            foreach (IXpsFixedDocumentReader fixedDocument in xpsDocument.FixedDocumentSequenceReader.FixedDocuments) {
                                // Pages are handled in package order, document by document, so the
                                // page elements follow the print order.
                                ReadOnlyCollection<IXpsFixedPageReader> xpsPages = fixedDocument.FixedPages;
                                pageCount += xpsPages.Count;
                            
                                foreach (IXpsFixedPageReader xpsPage in xpsPages) {
                                    // The sequence-level print ticket is passed to every page as a
                                    // fallback for page size and orientation.
                                    XpsPage2XmlPage(xmlPrintjob, xpsPage, xpsDocument.FixedDocumentSequenceReader.PrintTicket);
                                }
                            }
                        }
                        finally {
                            // Release the HDC
                            graphics.ReleaseHdc();
                            // Clearing hDC marks that no DC is available; calling the glyph code
                            // after this point would pass a null handle to GDI.
                            this.hDC = IntPtr.Zero;
                            
                            // The fonts are disposed and the cache is cleared here because they
                            // were only needed while the DC existed.
                            foreach(FontInfo fontInfo in fontNames.Values)
                                fontInfo.Dispose();
                            fontNames.Clear();
                        }
                    }
                }
                
                // Close the document and save the XML file
                xpsDocument.Close();
                // Saved only after the XPS package is closed, after the whole tree is built.
                xmlDocument.Save(this.xmlFilename);
            }
            
            // Total wall time in milliseconds; it includes the XML save but not the constructor.
            processingTime = Environment.TickCount - startTick;
            
            return true;
        }
        
        /// <summary>
        /// Builds a short multi-line report; every average is guarded against a zero count, so a
        /// job without images shows "0 images / 0.00s @ 0.00s/image" instead of dividing by zero.
        /// </summary>
        internal string GetStats() {
            string stats = String.Empty;
            
            // Processing info
            stats += "Processing took " + (processingTime / 1000.0).ToString("0.00") + "s\r\n";
            // Times are stored in milliseconds, so 4500 ms over 3 pages prints "4.50s @
            // 1.50s/page".
            stats += " - " + processingPageCount + " pages / " + (processingPageTime / 1000.0).ToString("0.00") + "s @ " + ((processingPageCount == 0) ? 0.0 : processingPageTime / 1000.0 / processingPageCount).ToString("0.00") + "s/page\r\n";
            stats += " - " + processingTextCount + " texts / " + (processingTextTime / 1000.0).ToString("0.00") + "s @ " + ((processingTextCount == 0) ? 0.0 : processingTextTime / 1000.0 / processingTextCount).ToString("0.00") + "s/text\r\n";
            stats += " - " + processingPathCount + " paths / " + (processingPathTime / 1000.0).ToString("0.00") + "s @ " + ((processingPathCount == 0) ? 0.0 : processingPathTime / 1000.0 / processingPathCount).ToString("0.00") + "s/path\r\n";
            stats += " - " + processingImageCount + " images / " + (processingImageTime / 1000.0).ToString("0.00") + "s @ " + ((processingImageCount == 0) ? 0.0 : processingImageTime / 1000.0 / processingImageCount).ToString("0.00") + "s/image\r\n";
            
            // Trim removes the final CRLF.
            return stats.Trim();
        }
        
        /// <summary>
        /// Adds one page element, fills in its size and orientation from three sources in order of
        /// priority, and then streams the page markup to produce text, path and image children. The
        /// page ticket wins, then the document ticket fills in whatever is still missing, and then
        /// the FixedPage Width and Height attributes are used if no millimetre width exists yet.
        /// The buffered text run is flushed before each Path and at the end, so no run crosses a
        /// path or a page boundary.
        /// </summary>
        private void XpsPage2XmlPage(XmlElementWrapper xmlPrintjob, IXpsFixedPageReader xpsPage, PrintTicket printTicket) {
            int startTick = Environment.TickCount;
            
            // Update the print job resolution (overwrite)
            if(dpi == 300 && xpsPage.PrintTicket != null && xpsPage.PrintTicket.PageResolution != null)
                dpi = xpsPage.PrintTicket.PageResolution.X.GetValueOrDefault();

            // Create the XML page instance
            XmlElementWrapper xmlPage = xmlPrintjob.AddChild("page");

            // Set the page metadata
            xmlPage["@number"] = xpsPage.PageNumber.ToString();
            
            // Set the units
            double xpsUnitsInMm = 3.7721021611001966;
            
            // Set the page size and orientation
            string tmp;
            
            // First, try the print ticket inside the XPS page
            if(xpsPage.PrintTicket != null && xpsPage.PrintTicket.PageMediaSize != null) {
                // The media size name, such as an ISO or North American size, is written through
                // the enum value's ToString.
                if(xpsPage.PrintTicket.PageMediaSize.PageMediaSizeName != null)
                    xmlPage["@type"] = xpsPage.PrintTicket.PageMediaSize.PageMediaSizeName.Value.ToString();
                if(xpsPage.PrintTicket.PageMediaSize.Width != null) {
                    // Millimetres come from dividing the XPS length by the xpsUnitsInMm factor and
                    // rounding: a width of 793.7 gives about 210.4, so 210.
                    xmlPage["@width-mm"] = ((int)Math.Round(xpsPage.PrintTicket.PageMediaSize.Width.Value / xpsUnitsInMm)).ToString();
                    xmlPage["@width-px"] = Conversion.XpsMetrics2XmlMetricsInt(xpsPage.PrintTicket.PageMediaSize.Width.Value, this.dpi).ToString();
                }
                if(xpsPage.PrintTicket.PageMediaSize.Height != null) {
                    xmlPage["@height-mm"] = ((int)Math.Round(xpsPage.PrintTicket.PageMediaSize.Height.Value / xpsUnitsInMm)).ToString();
                    xmlPage["@height-px"] = Conversion.XpsMetrics2XmlMetricsInt(xpsPage.PrintTicket.PageMediaSize.Height.Value, this.dpi).ToString();
                }
            }
            
            // Orientation values are lowercased, for example "landscape" or "portrait".
            if(xpsPage.PrintTicket != null && xpsPage.PrintTicket.PageOrientation != null)
                if(xpsPage.PrintTicket.PageOrientation != null)
                    xmlPage["@orientation"] = xpsPage.PrintTicket.PageOrientation.GetValueOrDefault().ToString().ToLower();

            // Second, try the overriding print ticket from the XPS document
            if(printTicket != null) {
                // Each document-ticket value is used only when the page ticket did not provide it,
                // so page settings always win.
                if(xmlPage["@type"] == null && printTicket.PageMediaSize != null && printTicket.PageMediaSize.PageMediaSizeName != null)
                    xmlPage["@type"] = printTicket.PageMediaSize.PageMediaSizeName.Value.ToString();
                // Width and height are taken together and only when neither millimetre value
                // exists yet; these millimetres are truncated by the int cast, not rounded as
                // above.
                if(xmlPage["@width-mm"] == null && xmlPage["@height-mm"] == null && printTicket.PageMediaSize != null) {
                    xmlPage["@width-px"] = Conversion.XpsMetrics2XmlMetricsInt(printTicket.PageMediaSize.Width.Value.ToString(), this.dpi).ToString();
                    xmlPage["@height-px"] = Conversion.XpsMetrics2XmlMetricsInt(printTicket.PageMediaSize.Height.Value.ToString(), this.dpi).ToString();
                    xmlPage["@width-mm"] = Conversion.Double2Int(((int)(printTicket.PageMediaSize.Width.Value / xpsUnitsInMm)).ToString()).ToString();
                    xmlPage["@height-mm"] = Conversion.Double2Int(((int)(printTicket.PageMediaSize.Height.Value / xpsUnitsInMm)).ToString()).ToString();
                }
                // The swap happens only when the orientation comes from the document ticket,
                // because the media size reports portrait dimensions and landscape output needs
                // width and height exchanged.
                if(xmlPage["@orientation"] == null)
                    if(printTicket.PageOrientation != null) {
                        xmlPage["@orientation"] = printTicket.PageOrientation.GetValueOrDefault().ToString().ToLower();
                        // Only an exact "landscape" swaps, so other landscape variants keep the
                        // media size as it is.
                        if(xmlPage["@orientation"] == "landscape") {
                            tmp = xmlPage["@width-px"];
                            xmlPage["@width-px"] = xmlPage["@height-px"];
                            xmlPage["@height-px"] = tmp;
                            
                            tmp = xmlPage["@width-mm"];
                            xmlPage["@width-mm"] = xmlPage["@height-mm"];
                            xmlPage["@height-mm"] = tmp;
                        }
                    }
            }

            // Process the page contents
            XmlReader xmlReader = xpsPage.XmlReader;
            // The reader moves forward through the whole page; the path handler reads a Path's
            // children itself, so the reader comes back here already past that Path.
            while (xmlReader.Read()) {
                // Whitespace, comments and end tags are skipped; only start tags and other nodes
                // reach the name tests.
                if(!xmlReader.NodeType.Equals(XmlNodeType.Whitespace) && !xmlReader.NodeType.Equals(XmlNodeType.Comment) && !xmlReader.NodeType.Equals(XmlNodeType.EndElement)) {
                    // Flushing the pending text first keeps the XML order of texts and paths the
                    // same as in the page.
                    if (xmlReader.Name.Equals("Path")) {
                        // Make sure the last text is written
                        OutputLastTextInfo(xmlPage);
                        
                        // Process the paths
                        XpsPath2XmlPathOrImage(xmlPage, xmlReader, xpsPage);
                    } else if (xmlReader.Name.Equals("Glyphs")) {
                        // Process the texts
                        XpsGlyphs2XmlTexts(xmlPage, xmlReader, xpsPage);
                    } else if(xmlReader.Name == "FixedPage" && xmlPage["@width-mm"] == null && xmlReader.GetAttribute("Width") != null) {
                        // Fallback when no ticket gave a size: FixedPage sizes are in XPS units,
                        // so millimetres use the same factor as above and pixels scale by dpi over
                        // 96.
                        xmlPage["@width-mm"] = (Math.Round(System.Convert.ToDouble(xmlReader.GetAttribute("Width"), NumberFormatInfo.InvariantInfo) / xpsUnitsInMm)).ToString("0");
                        xmlPage["@height-mm"] = (Math.Round(System.Convert.ToDouble(xmlReader.GetAttribute("Height"), NumberFormatInfo.InvariantInfo) / xpsUnitsInMm)).ToString("0");
                        // For example, a Width of 816 at 300 dpi gives 816 * 300 / 96 = 2550
                        // pixels.
                        xmlPage["@width-px"] = Math.Round(System.Convert.ToDouble(xmlReader.GetAttribute("Width"), NumberFormatInfo.InvariantInfo) * this.dpi / 96.0).ToString("0");
                        xmlPage["@height-px"] = Math.Round(System.Convert.ToDouble(xmlReader.GetAttribute("Height"), NumberFormatInfo.InvariantInfo) * this.dpi / 96.0).ToString("0");
                        // Portrait is assumed here because the FixedPage fallback carries no
                        // orientation.
                        xmlPage["@orientation"] = "portrait";
                    }
                }
            }
            
            // Make sure the last text is written
            OutputLastTextInfo(xmlPage);
            
            // Statistics
            processingPageTime += Environment.TickCount - startTick;
            // A page counts in the statistics only when it finishes; a page that throws adds
            // nothing.
            processingPageCount++;
        }
        
        /// <summary>
        /// Turns one XPS Path, with the reader placed on its start tag, into a path element, an
        /// image element, or a set of filled rectangles standing for a linear gradient. Both
        /// candidate elements get the geometry first; the children then decide which one to keep,
        /// and at the end AddChild puts only the chosen one on the page. The method leaves the
        /// reader on the Path's end tag when it finishes its own loop, which the page loop relies
        /// on.
        /// </summary>
        private void XpsPath2XmlPathOrImage(XmlElementWrapper xmlPage, XmlReader xmlReader, IXpsFixedPageReader xpsPage) {
            int startTick = Environment.TickCount;
            
            // Create XML path and image instances
            XmlElementWrapper xmlPath = xmlPage.CreateChild("path");
            // The image candidate is prepared in parallel because only an ImageBrush child, read
            // later, shows whether the path is really an image.
            XmlElementWrapper xmlImage = xmlPage.CreateChild("image");
            
            // Stroke color
            if(xmlReader.GetAttribute("Stroke") != null)
                if(!xmlReader.GetAttribute("Stroke").ToLower().Equals("#ff000000") || xmlReader.GetAttribute("Fill") == null || xmlReader.GetAttribute("StrokeThickness") != null)
                    xmlPath["@strokecolor"] = xmlReader.GetAttribute("Stroke");
            
            // Fill color
            if(xmlReader.GetAttribute("Fill") != null)
                xmlPath["@fillcolor"] = xmlReader.GetAttribute("Fill");
            
            // Stroke width
            if(xmlReader.GetAttribute("StrokeThickness") != null)
                xmlPath["@width"] = Conversion.RoundDouble(Conversion.Double2Double(xmlReader.GetAttribute("StrokeThickness")) * 72.0 / 96.0, 2);
            
            // Determines the fill mode
            if(xmlReader.GetAttribute("Data") != null) {
                if(xmlReader.GetAttribute("Data").StartsWith("F1")) {
                    // Non-zero mode. Inside filled = position
                    xmlPath["@fillmode"] = "F1";
                } else if(xmlReader.GetAttribute("Data").StartsWith("F0")) {
                    // Even-odd mode. Inside filled = even intersections
                    xmlPath["@fillmode"] = "F0";
                }
            }
            
            // Determines the clip
            string clip = xmlReader.GetAttribute("Clip");
            
            // Determines the transformation
            string transform = xmlReader.GetAttribute("RenderTransform");
            // RenderTransform is expected to have exactly six comma-separated numbers, the affine
            // matrix values, parsed with invariant culture.
            double[] aTransform = null;
            if(transform != null) {
                aTransform = new double[6];
                int j = 0;
                foreach(string tmp in transform.Split(',')) {
                    aTransform[j++] = Double.Parse(tmp, NumberFormatInfo.InvariantInfo);
                }
            }
            
            // Both candidates receive the same geometry with an empty bounding rectangle, so their
            // own path children exist before the clip is added on top.
            xmlPath.PrependPathChilds(null, xmlReader.GetAttribute("Data"), this.dpi, Rectangle.Empty, aTransform);
            xmlImage.PrependPathChilds(null, xmlReader.GetAttribute("Data"), this.dpi, Rectangle.Empty, aTransform);
            
            // Set when a gradient fill was replaced by rectangles that were already appended; then
            // neither candidate is added at the end.
            bool pathRewritten = false;
            
            // Shows which brush the next gradient stops belong to: 0 for none yet, 1 for
            // Path.Stroke, 2 for Path.Fill.
            int brushTarget = 0;
            // A self-closing Path has no children, so the loop is skipped; otherwise it reads
            // until the end tag of the Path.
            if (!xmlReader.IsEmptyElement) {
                do {
                    xmlReader.Read();
                    if(!xmlReader.NodeType.Equals(XmlNodeType.Whitespace) && !xmlReader.NodeType.Equals(XmlNodeType.Comment) && !xmlReader.NodeType.Equals(XmlNodeType.EndElement)) {
                        // An image brush makes the element an image; when images are disabled the
                        // whole Path is dropped, including any path output.
                        if(xmlReader.Name == "ImageBrush") {
                            if(!this.outputImage)
                                return;
                        
                            // Clearing xmlPath marks the image candidate as the chosen one for the
                            // code after the loop.
                            xmlPath = null;
                        
                            // Viewport
                            string[] vs = xmlReader.GetAttribute("Viewport").Split(',');
                            // Viewport is "x,y,width,height" in XPS units, and each part becomes
                            // whole pixels at the current dpi.
                            xmlImage["@left"] = Conversion.XpsMetrics2XmlMetricsInt(vs[0], this.dpi).ToString();
                            xmlImage["@top"] = Conversion.XpsMetrics2XmlMetricsInt(vs[1], this.dpi).ToString();
                            xmlImage["@width"] = Conversion.XpsMetrics2XmlMetricsInt(vs[2], this.dpi).ToString();
                            xmlImage["@height"] = Conversion.XpsMetrics2XmlMetricsInt(vs[3], this.dpi).ToString();
                            
                            // Extract the image file from package
                            string imagePath = xmlReader.GetAttribute("ImageSource");
                            // The ImageSource is first looked up as written; if that fails it is
                            // tried again as a path from the package root, with leading dots and
                            // slashes removed.
                            XpsImage xpsImage = xpsPage.GetImage(new Uri(imagePath, UriKind.Relative));
                            if(xpsImage == null)
                                xpsImage = xpsPage.GetImage(new Uri("/" + imagePath.TrimStart('.', '/'), UriKind.Relative));
                            
                            Stream imageStream = xpsImage.GetStream();
                            // The image bytes are written only the first time an ImageSource
                            // appears; later uses fall to the else branch and reuse the stored
                            // file name.
                            if(imageStream.CanRead && !imageNames.ContainsKey(imagePath)) {
                                byte[] bytes = new BinaryReader(imageStream).ReadBytes((int)imageStream.Length);
                                
                                string ext = Path.GetExtension(imagePath).ToLower();
                                // The file name is the XML name without its extension, the image
                                // counter with five digits, and the source extension in lowercase,
                                // for example out_00003.png.
                                string imageFile = String.Format("{0}_{1:00000}{2}", this.xmlFilename.Substring(0, this.xmlFilename.LastIndexOf('.')), imageCount, ext);
                                imageCount++;
                                File.WriteAllBytes(imageFile, bytes);
                                
                                string shortName = Path.GetFileName(imageFile);
                                
                                xmlImage["@src"] = shortName;
                                // Only the short file name is stored, so the src attribute is
                                // relative to the XML file's folder.
                                imageNames[imagePath] = shortName;
                            }
                            else if(imageNames.ContainsKey(imagePath))
                                xmlImage["@src"] = imageNames[imagePath];
                            
                            imageStream.Close();
                        } else if(xmlReader.Name == "Path.Fill") {
                            // Property elements set the target for the following gradient stops.
                            brushTarget = 2;
                        } else if(xmlReader.Name == "Path.Stroke") {
                            brushTarget = 1;
                        } else if(this.outputPath && brushTarget == 2 && xmlReader.Name == "LinearGradientBrush" && CheckXmlPathForSimpleRectangle(xmlPath)) {
                            // Reached only when path output is on, the brush fills, and the
                            // geometry is a plain rectangle. StartPoint and EndPoint are "x,y"
                            // pairs in XPS units, converted to pixels.
                            string[] startCoords = xmlReader.GetAttribute("StartPoint").Split(',');
                            string[] endCoords = xmlReader.GetAttribute("EndPoint").Split(',');
                            
                            Point start = new Point((int)Math.Round(Conversion.XpsMetrics2XmlMetricsDouble(startCoords[0], this.dpi)), (int)Math.Round(Conversion.XpsMetrics2XmlMetricsDouble(startCoords[1], this.dpi)));
                            Point end = new Point((int)Math.Round(Conversion.XpsMetrics2XmlMetricsDouble(endCoords[0], this.dpi)), (int)Math.Round(Conversion.XpsMetrics2XmlMetricsDouble(endCoords[1], this.dpi)));
                            
                            // 1 means the gradient runs along Y (start and end share X), 2 means
                            // it runs along X (same Y); a diagonal gradient gives 0 and is left as
                            // an ordinary path.
                            int vertical = (end.X == start.X) ? 1 : ((end.Y == start.Y) ? 2 : 0);
                            if(vertical != 0) {
                                // The rectangle is read before xmlPath is cleared on the next
                                // line, which would otherwise lose the geometry.
                                Rectangle rect = CreateRectFromPath(xmlPath);

                                xmlPath = null;
                                pathRewritten = true;

                                // Each stop is kept as a Point whose X is its clamped position on
                                // the gradient axis and whose Y is its ARGB colour as an integer.
                                Point lastpoint = Point.Empty;
                                
                                // This inner loop reads through the stops until the end tag of
                                // LinearGradientBrush, so the outer loop carries on after the
                                // brush.
                                while (xmlReader.NodeType != XmlNodeType.EndElement || xmlReader.Name != "LinearGradientBrush") {
                                    xmlReader.Read();
                                    
                                    if(xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "GradientStop") {
                                        double offset = Double.Parse(xmlReader.GetAttribute("Offset"), NumberFormatInfo.InvariantInfo);

                                        int ofStart = (vertical == 1) ? start.Y : start.X;
                                        int ofEnd = (vertical == 1) ? end.Y : end.X;
                                        int rectStart = (vertical == 1) ? rect.Top : rect.Left;
                                        int rectEnd = (vertical == 1) ? rect.Bottom : rect.Right;
                                        Point currpoint = new Point();
                                        // The stop position goes along the axis from start to end
                                        // by its offset and is then clamped to the rectangle. With
                                        // start 100, end 300 and offset 0.5 the position is 200;
                                        // offset 1.2 would give 340 and be clamped to the
                                        // rectangle's end.
                                        currpoint.X = (int)Math.Min(Math.Max(Math.Round(ofStart + (ofEnd - ofStart) * offset), rectStart), rectEnd);
                                        // The colour, written as #AARRGGBB, is parsed as a hex
                                        // Int32; values with a high alpha byte become negative
                                        // numbers.
                                        currpoint.Y = Int32.Parse(xmlReader.GetAttribute("Color").TrimStart('#'), NumberStyles.HexNumber);
                                        
                                        // The first stop, or one at the same position as the one
                                        // before, only sets lastpoint and outputs no band.
                                        if(lastpoint == Point.Empty || lastpoint.X == currpoint.X) {
                                            lastpoint = currpoint;
                                        }
                                        else {
                                            // The sum is taken in 64 bits so that two large colour
                                            // values cannot overflow before halving; the band gets
                                            // this single averaged colour instead of a blend.
                                            int midcolor = (int)(((long)currpoint.Y + (long)lastpoint.Y) / 2);
                                            
                                            // The band covers the whole rectangle across the
                                            // gradient and spans between the two stop positions
                                            // along it. For a vertical gradient with stops at Y
                                            // 100 and 200 in a rectangle from X 10 to 50, this
                                            // gives X 10, Y 100, width 40, height 100.
                                            Rectangle subrect = new Rectangle();
                                            subrect.X = (vertical == 1) ? rect.Left : Math.Min(currpoint.X, lastpoint.X);
                                            subrect.Y = (vertical == 1) ? Math.Min(currpoint.X, lastpoint.X) : rect.Top;
                                            subrect.Width = ((vertical == 1) ? rect.Right : Math.Max(currpoint.X, lastpoint.X)) - subrect.X;
                                            subrect.Height = ((vertical == 1) ? Math.Max(currpoint.X, lastpoint.X) : rect.Bottom) - subrect.Y;

                                            // Bands are appended to the page at once, each with
                                            // the Path's clip if it has one, so they are output
                                            // before anything added later.
                                            XmlElementWrapper xmlRect = xmlPage.AppendFilledRect(subrect, midcolor);
                                            
                                            if(clip != null)
                                                xmlRect.PrependPathChilds("clip", clip, this.dpi, Rectangle.Empty, aTransform);
                                            
                                            lastpoint = currpoint;
                                        }
                                    }
                                }
                            }
                        } else if(xmlReader.Name == "GradientStop") {
                            // Outside the rectangle case, the first gradient stop's colour stands
                            // in for a solid colour on the current target, unless the Path already
                            // had one from its attributes.
                            if((brushTarget == 2 && xmlPath["@fillcolor"] == null) || (brushTarget == 1 && xmlPath["@strokecolor"] == null))
                                xmlPath[(brushTarget == 1) ? "@strokecolor" : "@fillcolor"] = xmlReader.GetAttribute("Color");
                        }
                    }
                } while (xmlReader.Name != "Path" || !xmlReader.NodeType.Equals(XmlNodeType.EndElement));
            }
            
            
            // Path output is turned off and this Path stayed a path, so nothing is added and no
            // statistics are counted.
            if(xmlPath != null && !this.outputPath) {
                return;
            }

            {
                // The clip goes before the geometry through PrependPathChilds, on whichever
                // candidate is kept.
                if(clip != null && xmlPath != null)
                    xmlPath.PrependPathChilds("clip", clip, this.dpi, Rectangle.Empty, aTransform);
                else if(clip != null && pathRewritten == false) {
                    // An image's clip is limited to the image rectangle, rebuilt from the pixel
                    // attributes set from the Viewport.
                    int left = Int32.Parse(xmlImage["@left"]);
                    int top = Int32.Parse(xmlImage["@top"]);
                    int width = Int32.Parse(xmlImage["@width"]);
                    int height = Int32.Parse(xmlImage["@height"]);
                    
                    Rectangle maxRect = new Rectangle(left, top, width, height);
                    
                    xmlImage.PrependPathChilds("clip", clip, this.dpi, maxRect, aTransform);
                }
                
                // A rewritten gradient already added its bands, so only a path or image that was
                // kept is attached here.
                if(pathRewritten == false)
                    xmlPage.AddChild(((xmlPath == null) ? xmlImage : xmlPath));
                
                // Gradient rewrites count as paths in the statistics, and images count separately.
                if(xmlPath != null || pathRewritten == true) {
                    processingPathTime += Environment.TickCount - startTick;
                    processingPathCount++;
                }
                else {
                    processingImageTime += Environment.TickCount - startTick;
                    processingImageCount++;
                }
            }
        }
        
        /// <summary>
        /// Builds the bounding rectangle of a path's "line" points, using the at most two different
        /// X and Y values that UpdatePointArray collects. It assumes CheckXmlPathForSimpleRectangle
        /// has already accepted the path, which guarantees the line element and its five point
        /// children.
        /// </summary>
        private static Rectangle CreateRectFromPath(XmlElementWrapper xmlPath) {
            XmlElement lineElement = xmlPath.XmlElement.SelectSingleNode("line") as XmlElement;
            
            // -1 marks an empty slot; both slots get filled because the rectangle check has
            // passed.
            int[] xarray = new int[2] { -1, -1 }, yarray = new int[2] { -1, -1 };
            foreach(XmlNode pointNode in lineElement.ChildNodes) {
                int x = int.Parse(pointNode.Attributes["x"].Value);
                int y = int.Parse(pointNode.Attributes["y"].Value);
                UpdatePointArray(xarray, x);
                UpdatePointArray(yarray, y);
            }
            
            // For points (10,20),(50,20),(50,80),(10,80),(10,20) this gives left 10, top 20, width
            // 40 and height 60.
            int left = Math.Min(xarray[0], xarray[1]);
            int top = Math.Min(yarray[0], yarray[1]);
            return new Rectangle(left, top, Math.Max(xarray[0], xarray[1]) - left, Math.Max(yarray[0], yarray[1]) - top);
        }
        
        /// <summary>
        /// Tells whether the path is one closed axis-aligned rectangle: its line element must have
        /// exactly five point children, whose coordinates use no more than two different X values
        /// and two different Y values.
        /// </summary>
        private static bool CheckXmlPathForSimpleRectangle(XmlElementWrapper xmlPath) {
            XmlElement lineElement = xmlPath.XmlElement.SelectSingleNode("line") as XmlElement;
            // Five points means four corners plus the return to the first one; any other count is
            // rejected.
            if(lineElement == null || lineElement.ChildNodes.Count != 5)
                return false;
            
            int[] xarray = new int[2] { -1, -1 }, yarray = new int[2] { -1, -1 };
            foreach(XmlNode pointNode in lineElement.ChildNodes) {
                if(pointNode.NodeType != XmlNodeType.Element || pointNode.Name != "point")
                    return false;
                
                int x = int.Parse(pointNode.Attributes["x"].Value);
                int y = int.Parse(pointNode.Attributes["y"].Value);
                if(UpdatePointArray(xarray, x) == false || UpdatePointArray(yarray, y) == false)
                    return false;
            }
            // With only one distinct X or Y the shape is a line, not a rectangle, and the second
            // slot is still -1.
            return (xarray[1] != -1 && yarray[1] != -1);
        }
        
        /// <summary>
        /// Adds newInt as one of at most two different values in arr, using -1 as the empty marker.
        /// It returns true when the value is already present or fits into an empty slot, and false
        /// when a third different value appears.
        /// </summary>
        private static bool UpdatePointArray(int[] arr, int newInt) {
            // A repeated value changes nothing, so the closing point and shared corner coordinates
            // are accepted.
            if(newInt == arr[0] || newInt == arr[1])
                return true;
            else if(arr[0] != -1) {
                // Both slots are taken by other values, so this is a third distinct coordinate.
                if(arr[1] != -1) {
                    return false;
                }
                else {
                    arr[1] = newInt;
                }
            }
            else
                arr[0] = newInt;
            
            return true;
        }
        
        /// <summary>
        /// Turns one Glyphs element into text pieces. It loads and caches the font, gets the
        /// string, selects a GDI font into the shared DC so TextProcessing can measure it, and
        /// passes each piece to XpsGlyphsPart2XmlText, which either writes it at once or merges it
        /// into the buffered run.
        /// </summary>
        private void XpsGlyphs2XmlTexts(XmlElementWrapper xmlPage, XmlReader xmlReader, IXpsFixedPageReader xpsPage) {
            if(!this.outputText)
                return;
            
            int startTick = Environment.TickCount;
            
            // Process the font data
            string fontUri = xmlReader.GetAttribute("FontUri");
            
            // Font lookup uses the same two steps as images: the URI as written, then the same
            // path from the package root.
            XpsFont xpsFont = xpsPage.GetFont(new Uri(fontUri, UriKind.Relative));
            if(xpsFont == null)
                xpsFont = xpsPage.GetFont(new Uri("/" + fontUri.TrimStart('.', '/'), UriKind.Relative));
            
            // The stream is closed and disposed here whether or not registration throws;
            // RegisterFontInfo reads it only the first time a FontUri appears.
            Stream readStream = xpsFont.GetStream();
            try {
                // The last part of the font URI is passed as the extra argument only when the font
                // part reports that it needs it; otherwise null is passed.
                RegisterFontInfo(readStream, fontUri, xpsFont.IsObfuscated ? fontUri.Substring(fontUri.LastIndexOf('/') + 1) : null);
                readStream.Close();
            }
            finally {
                if(readStream != null)
                    readStream.Dispose();
            }
            
            // Get the font properties
            FontInfo fontInfo = fontNames[fontUri];

            // Take the content either from UnicodeString or convert the Indices values to characters
            string content = xmlReader.GetAttribute("UnicodeString");
            // Without UnicodeString the text is rebuilt from the glyph indices through the font's
            // character map.
            if(content == null)
                content = Indices2String(xmlReader.GetAttribute("Indices"), fontInfo);
            
            // Strip the "{}" prefix used by XPS
            if(content.StartsWith("{}"))
                content = content.Substring(2);

            // Don't write blank text lines, they seem to generate very small fonts in some printers
            if(content != null && IsWhitespace(content))
                return;
            
            // Get the text metrics
            PointF origin = new PointF((float)Conversion.Double2Double(xmlReader.GetAttribute("OriginX")), (float)Conversion.Double2Double(xmlReader.GetAttribute("OriginY")));
            // A missing Fill defaults to opaque black, and lowercasing lets the later colour
            // comparisons use one spelling.
            string brush = xmlReader.GetAttribute("Fill");
            if(brush == null)
                brush = "#ff000000";
            brush = brush.ToLower();
            
            // Null when there is no RenderTransform or it does not have six values; the output
            // code then uses the plain origin.
            Matrix matrix = GetMatrix(xmlReader.GetAttribute("RenderTransform"));
            
            double emsize = Conversion.Double2Double(xmlReader.GetAttribute("FontRenderingEmSize"));

            // The GDI font is created with its pixel size equal to the em height in design units,
            // so the measurements come back in design units; emSizeInPU is how many of them make
            // one XPS unit, for example 2048 / 16 = 128.
            int emSizeInDU = fontInfo.Family.GetEmHeight(fontInfo.Style);     // "Design Units" (usually, it's 2048)
            double emSizeInPU = emSizeInDU / emsize;    // "Pixel Units" (usually, it's a decimal value greater than 1)
            
            using(Font font = new Font(fontInfo.Family, emSizeInDU, fontInfo.Style, GraphicsUnit.Pixel)) {
                IntPtr prevObject = IntPtr.Zero;
                // ToHfont creates a separate GDI handle that the finally block must delete after
                // the old object is back in the DC.
                IntPtr newObject = font.ToHfont();
                
                try {
                    // Select the GDI object
                    prevObject = SelectObject(hDC, newObject);
                    // A zero return means the font could not be selected, so measuring would use
                    // the wrong font; the method throws instead.
                    if(prevObject == IntPtr.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    
                    // Process text indices
                    TextProcessing tp = new TextProcessing(hDC, emSizeInPU, emsize, content, xmlReader.GetAttribute("Indices"), xmlReader.GetAttribute("Clip"), matrix);
                    // The pieces are turned into output in the order given; the raw Indices and
                    // Clip go along with the decoded string.
                    foreach(TextProcessing.OutputInfo piece in tp.GetProcessedText(origin))
                        XpsGlyphsPart2XmlText(piece.text, piece.point, origin, matrix, emsize, fontInfo.Family, fontInfo.Style, brush, piece.width, fontInfo.FontFilename, xmlPage, piece.forcedBreak);
                }
                finally {
                    // Delete the GDI object and restore the old one
                    if(SelectObject(hDC, prevObject) == IntPtr.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    
                    // The DC gets its previous object back before the handle is deleted, so it
                    // never holds a deleted font.
                    if(!DeleteObject(newObject))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            
            // Statistics
            processingTextTime += Environment.TickCount - startTick;
            processingTextCount++;
        }
        
        /// <summary>
        /// Parses a font stream only the first time its id appears and stores a FontInfo under that
        /// id. When FontInfo cannot find an installed family, the font is saved as a numbered .ttf
        /// file and loaded from that file.
        /// </summary>
        private void RegisterFontInfo(Stream readStream, string id, string guid) {
            // Extract the font file from package
            if(readStream.CanRead && !fontNames.ContainsKey(id)) {
                ObfuscatedFont of = new ObfuscatedFont(readStream, guid);
                of.Process();
                
                // Empty family or subfamily names fall back to the combined name lists of the
                // parsed font.
                string family = of.FamilyName, subfamily = of.SubfamilyName;
                if(family == String.Empty)
                    family = of.AllFamilyNames;
                if(subfamily == String.Empty)
                    subfamily = of.AllSubfamilyNames;
                // The subfamily is turned into a comma-separated lowercase list, so "Bold Italic"
                // becomes "bold,italic", before FontInfo reads it.
                subfamily = subfamily.ToLower().Replace(" ", ",");

                FontInfo fontInfo = new FontInfo(family, subfamily, of.CharacterMap);
                // If the Family is not null it means it's installed in the system...
                if(fontInfo.Family == null) {
                    // Font files use the XML file's base name with its own counter, for example
                    // out_00000.ttf, separate from the image counter.
                    string fileName = String.Format("{0}_{1:00000}.ttf", this.xmlFilename.Substring(0, this.xmlFilename.LastIndexOf('.')), this.fontCount);
                    this.fontCount++;
                    of.SaveToFile(fileName);
                    fontInfo.SetFamilyFromFile(fileName);
                }
                
                // The id is stored only when the stream was readable; otherwise the caller's
                // dictionary lookup finds no entry.
                fontNames[id] = fontInfo;
            }
        }
        
        /// <summary>
        /// Builds a System.Drawing Matrix from the six RenderTransform values in XPS order (m11,
        /// m12, m21, m22, offset x, offset y), which is the same order the Matrix constructor
        /// takes.
        /// </summary>
        private static Matrix GetMatrix(string transform) {
            if(String.IsNullOrEmpty(transform))
                return null;
            
            string[] transformValues = transform.Split(',');
            if(transformValues.Length != 6)
                return null;
            
            return new Matrix((float)Conversion.Double2Double(transformValues[0]), (float)Conversion.Double2Double(transformValues[1]), (float)Conversion.Double2Double(transformValues[2]), (float)Conversion.Double2Double(transformValues[3]), (float)Conversion.Double2Double(transformValues[4]), (float)Conversion.Double2Double(transformValues[5]));
        }
        
        /// <summary>
        /// Returns true for an empty string as well, so empty glyph content is dropped like blank
        /// content.
        /// </summary>
        private bool IsWhitespace(string text) {
            foreach(char chr in text)
                if(!Char.IsWhiteSpace(chr))
                    return false;
            
            return true;
        }
        
        /// <summary>
        /// Indices is a list separated by ';' whose items start with a glyph index before any ',';
        /// only that index is used. For "43,50;72" the result is the characters for glyphs 43 and
        /// 72.
        /// </summary>
        private static string Indices2String(string indices, FontInfo fontInfo) {
            StringBuilder output = new StringBuilder();
            string[] components = indices.Split(';');
            foreach(string component in components) {
                string[] parts = component.Split(',');
                output.Append(fontInfo.CharAt(Int32.Parse(parts[0])));
            }
            
            return output.ToString();
        }
        
        /// <summary>
        /// Remaps characters above 0xf000 into a lower range. When any such remap happens the
        /// remapped string is returned; otherwise the input comes back unchanged, even if it
        /// contained 0xf020.
        /// </summary>
        private static string GetDisplayableFontChars(string inner) {
            // SILVERLIGHT FIX
            bool silverlightDetected = false;

            StringBuilder fontChars = new StringBuilder();
            for(int i = 0 ; i < inner.Length ; i++) {
                // 0xf020 becomes a normal space but does not by itself count as a remap.
                if(inner[i] == 0xf020) {
                    // Special case - Cannot print a normal space!
                    fontChars.Append(' ');
                }
                else if(inner[i] > 0xf000) {
                    // Cannot print special characters - Recalculate their position, starting on 0x20
                    try {
                        // The code point counts down from the top of the block: 0xf041 gives 0x100
                        // - 0x41 + 0x20 = 0xDF.
                        fontChars.Append((char)((0x100 - (inner[i] - 0xf000)) + 0x20));
                        
                        // SILVERLIGHT FIX
                        silverlightDetected = true;
                    }
                    catch {
                        fontChars.Append(inner[i]);
                    }
                }
                else {
                    fontChars.Append(inner[i]);
                }
            }
            
            // SILVERLIGHT FIX
            if(silverlightDetected)
                return fontChars.ToString();
            
            // Returning the same string lets the caller see that nothing changed and leave out the
            // font-characters attribute.
            return inner;
        }

        /// <summary>
        /// Works out the pixel box, rotation and point size of one text piece and writes it.
        /// Rotated pieces become their own text element at once. Horizontal pieces go into
        /// lastTextInfo, either merged with the pending run or replacing it after a flush, and
        /// emSizeIn96 is the XPS em size before any transform.
        /// </summary>
        private void XpsGlyphsPart2XmlText(string content, PointF origin, PointF baseOrigin, Matrix matrix, double emSizeIn96, FontFamily fontFamily, FontStyle fontStyle, string color, double width, string fontFile, XmlElementWrapper xmlPage, bool forcedBreak) {
            // Convert attributes into XMLinteger numbers
            PointF newOrigin = PointF.Empty;

            // angle stays 0 and diff stays zero unless the transform rotates the text.
            double angle = 0.0, newHeight = 0.0, emSizeIn72 = 0.0;
            Vector diff = Vector.Zero;
            // With a transform, the glyph box and three reference vectors all go through the
            // matrix, so rotation, scaling and offset are applied together.
            if(matrix != null) {
                // Calculate the new text coordinates
                double emSizeInPU = emSizeIn96 / fontFamily.GetEmHeight(fontStyle);
                double cellDescent = fontFamily.GetCellDescent(fontStyle) * emSizeInPU;
                double cellAscent = fontFamily.GetCellAscent(fontStyle) * emSizeInPU;

                Vector unitX = new Vector(1.0, 0.0);

                // Points 0 to 3 are the box corners from ascent above to descent below the
                // baseline, across the piece's width.
                PointF[] points = new PointF[8];
                points[0] = new PointF(origin.X, (float)(origin.Y - cellAscent));           // Topleft
                points[1] = new PointF((float)(origin.X + width), (float)(origin.Y - cellAscent));            // Topright
                points[2] = new PointF((float)(origin.X + width), (float)(origin.Y + cellDescent));           // Bottomright
                points[3] = new PointF(origin.X, (float)(origin.Y + cellDescent));           // Bottomleft
                // Points 4 and 5 give the transformed unit X vector used for the angle, point 6
                // the scaled em size, and point 7 the transformed width, each measured from point 4.
                points[4] = new PointF(0, 0);                                               // [unitX] 0,0
                points[5] = new PointF((float)unitX.X, (float)unitX.Y);                     // [unitX] 
                points[6] = new PointF((float)emSizeIn96, 0);                               // [emsize] emSize,0
                points[7] = new PointF((float)width, 0);                                    // [length] width,0
                // The reference vectors start at the origin, so after the transform their lengths
                // and directions give the scale and rotation while point 4 gives the shift.
                matrix.TransformPoints(points);

                origin = points[0];

                // The angle is that of the transformed unit X vector against the X axis.
                Vector relative = new Vector(points[5].X - points[4].X, points[5].Y - points[4].Y);
                angle = unitX.Angle(relative);
                if(angle != 0) {
                    // When the third matrix element is negative the angle is replaced by 2π minus
                    // itself, so the direction of rotation is kept.
                    if(matrix.Elements[2] < 0)
                        angle = 2 * Math.PI - angle;

                    // Calculates the new rectangle (not rotated)
                    newOrigin.X = Math.Min(Math.Min(points[0].X, points[1].X), Math.Min(points[2].X, points[3].X));
                    newOrigin.Y = Math.Min(Math.Min(points[0].Y, points[1].Y), Math.Min(points[2].Y, points[3].Y));
                    double maxX = Math.Max(Math.Max(points[0].X, points[1].X), Math.Max(points[2].X, points[3].X));
                    double maxY = Math.Max(Math.Max(points[0].Y, points[1].Y), Math.Max(points[2].Y, points[3].Y));
                    width = maxX - newOrigin.X;
                    newHeight = maxY - newOrigin.Y;
                    // diff is how far the transformed top-left corner sits from the top-left of
                    // the bounding box; it is written as offset-x and offset-y.
                    diff = new Vector(points[0].X - newOrigin.X, points[0].Y - newOrigin.Y);
                }
                
                // The em size becomes the length of the transformed (emSize, 0) vector, so a
                // transform that doubles the scale turns 16 into 32 and the font size follows.
                emSizeIn96 = (new Vector(points[6]) - new Vector(points[4])).Length;
                emSizeInPU = emSizeIn96 / fontFamily.GetEmHeight(fontStyle);
                cellDescent = fontFamily.GetCellDescent(fontStyle) * emSizeInPU;
                cellAscent = fontFamily.GetCellAscent(fontStyle) * emSizeInPU;

                
                // Recalculate the font size
                emSizeIn72 = GetEmSizeIn72(emSizeIn96);
                
                // Without rotation the width is the transformed width vector's length and the
                // height comes from the rescaled ascent and descent, starting at the transformed
                // top-left.
                if(angle == 0) {
                    width = (new Vector(points[7]) - new Vector(points[4])).Length;
                    newHeight = cellAscent + cellDescent;
                    newOrigin = points[0];
                }
            }
            else {
                // Without a transform the top is the baseline origin minus the ascent, and the
                // height is ascent plus descent.
                double emSizeInPU = emSizeIn96 / fontFamily.GetEmHeight(fontStyle);
                double cellDescent = fontFamily.GetCellDescent(fontStyle) * emSizeInPU;
                double cellAscent = fontFamily.GetCellAscent(fontStyle) * emSizeInPU;
                emSizeIn72 = GetEmSizeIn72(emSizeIn96);
                newHeight = cellAscent + cellDescent;
                newOrigin = new PointF(origin.X, (float)(origin.Y - cellAscent));
            }
            
            // fontChars keeps the original characters only when GetDisplayableFontChars changed
            // them; otherwise it is empty and no font-characters attribute is written.
            string fontChars = content;
            content = GetDisplayableFontChars(content);
            if(content == fontChars) fontChars = String.Empty;
            
            if(angle != 0) {
                // Output and clean the line buffer
                OutputLastTextInfo(xmlPage);
                
                // Output the character
                XmlElementWrapper xmlText = xmlPage.AddChild("text", content);
                
                // Output the text metrics
                xmlText["@left"] = Conversion.RoundDouble(Conversion.XpsMetrics2XmlMetricsDouble(newOrigin.X, this.dpi));
                xmlText["@top"] = Conversion.RoundDouble(Conversion.XpsMetrics2XmlMetricsDouble(newOrigin.Y, this.dpi));
                xmlText["@width"] = Conversion.RoundDouble(Conversion.XpsMetrics2XmlMetricsDouble(width, this.dpi));
                xmlText["@height"] = Conversion.RoundDouble(Conversion.XpsMetrics2XmlMetricsDouble(newHeight, this.dpi));
                if(fontChars != String.Empty)
                    xmlText["@font-characters"] = fontChars;
                
                if(angle != 0) {
                    // The angle is written in degrees, so π/2 radians gives 90.
                    xmlText["@angle"] = Conversion.RoundDouble(angle * 180.0 / Math.PI);
                    xmlText["@offset-x"] = Conversion.RoundDouble(Conversion.XpsMetrics2XmlMetricsDouble(diff.X, this.dpi));
                    xmlText["@offset-y"] = Conversion.RoundDouble(Conversion.XpsMetrics2XmlMetricsDouble(diff.Y, this.dpi));
                }
                
                // Output the font metrics
                xmlText["@font-face"] = (fontFile == null) ? fontFamily.Name : fontFile;
                if(fontStyle != FontStyle.Regular)
                    xmlText["@font-style"] = fontStyle.ToString().ToLower().Replace(" ", String.Empty);
                xmlText["@font-size"] = Conversion.RoundDouble(emSizeIn72, 1);
                
                // Output the font brush
                if(color != "#ff000000")
                    xmlText["@color"] = color;
            }
            else {
                // Operator inlining. It concatenates the output if these text properties are equal.
                double newX = Conversion.XpsMetrics2XmlMetricsDouble(newOrigin.X, this.dpi);
                // A horizontal piece joins the pending run only if nothing forced a break, the
                // top, height, face, style and colour match, and the run's end is no more than 3
                // font sizes past the new X and no more than 10 before it. With size 10 and a run
                // ending at 500, a new X of 520 merges because 500 ≤ 620 and 500 ≥ 490.
                if(
                    lastTextInfo != null
                    && !lastTextInfo.forcedBreak
                    // `top` and `height` properties have to be the same.
                    && lastTextInfo.top == Conversion.XpsMetrics2XmlMetricsDouble(newOrigin.Y, this.dpi)
                    && lastTextInfo.height == Conversion.XpsMetrics2XmlMetricsDouble(newHeight, this.dpi)
                    // `face`, `style` and `color` have to be the same, too...
                    && lastTextInfo.face == ((fontFile == null) ? fontFamily.Name : fontFile)
                    && lastTextInfo.style == ((fontStyle == FontStyle.Regular) ? String.Empty : fontStyle.ToString().ToLower().Replace(" ", String.Empty))
                    // Text can be separated in some spaces or in line breaks, so we have to limit the position of the new text yet.
                    && lastTextInfo.left + lastTextInfo.width <= newX + (emSizeIn72 * 10) && lastTextInfo.left + lastTextInfo.width >= newX - (emSizeIn72 * 3)
                    && ((lastTextInfo.color == String.Empty && color == "#ff000000") || lastTextInfo.color == color)
                ) {
                    // Accumulate the new character and return...
                    lastTextInfo.AddContent(content, fontChars, Conversion.XpsMetrics2XmlMetricsDouble(width, this.dpi), newX);
                    // A merged piece writes nothing now; OutputLastTextInfo writes the whole run
                    // later.
                    return;
                }
                
                // The earlier run is written before this piece starts a new buffered run, so runs
                // stay in order.
                OutputLastTextInfo(xmlPage);
                
                // Set the last character in order to accumulate with possible next operators
                lastTextInfo = new LastTextInfo(content, (fontFile == null) ? fontFamily.Name : fontFile, (fontStyle == FontStyle.Regular) ? String.Empty : fontStyle.ToString().ToLower().Replace(" ", String.Empty), Conversion.RoundDouble(emSizeIn72, 1), Conversion.XpsMetrics2XmlMetricsDouble(newOrigin.X, this.dpi), Conversion.XpsMetrics2XmlMetricsDouble(newOrigin.Y, this.dpi), Conversion.XpsMetrics2XmlMetricsDouble(width, this.dpi), Conversion.XpsMetrics2XmlMetricsDouble(newHeight, this.dpi), (color == "#ff000000") ? String.Empty : color, fontChars, forcedBreak);
            }
        }
        
        /// <summary>
        /// Writes the buffered run as one text element, if there is one, and clears the buffer.
        /// Callers run it before each Path, before each rotated text and at page end, so texts and
        /// paths keep their order.
        /// </summary>
        private void OutputLastTextInfo(XmlElementWrapper xmlPage) {
            // Don't output null contents (Firstly)
            if(lastTextInfo == null)
                return;
            
            // Output the last character
            XmlElementWrapper xmlText = xmlPage.AddChild("text", lastTextInfo.content);
            
            // Output the text metrics
            xmlText["@left"] = Conversion.RoundDouble(lastTextInfo.left);
            xmlText["@top"] = Conversion.RoundDouble(lastTextInfo.top);
            xmlText["@width"] = Conversion.RoundDouble(lastTextInfo.width);
            xmlText["@height"] = Conversion.RoundDouble(lastTextInfo.height);
            // The original characters are written only when they differ from the displayed
            // content.
            if(lastTextInfo.fontChars != String.Empty && lastTextInfo.fontChars != lastTextInfo.content)
                xmlText["@font-characters"] = lastTextInfo.fontChars;
            
            // Output the font metrics
            xmlText["@font-face"] = lastTextInfo.face;
            // Empty style and colour stand for regular and opaque black, and those attributes are
            // left out.
            if(lastTextInfo.style != String.Empty)
                xmlText["@font-style"] = lastTextInfo.style;
            xmlText["@font-size"] = lastTextInfo.size;
            
            // Output the font brush
            if(lastTextInfo.color != String.Empty)
                xmlText["@color"] = lastTextInfo.color;
                
            // Clean the last character
            lastTextInfo = null;
        }

        /// <summary>
        /// Gives the point size at 72 dpi rounded to the nearest half point.
        /// </summary>
        private double GetEmSizeIn72(double emSizeIn96) {
            // Convert the emSize to 72 DPI (needed for the fonts...)
            double emSizeIn72 = Conversion.XpsMetrics2XmlMetricsDouble(emSizeIn96, 72);

            // Only the fractional part is rounded: above 0.25 and below 0.75 becomes .5, and 0.75
            // or more goes up to the next whole number. So 12.3 gives 12.5, 12.8 gives 13, and
            // 12.2 gives 12.
            double decimals = emSizeIn72 - (int)emSizeIn72;
            if(decimals > 0.25 && decimals < 0.75)
                decimals = 0.5;
            else if(decimals >= 0.75)
                decimals = 1.0;
            else
                decimals = 0.0;

            return (int)emSizeIn72 + decimals;
        }
    }
    
}
