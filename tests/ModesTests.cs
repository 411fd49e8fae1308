/*
 * Runs xmlprn.exe as its own process in each mode and checks what the mode leaves behind: PDFs
 * read back with pdftotext, files on disk, settings, steps and logs read through DB.Singleton, and
 * pages fetched from the dispatcher. Windows are driven with xdotool: Window waits for an exact
 * title, FileDialog types a path and confirms it, and ReadMessage copies a message box's text
 * through the clipboard. Tests that configure the program share its stored settings, so those that
 * add steps clear them again at the end. Each run is bounded by a timeout, and a process that had
 * to be killed reports -1.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Valrania.XMLPrinter;
using Valrania.XMLPrinter.Dispatcher;
using Valrania.XMLPrinter.Lib.Custom;
using Valrania.XMLPrinter.Utils;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The modes of xmlprn.exe besides parse, dispatch and composer, run as the user runs them; dialogs and
	/// message boxes are driven with xdotool in the tests' Xvfb.
	/// </summary>
	public class ModesTests
	{
		// Page 1 holds a named font, a .ttf font and an image inside the folder and one outside it.
		const string Doc = "<printjob dpi='300'><page number='1' width-px='2550' height-px='3300' orientation='portrait'>"
			+ "<text left='300' top='300' width='900' height='60' font-face='DejaVu Sans' font-size='12'>{0} page one</text>"
			+ "<text left='300' top='400' width='600' height='60' font-face='{1}_font.ttf' font-size='12'>embedded</text>"
			+ "<image left='300' top='900' width='100' height='100' src='{1}_image.png'/>"
			+ "<image left='600' top='900' width='100' height='100' src='../outside_image.png'/></page>"
			+ "<page number='2' width-px='2550' height-px='3300' orientation='portrait'>"
			+ "<text left='300' top='300' width='900' height='60' font-face='DejaVu Sans' font-size='12'>{0} page two</text></page></printjob>";

		static string TempDir()
		{
			// The docs subfolder gives every test a new parent folder of its own, where the shared
			// ../outside_image.png is written.
			string dir = Path.Combine(Path.GetTempPath(), "xmlprn-modes-" + Guid.NewGuid().ToString("N"), "docs");
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Writes name.xml with its name_font.ttf and name_image.png, and ../outside_image.png.</summary>
		static string WriteDoc(string dir, string name, string mark)
		{
			// {0} is the mark placed in the page text and {1} the name prefix used for the font
			// and image files.
			File.WriteAllText(Path.Combine(dir, name + ".xml"), string.Format(Doc, mark, name));
			// Needs the DejaVu Sans font installed at this system path.
			File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(dir, name + "_font.ttf"));
			using (Bitmap b = new Bitmap(4, 4))
			{
				b.Save(Path.Combine(dir, name + "_image.png"), ImageFormat.Png);
				b.Save(Path.Combine(dir, "..", "outside_image.png"), ImageFormat.Png);
			}
			return Path.Combine(dir, name + ".xml");
		}

		/// <summary>Runs a mode to its end and gives its exit code (-1 when it had to be killed).</summary>
		static int Mode(params string[] args)
		{
			using (Process p = Xmlprn.Start(args))
				return Ended(p);
		}

		static int Ended(Process p)
		{
			// Waits at most 60 seconds.
			if (p.WaitForExit(60000)) return p.ExitCode;
			p.Kill();
			return -1;
		}

		static string Sh(string file, params string[] args)
		{
			// Each argument is wrapped in double quotes so that a path with spaces stays a single
			// argument.
			ProcessStartInfo si = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")));
			si.UseShellExecute = false;
			si.RedirectStandardOutput = true;
			using (Process p = Process.Start(si))
			{
				// Output is read asynchronously before waiting so the child cannot block on a full
				// pipe; after a kill at 30 seconds, Result gives whatever was written.
				var output = p.StandardOutput.ReadToEndAsync();
				if (!p.WaitForExit(30000)) p.Kill();
				return output.Result;
			}
		}

		static string Xdo(params string[] args)
		{
			// Trim drops xdotool's trailing newline so the window id can be passed on.
			return Sh("xdotool", args).Trim();
		}

		/// <summary>The visible window of that title once it is shown.</summary>
		static string Window(string title)
		{
			// The ^ and $ anchors require the whole title to match; --sync blocks until such a
			// window exists, and only the first id is used.
			string w = Xdo("search", "--sync", "--onlyvisible", "--name", "^" + title + "$").Split('\n')[0];
			// The pause gives a newly shown window time to accept keystrokes.
			Thread.Sleep(500);
			return w;
		}

		/// <summary>Types the path into the open or save dialog and confirms it.</summary>
		static void FileDialog(string title, string path)
		{
			Xdo("windowfocus", "--sync", Window(title));
			Xdo("type", path);
			Xdo("key", "Return");
		}

		/// <summary>Copies the message box's text (Ctrl+C), then closes it.</summary>
		static string ReadMessage()
		{
			// The previous clipboard text is kept so the loop can tell when the copy has arrived.
			string before = Clipboard.GetText(), text = before;
			Xdo("windowfocus", "--sync", Window("XML Printer"));
			Xdo("key", "ctrl+c");
			// On a busy machine the copy reaches the clipboard a while later.
			for (int i = 0; i < 40 && text == before; i++)
			{
				Thread.Sleep(250);
				text = Clipboard.GetText();
			}
			// Return closes the message box so the mode can go on.
			Xdo("key", "Return");
			return text;
		}

		static string Setting(string key)
		{
			return (string)DB.Singleton.GetSettings(key);
		}

		static List<string> Steps()
		{
			List<string> steps = new List<string>();
			using (IDataReader r = DB.Singleton.GetSteps())
				while (r.Read()) steps.Add(r["type"] + " " + r["command"]);
			return steps;
		}

		static int Logged(string message)
		{
			int n = 0;
			using (IDataReader r = DB.Singleton.GetLogs("1"))
				while (r.Read()) if ((string)r["message"] == message) n++;
			return n;
		}

		[Fact]
		public void ConvertToPdfWritesEveryPage()
		{
			string doc = WriteDoc(TempDir(), "doc", "Converted");
			string pdf = Path.ChangeExtension(doc, "pdf");
			Assert.Equal(0, Mode("/converttopdf", doc, pdf));
			string text = Sh("pdftotext", pdf, "-");
			Assert.Contains("Converted page one", text);
			Assert.Contains("Converted page two", text);
		}

		[Fact]
		public void ReprintPrintsTheFirstPageOnTheCupsQueue()
		{
			// A random mark tells this run's PDF apart from others already in the shared PDF
			// folder.
			string mark = "Reprint" + new Random().Next(100000, 999999);
			string doc = WriteDoc(TempDir(), "doc", mark);
			string pdfs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
			Directory.CreateDirectory(pdfs);
			// Files that already exist are skipped when looking for the new job.
			HashSet<string> before = new HashSet<string>(Directory.GetFiles(pdfs));
			Assert.Equal(0, Mode("/reprint", doc, "XMLPDF"));
			// cups-pdf writes the job into $HOME/PDF some seconds later.
			string text = null;
			// Polls every 500 ms for up to 60 seconds.
			for (int i = 0; i < 120 && text == null; i++)
			{
				Thread.Sleep(500);
				foreach (string f in Directory.GetFiles(pdfs).Where(f => !before.Contains(f)))
				{
					string t = Sh("pdftotext", f, "-");
					if (t != null && t.Contains(mark)) text = t;
				}
			}
			Assert.Contains(mark + " page one", text);
			// /reprint prints the first page only.
			Assert.DoesNotContain("page two", text);
		}

		[Fact]
		public void ReprintDrawsTheImageOfA96DpiDocumentAtItsSize()
		{
			// The page that /reprint draws, here on a 72 DPI bitmap: a pixel a point.
			string doc = Path.Combine(TempDir(), "doc.xml");
			// 960 px at 96 DPI: 10 inches wide, 720 points.
			File.WriteAllText(doc, "<printjob dpi='96'><page number='1' width-px='1000' height-px='100' orientation='portrait'><image left='0' top='0' width='960' height='20' src='doc_image.jpg'/></page></printjob>");
			using (Bitmap b = new Bitmap(4, 4))
			{
				// A black image makes the drawn area easy to tell from the white page.
				using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Black);
				b.Save(doc.Replace(".xml", "_image.jpg"), ImageFormat.Jpeg);
			}
			// Sets Plugin.Current only if it has not been set already.
			if (Plugin.Current == null) Plugin.Current = new Plugin(Dict.Singleton, DB.Singleton);
			Printer printer = new Printer();
			// The private fileName field is set through reflection so the page can be drawn
			// without starting the mode.
			typeof(Printer).GetField("fileName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(printer, doc);
			using (Bitmap page = new Bitmap(1000, 20))
			{
				page.SetResolution(72, 72);
				using (Graphics g = Graphics.FromImage(page))
				{
					g.Clear(Color.White);
					// PrintXmlPage is called directly with the bitmap's Graphics and a null
					// sender.
					typeof(Printer).GetMethod("PrintXmlPage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(printer, new object[] { null, new PrintPageEventArgs(g, Rectangle.Empty, Rectangle.Empty, null) });
				}
				// The image ends at 720 on this bitmap, so x = 710 is inside it and x = 730 is
				// past it.
				Assert.Equal(Color.Black.ToArgb(), page.GetPixel(710, 10).ToArgb());
				Assert.Equal(Color.White.ToArgb(), page.GetPixel(730, 10).ToArgb());
			}
		}

		[Fact]
		public void SaveAsCopiesDocumentImagesAndFontsOrLogsCancel()
		{
			string dir = TempDir();
			string doc = WriteDoc(dir, "doc", "Saved");
			// saved is a sibling of docs, so the unchanged ../outside_image.png still reaches the
			// same file from there.
			string target = Path.Combine(dir, "..", "saved");
			Directory.CreateDirectory(target);
			using (Process p = Xmlprn.Start("/saveas", doc))
			{
				FileDialog("Save As", Path.Combine(target, "copy.xml"));
				Assert.Equal(0, Ended(p));
			}
			string saved = File.ReadAllText(Path.Combine(target, "copy.xml"));
			// The image and font inside the document folder are copied and renamed after the new
			// document name.
			Assert.Contains("src=\"copy_image.png\"", saved);
			Assert.Contains("font-face=\"copy_font.ttf\"", saved);
			// A reference outside the document folder is kept as written.
			Assert.Contains("src=\"../outside_image.png\"", saved);
			Assert.True(File.Exists(Path.Combine(target, "copy_image.png")));
			Assert.True(File.Exists(Path.Combine(target, "copy_font.ttf")));

			// The cancel is only seen in the shared log, so the count before the run is compared
			// with the count after.
			Xmlprn.EnsureDispatcher();
			int cancelled = Logged("Save as dialog cancelled");
			using (Process p = Xmlprn.Start("/saveas", doc))
			{
				Xdo("windowfocus", "--sync", Window("Save As"));
				// Escape closes the Save As dialog without a file.
				Xdo("key", "Escape");
				Assert.Equal(0, Ended(p));
			}
			Assert.Equal(cancelled + 1, Logged("Save as dialog cancelled"));
		}

		[Fact]
		public void DeleteRemovesDocumentAndItsFilesInsideItsFolder()
		{
			string dir = TempDir();
			string doc = WriteDoc(dir, "doc", "Deleted");
			Assert.Equal(0, Mode("/delete", doc));
			// The XML file, its font and its image are all removed.
			Assert.Empty(Directory.GetFiles(dir));
			// A file outside the document's folder stays, even though the document refers to it.
			Assert.True(File.Exists(Path.Combine(dir, "..", "outside_image.png")));
		}

		[Fact]
		public void ImportAndExportGoThroughTheDispatcher()
		{
			string dir = TempDir();
			Xmlprn.EnsureDispatcher();
			// The values set here are exported and later restored, so the test can tell which
			// import took effect.
			Assert.Equal(0, Mode("/configure", "clearsteps", "outputdir=/tmp/exported", "step=add,3,autoselect"));
			string dat = Path.Combine(dir, "settings.dat");
			Assert.Equal(0, Mode("/export", dat));
			Assert.True(File.Exists(dat));

			string json = Path.Combine(dir, "settings.json");
			// A JSON file marked as settings, with one step of type 2.
			File.WriteAllText(json, "{\"type\":\"settings\",\"outputdir\":\"/tmp/imported\",\"steps\":[{\"printer\":null,\"type\":2,\"command\":\"XMLPDF\"}]}");
			Assert.Equal(0, Mode("/import", json));
			Assert.Equal("/tmp/imported", Setting("outputdir"));
			// Importing replaces the steps instead of adding to them.
			Assert.Equal(new[] { "2 XMLPDF" }, Steps());

			// Importing the .dat restores the exported values, so both file forms are accepted.
			Assert.Equal(0, Mode("/import", dat));
			Assert.Equal("/tmp/exported", Setting("outputdir"));
			Assert.Equal(new[] { "3 autoselect" }, Steps());

			string def = Path.Combine(dir, "definition.json");
			// A file marked as a definition adds a definition instead of changing the settings.
			File.WriteAllText(def, "{\"type\":\"definition\",\"name\":\"ImportedByMode\",\"fields\":[],\"documents\":[]}");
			Assert.Equal(0, Mode("/import", def));
			List<string> names = new List<string>();
			using (IDataReader r = DB.Singleton.GetDefinitions())
				while (r.Read()) names.Add((string)r["name"]);
			Assert.Contains("ImportedByMode", names);
			// Clears the imported steps so later tests start without them.
			Mode("/configure", "clearsteps");
		}

		[Fact]
		public void ImportOfAMissingFileAnswersItsErrorAndKeepsTheSettingsPage()
		{
			string missing = Path.Combine(TempDir(), "missing.json");
			Xmlprn.EnsureDispatcher();
			Assert.Equal(0, Mode("/configure", "outputflags=100000"));
			// A missing file does not change the exit code.
			Assert.Equal(0, Mode("/import", missing));
			// The settings page is still served as HTML after the failed import.
			Assert.StartsWith("<!DOCTYPE html>", Xmlprn.Get("settings"));
			// The import page answers with an HTML fragment that starts with the file-not-found
			// message.
			Assert.StartsWith("<div>Could not find file", Xmlprn.Get("import?file=" + Uri.EscapeDataString(missing)));
		}

		[Fact]
		public void ExportFileAndImportFileUseTheDialogs()
		{
			string dir = TempDir();
			// Step type 5 takes a URL as its command.
			Assert.Equal(0, Mode("/configure", "clearsteps", "outputdir=/tmp/dialog", "step=add,5,http://127.0.0.1/post"));
			using (Process p = Xmlprn.Start("/exportfile"))
			{
				// The path is typed without an extension; the file is found afterwards as
				// exported.dat.
				FileDialog("Save As", Path.Combine(dir, "exported"));
				Assert.Equal(0, Ended(p));
			}
			Assert.True(File.Exists(Path.Combine(dir, "exported.dat")));

			// The settings are changed so that the import has something to restore.
			Assert.Equal(0, Mode("/configure", "clearsteps", "outputdir=/tmp/changed"));
			using (Process p = Xmlprn.Start("/importfile"))
			{
				FileDialog("Open", Path.Combine(dir, "exported.dat"));
				Assert.Equal(0, Ended(p));
			}
			Assert.Equal("/tmp/dialog", Setting("outputdir"));
			Assert.Equal(new[] { "5 http://127.0.0.1/post" }, Steps());
			Mode("/configure", "clearsteps");
		}

		[Fact]
		public void ImportFileAndExportFileTellWhyTheyFailed()
		{
			string dat = Path.Combine(TempDir(), "typeless.dat");
			// The file holds data with no type key, which the import reports in a message box.
			Util.SaveJsonDataFile(dat, new System.Collections.Hashtable { { "outputdir", "/tmp/typeless" } });
			using (Process p = Xmlprn.Start("/importfile"))
			{
				FileDialog("Open", dat);
				Assert.Contains("Unexpected format (missing type attribute)", ReadMessage());
				Assert.Equal(0, Ended(p));
			}
			// No file can be made in /proc, even by root.
			using (Process p = Xmlprn.Start("/exportfile"))
			{
				// The error message must name the path that could not be written.
				FileDialog("Save As", "/proc/settings.dat");
				Assert.Contains("/proc/settings.dat", ReadMessage());
				Assert.Equal(0, Ended(p));
			}
		}

		/// <summary>
		/// Reads size bytes as a big-endian integer, the byte order TrueType uses: bytes 00 03 00
		/// 01 give 0x30001.
		/// </summary>
		static int BigEndian(byte[] b, int at, int size)
		{
			int v = 0;
			for (int i = 0; i < size; i++) v = v << 8 | b[at + i];
			return v;
		}

		static Dictionary<int, char> CharacterMap(byte[] font)
		{
			// The font class parses the stream and must report success; CharacterMap maps glyph
			// indices to characters.
			ObfuscatedFont of = new ObfuscatedFont(new MemoryStream(font), null);
			Assert.True(of.Process());
			return of.CharacterMap;
		}

		[Fact]
		public void ConvertMapsTheGlyphsOfATrueTypeFontToItsCharacters()
		{
			byte[] font = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
			// 'A' lies in a format 4 segment mapped by idDelta, U+FB01 (fi) in one mapped through idRangeOffset.
			Dictionary<int, char> map = CharacterMap(font);
			Assert.Equal('A', map[36]);
			Assert.Equal('\uFB01', map[5042]);
			// The same font with its Windows Unicode subtable (3, 1) moved to the end of the file.
			int cmap = 12;
			while (Encoding.ASCII.GetString(font, cmap, 4) != "cmap") cmap += 16;
			// A directory record holds its table's offset at +8.
			cmap = BigEndian(font, cmap + 8, 4);
			// The cmap header is 4 bytes (version and subtable count), followed by 8-byte encoding
			// records.
			int record = cmap + 4;
			while (BigEndian(font, record, 4) != 0x30001) record += 8;
			// A record's subtable offset is counted from the start of the cmap table.
			int sub = cmap + BigEndian(font, record + 4, 4);
			// A format 4 subtable stores its byte length at +2; a copy of the whole subtable is
			// appended to the file.
			byte[] moved = font.Concat(font.Skip(sub).Take(BigEndian(font, sub + 2, 2))).ToArray();
			// The record is pointed at the copy: its offset from the cmap start is the old file
			// length minus cmap, and BitConverter's little-endian bytes are reversed to make them
			// big-endian.
			BitConverter.GetBytes(font.Length - cmap).Reverse().ToArray().CopyTo(moved, record + 4);
			Assert.Equal('\uFB01', CharacterMap(moved)[5042]);
		}

		[Fact]
		public void ConvertStartsEachSubpathAtItsMovePoint()
		{
			System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
			xml.LoadXml("<page/>");
			// Each M starts a new line element with style "beginning", so the second subpath
			// starts at 192,192 instead of continuing from 96,96.
			new XmlElementWrapper(xml.DocumentElement).PrependPathChilds("path", "M 0,0 L 96,0 L 96,96 M 192,192 L 288,192", 96, Rectangle.Empty, null);
			Assert.Equal("<page><path><line style=\"beginning\"><point x=\"0\" y=\"0\" /><point x=\"96\" y=\"0\" /><point x=\"96\" y=\"96\" /></line>"
				+ "<line style=\"beginning\"><point x=\"192\" y=\"192\" /><point x=\"288\" y=\"192\" /></line></path></page>", xml.DocumentElement.OuterXml);
		}

		[Fact]
		public void ConfigureStoresOptionsStepsAndOnlyInstalledLanguages()
		{
			Assert.Equal(0, Mode("/configure", "outputdir=/tmp/configured", "outputflags=101", "proxyserver=127.0.0.1:3128",
				"proxyuser=anna", "proxypwd=secret", "step=clear", "step=add,3,autoselect", "addstep=5,http://127.0.0.1/post", "language=en-US"));
			Assert.Equal("/tmp/configured", Setting("outputdir"));
			Assert.Equal("101", Setting("outputflags"));
			Assert.Equal("127.0.0.1:3128", Setting("proxyserver"));
			Assert.Equal("anna", Setting("proxyuser"));
			// The proxy password is stored encrypted, and Util.Decrypt recovers it.
			Assert.Equal("secret", Util.Decrypt(Setting("proxypwd")));
			Assert.Equal(new[] { "3 autoselect", "5 http://127.0.0.1/post" }, Steps());
			Assert.Equal("en-US", Setting("language"));

			// An unknown language is ignored, an empty value stores an empty string, and
			// clearsteps removes every step.
			Assert.Equal(0, Mode("/configure", "language=xx-XX", "clearsteps", "proxyserver=", "proxyuser="));
			Assert.Equal("en-US", Setting("language"));
			Assert.Equal("", Setting("proxyuser"));
			Assert.Empty(Steps());
		}

		[Fact]
		public void VersionShowsTheVersionAndThePlugin()
		{
			using (Process p = Xmlprn.Start("/version"))
			{
				string text = ReadMessage();
				Assert.Equal(0, Ended(p));
				Assert.Contains("XML Printer version: " + typeof(Program).Assembly.GetName().Version, text);
				// With no plugin.dll present the version box says no plugin is loaded.
				Assert.Contains("Plugin loaded: (none)", text);
			}
		}

		[Fact]
		public void RegisterChecksItsFieldsAndRefusesRegistrationAndKey()
		{
			using (Process p = Xmlprn.Start("/register"))
			{
				string w = Window("XML Printer Registration");
				// y = 69, 125, 220: the name, e-mail and licence key boxes.
				Action<int> click = y => Xdo("mousemove", "--window", w, "340", y.ToString(), "click", "1");
				Xdo("windowfocus", "--sync", w);
				// Submitting the empty form reports the missing name first.
				Xdo("key", "Return");
				Assert.Contains("Please enter your first and last name.", ReadMessage());
				click(69);
				Xdo("type", "Anna Lopez");
				Xdo("key", "Tab", "Tab");
				Xdo("type", "anna-at-example");
				Xdo("key", "Return");
				Assert.Contains("Please enter a valid e-mail address.", ReadMessage());
				click(125);
				Xdo("key", "End");
				Xdo("type", "@example.org");
				Xdo("key", "Return");
				Assert.Contains("Please select your country.", ReadMessage());
				click(125);
				// Tab moves to the country list, Down picks an entry, and Return submits.
				Xdo("key", "Tab", "Down", "Return");
				// The registration server doesn't answer here, so every registration is refused.
				Assert.Contains("The registration server could not be reached.", ReadMessage());
				click(220);
				Xdo("type", "ABCD-1234");
				Xdo("key", "Return");
				Assert.Contains("The license key is not valid.", ReadMessage());
				click(220);
				Xdo("key", "Escape");
				Assert.Equal(0, Ended(p));
			}
			// Since the key was refused, Util.Key stays empty.
			Assert.Equal(string.Empty, Util.Key);
		}

		[Fact]
		public void PageOpenersAskTheBrowserForTheDispatcherPages()
		{
			string bin = TempDir(), opened = Path.Combine(bin, "opened.txt"), path = Environment.GetEnvironmentVariable("PATH");
			// A fake xdg-open appends each URL it is given to opened.txt instead of opening a
			// browser.
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
			Sh("chmod", "+x", Path.Combine(bin, "xdg-open"));
			// The fake comes first on PATH for the modes started below.
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				foreach (string mode in new[] { "/stats", "/setup", "/scanner", "/logs" })
					Assert.Equal(0, Mode(mode));
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
			}
			// The URLs can arrive after the modes have exited, so this waits up to 30 seconds for
			// all four.
			for (int i = 0; i < 300 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 4); i++)
				Thread.Sleep(100);
			// Sorted, because the order of arrival varies; /setup opens the settings page and
			// /scanner opens xmlscanner.
			Assert.Equal(new[] { "http://localhost:57823/logs", "http://localhost:57823/settings", "http://localhost:57823/stats",
				"http://localhost:57823/xmlscanner" }, File.ReadAllLines(opened).OrderBy(u => u));
		}

		[Fact]
		public void DieEndsTheDispatcherAndNothingFailsWithoutOne()
		{
			string err = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XML Printer", "xmlprn.err");
			// xmlprn.err is read as UTF-16, and each line ending in ",dispatch,Terminating" counts
			// one ended dispatcher.
			Func<int> terminated = () => File.Exists(err) ? File.ReadAllLines(err, Encoding.Unicode).Count(l => l.EndsWith(",dispatch,Terminating")) : 0;
			Xmlprn.EnsureDispatcher();
			int before = terminated();
			Assert.Equal(0, Mode("/die"));
			// The dispatcher logs its end after its server stopped, so into xmlprn.err.
			for (int i = 0; i < 300 && terminated() == before; i++)
				Thread.Sleep(100);
			Assert.Equal(before + 1, terminated());
			// With the dispatcher gone, its pages can no longer be fetched.
			Assert.Throws<WebException>(() => Xmlprn.Get("logs"));

			string file = Path.Combine(TempDir(), "settings.dat");
			// /die with no dispatcher running still exits with 0.
			Assert.Equal(0, Mode("/die"));
			Assert.Equal(0, Mode("/import", file));
			Assert.Equal(0, Mode("/export", file));
			// Without a dispatcher the export writes no file.
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void PluginGetsFirstRefusalOnEveryMode()
		{
			string dll = Path.Combine(Xmlprn.Dir, "plugin.dll");
			CompilerParameters cp = new CompilerParameters(new[] { Path.Combine(Xmlprn.Dir, "Valrania.XMLPrinter.Lib.dll") }, dll);
			// Builds data/Plugin.cs against the library into plugin.dll in the program folder,
			// where the modes below load it.
			CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromFile(cp, Path.Combine(Xmlprn.Dir, "data", "Plugin.cs"));
			Assert.False(built.Errors.HasErrors);
			try
			{
				// /hello is a mode only the plugin knows.
				Assert.Equal(0, Mode("/hello", "plugin"));
				Assert.Equal("plugin", Setting("hello"));
				// The plugin stores greeting as hello.greeting, and outputflags still reaches the
				// normal settings.
				Assert.Equal(0, Mode("/configure", "greeting=hi", "outputflags=110"));
				Assert.Equal("hi", Setting("hello.greeting"));
				Assert.Equal("110", Setting("outputflags"));
				using (Process p = Xmlprn.Start("/version"))
				{
					Assert.Contains("Plugin loaded: Hello plugin", ReadMessage());
					Assert.Equal(0, Ended(p));
				}
			}
			finally
			{
				// Deleting the DLL lets later tests run without the plugin.
				File.Delete(dll);
			}
		}

		[Fact]
		public void UnknownModesAndWrongArgumentCountsAreUnrecognized()
		{
			// An unknown mode, and /delete without its file argument, both end in the unrecognized
			// message.
			foreach (string[] args in new[] { new[] { "/nosuchmode" }, new[] { "/delete" } })
				using (Process p = Xmlprn.Start(args))
				{
					Assert.Contains("Unrecognized request: \"" + args[0] + "\"", ReadMessage());
					Assert.Equal(0, Ended(p));
				}
		}
	}
}
