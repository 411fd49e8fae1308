/*
 * Exercises the dispatcher process through HTTP, after Xmlprn.EnsureDispatcher has started it.
 * Helpers return a page's status, count a text on a page, read the two printed counters and post
 * forms with a chosen Origin. The tests read the same database as the dispatcher through
 * DB.Singleton to check stored values and to set up steps. PostProcess is invoked directly on an
 * instance built without its constructor. The tests cover settings and steps, logs, statistics,
 * shutdown with a restart, refused requests, a second instance and the licence check on enddoc.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Valrania.XMLPrinter;
using Valrania.XMLPrinter.Dispatcher;
using Valrania.XMLPrinter.Lib.Custom;
using Valrania.XMLPrinter.Utils;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The dispatcher `xmlprn /dispatch` as a process, through its handlers on http://127.0.0.1:57823/.
	/// </summary>
	public class DispatcherTests
	{
		/// <summary>
		/// Percent-encodes a value for use in a query string.
		/// </summary>
		static string Esc(string s) { return Uri.EscapeDataString(s); }

		static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "xmlprn-disp-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// A print job as the monitor spools it: an XPS package (ZIP) with two FixedPage parts.
		static string MakeXps(string file)
		{
			// The entries are empty; only their .fpage names matter, and RecordPrint counts them,
			// so this job counts as two pages.
			using (ZipArchive zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
			{
				zip.CreateEntry("Documents/1/Pages/1.fpage");
				zip.CreateEntry("Documents/1/Pages/2.fpage");
			}
			return file;
		}

		static long[] Stats()
		{
			// The stats page shows two printed counters, documents first and pages second.
			MatchCollection m = Regex.Matches(Xmlprn.Get("stats"), "printed: <span[^>]*>(\\d+)");
			return new long[] { long.Parse(m[0].Groups[1].Value), long.Parse(m[1].Groups[1].Value) };
		}

		/// <summary>
		/// The text is escaped, so brackets in "[delayed]" match literally.
		/// </summary>
		static int Count(string page, string text) { return Regex.Matches(Xmlprn.Get(page), Regex.Escape(text)).Count; }

		static int Status(string path)
		{
			HttpStatusCode status;
			Xmlprn.Get(path, out status);
			return (int)status;
		}

		// A form as a page from that origin posts it.
		static int Post(string path, string form, string origin)
		{
			HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Xmlprn.Url + path);
			r.Method = "POST";
			// Redirects are not followed, so the 301 that accepted changes answer with is what
			// gets returned.
			r.AllowAutoRedirect = false;
			r.ContentType = "application/x-www-form-urlencoded";
			// The Origin header is what tells a form from the dispatcher's own page apart from one
			// posted by another site.
			r.Headers["Origin"] = origin;
			byte[] body = Encoding.ASCII.GetBytes(form);
			using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
			// Error statuses arrive as a WebException and are read from its response; a failure
			// with no response at all propagates.
			try { using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) return (int)resp.StatusCode; }
			catch (WebException e) when (e.Response != null) { using (e.Response) return (int)((HttpWebResponse)e.Response).StatusCode; }
		}

		[Fact]
		public void DispatcherStoresSettingsStepsLogsAndPrintsUntilDie()
		{
			Process dispatcher = Xmlprn.EnsureDispatcher();
			string dir = TempDir();
			Assert.Equal(301, Status("setsettings?outputdir=" + Esc(dir + "/doc") + "&outputtext=on&proxyserver=&proxyuser=bob&proxypwd=secret&language=en-US"));
			// The second call posts an empty password, and the stored one must survive it.
			Assert.Equal(301, Status("setsettings?outputdir=" + Esc(dir + "/doc") + "&outputtext=on&proxyserver=&proxyuser=bob&proxypwd=&language=en-US")); // an empty password keeps the stored one
			string settings = Xmlprn.Get("settings");
			Assert.Contains("value=\"" + dir + "/doc\"", settings);
			Assert.Contains("name=\"outputtext\" checked='checked'/>", settings);
			Assert.Contains("name=\"outputimage\" />", settings);
			Assert.Contains("value=\"bob\"", settings);
			string stored = (string)DB.Singleton.GetSettings("proxypwd");
			// The password is stored encrypted, and Decrypt must give it back.
			Assert.NotEqual("secret", stored);
			Assert.Equal("secret", Util.Decrypt(stored));

			DB.Singleton.RemoveAllSteps();
			// A browser sends its origin without a trailing slash.
			string own = Xmlprn.Url.TrimEnd('/');
			Assert.Equal(301, Post("addstep", "action=execute&printer=(any)&execute=" + Esc("echo one"), own));
			Assert.Equal(301, Post("addstep", "action=post&printer=XMLPDF&post=" + Esc("http://127.0.0.1:9/up"), own));
			// Another site's page adds none, neither by its form nor by a link.
			Assert.Equal(403, Post("addstep", "action=execute&printer=(any)&execute=" + Esc("echo two"), "http://example.com"));
			Assert.Equal(403, Status("addstep?action=execute&printer=(any)&execute=" + Esc("echo two")));
			// Reads the argument column of each step row of the settings page, in display order.
			Func<string> steps = () => string.Join(",", Regex.Matches(Xmlprn.Get("settings"), "<td>([^<]*)</td><td><a href='removestep").Cast<Match>().Select(m => m.Groups[1].Value));
			Assert.Equal("echo one,http://127.0.0.1:9/up", steps());
			// The ids are read before moving, so ids[1] still names the posting step after it
			// moves up.
			MatchCollection ids = Regex.Matches(Xmlprn.Get("settings"), "removestep\\?id=(\\d+)");
			// Moving the second step up swaps the two steps.
			Assert.Equal(301, Status("movestep?id=" + ids[1].Groups[1].Value + "&dir=up"));
			Assert.Equal("http://127.0.0.1:9/up,echo one", steps());
			Assert.Equal(301, Status("removestep?id=" + ids[1].Groups[1].Value));
			Assert.Equal("echo one", steps());
			Assert.Equal(301, Status("removestep?id=" + ids[0].Groups[1].Value));
			Assert.Equal("", steps());

			string msg = "job test " + Guid.NewGuid();
			// Level 2 appears in the log as a warning icon.
			Assert.Equal(200, Status("log?level=2&module=test&msg=" + Esc(msg)));
			Assert.Contains("<img src=\"warning.png\" alt=\"warning\" title=\"warning\"/></td><td valign='top'>test</td><td>" + msg, Xmlprn.Get("logs"));
			// Markup in a module name or a bug report's error shows as text.
			Assert.Equal(200, Status("log?level=2&module=" + Esc("<i>") + "&msg=" + Esc(msg)));
			Assert.Contains("<td valign='top'>&lt;i&gt;</td><td>" + msg, Xmlprn.Get("logs"));
			Assert.Contains("<b>&lt;i&gt;down&lt;/i&gt;</b>", Xmlprn.Get("reportbug?error=" + Esc("<i>down</i>")));

			long[] before = Stats();
			Assert.Equal(200, Status("convert?file=" + Esc(MakeXps(Path.Combine(dir, "job.xps")))));
			long[] after = Stats();
			// One document and two pages are added to the counters.
			Assert.Equal(new long[] { before[0] + 1, before[1] + 2 }, after);
			Assert.Contains("chart?chs=", Xmlprn.Get("stats"));

			// The count is taken before die, because the dispatcher logs the delayed terminating
			// line after it has ended.
			int delayed = Count("logs?level=1", "[delayed] Terminating");
			Assert.Equal(200, Status("die"));
			Assert.True(dispatcher.WaitForExit(20000));
			// Once the next dispatcher has picked up that delayed entry, the count is one higher.
			Xmlprn.EnsureDispatcher(); // the next one takes in what the last one logged after its end
			Assert.Equal(delayed + 1, Count("logs?level=1", "[delayed] Terminating"));
		}

		[Fact]
		public void PostProcessRunsTheStepsOfThePrinterInOrder()
		{
			Xmlprn.EnsureDispatcher(); // the steps log to it
			if (Plugin.Current == null) Plugin.Current = new Plugin(Dict.Singleton, DB.Singleton);
			string dir = TempDir();
			// No constructor runs, so only methods that do not need constructor state can be
			// called this way.
			Dispatch dispatch = (Dispatch)FormatterServices.GetUninitializedObject(typeof(Dispatch));
			Func<string, object[], object> call = (name, args) => typeof(Dispatch).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dispatch, args);
			// As enddoc names the output in a folder not made yet.
			string xml = (string)call("GetAvailableFile", new object[] { dir + "/out/job", "xml" });
			// Numbering starts at 0000; the folder exists afterwards, since the job file is
			// written into it next.
			Assert.Equal(dir + "/out/job0000.xml", xml);
			File.WriteAllText(xml, "<printjob dpi='300' document='t'><page number='1' width-px='2550' height-px='3300' orientation='portrait'>"
				+ "<text left='300' top='300' width='600' height='60' font-face='DejaVu Sans' font-size='12'>Total 42</text></page></printjob>");
			string orig = MakeXps(Path.Combine(dir, "spool.xps"));

			// Binding port 0 yields a free port, which is released and then taken by the
			// HttpListener.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/up/";
			free.Stop();
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			// Accepts exactly one upload and returns its body.
			Task<string> upload = Task.Run(() =>
			{
				HttpListenerContext c = listener.GetContext();
				string body = new StreamReader(c.Request.InputStream, Encoding.ASCII).ReadToEnd();
				c.Response.Close();
				return body;
			});

			DB.Singleton.RemoveAllSteps();
			// A null printer runs for every printer; this copies the spooled original next to the
			// output.
			DB.Singleton.AddStep(null, Step.Execute, "cp {orig} {outputbase}-orig.xps");
			// This step is bound to another printer, so it must not run for XMLPDF.
			DB.Singleton.AddStep("other", Step.Execute, "cp {output} {outputbase}-other.xml");
			// Reprinting to the same printer is refused and logged.
			DB.Singleton.AddStep("XMLPDF", Step.Reprint, "XMLPDF");
			// Parsing with an unknown definition logs an error, and the later steps still run.
			DB.Singleton.AddStep(null, Step.Parse, "nodef");
			DB.Singleton.AddStep(null, Step.ConvertToPdf, "");
			// The upload must carry the XML, the PDF from the step before and the copy of the
			// original, each as a named file.
			DB.Singleton.AddStep("XMLPDF", Step.Post, url);
			// Log counts are taken first, so the asserts below look only for entries added by this
			// run.
			int refused = Count("logs", "Printer equal with post process printer."), parsed = Count("logs", "Definition \"nodef\" not found");
			call("PostProcess", new object[] { xml, orig, "XMLPDF", new Settings() });
			listener.Close();

			Assert.True(File.Exists(dir + "/out/job0000-orig.xps"));
			Assert.False(File.Exists(dir + "/out/job0000-other.xml"));
			Assert.StartsWith("%PDF", File.ReadAllText(dir + "/out/job0000.pdf"));
			string sent = upload.Result;
			foreach (string name in new string[] { "job0000.xml", "job0000.pdf", "job0000-orig.xps" })
				Assert.Contains("filename=\"" + name + "\"", sent);
			Assert.Equal(refused + 1, Count("logs", "Printer equal with post process printer."));
			Assert.Equal(parsed + 1, Count("logs", "Definition \"nodef\" not found"));
			DB.Singleton.RemoveAllSteps();
		}

		[Fact]
		public void BadRequestsAndASecondDispatcherAreRefused()
		{
			Xmlprn.EnsureDispatcher();
			Assert.Equal(400, Status("log?level=1"));
			Assert.Equal(400, Status("enddoc?file=x&name=y&printer=z"));
			// A request that lacks its required parameters is answered with 400.
			Assert.Equal(400, Status("convert"));
			// A file that does not exist gives 404.
			Assert.Equal(404, Status("convert?file=" + Esc("/nonexistent/job.xps")));
			Assert.Equal(404, Status("nosuchpage"));
			// Files outside the data folder, where startdoc and scan name theirs, are neither taken nor deleted.
			string dir = TempDir(), job = MakeXps(Path.Combine(dir, "job.xps")), png = Path.Combine(dir, "page.png");
			using (Bitmap b = new Bitmap(4, 4)) b.Save(png, ImageFormat.Png);
			Assert.Equal(400, Status("image?image=" + Esc(png)));
			Assert.Equal(400, Status("enddoc?file=" + Esc(job) + "&name=job&printer=XMLPDF&from=me"));
			// Both files must survive the refused requests.
			Assert.True(File.Exists(png) && File.Exists(job));
			int refused = Count("logs", "Another instance already running");
			// A second dispatcher exits on its own and logs that another instance is running.
			Assert.True(Xmlprn.Run(60, "/dispatch"));
			Assert.Equal(refused + 1, Count("logs", "Another instance already running"));
		}

		[Fact]
		public void EndDocIsRefusedBehindTheLicenceCheck()
		{
			Xmlprn.EnsureDispatcher();
			string spool = Xmlprn.Get("startdoc");
			// The spool path handed out by startdoc lies in the data folder.
			Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XML Printer") + "/", spool);
			MakeXps(spool);
			long[] before = Stats();
			int refused = Count("logs", "XML Printer not registered");
			// enddoc blocks until the registration window closes, so it runs on another task.
			Task<int> enddoc = Task.Run(() => Status("enddoc?file=" + Esc(spool) + "&name=job&printer=XMLPDF&from=me"));
			// The licence check opens the registration window and waits for it: end it.
			using (Process x = Process.Start("xdotool", "search --sync --name \"XML Printer Registration\" windowkill"))
				Assert.True(x.WaitForExit(60000));
			Assert.Equal(200, enddoc.Result);
			// The refused job's spool file is deleted, the refusal is logged and the counters stay
			// unchanged.
			Assert.False(File.Exists(spool));
			Assert.Equal(refused + 1, Count("logs", "XML Printer not registered"));
			Assert.Equal(before, Stats());
		}
	}
}
