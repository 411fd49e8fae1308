using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using Drawing2D = System.Drawing.Drawing2D;

using Valrania.XMLPrinter.Lib.Dom;

namespace Valrania.XMLPrinter.Lib {
	public class DocumentCtrl : System.Windows.Forms.UserControl {
		public event ElementClickEventHandler ElementClick;
		public event ElementClickEventHandler ElementDoubleClick;
		public event System.EventHandler PageChanged, ZoomChanged, JustifyChanged;

		public delegate string TranslateIDHandler(string id);
		public TranslateIDHandler      IDTranslator;

		protected Document         document;
		private   int              currentPage;
		private   double           zoom;
		private   bool             justify;
		private   Dictionary<string, Image>
		                           images;

		private   Point                      lastMousePos;
		private   bool                       mouseMoved;
		private   Button buttonScroll;

		private   int                        printingPage;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// How wide is the margin around the page display
		/// </summary>
		private static readonly int       PageMargin = 10;
		private static readonly double[]  defaultZoomSteps = new double[] { 0.1, 0.2, 0.25, 0.33, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 5 };

		public DocumentCtrl() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			
			this.document    = null;
			this.currentPage = 0;
			this.zoom        = 1.0;
			this.justify     = false;
			this.images      = new Dictionary<string, Image>();
			this.lastMousePos= Point.Empty;
			this.printingPage= 0;
		}

		/*****************
		 * DOCUMENT I/O
		 *****************/
		public void LoadDocument(Document doc) {
			// The check happens before the document is assigned, so a rejected document leaves the
			// current one in place.
			if(doc.PageCount == 0) {
				throw new Exception("XML contains no page elements");
			}
			this.document = doc;
			// Reset with the document, so a failing image below leaves no page index past its end.
			this.currentPage = 0;

			// check for image paths
			foreach(Document.Page p in doc) {
				foreach(Document.ImageElement img in p.ImageElements) {
					// Images are cached by Src, so a source used on several pages is loaded only
					// once.
					if(!images.ContainsKey(img.Src)) {
						images.Add(img.Src, Image.FromFile(ResolveImagePath(doc.BaseDirectory, img.Src)));
					}
				}
			}

			// CurrentPage is set only after the document is assigned, because its clamp depends on
			// PageCount.
			this.CurrentPage  = 0;
			this.HScroll      = 0;
			this.VScroll      = 0;
		}

