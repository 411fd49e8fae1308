using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using Valrania.XMLPrinter.Dispatcher;
using Valrania.XMLPrinter.OCR;
using Xunit;

namespace Tests
{
	public class ScannerTests
	{
		/// <summary>
		/// Returns the text of every run in document order, across all pages.
		/// </summary>
		static string[] Texts(string file)
		{
			XmlDocument d = new XmlDocument();
			d.Load(file);
			return d.SelectNodes("printjob/page/text").Cast<XmlElement>().Select(t => t.InnerText).ToArray();
		}

		// The stand-in scanner "scans" XMLPRINTER_SCANNER_PAGE, which Xmlprn.Start sets to scanner-page.png.
		[Fact]
		public void ScanWritesTheWordsOfThePage()
		{
			// 1800 by 300 px at 300 DPI gives a page 6 by 1 inches.
			using (Bitmap b = new Bitmap(1800, 300))
			{
				b.SetResolution(300, 300);
				using (Graphics g = Graphics.FromImage(b))
				{
					g.Clear(Color.White);
					g.DrawString("Hello printed world", new Font("DejaVu Sans", 24), Brushes.Black, 50, 80);
				}
				b.Save(Path.Combine(Xmlprn.Dir, "scanner-page.png"), ImageFormat.Png);
			}
			string scans = Path.Combine(Xmlprn.Dir, "scans");
			// A fresh, empty scans folder ensures that scan0000.xml below comes from this scan.
			if (Directory.Exists(scans)) Directory.Delete(scans, true);
			Directory.CreateDirectory(scans);
			Xmlprn.EnsureDispatcher();
			// The output directory ends in the prefix "scan", which produces the scan0000.xml name
			// read below; the proxy and licence fields are sent empty.
			Xmlprn.Get("setsettings?outputdir=" + Uri.EscapeDataString(Path.Combine(scans, "scan")) + "&outputtext=on&proxyserver=&proxyuser=&proxypwd=&licensekey=&language=en-US");

			Assert.Contains("<option value=\"Stand-in scanner (scanner-page.png)\"", Xmlprn.Get("xmlscanner"));
			string answer = Xmlprn.Get("scanimage?scanner=Stand-in+scanner+(scanner-page.png)&ocr_language=System+default&resolution=300&spelling_language=en-US");
			Assert.Contains("<img width=\"500\" src=\"image?image=", answer);
			Assert.Contains("Resolution: 300 DPI", answer);
			// Splitting on quotes, piece 3 is the src value of the img tag, because its width
			// attribute is the first quoted value in the answer.
			Xmlprn.Get(answer.Split('"')[3]); // the page shows the image, which the dispatcher then deletes
			Assert.Equal(new[] { "Hello printed world" }, Texts(Path.Combine(scans, "scan0000.xml")));

			// Spelling and the steps wait behind the licence check: the registration window opens.
			string register = Path.Combine(Xmlprn.Dir, "xmlprn.exe") + "\0/register";
			Process window = null;
			// This polls up to 300 times at 100 ms intervals, about 30 seconds in all.
			for (int i = 0; i < 300 && window == null; i++, Thread.Sleep(100))
				foreach (string p in Directory.GetDirectories("/proc").Where(p => char.IsDigit(Path.GetFileName(p)[0])))
					try { if (File.ReadAllText(Path.Combine(p, "cmdline")).Contains(register)) window = Process.GetProcessById(int.Parse(Path.GetFileName(p))); }
					catch (IOException) { }
			Assert.NotNull(window);
			// Killed so that the registration window does not outlive the test.
			window.Kill();
		}

