/*
 * Builds the XML Scanner page and turns one scanned page into an OCR output file. OnXmlScanner
 * fills the xmlscanner template with four option lists: scanners, OCR languages, resolutions and
 * spelling dictionaries, each preselecting its stored setting through Option. OnScan finds the
 * requested device by name and sets its resolution. It then transfers a PNG, saves it under a
 * fresh GUID name, runs Ocr into the next free output file and answers with a short XML summary.
 * Both handlers return 200 whatever happens; failures only reach the log, and for a scan also an
 * error attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Windows.Forms;
using Valrania.XMLPrinter.Lib;
using Valrania.XMLPrinter.OCR;
using Valrania.XMLPrinter.Utils;
using WIA;

namespace Valrania.XMLPrinter.Dispatcher
{
	/// <summary>
	/// The XML Scanner: its page (xmlscanner) and the scan of one page into a printjob file (scan).
	/// </summary>
	internal partial class Dispatch
	{
		private int OnXmlScanner(HttpReqResp reqResp)
		{
			try
			{
				HttpRequestResponseWriter w = new HttpRequestResponseWriter(reqResp, Dict.Singleton["xml_scanner"]);

				string scanners = String.Empty;
				// Both the value and the text of each option are the device's Name property; the
				// option is preselected when that name equals the stored xmls_scanner.
				foreach (DeviceInfo info in new DeviceManager().DeviceInfos)
					scanners += Option((string) info.Properties["Name"].get_Value(), (string) info.Properties["Name"].get_Value(), (string) DB.Singleton.GetSettings("xmls_scanner"));

				// Without MODI, GOcr reads the page whatever the language.
				string ocrLanguages = String.Empty;
				string[] languages = Ocr.GetLanguages();
				// GetLanguages may return null, and then the list holds the single choice "System
				// default".
				foreach (string language in languages ?? new string[] { "System default" })
					ocrLanguages += Option(language, language, (string) DB.Singleton.GetSettings("xmls_ocrlanguage"));

				string resolutions = String.Empty;
				foreach (string dpi in new string[] { "75", "150", "200", "300", "600" })
					resolutions += Option(dpi, dpi + " DPI", (string) DB.Singleton.GetSettings("xmls_dpi") ?? "300");

				string spellingLanguages = Option("none", "{dict:none}", (string) DB.Singleton.GetSettings("xmls_spellinglanguage"));
				// Every .aff file in the languages folder beside the executable adds an option
				// named after the file, so en_US.aff gives "en_US"; a missing folder throws, the
				// page is not written, and the error is logged.
				foreach (string aff in Directory.GetFiles(Path.Combine(Application.StartupPath, "languages"), "*.aff"))
					spellingLanguages += Option(Path.GetFileNameWithoutExtension(aff), Path.GetFileNameWithoutExtension(aff), (string) DB.Singleton.GetSettings("xmls_spellinglanguage"));

				Dictionary<string, string> pars = new Dictionary<string, string>();
				pars.Add("{scanners}", scanners);
				pars.Add("{ocr_languages}", ocrLanguages);
				pars.Add("{resolutions}", resolutions);
				pars.Add("{spelling_languages}", spellingLanguages);
				// Each key is a placeholder in the template that is replaced by its built option
				// list.
				w.WriteTemplate(Properties.Resources.xmlscanner_html, pars);

				w.CloseWriter("Content-Type", "text/html; charset=utf-8");
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			// The status is 200 even when building the page failed.
			return 200;
		}

		private static string Option(string value, string text, string selected)
		{
			// Escaping keeps quotes and angle brackets in names from breaking the markup;
			// selection needs an exact, case-sensitive match, so a null setting selects nothing.
			// Example: Option("300", "300 DPI", "300") gives <option value="300"
			// selected="selected">300 DPI</option>.
			return "<option value=\"" + SecurityElement.Escape(value) + "\"" + (value == selected ? " selected=\"selected\"" : String.Empty) + ">" + SecurityElement.Escape(text) + "</option>";
		}

		/// <summary>
		/// Scans one page of the named scanner at the asked resolution into a PNG in the data folder
		/// and writes its text (OCR) to the next output file.
		/// </summary>
		private int OnScan(HttpReqResp reqResp)
		{
			try
			{
				// A missing or non-numeric dpi throws here and is answered with the error element.
				int dpi = int.Parse(reqResp["dpi"]);

				Device device = null;
				// The loop does not stop at a match, so if two devices share the name, the last
				// one is the one connected.
				foreach (DeviceInfo info in new DeviceManager().DeviceInfos)
				{
					if ((string) info.Properties["Name"].get_Value() == reqResp["scanner"])
						device = info.Connect();
				}

				if (device == null)
					throw new Exception("Scanner \"" + reqResp["scanner"] + "\" not found");

				// WIA counts items from 1.
				Item item = device.Items[1];
				// set_Value takes its argument by ref as object, so the number is boxed once and
				// used for both axes.
				object resolution = dpi;
				item.Properties["6147"].set_Value(ref resolution); // horizontal resolution
				item.Properties["6148"].set_Value(ref resolution); // vertical resolution
				ImageFile image = (ImageFile) item.Transfer(FormatID.wiaFormatPNG);

				// The GUID name keeps two scans from overwriting each other's image in the shared
				// data folder.
				string imageFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XML Printer"), Guid.NewGuid().ToString() + ".png");
				image.SaveFile(imageFile);

				// The OCR text goes to the next unused numbered .xml name in the configured output
				// folder.
				string outputFile = GetAvailableFile(DB.Singleton.GetSettings().OutputDir, "xml");
				new Ocr().Process(imageFile, outputFile, dpi, image.Width, image.Height, reqResp["language"]);

				// Every value taken from a file name or the request is escaped before it enters
				// the reply.
				reqResp.Write("<scan><image>" + SecurityElement.Escape(imageFile) + "</image><output>" + SecurityElement.Escape(outputFile) + "</output><dpi>" + dpi + "</dpi><language>" + SecurityElement.Escape(reqResp["language"]) + "</language></scan>");
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "scan", ex.ToString());
				// The client sees only the exception message; the full trace goes to the log under
				// "scan".
				reqResp.Write("<scan error=\"" + SecurityElement.Escape(ex.Message) + "\"/>");
			}

			return 200;
		}
	}
}
