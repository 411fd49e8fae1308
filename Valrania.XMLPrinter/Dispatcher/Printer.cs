/*
 * Prints a saved document to a named printer in one of two ways: an XPS file is queued directly on
 * a local print queue, and an XML document is drawn page by page through GDI+. The XML path is
 * two-step: PrintXml stores the file name in a field and starts a PrintDocument, whose PrintPage
 * handler reopens the document and draws each text and image element of its first page. Every
 * position is converted to 1/300-inch units before drawing.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Printing;
using System.Collections.Generic;
using Valrania.XMLPrinter.Lib.Dom;
using Valrania.XMLPrinter.Lib.Custom;
using Valrania.XMLPrinter.Utils;

namespace Valrania.XMLPrinter.Dispatcher
	{
	class Printer
		{
		#region public methods

		// For this, LocalPrintServer.FileTypePromotionEnabled SHOULD BE TRUE
		internal static void PrintXps(string printerName, string fileName)
			{
			try
				{
				LocalPrintServer localPrintServer = new LocalPrintServer();
				PrintQueueCollection printQueueCollection = localPrintServer.GetPrintQueues();
				foreach (PrintQueue printQueue in printQueueCollection)
					{
					if (printQueue.FullName == printerName)
						{
						printQueue.AddJob(fileName, fileName, false);
						break;
						}
					}
				}
			catch (System.Exception e)
				{
				// Errors are logged under the "reprint" category rather than rethrown, so the
				// caller never sees a failure.
				DB.Singleton.Log(DB.LOG_ERROR, "reprint", e.ToString());
				}
			}

		internal void PrintXml(string printerName, string fileName)
			{
			// Kept in a field because the PrintPage handler has no other way to learn which file
			// to open.
			this.fileName=fileName;
			using (PrintDocument printDocument=new PrintDocument())
				{
				printDocument.PrinterSettings.PrinterName=printerName;
				printDocument.PrintPage+=PrintXmlPage;
				printDocument.Print();
				}
			}

		#endregion

		#region private methods

		/// <summary>
		/// Sets no HasMorePages, so each print run produces a single page, built from element 0 of
		/// the document.
		/// </summary>
		private void PrintXmlPage(object sender, PrintPageEventArgs e)
			{
			Graphics gr = e.Graphics;
			// Positions are in 1/300 inch, scaled by 300/DPI: points scaled to 1/300 inch, fonts in points
			// (Mono's libgdiplus places printed text in points whatever the page unit), as DocumentCtrl prints.
			gr.PageUnit=GraphicsUnit.Point;

			Document doc = Plugin.Current.OpenDocument(fileName);
			Document.Page page=doc[0];

			Dictionary<RectangleF, string> triggers = new Dictionary<RectangleF, string>();

			gr.PageScale=1;
			// Maps 1/300-inch units to points. For example, at DPI 96 an element Left of 96
			// becomes 96*300/96 = 300 units, and 300*72/300 = 72 points, which is one inch.
			gr.Transform=new System.Drawing.Drawing2D.Matrix(72f/300f, 0, 0, 72f/300f, 0, 0);
			int width=(page.Orientation=="portrait") ? page.Width : page.Height;
			int height=(page.Orientation=="portrait") ? page.Height : page.Width;
			Rectangle destRect=new Rectangle(0, 0, width, height);

			foreach (Document.Element elem in page.AllChilds)
				{
				if (elem is Document.TextElement)
					{
					Document.TextElement textElement=(Document.TextElement)elem;
					// Unpacks a 32-bit ARGB value. For example, 0xFF102030 gives a=255, r=16,
					// g=32, b=48.
					int a=(int)((textElement.Color>>24)&0xff);
					int r=(int)((textElement.Color>>16)&0xff);
					int g=(int)((textElement.Color>>8)&0xff);
					int b=(int)((textElement.Color>>0)&0xff);

					RectangleF destRectf=new RectangleF(textElement.Left * (300f / doc.DPI), textElement.Top * (300f / doc.DPI), textElement.Width * (300f / doc.DPI), textElement.Height * (300f / doc.DPI));
					// The DPI cancels out, so the size is FontSize*300/72. A 12-point font becomes
					// 50 units, and the transform turns that back into 12 points.
					using (Font font=new Font(textElement.Family, (float)(textElement.FontSize * doc.DPI / 72.0) * (300f / doc.DPI), textElement.Style, System.Drawing.GraphicsUnit.Point))
					using (SolidBrush brush=new SolidBrush(Color.FromArgb(a, r, g, b)))
						DrawText(gr, textElement, font, brush, destRectf);
					}
				else if (elem is Document.ImageElement)
					{
					Document.ImageElement imageElement=(Document.ImageElement)elem;
					try
						{
						// Ignores the element's own source and derives the image path from the XML
						// name: "doc.xml" becomes "doc_image.jpg".
						using (Image image = Image.FromFile(fileName.Replace(".xml", "_image.jpg")))
							{
							// The half-pixel shift makes sampling start at the first pixel's
							// centre.
							RectangleF src=new RectangleF(-0.5f, -0.5f, image.Width, image.Height);
							RectangleF dst=new RectangleF(imageElement.Left * (300f / doc.DPI), imageElement.Top * (300f / doc.DPI), imageElement.Width * (300f / doc.DPI), imageElement.Height * (300f / doc.DPI));
							gr.DrawImage(image, dst , src, System.Drawing.GraphicsUnit.Pixel);
							}
						}
					catch (System.Exception) {}
					}
				}
			}

		/// <summary>
		/// Only the rectangle's origin is used. Text is neither clipped nor wrapped to it.
		/// </summary>
		private static void DrawText(Graphics gr, Document.TextElement elem, Font font, Brush brush, RectangleF clipRect)
		{
		StringFormat sf = StringFormat.GenericTypographic;
		// Removing LineLimit and adding NoWrap keeps every line on a single baseline, even when
		// part of it falls outside the layout.
		sf.FormatFlags &= ~StringFormatFlags.LineLimit;
		sf.FormatFlags |= StringFormatFlags.NoWrap;
		sf.Trimming = StringTrimming.None;

		bool boxDrawing = elem.FontChars==string.Empty;

		string text = elem.Content;

		if (elem.Angle!=0)
			{
			// The graphics state is saved and then restored so that the translation and rotation
			// do not carry over to later elements.
			System.Drawing.Drawing2D.GraphicsState gs=gr.Save();
			gr.TranslateTransform(elem.Left+(float)elem.OffsetX, elem.Top+(float)elem.OffsetY);
			// The angle is negated because GDI+ rotates clockwise with y pointing down, so
			// positive angles turn the text counter-clockwise on the page.
			gr.RotateTransform(-elem.Angle);
			gr.DrawString(text, font, brush, PointF.Empty, sf);
			gr.Restore(gs);
			}
		else
			{
			gr.DrawString(text, font, brush, new PointF(clipRect.X, clipRect.Y), sf);
			}
		}

		#endregion

		private string fileName;
		}
	}
