/*
 * Runs the XML printer library in-process: the formula evaluator, the document model and its
 * printing, the view control, the JSON codec, the HTTP server, the neural network and multipart
 * upload. Rendering tests give the PrintDocument a controller that draws each sheet onto its own
 * bitmap, then measure the box of dark pixels to see where ink landed. Tests that depend on number
 * formatting switch the thread culture to de-DE, where the decimal separator is a comma, and
 * restore it in finally. Each load gets a new temp folder, so tests share no files; the PDF test
 * needs pdftotext and the HTTP tests need local ports 57900 and 57901 free.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Valrania.XMLPrinter.Lib;
using Valrania.XMLPrinter.Lib.Dom;
using Valrania.XMLPrinter.Lib.Utils;
using Xunit;

namespace Tests
{
	/// <summary>
	/// One test a job of the library Valrania.XMLPrinter.Lib, through its real classes.
	/// </summary>
	public class LibraryTests
	{
		/// <summary>
		/// Page 1 has the text with id total, items/qty texts in groups 1 and 2, a red path and an
		/// image with the relative src img.png; page 2 is landscape and holds group 3, so three
		/// items/qty elements exist and the highest group is 3.
		/// </summary>
		const string Printjob = "<printjob dpi='300' document='t'><page number='1' width-px='2550' height-px='3300' orientation='portrait'>"
			+ "<text left='300' top='300' width='600' height='60' font-face='DejaVu Sans' font-size='12' id='total'>Total 42</text>"
			+ "<text left='300' top='600' width='300' height='60' font-face='DejaVu Sans' font-size='12' id='items/qty' group='1'>First</text>"
			+ "<text left='300' top='700' width='300' height='60' font-face='DejaVu Sans' font-size='12' id='items/qty' group='2'>Second</text>"
			+ "<path width='2' strokecolor='#FF0000FF'><line><point x='300' y='400'/><point x='2000' y='400'/></line></path>"
			+ "<image left='300' top='900' width='100' height='100' src='img.png'/></page>"
			+ "<page number='2' width-px='2550' height-px='3300' orientation='landscape'>"
			+ "<text left='300' top='300' width='300' height='60' font-face='DejaVu Sans' font-size='12' id='items/qty' group='3'>Third</text></page></printjob>";

		/// <summary>
		/// The path passed to LoadFromXml places the job in dir; the PDF test saves img.png into
		/// that same folder before it converts.
		/// </summary>
		static Document LoadPrintjob(string dir) {
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(Printjob);
			Document doc = new Document();
			doc.LoadFromXml(xml, Path.Combine(dir, "job.xml"));
			return doc;
		}

		static string TempDir() {
			// Format "N" gives 32 hex digits without dashes, so each call makes a distinct, empty
			// folder.
			string dir = Path.Combine(Path.GetTempPath(), "xmlprn-lib-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		[Fact]
		public void FormulaEvaluatesAgainstElementAndRejectsBadText() {
			XmlDocument xml = new XmlDocument();
			xml.LoadXml("<r><qty>2</qty><price>3.5</price><total>x</total></r>");
			XmlElement total = (XmlElement)xml.SelectSingleNode("/r/total");
			// The formula is evaluated on the total element and {qty} and {price} read its sibling
			// elements, so 2 * 3.5 = 7, printed without a trailing ".0".
			Assert.Equal("7", new Formula("NUM({qty})*NUM({price})").Eval(total));
			Assert.Equal("x!", new Formula("{_self}&'!'").Eval(total));
			// The dangling operator makes the constructor throw, so a parse error shows up when
			// the Formula is built, before any Eval.
			Exception e = Assert.ThrowsAny<Exception>(() => new Formula("NUM({qty})+"));
			Assert.StartsWith("Unable to parse formula", e.Message);
		}

		/// <summary>
		/// The cases check left-to-right grouping (5-3-1 is 1, not 3; 8/4/2 is 1, not 4), unary
		/// minus at the start and after an operator, and comparisons that yield "True". They also
		/// check that commas inside quoted literals are not read as argument separators, and that a
		/// parenthesised concatenation can stand as the first argument.
		/// </summary>
		[Theory]
		[InlineData("5-3-1", "1")]
		[InlineData("8/4/2", "1")]
		[InlineData("5-3+1", "3")]
		[InlineData("-5+2", "-3")]
		[InlineData("2*-3", "-6")]
		[InlineData("NUM({qty})>-1", "True")]
		[InlineData("2.5*2", "5")]
		[InlineData("SPLIT('a,b,c',',',1)", "b")]
		[InlineData("IF(1=1,'x,y','z')", "x,y")]
		[InlineData("FIND(',','a,b')", "1")]
		[InlineData("SUBSTR('a,b',2)", "b")]
		[InlineData("ROUND('1,234.56',1)", "1234.6")]
		[InlineData("REPLACE(('a'&'b')&'c','c','d')", "abd")]
		[InlineData("MATCHES(('^a')&'b$','ab')", "True")]
		public void FormulaGroupsLeftToRightAndKeepsLiteralsWhole(string formula, string value) {
			// x is an empty element to evaluate on, and qty = 2 is its sibling, so NUM({qty})>-1
			// compares 2 with -1.
			XmlDocument xml = new XmlDocument();
			xml.LoadXml("<r><qty>2</qty><x/></r>");
			// A comma as decimal separator must not change how number literals read.
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// Under de-DE "2.5" must still read as two and a half (giving 5), and ROUND must drop
			// the thousands comma in '1,234.56' and answer 1234.6 with a dot.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try {
				Assert.Equal(value, new Formula(formula).Eval((XmlElement)xml.SelectSingleNode("/r/x")));
			} finally {
				// The original culture is restored even when the assertion fails, so no other test
				// runs under de-DE.
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		/// <summary>Prints each page onto a 96 dpi bitmap of its own.</summary>
		class BitmapPrintController : PrintController {
			/// <summary>
			/// One bitmap is added per started page, and the list is never cleared, so two Print
			/// calls on a two-page document leave four bitmaps.
			/// </summary>
			public readonly List<Bitmap> Pages = new List<Bitmap>();
			readonly int width, height;
			public BitmapPrintController(int width, int height) { this.width = width; this.height = height; }
			/// <summary>
			/// The Graphics returned here is the one the PrintDocument passes to its PrintPage
			/// handlers; clearing to white leaves only drawn pixels for Ink to find.
			/// </summary>
			public override Graphics OnStartPage(PrintDocument document, PrintPageEventArgs e) {
				Bitmap b = new Bitmap(width, height);
				b.SetResolution(96, 96);
				Pages.Add(b);
				Graphics g = Graphics.FromImage(b);
				g.Clear(Color.White);
				return g;
			}
			/// <summary>
			/// Disposes the Graphics made in OnStartPage; the bitmap itself stays in Pages for the
			/// assertions.
			/// </summary>
			public override void OnEndPage(PrintDocument document, PrintPageEventArgs e) {
				e.Graphics.Dispose();
			}
		}

		/// <summary>The bounds of the pixels that are not white.</summary>
		static Rectangle Ink(Bitmap b) {
			// The box starts inverted so the first dark pixel sets all four edges; right stays -1
			// if no pixel qualifies.
			int left = b.Width, top = b.Height, right = -1, bottom = -1;
			for (int x = 0; x < b.Width; x++)
				for (int y = 0; y < b.Height; y++) {
					Color c = b.GetPixel(x, y);
					// A sum above 600 (out of 765) counts as white, so pale antialiasing fringes
					// are ignored; pure red, 255 + 0 + 0 = 255, counts as ink.
					if (c.R + c.G + c.B > 600) continue;
					left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y);
				}
			// FromLTRB is exclusive on the right and bottom, hence the + 1: a single dark pixel at
			// (5, 7) gives a 1 x 1 box at (5, 7). No ink gives Rectangle.Empty.
			return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
		}

		/// <summary>
		/// Wraps the given page markup in a 300 dpi printjob, loaded as if from its own new temp
		/// folder.
		/// </summary>
		static Document LoadXml(string pages) {
			XmlDocument xml = new XmlDocument();
			xml.LoadXml("<printjob dpi='300' document='t'>" + pages + "</printjob>");
			Document doc = new Document();
			doc.LoadFromXml(xml, Path.Combine(TempDir(), "job.xml"));
			return doc;
		}

		[Fact]
		public void DocumentPrintsRotatedTextAtPrinterResolutionEachTime() {
			// Rotated text at (600, 1200) on a 150 dpi printer lands at (300, 600) and runs upwards.
			Document doc = LoadXml("<page number='1' width-px='2550' height-px='3300' orientation='portrait'>"
				+ "<text left='600' top='1200' width='600' height='60' font-face='DejaVu Sans' font-size='12' angle='90' offset-x='0' offset-y='0'>Rotated</text></page>"
				+ "<page number='2' width-px='2550' height-px='3300' orientation='portrait'>"
				+ "<text left='300' top='300' width='300' height='60' font-face='DejaVu Sans' font-size='12'>Two</text></page>");
			PrintDocument pd = new PrintDocument();
			pd.PrinterSettings.PrinterName = "XMLPDF";
			// 150 dpi is half the job's 300, so page coordinates are halved on the sheet.
			pd.DefaultPageSettings.PrinterResolution = new PrinterResolution { Kind = PrinterResolutionKind.Custom, X = 150, Y = 150 };
			BitmapPrintController sheets = new BitmapPrintController(700, 700);
			pd.PrintController = sheets;
			doc.Print(pd);
			// Printing the same PrintDocument twice checks that nothing left over from the first
			// run moves the text in the second.
			doc.Print(pd);
			// Two pages per run times two runs.
			Assert.Equal(4, sheets.Pages.Count);
			Rectangle ink = Ink(sheets.Pages[0]);
			Assert.InRange(ink.Left, 295, 310);
			// The text runs upward from its anchor, so the ink ends at or just above y = 600 on
			// the sheet.
			Assert.InRange(ink.Bottom, 560, 605);
			// Sheets 0 and 2 are page 1 of each run; equal boxes mean the second run drew exactly
			// as the first.
			Assert.Equal(ink, Ink(sheets.Pages[2]));
		}

		[Fact]
		public void PageAddsTextWithAFontSizeInAnyCulture() {
			Document doc = LoadXml("<page number='1' width-px='2550' height-px='3300' orientation='portrait'/>");
			// Without a Font argument the new element still gets a positive font size.
			Assert.True(doc[0].AddTextElement("First", new Point(300, 300)).FontSize > 0);
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try {
				// 10.5 must come back as 10.5 while the current culture writes decimals with a
				// comma.
				Assert.Equal(10.5, doc[0].AddTextElement("Second", new Point(300, 400), new Font("DejaVu Sans", 10.5f)).FontSize);
			} finally {
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void DocumentCtrlPrintsLandscapeCurvesAndRepaintsAfterAFailedLoad() {
			DocumentCtrl view = new DocumentCtrl();
			// OnKeyDown and OnPaint are protected, so they are called through reflection to feed
			// input and painting without a window or message loop.
			MethodInfo keyDown = typeof(DocumentCtrl).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
			MethodInfo paint = typeof(DocumentCtrl).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance);
			// Ctrl+Add and Ctrl+Subtract on the empty view.
			keyDown.Invoke(view, new object[] { new KeyEventArgs(Keys.Control | Keys.Add) });
			keyDown.Invoke(view, new object[] { new KeyEventArgs(Keys.Control | Keys.Subtract) });

			// A landscape page is 3300 wide; the path runs past 2550 and ends in a curve of 3 points.
			view.LoadDocument(LoadXml("<page number='1' width-px='2550' height-px='3300' orientation='landscape'>"
				+ "<path width='10' strokecolor='#FF000000'><line><point x='2000' y='300'/><point x='3000' y='300'/></line>"
				+ "<curve><point x='3200' y='300'/><point x='3200' y='700'/><point x='3000' y='700'/></curve></path></page>"
				+ "<page number='2' width-px='2550' height-px='3300' orientation='portrait'/>"));
			PrintDocument pd = new PrintDocument();
			pd.PrinterSettings.PrinterName = "XMLPDF";
			// The control's own OnPrintPage is the page handler, so this prints what the view
			// holds, with the printer's default resolution.
			pd.PrintPage += view.OnPrintPage;
			BitmapPrintController sheets = new BitmapPrintController(1200, 1200);
			pd.PrintController = sheets;
			pd.Print();
			// 1/300 inch units on a 96 dpi bitmap.
			float scale = 96f / 300;
			Rectangle ink = Ink(sheets.Pages[0]);
			// The left edge is the line's start at 2000, widened by half the 10-unit pen.
			Assert.InRange(ink.Left, 1990 * scale, 2010 * scale);
			// The curve bulges out to x = 3200, past the 2550 a portrait page would allow, so the
			// right edge only falls in 3100..3220 (992..1030 px) if the landscape width of 3300 is
			// used.
			Assert.InRange(ink.Right, 3100 * scale, 3220 * scale);
			// The curve ends at y = 700, which is about 224 px on the bitmap.
			Assert.InRange(ink.Bottom, 690 * scale, 720 * scale);

			// A document with fewer pages whose image fails to load, loaded while page 2 is shown.
			view.CurrentPage = 1;
			// The load throws because missing.png does not exist, and the new document has one
			// page while CurrentPage is still 1.
			Assert.ThrowsAny<Exception>(() => view.LoadDocument(LoadXml("<page number='1' width-px='2550' height-px='3300' orientation='portrait'>"
				+ "<image left='300' top='300' width='100' height='100' src='missing.png'/></page>")));
			// Paints into an off-screen bitmap; the test passes as long as OnPaint throws nothing
			// after the failed load.
			using (Bitmap b = new Bitmap(view.Width, view.Height))
			using (Graphics g = Graphics.FromImage(b))
				paint.Invoke(view, new object[] { new PaintEventArgs(g, view.ClientRectangle) });
		}

		[Fact]
		public void JsonRoundTripsNestedTablesAndLists() {
			Hashtable t = new Hashtable();
			// Quotes, a newline, a backslash and a non-ASCII letter must all survive escaping and
			// unescaping.
			t["name"] = "a \"q\"\n\\ é";
			t["n"] = 3;
			t["x"] = 0.1;
			t["list"] = new ArrayList { 1.5, true, null, new Hashtable { { "k", false } } };
			t["empty"] = new object[0];
			string json = JSON.JsonEncode(t);
			Hashtable back = (Hashtable)JSON.JsonDecode(json);
			Assert.Equal(t["name"], back["name"]);
			// The integer 3 comes back as a double, so numbers decode as double whatever type they
			// were encoded from.
			Assert.Equal(3.0, (double)back["n"]);
			Assert.Equal(0.1, (double)back["x"]);
			ArrayList list = (ArrayList)back["list"];
			// null inside a list survives as null, and true stays a boolean.
			Assert.Equal(new object[] { 1.5, true, null }, list.GetRange(0, 3).ToArray());
			Assert.Equal(false, ((Hashtable)list[3])["k"]);
			// The empty object[] comes back as an empty ArrayList.
			Assert.Empty((ArrayList)back["empty"]);
			// Re-encoding the decoded table gives exactly the same text.
			Assert.Equal(json, JSON.JsonEncode(back));
		}

		[Fact]
		public void DocumentFindsAndClearsIdsAndGroups() {
			Document doc = LoadPrintjob(TempDir());
			Assert.Equal(2, doc.PageCount);
			// With groups 1, 2 and 3 under items this answers 3, and it answers 1 once only group
			// 1 is left.
			Assert.Equal(3, doc.GetNextGroupIndex("items"));
			// Page numbers start at 1; a null group matches any group.
			Assert.Equal(2, doc.GetElements(1, "items/qty", null).Count);
			// -1 searches every page; the group is matched as the string "2".
			Assert.Equal("Second", doc.GetElements(-1, "items/qty", "2")[0].Content);
			Assert.Equal("Third", doc.GetElements(2, "items/qty", null)[0].Content);
			// Groups above 1 lose their ID and group, group 1 stays.
			doc.RemoveId("items/qty", 1);
			Assert.Equal("First", Assert.Single(doc.GetElements(-1, "items/qty", null)).Content);
			Assert.Equal(1, doc.GetNextGroupIndex("items"));
			// An element with an unrelated id is left untouched.
			Assert.Single(doc.GetElements(-1, "total", null));
		}

		[Fact]
		public void PdfFromPrintjobHoldsItsTextAndImage() {
			string dir = TempDir();
			using (Bitmap b = new Bitmap(4, 4)) b.Save(Path.Combine(dir, "img.png"), ImageFormat.Png);
			string pdf = Path.Combine(dir, "job.pdf");
			LoadPrintjob(dir).ConvertToPdf(pdf);
			// With "-" as its output file, pdftotext writes the text of every page to standard
			// output.
			Process p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
			string text = p.StandardOutput.ReadToEnd();
			// Reading to the end before waiting keeps the child from blocking on a full output
			// pipe.
			p.WaitForExit();
			Assert.Contains("Total 42", text);
			Assert.Contains("Third", text);
			// The raw file bytes are searched for the image object's subtype entry, which shows
			// that img.png was embedded.
			Assert.Contains("/Subtype /Image", Encoding.ASCII.GetString(File.ReadAllBytes(pdf)));
		}

		[Fact]
		public void HttpServerServesHandlersConcurrently() {
			HttpServer server = new HttpServer();
			// The first path segment selects the handler, r["msg"] reads a query or form
			// parameter, and the returned int is the status code.
			server.AddHandler("echo", r => { r.Write("echo " + r["msg"]); r.SetHeader("Content-Type", "text/plain"); return 200; });
			// This handler requests another page from the same server before it answers, which
			// only completes if the server handles requests concurrently.
			server.AddHandler("inner", r => { r.Write(new WebClient().DownloadString("http://127.0.0.1:57900/echo?msg=a%20b")); return 200; });
			server.AddHandler("move", r => { r.SetHeader("Location", "echo"); return 301; });
			server.AddHandler("fail", r => { throw new Exception(); });
			Assert.True(server.Start(57900));
			try {
				// A second server on a port that is taken answers false instead of throwing.
				Assert.False(new HttpServer().Start(57900));
				WebClient client = new WebClient();
				// %20 in the inner query is decoded to a space.
				Assert.Equal("echo a b", client.DownloadString("http://localhost:57900/inner"));
				client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
				// In the form body %2B must decode to a literal plus sign, not to a space.
				Assert.Equal("echo x+y", client.UploadString("http://127.0.0.1:57900/echo", "msg=x%2By"));
				// The header is set after Write and still arrives, so Write does not send the
				// response on its own.
				Assert.Equal("text/plain", client.ResponseHeaders["Content-Type"]);
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:57900/move");
				// Without auto-redirect the 301 and its Location reach the test instead of being
				// followed to /echo.
				request.AllowAutoRedirect = false;
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
					Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
					Assert.Equal("echo", response.Headers["Location"]);
				}
				// An exception thrown in a handler becomes a 500.
				Assert.Equal(HttpStatusCode.InternalServerError, Status("http://127.0.0.1:57900/fail"));
				// A path with no handler gets 404.
				Assert.Equal(HttpStatusCode.NotFound, Status("http://127.0.0.1:57900/none"));
			} finally {
				// Stopping in finally frees port 57900 even when an assertion fails.
				server.Stop();
			}
		}

		static HttpStatusCode Status(string url) {
			// GetResponse throws WebException for error statuses; the status code is read from the
			// response the exception carries.
			WebException e = Assert.Throws<WebException>(() => WebRequest.Create(url).GetResponse());
			return ((HttpWebResponse)e.Response).StatusCode;
		}

		[Fact]
		public void NeuralNetworkLearnsOrAndSurvivesJson() {
			// Inputs a, b and a constant 1 in place of a bias; the output is a OR b.
			List<double[]> data = new List<double[]> { new double[] { 0, 0, 1, 0 }, new double[] { 0, 1, 1, 1 }, new double[] { 1, 0, 1, 1 }, new double[] { 1, 1, 1, 1 } };
			// Each row holds three inputs followed by the expected output.
			ArtificialNeuralNetwork ann = new ArtificialNeuralNetwork("or", 3, 4, 1);
			// Training continues while the worst error is above 0.2 and stops after 20000 cycles
			// at the latest; the fixed seed makes every run identical.
			ann.Learn(data, (n, maxError, avgError, cycles, o) => maxError > 0.2 && cycles < 20000, null, new Random(1));
			ArtificialNeuralNetwork loaded = ArtificialNeuralNetwork.Load(ann.JsonData);
			Assert.Equal("or", loaded.Name);
			foreach (double[] row in data) {
				// Rounding the single output gives 0 or 1, which must equal a OR b.
				Assert.Equal(row[3], Math.Round(ann.Propagate(row)[0]));
				// The reloaded network must give exactly the same output, so its weights survive
				// JSON without loss.
				Assert.Equal(ann.Propagate(row)[0], loaded.Propagate(row)[0]);
			}
		}

		[Fact]
		public void MultipartPostReachesListener() {
			string dir = TempDir();
			// A Windows-style path, as the program passes: AddFile names the part after the last backslash.
			string file = dir + "\\out.xml";
			File.WriteAllText(file, "<doc>posted</doc>");
			File.WriteAllText(dir + "\\README", "no extension");
			// A plain HttpListener stands in for the server, so the test sees the raw request
			// body.
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:57901/");
			listener.Start();
			try {
				// GetContext blocks until a request arrives, so it runs on a task started before
				// Send.
				Task<string> received = Task.Run(() => {
					HttpListenerContext c = listener.GetContext();
					string body = new StreamReader(c.Request.InputStream).ReadToEnd();
					byte[] ok = Encoding.UTF8.GetBytes("ok");
					c.Response.OutputStream.Write(ok, 0, ok.Length);
					c.Response.Close();
					// The content type and the body are returned together so that one string can
					// be checked.
					return c.Request.ContentType + "\n" + body;
				});
				Multipart mp = new Multipart();
				mp.AddParameter("name", "value");
				mp.AddFile(file, "file0");
				mp.AddFile(dir + "\\README", "file1");
				mp.SetUrl("http://127.0.0.1:57901/upload");
				// Send returns the response body.
				Assert.Equal("ok", mp.Send());
				string got = received.Result;
				Assert.StartsWith("multipart/form-data; boundary=", got);
				Assert.Contains("name=\"name\"", got);
				Assert.Contains("name=\"file0\"; filename=\"out.xml\"", got);
				Assert.Contains("<doc>posted</doc>", got);
				// A file without an extension is sent as application/octet-stream, and its part
				// must have exactly these CRLF-separated headers, a blank line, the content and a
				// closing CRLF.
				Assert.Contains("name=\"file1\"; filename=\"README\"\r\nContent-Type: application/octet-stream\r\nContent-Transfer-Encoding: binary\r\n\r\nno extension\r\n", got);
			} finally {
				listener.Close();
			}
		}
	}
}
