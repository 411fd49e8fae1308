using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using Valrania.XMLPrinter.Lib.Dom;

namespace Valrania.XMLPrinter.Lib.Utils {
	/// <summary>
	/// Writes a printjob as PDF, one PDF page a document page, drawn as DocumentCtrl draws it.
	/// Coordinates stay in document pixels: the page is scaled by 72 / DPI.
	/// </summary>
	public class XmlToPdfConverter {
		public static void Convert(Document doc, string outputFile) {
			double scale = 72.0 / doc.DPI;
			using(PdfDocument pdf = new PdfDocument()) {
				foreach(Document.Page page in doc) {
					PdfPage pdfPage = pdf.AddPage();
					// As in DocumentCtrl, any orientation but "portrait" swaps width and height.
					pdfPage.Width = (page.Orientation == "portrait" ? page.Width : page.Height) * scale;
					pdfPage.Height = (page.Orientation == "portrait" ? page.Height : page.Width) * scale;
					using(XGraphics g = XGraphics.FromPdfPage(pdfPage)) {
						g.ScaleTransform(scale);
						foreach(Document.Element elem in page.AllChilds)
							Draw(g, doc, elem);
					}
				}
				pdf.Save(outputFile);
			}
		}

		private static void Draw(XGraphics g, Document doc, Document.Element elem) {
			if(elem is Document.TextElement) {
				Document.TextElement txt = (Document.TextElement)elem;
				// The text itself, not font-characters: those index the glyphs of a private
				// .ttf, which the PDF does not embed.
				XFont font = new XFont(txt.Family.Name, txt.FontSize * doc.DPI / 72, (XFontStyle)txt.Style);
				XBrush brush = new XSolidBrush(XColor.FromArgb((int)txt.Color));
				XGraphicsState state = g.Save();
				g.TranslateTransform(txt.Left + txt.OffsetX, txt.Top + txt.OffsetY);
				g.RotateTransform(-txt.Angle);
				g.DrawString(txt.Content, font, brush, 0, 0, XStringFormats.TopLeft);
				g.Restore(state);
			} else if(elem is Document.PathElement) {
				Document.PathElement pel = (Document.PathElement)elem;
				XGraphicsState state = Clip(g, pel.Clip);
				XGraphicsPath path = MakePath(pel.Segments, false);
				path.FillMode = pel.FillMode == FillMode.Winding ? XFillMode.Winding : XFillMode.Alternate;
				XPen pen = null;
				if(pel.IsStroked) {
					// Line width is in points, so it is converted to document pixels.
					pen = new XPen(XColor.FromArgb((int)pel.StrokeColor), pel.LineWidth * doc.DPI / 72);
					pen.LineCap = XLineCap.Round;
					pen.LineJoin = XLineJoin.Round;
				}
				if(pen != null || pel.IsFilled)
					g.DrawPath(pen, pel.IsFilled ? new XSolidBrush(XColor.FromArgb((int)pel.FillColor)) : null, path);
				g.Restore(state);
			} else if(elem is Document.ImageElement) {
				Document.ImageElement img = (Document.ImageElement)elem;
				// Only images inside the document's folder are drawn.
				string imagePath = Document.ResolvePathInDirectory(doc.BaseDirectory, img.Src);
				if(imagePath == null)
					return;
				XGraphicsState state = Clip(g, img.Clip);
				using(XImage image = XImage.FromFile(imagePath))
					g.DrawImage(image, img.Left, img.Top, img.Width, img.Height);
				g.Restore(state);
			}
		}

		private static XGraphicsState Clip(XGraphics g, Document.ClipElement clip) {
			XGraphicsState state = g.Save();
			if(clip != null)
				g.IntersectClip(MakePath(clip.Segments, true));
			return(state);
		}

		/// <summary>
		/// Follows DocumentCtrl: a curve of 3n points starts at the end of the previous segment,
		/// one of 3n + 1 points is a chain of Beziers. A path joins a "beginning" line to the
		/// previous end; a clip starts a new figure there, for curves too.
		/// </summary>
		private static XGraphicsPath MakePath(IEnumerable<Document.PathLine> lines, bool clip) {
			XGraphicsPath path = new XGraphicsPath();
			XPoint beginning = new XPoint(-1, -1);
			foreach(Document.PathLine line in lines) {
				XPoint[] p = Array.ConvertAll(line.Points, pt => new XPoint(pt.X, pt.Y));
				bool started = beginning.X != -1 && beginning.Y != -1;
				if(line.Beginning && (clip || !line.Curved))
					path.StartFigure();
				if(line.Curved) {
					if(p.Length % 3 == 0 && (started || !clip))
						for(int i = 0; i < p.Length; i += 3) {
							path.AddBezier(beginning, p[i], p[i + 1], p[i + 2]);
							beginning = p[i + 2];
						}
					else if(p.Length >= 4 && p.Length % 3 == 1)
						path.AddBeziers(p);
				} else {
					if(!clip && line.Beginning && started && p.Length != 0)
						path.AddLine(beginning, p[0]);
					path.AddLines(p);
				}
				if(p.Length != 0)
					beginning = p[p.Length - 1];
			}
			return(path);
		}
	}
}