		// GOcr writes a run per line of the page, as high and as wide as the line's ink; the page lies in a folder whose name has a dot.
		[Fact]
		public void GOcrWritesEachLineAsARunOfItsInk()
		{
			string dir = Path.Combine(Path.GetTempPath(), "xmlprn.ocr-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string image = Path.Combine(dir, "page.png"), output = Path.Combine(dir, "page.xml");
			// The first line is drawn at y 20 and the second at y 130, so each line's ink falls
			// within its own 120-pixel half of the image.
			int[][] ink = new int[2][];
			using (Bitmap b = new Bitmap(700, 240))
			{
				using (Graphics g = Graphics.FromImage(b))
				using (Font font = new Font("DejaVu Sans", 48, GraphicsUnit.Pixel))
				{
					g.Clear(Color.White);
					g.DrawString("one line", font, Brushes.Black, 40, 20);
					g.DrawString("another", font, Brushes.Black, 60, 130);
				}
				b.Save(image, ImageFormat.Png);
				// left, top, width, height of the dark pixels of each half
				for (int i = 0; i < 2; i++)
				{
					int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
					for (int y = i * 120; y < i * 120 + 120; y++)
						for (int x = 0; x < b.Width; x++)
							if (b.GetPixel(x, y).GetBrightness() < 0.5)
							{
								left = Math.Min(left, x); right = Math.Max(right, x);
								top = Math.Min(top, y); bottom = Math.Max(bottom, y);
							}
					// The right and bottom edges are inclusive, so ink from x 40 to x 49 has a
					// width of 10.
					ink[i] = new[] { left, top, right - left + 1, bottom - top + 1 };
				}
				new GOcr().Process(image, output, 96, b.Width, b.Height);
			}
			XmlDocument d = new XmlDocument();
			d.Load(output);
			// The folder is deleted once the output is loaded; the checks then use only the XML in
			// memory.
			Directory.Delete(dir, true);
			XmlElement[] runs = d.SelectNodes("printjob/page/text").Cast<XmlElement>().ToArray();
			Assert.Equal(new[] { "one line", "another" }, runs.Select(t => t.InnerText));
			for (int i = 0; i < 2; i++)
				Assert.Equal(ink[i], new[] { "left", "top", "width", "height" }.Select(a => int.Parse(runs[i].GetAttribute(a))));
		}

		[Fact]
		public void CheckSpellingReplacesAMisspeltWordAndKeepsTheOriginal()
		{
			// The tiny dictionary is copied into the languages folder, where the check is given
			// the language name "tiny".
			Directory.CreateDirectory(Path.Combine(Xmlprn.Dir, "languages"));
			File.Copy(Path.Combine(Xmlprn.Dir, "data", "tiny.aff"), Path.Combine(Xmlprn.Dir, "languages", "tiny.aff"), true);
			File.Copy(Path.Combine(Xmlprn.Dir, "data", "tiny.dic"), Path.Combine(Xmlprn.Dir, "languages", "tiny.dic"), true);
			string file = Path.Combine(Xmlprn.Dir, "spelling.xml");
			File.WriteAllText(file, "<printjob><page number=\"1\"><text>Hello printted world</text><text>2024 world</text><text>worl world</text></page></printjob>");

			// The private CheckSpelling is called through reflection on an instance built without
			// running a constructor, so the test relies on the method needing nothing a
			// constructor would set.
			typeof(Dispatch).GetMethod("CheckSpelling", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(FormatterServices.GetUninitializedObject(typeof(Dispatch)), new object[] { file, "tiny" });

			XmlDocument d = new XmlDocument();
			d.Load(file);
			XmlElement first = (XmlElement)d.SelectSingleNode("printjob/page/text[1]"), second = (XmlElement)d.SelectSingleNode("printjob/page/text[2]");
			Assert.Equal("Hello printed world", first.InnerText);
			Assert.Equal("Hello printted world", first.GetAttribute("original"));
			Assert.Equal("2024 world", second.InnerText);
			// A run that needs no change keeps its text and gets no original attribute.
			Assert.False(second.HasAttribute("original"));
			Assert.Equal("world world", d.SelectSingleNode("printjob/page/text[3]").InnerText); // whole words only
		}

		[Fact]
		public void AFailingScanAnswersItsErrorAndThePageShowsIt()
		{
			Xmlprn.EnsureDispatcher();
			// The scan endpoint answers with XML in which the quotes in the error message are
			// escaped as &quot;.
			Assert.Equal("<scan error=\"Scanner &quot;none&quot; not found\"/>", Xmlprn.Get("scan?scanner=none&language=x&dpi=300"));
			// The scanimage page shows the same message as text in a div, with plain quotes.
			Assert.Equal("<div>Scanner \"none\" not found</div>", Xmlprn.Get("scanimage?scanner=none&ocr_language=x&resolution=300&spelling_language=none"));
		}
	}
}