		/// <summary>
		/// Resolves an image source relative to the document's base directory and makes sure
		/// the result lies within that directory.
		/// </summary>
		private static string ResolveImagePath(string baseDirectory, string src) {
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
			// The trailing separator stops the prefix check from matching a sibling directory
			// whose name starts with the same text.
			if(!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString())) {
				basePath += Path.DirectorySeparatorChar;
			}
			string fullPath = Path.GetFullPath(baseDirectory + src);
			// The comparison is case-insensitive to match Windows path semantics.
			if(!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) {
				throw new Exception("Image path lies outside the document directory: " + src);
			}
			return fullPath;
		}

		public void CloseDocument() {
			// close images
			foreach(Image i in images.Values) {
				// The cached images are disposed here, so any reference to them from outside
				// becomes invalid after closing.
				i.Dispose();
			}
			this.images.Clear();
			this.document = null;
			this.CurrentPage = 0;
		}
		#region Properties

		/// <summary>
		/// The 0-based index of the current document page
		/// </summary>
		public int CurrentPage {
			get { return this.currentPage; }
			set {
				// The page index is clamped to 0..PageCount-1. With no document, PageCount - 1 is
				// -1 and the result is 0.
				this.currentPage = Math.Max(0, Math.Min(this.PageCount-1, value));
				this.SetScroll();
				if(this.PageChanged != null)
					this.PageChanged(this, EventArgs.Empty);
			}
		}
		
		/// <summary>
		/// Gets the total number of pages in the document. Zero when no document is loaded.
		/// </summary>
		public int PageCount {
			get { return this.document == null ? 0 : this.document.PageCount; }
		}
		
		/// <summary>
		/// The zoom factor
		/// </summary>
		public double Zoom {
			get { return this.zoom; }
			set {
				this.zoom = value;
				// Read the relative positions before SetScroll, because SetScroll changes the
				// scroll Maximum. This keeps the same part of the page in view after the zoom
				// changes.
				double ratH = (double) this.HorizontalScroll.Value / (double) this.HorizontalScroll.Maximum;
				double ratV = (double) this.VerticalScroll.Value / (double) this.VerticalScroll.Maximum;
				this.SetScroll();
				// The saved ratio is applied to the new Maximum. Example: with Value 300 of 600,
				// the ratio is 0.5; a new Maximum of 1200 gives 600.
				this.HScroll =  (int)(ratH * this.HorizontalScroll.Maximum);
				this.VScroll =  (int)(ratV * this.VerticalScroll.Maximum);
				if(this.ZoomChanged != null)
					this.ZoomChanged(this, EventArgs.Empty);
			}
		}
		
		/// <summary>
		/// Gets the largest zoom factor where the whole page width is visible
		/// </summary>
		public double ZoomFitWidth {
			get { 
				// This requires a loaded document. The space reserved for the vertical scrollbar
				// keeps the fitted page from causing horizontal scrolling.
				return (double) (this.ClientSize.Width - 2*PageMargin - SystemInformation.VerticalScrollBarWidth)
					/ (double) (document[CurrentPage].Orientation == "portrait" ? document[CurrentPage].Width : document[CurrentPage].Height);
			}
		}
		
		/// <summary>
		/// Gets the largest zoom factor where the whole page is visible
		/// </summary>
		public double ZoomFitPage {
			get { 
				// The smaller of the height fit and the width fit, so both sides are visible.
				return Math.Min((double) (this.ClientSize.Height - 2*PageMargin - SystemInformation.HorizontalScrollBarHeight)
					/ (double) (document[CurrentPage].Orientation == "portrait" ? document[CurrentPage].Height : document[CurrentPage].Width), ZoomFitWidth);
			}
		}
		
		/// <summary>
		/// Gets a list of all zoom factors that should be easily accessible to humans, i.e., 
		/// all the default zoom factors for human consumption, plus the calculated ZoomFitWidth and
		/// ZoomFitPage
		/// </summary>
		public List<double> ZoomSteps {
			get { 
				List<double> ret = new List<double>();
				ret.AddRange(DocumentCtrl.defaultZoomSteps);
				// Without a document (Ctrl+wheel on an empty view) there is no page to fit.
				if(document != null) { ret.Add(ZoomFitWidth); ret.Add(ZoomFitPage); }
				ret.Sort();
				return ret;
			}
		}
		
		/// <summary>
		/// Indicates whether to justify text or not
		/// </summary>
		public bool Justify {
			get { return this.justify; }
			set {
				// Setting the same value again neither repaints nor raises JustifyChanged.
				if(this.justify == value)
					return;
				this.justify = value;
				this.Invalidate();
				if(this.JustifyChanged != null)
					this.JustifyChanged(this, EventArgs.Empty);
			}
		}
		// Horizontal scroll position, mimics behavior of HScrollBar.Value.
		// Gets/sets the corresponding value in HorizontalScrollBar by contract.
		private int HScroll {
			get { return this.HorizontalScroll.Value; }
			set { 
				// From MSDN:
				// "The scroll value might be less than the Minimum value (typically 0) if the
				// ScrollableControl.AutoScrollMinSize property
				// has been set.
				int v = Math.Max(this.HorizontalScroll.Minimum, Math.Min(this.HorizontalScroll.Visible ? this.HorizontalScroll.Maximum : 0, value));
	
				// Value must be set twice for the underlying ScrollBar object to update
				this.HorizontalScroll.Value = v;
				this.HorizontalScroll.Value = v;
			}
		}

		// Vertical scroll position, mimics behavior of VScrollBar.Value.
		// Gets/sets the corresponding value in VerticalScroll by contract.
		private int VScroll {
			get { return this.VerticalScroll.Value; }
			set { 
				// From MSDN:
				// "The scroll value might be less than the Minimum value (typically 0) if the
				// ScrollableControl.AutoScrollMinSize property
				// has been set.
				int v = Math.Max(this.VerticalScroll.Minimum, Math.Min(this.VerticalScroll.Visible ? this.VerticalScroll.Maximum : 0, value));
				// Value must be set twice for the underlying ScrollBar object to update
				this.VerticalScroll.Value = v;
				this.VerticalScroll.Value = v;
			}
		}
		#endregion
		
		#region Scale Helper Functions: Client location/scale to document location/scale

		/// <summary>
		/// Converts a coordinate relative to the Client area of this DocumentCtrl to
		/// a location relative to the currently displayed page.
		/// </summary>
		/// <param name="clientPoint">A location relative to this DocumentCtrl's Client area</param>
		public Point PointToDocument(Point clientPoint) {
			if(document == null) {
				return new Point(-1,-1);
			}
			Document.Page page   = document[currentPage];
			int          pageW   = page.Orientation == "portrait" ? page.Width : page.Height;
			int          pageH   = page.Orientation == "portrait" ? page.Height : page.Width;
			Point ret = new Point((int)((clientPoint.X - PageMargin + this.HorizontalScroll.Value) / this.zoom), 
				(int)((clientPoint.Y - PageMargin + this.VerticalScroll.Value) / this.zoom));
			// Points outside the page give (-1, -1), the same value returned when no document is
			// loaded.
			if(ret.X > pageW || ret.X < 0 || ret.Y > pageH || ret.Y < 0) {
				return new Point(-1, -1);
			}
			return ret;
		}
		
		/// <summary>
		/// Converts a rectangle relative to the Client area of this DocumentCtrl to
		/// a location relative to the currently displayed page.
		/// </summary>
		/// <param name="clientRect">A location relative to this DocumentCtrl's Client area</param>
		public Rectangle RectangleToDocument(Rectangle clientRect) {
			if(document == null) {
				return Rectangle.Empty;
			}
			Document.Page  page = document[currentPage];
			int           pageW = page.Orientation == "portrait" ? page.Width : page.Height;
			int           pageH = page.Orientation == "portrait" ? page.Height : page.Width;
			Rectangle ret = new Rectangle(
				(int)Math.Max((clientRect.X - PageMargin + this.HorizontalScroll.Value) / this.zoom, 0), 
				(int)Math.Max((clientRect.Y - PageMargin + this.VerticalScroll.Value) / this.zoom, 0), 
				(int)((clientRect.Width) / this.zoom), 
				(int)((clientRect.Height) / this.zoom));
			// The width and height are cut so the rectangle ends at the page edge. The origin has
			// already been clamped to zero above.
			if(ret.X + ret.Width > pageW) {
				ret.Width = pageW - ret.X;
			}
			if(ret.Y + ret.Height > pageH) {
				ret.Height = pageH - ret.Y;
			}
			return ret;
		}

		/// <summary>
		/// Gets the first element under the cursor
		/// </summary>
		/// <param name="point">In client coordinates</param>
		public Document.Element GetElementAtPoint(Point point) {
			Point docLocation = this.PointToDocument(point);
			return document.SelectElement(CurrentPage, docLocation.X, docLocation.Y);
		}
		
		#endregion
		#region Helper Functions

		/// <summary>
		/// Zooms IN to the previous (higher) toom factor, in a series of factors including ZoomFitWidth
		/// and ZoomFitPage, accessible by the User
		/// </summary>
		public void ZoomIn() {
			List<double> z = this.ZoomSteps;
			for(int i = 0; i < z.Count; i++) {
				// ZoomSteps is sorted in ascending order, so the first step above the current zoom
				// is the next larger one. At the largest step, nothing changes.
				if(z[i] > this.Zoom) {
					this.Zoom = z[i];
					break;
				}
			}
		}
		
		/// <summary>
		/// Zooms out to the next (lower) zoom factor, in a series of factors, including ZoomFitWidth
		/// and ZoomFitPage accessible by the User
		/// </summary>
		public void ZoomOut() {
			List<double> z = this.ZoomSteps;
			// This scans downward to find the largest step below the current zoom.
			for(int i = z.Count-1; i >= 0; i--) {
				if(z[i] < this.Zoom) {
					this.Zoom = z[i];
					break;
				}
			}
		}
		
		#endregion
		#region Private Helper/Drawing Functions

		private void SetScroll() {
			if(document == null) {
				buttonScroll.Location = Point.Empty;
			} else {
				Document.Page  page = document[currentPage];
				int           pageW = page.Orientation == "portrait" ? page.Width : page.Height;
				int           pageH = page.Orientation == "portrait" ? page.Height : page.Width;
				// The disabled, zero-size buttonScroll is placed at the bottom-right corner of the
				// zoomed page plus both margins. AutoScroll sizes the scroll range from child
				// control positions, so this location sets the scrollable extent. The current
				// scroll is subtracted because child locations are in scrolled client coordinates.
				// Example: a page 850 wide at zoom 0.5 gives 425 + 20 = 445, minus HScroll.
				buttonScroll.Location = new Point(
					(int) Math.Ceiling(pageW*this.zoom) + PageMargin*2 - this.HScroll, 
					(int) Math.Ceiling(pageH*this.zoom) + PageMargin*2 - this.VScroll);
			}
			this.Invalidate();
		}

		/// <summary>
		/// Adds the path specified within a clip element to the graphics context to use for clipping.
		/// This assumes the necessary transformations have already been made to the clipping coordinate system
		/// to map the path out of the clip element.
		/// </summary>
		private void SetClip(Graphics g, Document.ClipElement clip) {
			System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
			Point     beginning = new Point(-1, -1); // used for beginning of bezier curve calculation
			foreach(Document.PathLine line in clip.Segments) {
				if(line.Beginning) {
					path.StartFigure();
				}
				if(line.Curved) {
					// A run of 4 + 3n points forms chained cubic curves. The end point of each
					// curve is reused as the start point of the next one.
					if(line.Points.Length >= 4 && line.Points.Length % 3 == 1) {
						// semantics are that implied curves (curve to points > first)
						// may not really behave in the file i'm testing it with
						Point[] pts = new Point[4];
						int j = 0;
						foreach(Point p in line.Points) {
							pts[j] = p;
							if(j == 3) {
								j = 0;
								path.AddBezier(pts[0], pts[1], pts[2], pts[3]);
								pts[0] = pts[3];
								beginning = pts[3];
							}
							j++;
						}
					} else if(line.Points.Length >= 3 && line.Points.Length % 3 == 0 && beginning.X != -1 && beginning.Y != -1) {
						Point[] pts = new Point[4];
						pts[0] = beginning;
						int j = 1;
						foreach(Point p in line.Points) {
							pts[j] = p;
							if(j == 3) {
								j = 0;
								path.AddBezier(pts[0], pts[1], pts[2], pts[3]);
								pts[0] = pts[3];
								beginning = pts[3];
							}
							j++;
						}
					}
				} else {
					// The last point of a straight run becomes the start point for a following
					// curve run.
					path.AddLines(line.Points);
					if(line.Points.Length != 0)
						beginning = line.Points[line.Points.Length-1];
				}
			}
			g.SetClip(path);
		}

		/// <summary>
		/// Draws text for a given text element, fudging word/kerning spacing to meet alignment
		/// requirements
		/// </summary>
		private void DrawText(Graphics gr, Document.TextElement elem, Font font, Brush brush, RectangleF clipRect) {
			StringFormat format = StringFormat.GenericTypographic;

			// LineLimit is cleared and NoWrap is set so the whole string is drawn on one line,
			// starting at the element's origin.
			format.FormatFlags &= ~StringFormatFlags.LineLimit;
			format.FormatFlags |= StringFormatFlags.NoWrap;
			format.Trimming     = StringTrimming.None;
			// FontChars takes precedence over Content whenever it is not empty.
			string text = elem.FontChars == string.Empty ? elem.Content : elem.FontChars;

			if(elem.Angle != 0) {
				Drawing2D.GraphicsState state = gr.Save();
				gr.TranslateTransform(elem.Left + (float)elem.OffsetX, elem.Top + (float)elem.OffsetY);
				// RotateTransform turns clockwise for positive angles, so the angle is negated to
				// rotate counter-clockwise.
				gr.RotateTransform(-elem.Angle);
				gr.DrawString(text, font, brush, PointF.Empty, format);
				gr.Restore(state);
			} else {
				if(!this.justify) { // don't justifiy
					gr.DrawString(text, font, brush, new PointF(clipRect.X, clipRect.Y), format);
				} else { // apply spacings to justify text. granted, we really do a pretty crappy job of
					// identifying applicable opportunities for more or less space
				SizeF               strSz = gr.MeasureString(text, font, 0, format);
					float               w     = strSz.Width;
					if(clipRect.Width < w) { // try going real tight
										float x = 0;
										// A negative per-character adjustment spreads the overflow
										// evenly across all characters. Example: a 100-wide box,
										// text 120 wide and 10 characters gives -2 after each
										// character.
										float v = (clipRect.Width - w)/text.Length;
					SizeF               spacedSize = gr.MeasureString("A A", font, 0, format);
					// The advance of a space is taken as the width difference between "A A" and
					// "AA". The typographic format would not give a usable width for a lone space.
					float               spaceWidth = spacedSize.Width - gr.MeasureString("AA", font, 0, format).Width;
					foreach(char ch in text) {
						string          s = ch.ToString();
							gr.DrawString(s, font, brush, new PointF(clipRect.X+x, clipRect.Y), format);
							x += (ch == ' ' ? spaceWidth : gr.MeasureString(s, font, 0, format).Width) + v;
						}
					} else { // apply space equally
										// This counts runs of consecutive spaces, not single
										// spaces. This matches the Split below, which drops empty
										// entries, so each run becomes one gap.
										bool inSpace = false;
										int numSpaces = 0;
						foreach(char ch in text) {
							if(ch != ' ') {
								inSpace = false;
							} else if (!inSpace) {
								inSpace = true;
								numSpaces++;
							}
						}
										float x = 0;
										// The slack left after the words without spaces is shared
										// between the gaps. Example: a 200-wide box, 170 of glyphs
										// and 3 gaps gives 10 per gap. Text with no spaces makes
										// numSpaces zero.
										float v = (clipRect.Width - gr.MeasureString(text.Replace(" ", string.Empty), font, 0, format).Width)/numSpaces;
						foreach(string s in text.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries)) {
							gr.DrawString(s, font, brush, new PointF(clipRect.X+x, clipRect.Y), format);
							x += gr.MeasureString(s, font, 0, format).Width + v;
						}
					}
				}
			}
		}

		#endregion
		#region Event Handlers

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);

			e.Graphics.FillRectangle(new SolidBrush(Color.LightGray), e.ClipRectangle);

			if(document == null) {
				return;
			}

			Document.Page page = document[currentPage];
			Graphics g = e.Graphics;
			g.PageUnit    = GraphicsUnit.Pixel;
			// The ID label font converts 6 points to pixels at the document DPI. Example: at 300
			// DPI, 6 * 300 / 72 = 25 pixels.
			Font IDFont = new Font(new FontFamily("Arial"), 6.0f*document.DPI/72, FontStyle.Regular, GraphicsUnit.Pixel);
			System.Drawing.Drawing2D.GraphicsPath selPath = new System.Drawing.Drawing2D.GraphicsPath();
			System.Drawing.Drawing2D.GraphicsPath idArea  = new System.Drawing.Drawing2D.GraphicsPath();
			Dictionary<RectangleF, string> rects = new Dictionary<RectangleF, string>();
			g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
			g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			// From here on, every coordinate is in page units and scaled to screen pixels by zoom
			// (a transform: Mono's libgdiplus ignores PageScale in pixel units).
			g.ScaleTransform((float) zoom, (float) zoom);
			// create Zoom and scroll transformations
			g.TranslateTransform((PageMargin - HScroll) / (float) zoom, (PageMargin - VScroll) / (float) zoom);

			// draw backing
			int w = page.Orientation == "portrait" ? page.Width : page.Height;
			int h = page.Orientation == "portrait" ? page.Height : page.Width;
			Rectangle pageRect = new Rectangle(0, 0, w, h);
			g.FillRectangle(Brushes.White, pageRect);
			g.DrawRectangle(Pens.Black, pageRect);

			// The clip is inset by one unit so that element drawing cannot paint over the black
			// page border drawn just above.
			g.SetClip(new Rectangle(1, 1, w - 2, h - 2));
			foreach(Document.Element elem in page.AllChilds) {
				// add elements to ID logic
				if(elem.ID != string.Empty && elem.ID != null) {
					string id = IDTranslator == null ? elem.ID : IDTranslator(elem.ID);
					if(!string.IsNullOrEmpty(elem.Group) && elem.Group != "0") {
						id += " (" + elem.Group + ")";
					}
					SizeF size = g.MeasureString(id, IDFont);
					RectangleF labelRect = new RectangleF(elem.Left + elem.Width-size.Width-1, elem.Top - size.Height, size.Width, size.Height);
					rects.Add(labelRect, id);
					idArea.AddRectangle(new Rectangle(elem.Left+1, elem.Top+1, elem.Width-2, elem.Height-2));
				}
				// highlight if needed
				if(elem.Selected) {
					selPath.AddRectangle(new Rectangle(elem.Left, elem.Top, elem.Width, elem.Height));
				}
				if(elem is Document.TextElement) {
					// am text
					Document.TextElement txt = (Document.TextElement) elem;
					// Colors are packed as 0xAARRGGBB, so the highest byte is alpha. This matches
					// the argument order of Color.FromArgb.
					int      alpha = (int) ((txt.Color >> 24) & 0xFF);
					int      red   = (int) ((txt.Color >> 16) & 0xFF);
					int      green = (int) ((txt.Color >>  8) & 0xFF);
					int      blue  = (int) ((txt.Color >>  0) & 0xFF);
					RectangleF area = new RectangleF(txt.Left, txt.Top, txt.Width, txt.Height);
					this.DrawText(
						g,
						txt, 
						new Font(txt.Family, (float) (txt.FontSize * document.DPI / 72), txt.Style, GraphicsUnit.Pixel), 
						new SolidBrush(Color.FromArgb(alpha, red, green, blue)),
						area);
				} else if (elem is Document.PathElement) {
					// path is here!
					Document.PathElement pel = (Document.PathElement) elem;
					System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath(pel.FillMode);
					Point     beginning = new Point(-1, -1); // used for beginning of bezier curve calculation
					foreach(Document.PathLine line in pel.Segments) {
						if(line.Curved) {
							// Curve runs of 3n points are prefixed with the end point of the
							// previous segment as the start of each curve.
							if(line.Points.Length % 3 == 0) {
								// semantics are that Bezier isn't left open I.E. we must make our own first control
								// point by mirroring the current point
								for(int x = 0; x < line.Points.Length / 3; x++) {
									path.AddBeziers(new Point[] { beginning, 
										line.Points[x * 3], 
										line.Points[x * 3 + 1], 
										line.Points[x * 3 + 2] });
									beginning = line.Points[x * 3 + 2];
								}
							} else if (line.Points.Length >= 4 && line.Points.Length % 3 == 1) {
								path.AddBeziers(line.Points);
							}
						} else {
							if(line.Beginning) {
								path.StartFigure();
							}
							// At the start of a new figure, a line is drawn from the previous end
							// point to the first point of this run.
							if (line.Beginning && beginning.X != -1 && beginning.Y != -1 && line.Points.Length != 0) {
								path.AddLine(beginning, line.Points[0]);
							}
							path.AddLines(line.Points);
						}
						// Tracks the last point so the next segment can continue from it. Empty
						// runs leave the tracked point unchanged.
						if(line.Points.Length != 0) 
							beginning = new Point(line.Points[line.Points.Length-1].X, line.Points[line.Points.Length-1].Y);
					}
					// start clipping
					Drawing2D.GraphicsState state = null;
					if(pel.Clip != null) {
						state = g.Save();
						this.SetClip(g, pel.Clip);
					}
					if(pel.IsFilled) { // fill
						int alpha = (int) ((pel.FillColor >> 24) & 0xFF);
						int red = (int) ((pel.FillColor >> 16) & 0xFF);
						int green = (int) ((pel.FillColor >>  8) & 0xFF);
						int blue = (int) ((pel.FillColor >>  0) & 0xFF);
						g.FillPath(new SolidBrush(Color.FromArgb(alpha, red, green, blue)), path);
					}
					if(pel.IsStroked) { // stroke
						int alpha = (int) ((pel.StrokeColor >> 24) & 0xFF);
						int red = (int) ((pel.StrokeColor >> 16) & 0xFF);
						int green = (int) ((pel.StrokeColor >>  8) & 0xFF);
						int blue = (int) ((pel.StrokeColor >>  0) & 0xFF);
						// Line width is given in points and converted to pixels at the document
						// DPI. The round caps and joins affect only on-screen drawing.
						Pen pen = new Pen(Color.FromArgb(alpha, red, green, blue), (float) (pel.LineWidth)*document.DPI/72);
						pen.SetLineCap(Drawing2D.LineCap.Round, Drawing2D.LineCap.Round, Drawing2D.DashCap.Round);
						pen.LineJoin = Drawing2D.LineJoin.Round;
						g.DrawPath(pen, path);
					}
					// end clipping
					if(pel.Clip != null && state != null) {
						g.Restore(state);
					}

					path.Dispose();
				} else if (elem is Document.ImageElement) {
					// image is here!
					Document.ImageElement pel = (Document.ImageElement) elem;
					// start clipping
					Drawing2D.GraphicsState state = null;
					if(pel.Clip != null) {
						state = g.Save();
						this.SetClip(g, pel.Clip);
					}
					try {
						Image img = images[pel.Src];
						// The source rectangle is shifted by half a pixel so that GDI+ samples
						// pixel centers and the image edges are not blurred by half a pixel.
						RectangleF rSrc = new RectangleF(-0.5f, -0.5f, img.Width, img.Height);
						RectangleF rDest = new Rectangle(pel.Left, pel.Top, pel.Width, pel.Height);
						g.DrawImage(img, rDest, rSrc, GraphicsUnit.Pixel);

					} catch(Exception) {
					
					}
					// end clipping
					if(pel.Clip != null && state != null) {
						g.Restore(state);
					}
				}
			}
			// The ID outlines, selection frames and labels are drawn after all elements so they
			// stay on top.
			g.DrawPath(Pens.Purple, idArea);
			g.DrawPath(Pens.Black, selPath);
			idArea.Dispose();
			selPath.Dispose();
			Brush idBack = new SolidBrush(Color.FromArgb(127, Color.Gold));
			foreach(KeyValuePair<RectangleF, string> kvp in rects) {
				g.FillRectangle(idBack, kvp.Key);
				g.DrawString(kvp.Value, IDFont, Brushes.Black, kvp.Key);
			}
		}

		/// <summary>
		/// Arrow keys are claimed as input keys so they reach OnKeyDown instead of moving focus.
		/// </summary>
		protected override bool IsInputKey(Keys keyData) {
			switch(keyData) {
				case Keys.Up:
				case Keys.Down:
				case Keys.Left:
				case Keys.Right:
					return true;
				default:
					break;
			}
			return base.IsInputKey (keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			// scroll when pressing arrow keys
			if (e.KeyCode == Keys.Up) {
				this.VScroll -= this.VerticalScroll.SmallChange;
			} else if (e.KeyCode == Keys.Down) {
				this.VScroll += this.VerticalScroll.SmallChange;
			} else if (e.KeyCode == Keys.Left) {
				this.HScroll -= this.HorizontalScroll.SmallChange;
			} else if (e.KeyCode == Keys.Right) {
				this.HScroll += this.HorizontalScroll.SmallChange;
			} else if (!e.Control && e.KeyCode == Keys.Home) {
				this.VScroll = this.VerticalScroll.Minimum;
			} else if (!e.Control && e.KeyCode == Keys.End) {
				this.VScroll = this.VerticalScroll.Maximum;
			} else if (!e.Control && e.KeyCode == Keys.PageUp) {
				this.VScroll -= this.VerticalScroll.LargeChange;
			} else if (!e.Control && e.KeyCode == Keys.PageDown) {
				this.VScroll += this.VerticalScroll.LargeChange;
			} else if (e.Control && e.KeyCode == Keys.Add) { // zoom in
				this.ZoomIn();
			} else if (e.Control && e.KeyCode == Keys.Subtract) { // zoom out
				this.ZoomOut();
			} else if (e.Control && e.KeyCode == Keys.PageUp) { // previous page
				this.CurrentPage -= 1;
				// After a page change, the view starts at the top of the new page.
				this.VScroll = this.VerticalScroll.Minimum;
			} else if (e.Control && e.KeyCode == Keys.PageDown) { // next page
				this.CurrentPage += 1;
				this.VScroll = this.VerticalScroll.Minimum;
			} else if (e.Control && e.KeyCode == Keys.T) {
				// toggle text flag
				this.Justify = !this.Justify;
			} else {
				base.OnKeyDown (e);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown (e);
			if(document == null) {
				return;
			}
			this.lastMousePos = e.Location;
			this.mouseMoved   = false;
		}
		
		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove (e);
			if(document == null || lastMousePos == Point.Empty) {
				return;
			}
			if(!mouseMoved) { // don't mouse track until dragged a little bit
				// A press only becomes a drag after moving at least 5 pixels on either axis.
				// Smaller movement still counts as a click on release.
				if(Math.Abs(e.X - lastMousePos.X) < 5 && Math.Abs(e.Y - lastMousePos.Y) < 5) {
					return;
				}
				mouseMoved = true;
				this.Cursor = Cursors.Hand;
			}
			if(mouseMoved) { // we're dragging
				// The scroll moves opposite to the mouse, so the page follows the cursor.
				this.HScroll += lastMousePos.X - e.X;
				this.VScroll += lastMousePos.Y - e.Y;
			}
			lastMousePos = e.Location;
		}
		
		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp (e);
			if(document == null || lastMousePos == Point.Empty) {
				return;
			}
			if(mouseMoved) {
				this.Cursor = Cursors.Default;
			} else {
				// A click event is raised only when no drag happened. The element passed can be
				// null.
				this.OnElementClick(this, e, this.GetElementAtPoint(e.Location));
			}
			// An empty lastMousePos marks that no press is being tracked.
			lastMousePos = Point.Empty;
			mouseMoved   = false;
		}
		
		protected override void OnMouseDoubleClick(MouseEventArgs e) {
			base.OnMouseDoubleClick (e);
			if(document == null) {
				return;
			}
			this.OnElementDoubleClick(this, e, this.GetElementAtPoint(e.Location));
		}
		
		protected override void OnMouseWheel(MouseEventArgs e) {
			// Only Control on its own switches the wheel to zoom. Other modifier combinations
			// scroll.
			if(Control.ModifierKeys == Keys.Control) { // zoom?
				if(e.Delta > 0) { // up, zoom in
					this.ZoomIn();
				} else if (e.Delta < 0) { // down, zoom out
					this.ZoomOut();
				}
			} else { // scroll
				base.OnMouseWheel (e);
			}
		}
		
		protected override void OnResize(EventArgs e) {
			base.OnResize (e);
		}
		#endregion
		#region Event Handler Translators

		protected virtual void OnElementClick(object sender, MouseEventArgs e, Document.Element element) {
			if(this.ElementClick != null) this.ElementClick(sender, e, element);
		}

		protected virtual void OnElementDoubleClick(object sender, MouseEventArgs e, Document.Element element) {
			if(this.ElementDoubleClick != null) this.ElementDoubleClick(sender, e, element);
		}

		#endregion

		/// <summary>
		/// Called when a page needs to be printed. The print controller is responsible for calling this event handler
		/// for every page that is to be printed
		/// </summary>
		public void OnPrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e) {
			if(document == null || document.PageCount == 0) {
				// With nothing to print, the job is cancelled and no further pages are requested.
				e.Cancel = true;
				e.HasMorePages = false;
				return;
			}
			Graphics g = e.Graphics;
			Document.Page page = document[printingPage];
			// Page coordinates are treated as 300 DPI on paper: points scaled to 1/300 inch, and fonts
			// in points, which the scale shrinks alike (Mono's libgdiplus places printed text in points
			// whatever the page unit, so GraphicsUnit.Document put it off the page). Mono hands every
			// page the same Graphics, so the scale is set, not added.
			g.PageUnit    = System.Drawing.GraphicsUnit.Point;
			g.Transform   = new System.Drawing.Drawing2D.Matrix(72f / 300, 0, 0, 72f / 300, 0, 0);
			g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.AssumeLinear;
			g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

			// A landscape page swaps width and height, as on screen.
			g.SetClip(new Rectangle(0, 0, page.Orientation == "portrait" ? page.Width : page.Height, page.Orientation == "portrait" ? page.Height : page.Width));
			foreach(Document.Element elem in page.AllChilds) {
				if(elem is Document.TextElement) {
					// am text
					Document.TextElement txt = (Document.TextElement) elem;
					int      alpha = (int) ((txt.Color >> 24) & 0xFF);
					int      red   = (int) ((txt.Color >> 16) & 0xFF);
					int      green = (int) ((txt.Color >>  8) & 0xFF);
					int      blue  = (int) ((txt.Color >>  0) & 0xFF);
					RectangleF area = new RectangleF(txt.Left, txt.Top, txt.Width, txt.Height);
					StringFormat format = StringFormat.GenericTypographic;
					// NoClip is cleared as well, so printed text is cut to its element rectangle.
					format.FormatFlags &= ~StringFormatFlags.LineLimit & ~StringFormatFlags.NoClip;
					format.FormatFlags |= StringFormatFlags.NoWrap;
					format.Trimming     = StringTrimming.None;
					string text = txt.FontChars == string.Empty ? txt.Content : txt.FontChars;

					if(txt.Angle == 0) {
						g.DrawString(text, 
							new Font(txt.Family, (float) (txt.FontSize * document.DPI / 72), 
							txt.Style, System.Drawing.GraphicsUnit.Point), 
							new SolidBrush(Color.FromArgb(alpha, red, green, blue)),
							area,
							format);
					} else {
						System.Drawing.Drawing2D.GraphicsState state = g.Save();
						g.TranslateTransform(txt.Left + (float)txt.OffsetX, txt.Top + (float)txt.OffsetY);
						g.RotateTransform(-txt.Angle);
						g.DrawString(text, 
							new Font(txt.Family, (float) (txt.FontSize * document.DPI / 72), 
							txt.Style, System.Drawing.GraphicsUnit.Point), 
							new SolidBrush(Color.FromArgb(alpha, red, green, blue)),
							new RectangleF(PointF.Empty, area.Size),
							format);
						g.Restore(state);

					}
				} else if (elem is Document.PathElement) {
					// path is here!
					Document.PathElement pel = (Document.PathElement) elem;
					System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
					Point     beginning = new Point(-1, -1); // used for beginning of bezier curve calculation
					foreach(Document.PathLine line in pel.Segments) {
						if(line.Beginning) {
							path.StartFigure();
						}
						if(line.Curved) {
							// Curve runs of 3n points start at the end point of the previous
							// segment, as on screen.
							Point[] points = line.Points;
							if(points.Length % 3 == 0) {
								points = new Point[line.Points.Length + 1];
								points[0] = beginning;
								line.Points.CopyTo(points, 1);
							}
							path.AddBeziers(points);
						} else {
							path.AddLines(line.Points);
						}
						if(line.Points.Length != 0)
							beginning = line.Points[line.Points.Length-1];
					}
					// start clipping
					Drawing2D.GraphicsState state = null;
					if(pel.Clip != null) {
						state = g.Save();
						this.SetClip(g, pel.Clip);
					}
					if(pel.IsFilled) { // fill
						int alpha = (int) ((pel.FillColor >> 24) & 0xFF);
						int red = (int) ((pel.FillColor >> 16) & 0xFF);
						int green = (int) ((pel.FillColor >>  8) & 0xFF);
						int blue = (int) ((pel.FillColor >>  0) & 0xFF);
						g.FillPath(new SolidBrush(Color.FromArgb(alpha, red, green, blue)), path);
					}
					if(pel.IsStroked) { // stroke
						int alpha = (int) ((pel.StrokeColor >> 24) & 0xFF);
						int red = (int) ((pel.StrokeColor >> 16) & 0xFF);
						int green = (int) ((pel.StrokeColor >>  8) & 0xFF);
						int blue = (int) ((pel.StrokeColor >>  0) & 0xFF);
						// The printed stroke width is used as given, without DPI scaling.
						Pen pen = new Pen(Color.FromArgb(alpha, red, green, blue), (float) (pel.LineWidth));
						g.DrawPath(pen, path);
					}
					// end clipping
					if(pel.Clip != null && state != null) {
						g.Restore(state);
					}
				} else if (elem is Document.ImageElement) {
					// image is here!
					Document.ImageElement pel = (Document.ImageElement) elem;
					// start clipping
					Drawing2D.GraphicsState state = null;
					if(pel.Clip != null) {
						state = g.Save();
						this.SetClip(g, pel.Clip);
					}
					Image img = images[pel.Src];
					RectangleF rSrc = new RectangleF(-0.5f, -0.5f, img.Width, img.Height);
					RectangleF rDest = new Rectangle(pel.Left, pel.Top, pel.Width, pel.Height);
					g.DrawImage(img, rDest, rSrc, GraphicsUnit.Pixel);
					// end clipping
					if(pel.Clip != null && state != null) {
						g.Restore(state);
					}
				}
			}
			// printingPage carries the position across calls. It is reset to 0 after the last page
			// so the next print job starts at the first page.
			if(printingPage+1 < document.PageCount) {
				printingPage++;
				e.HasMorePages = true;
			} else {
				printingPage      = 0;
				e.HasMorePages    = false;
			}
		}
		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if(disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.buttonScroll = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// buttonScroll
			// 
			this.buttonScroll.Enabled = false;
			this.buttonScroll.Location = new System.Drawing.Point(0, 0);
			this.buttonScroll.Margin = new System.Windows.Forms.Padding(0);
			this.buttonScroll.Name = "buttonScroll";
			this.buttonScroll.Size = new System.Drawing.Size(0, 0);
			this.buttonScroll.TabIndex = 3;
			this.buttonScroll.TabStop = false;
			this.buttonScroll.UseVisualStyleBackColor = true;
			// 
			// DocumentCtrl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.Controls.Add(this.buttonScroll);
			this.DoubleBuffered = true;
			this.Name = "DocumentCtrl";
			this.Size = new System.Drawing.Size(328, 300);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
