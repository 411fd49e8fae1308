/*
 * Runs a local HTTP server inside the Windows Forms application context and maps each request name
 * to a handler that prints, converts, configures, scans or reports. The main print path goes like
 * this: the monitor asks startdoc for a spool path in the data folder, writes an XPS file there,
 * and then calls enddoc. Enddoc turns that file into numbered XML or XPS output and runs the
 * stored post-process steps on it. The other handlers build the HTML settings, log and stats
 * pages, or start helper processes. The writeAjax and importProcessId fields carry state from one
 * request to the next.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Printing;
using System.Reflection;
using System.Resources;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Valrania.XMLPrinter.Dom;
using Valrania.XMLPrinter.Lib;
using Valrania.XMLPrinter.Lib.Custom;
using Valrania.XMLPrinter.Utils;
using NHunspell;

namespace Valrania.XMLPrinter.Dispatcher
{
	internal partial class Dispatch : ApplicationContext
	{
		/// <summary>
		/// Holds the handler table built in the constructor, and OnApplicationExit stops it when
		/// the application exits.
		/// </summary>
		private HttpServer httpServer = new HttpServer();
		/// <summary>
		/// Serves the embedded images and script in OnResource, and OnResource creates it again if
		/// it is null.
		/// </summary>
		private ResourceManager resourceManager;
		/// <summary>
		/// When true, OnSettings writes a bare fragment with no page title or headers for the Ajax
		/// updater, then sets it back to false. OnImport and OnExport set it just before they call
		/// OnSettings.
		/// </summary>
		private bool writeAjax;
		/// <summary>
		/// Process id of the running xmlprn.exe import dialog, or -1 when no import has been
		/// started.
		/// </summary>
		private int importProcessId;

		internal Dispatch()
		{
			// A DispatcherAlreadyRunningException passes through unchanged. Any other failure,
			// including the LogException thrown below, is logged and wrapped in a
			// DispatcherException.
			try 
			{
				Application.ApplicationExit += new EventHandler(OnApplicationExit);

				writeAjax = false;

				try
				{
					string[] logFiles = new string[] {"xmlpmon.err", "xmlprn.err"};
					// The same common application data folder that startdoc and InDataFolder use.
					string xmlpFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XML Printer");
					// Moves each leftover error file into the database log, one entry per line,
					// and deletes the file so the same entries are not imported again on the next
					// start.
					foreach (string logFile in logFiles)
					{
						string logFilename = Path.Combine(xmlpFolder, logFile);
						if (! File.Exists(logFilename))
							continue;

						// Reads the file as UTF-16.
						string[] entries = File.ReadAllLines(logFilename, Encoding.Unicode);
						foreach (string entry in entries)
							DB.Singleton.LogError(entry);

						File.Delete(logFilename);
					}
				}
				catch (Exception ex)
				{
					throw new LogException(ex);
				}

				resourceManager = new ResourceManager("Valrania.XMLPrinter.Properties.Resources", GetType().Assembly);
				// -1 means no import process, so GetProcessById fails and OnSettings reports that
				// nothing is importing.
				importProcessId = -1;

				// Each name is matched against the requested script name. The five resource names
				// all share OnResource, which tells them apart by their extension.
				httpServer.AddHandler("log", new HttpRequestHandlerDelegate(OnLog));
				httpServer.AddHandler("startdoc", new HttpRequestHandlerDelegate(OnStartDoc));
				httpServer.AddHandler("enddoc", new HttpRequestHandlerDelegate(OnEndDoc));
				httpServer.AddHandler("convert", new HttpRequestHandlerDelegate(OnConvert));
				httpServer.AddHandler("print", new HttpRequestHandlerDelegate(OnPrint));
				httpServer.AddHandler("setup", new HttpRequestHandlerDelegate(OnSetup));
				httpServer.AddHandler("die", new HttpRequestHandlerDelegate(OnDie));
				httpServer.AddHandler("import", new HttpRequestHandlerDelegate(OnImport));
				httpServer.AddHandler("export", new HttpRequestHandlerDelegate(OnExport));
				httpServer.AddHandler("stats", new HttpRequestHandlerDelegate(OnStats));
				httpServer.AddHandler("settings", new HttpRequestHandlerDelegate(OnSettings));
				httpServer.AddHandler("setsettings", new HttpRequestHandlerDelegate(OnSetSettings));
				httpServer.AddHandler("xmlscanner", new HttpRequestHandlerDelegate(OnXmlScanner));
				httpServer.AddHandler("scanimage", new HttpRequestHandlerDelegate(OnScanImage));
				httpServer.AddHandler("scan", new HttpRequestHandlerDelegate(OnScan));
				httpServer.AddHandler("image", new HttpRequestHandlerDelegate(OnImage));
				httpServer.AddHandler("composer", new HttpRequestHandlerDelegate(OnComposer));
				httpServer.AddHandler("addstep", new HttpRequestHandlerDelegate(OnAddStep));
				httpServer.AddHandler("removestep", new HttpRequestHandlerDelegate(OnRemoveStep));
				httpServer.AddHandler("movestep", new HttpRequestHandlerDelegate(OnMoveStep));
				httpServer.AddHandler("logs", new HttpRequestHandlerDelegate(OnLogs));
				httpServer.AddHandler("reportbug", new HttpRequestHandlerDelegate(OnReportBug));
				httpServer.AddHandler("logo.png", new HttpRequestHandlerDelegate(OnResource));
				httpServer.AddHandler("info.png", new HttpRequestHandlerDelegate(OnResource));
				httpServer.AddHandler("warning.png", new HttpRequestHandlerDelegate(OnResource));
				httpServer.AddHandler("error.png", new HttpRequestHandlerDelegate(OnResource));
				httpServer.AddHandler("prototype.js", new HttpRequestHandlerDelegate(OnResource));

				// Start returns false when the port cannot be taken, which is treated as a second
				// running dispatcher.
				if (!httpServer.Start(57823))
				{
					DB.Singleton.Log(DB.LOG_WARNING, "dispatch", "Another instance already running");
					throw new DispatcherAlreadyRunningException();
				}

				// The plugin gets the server only after it has started, so it can add its own
				// handlers.
				Plugin.Current.DispatchInitServer(httpServer);
			}
			catch (DispatcherAlreadyRunningException)
			{
				throw;
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
				throw new DispatcherException(ex);
			}
			
			DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Starting version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
		}

		private void OnApplicationExit(object sender, EventArgs e)
		{
			// Application.Exit, which OnDie calls, raises ApplicationExit and so comes here.
			httpServer.Stop();
		}

		private int OnLog(HttpReqResp reqResp)
		{
			// A missing level is not checked, so int.Parse decides what happens then. The module
			// defaults to monitor.
			if (reqResp["msg"] == null)
				return 400;

			DB.Singleton.BaseLog(int.Parse(reqResp["level"]), reqResp["module"] == null ? "monitor" : reqResp["module"], reqResp["msg"]);

			return 200;
		}

		private int OnStartDoc(HttpReqResp reqResp)
		{
			// Hands the monitor a new GUID-named .xps path in the data folder. Enddoc later
			// accepts only files in this folder.
			reqResp.Write(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XML Printer", Guid.NewGuid().ToString() + ".xps"));
			
			return 200;
		}

		private static bool InDataFolder(string file) // whether the file lies in the data folder, where startdoc and scan name theirs
		{
			// Compares the parent folder of the full path exactly, so a file in a subfolder fails.
			// For example, a path ending in XML Printer\sub\a.xps has the parent ...\XML
			// Printer\sub and is refused.
			return Path.GetDirectoryName(Path.GetFullPath(file)) == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XML Printer");
		}

		private int OnEndDoc(HttpReqResp reqResp)
		{
			try
			{
				// File, name, printer and from are all needed. Apart from these 400 replies, the
				// handler returns 200 even when a later step fails, and logs the failure.
				if (reqResp["file"] == null || reqResp["name"] == null || reqResp["printer"] == null || reqResp["from"] == null)
					return 400;

				// The spool file is one that startdoc named in the data folder.
				if (! InDataFolder(reqResp["file"]))
					return 400;

				DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Monitor finished writing into " + reqResp["file"]);

				// If no key is stored, it runs the registration tool and waits for it. It then
				// checks the key again, and if there is still none it deletes the spool file and
				// stops.
				if (Util.Key == String.Empty)
					Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/register").WaitForExit();

				if (Util.Key == String.Empty)
				{
					File.Delete(reqResp["file"]);
					DB.Singleton.Log(DB.LOG_WARNING, "dispatch", "XML Printer not registered");
					return 200;
				}

				Settings settings = DB.Singleton.GetSettings();
				string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();

				// The print is recorded before the output is produced, so it is counted even if
				// conversion fails.
				Util.RecordPrint(reqResp["file"], ver, settings);

				// OutputFlags[5] selects the format: '0' gives XML and '1' gives XPS.
				// GetAvailableFile picks the next free numbered name in the output folder.
				string fileName = GetAvailableFile(settings.OutputDir, settings.OutputFlags[5] == '0' ? "xml" : "xps");

				if (settings.OutputFlags[5] == '0') // xml
				{
					// Creates the file empty at once so the name is taken. The next call to
					// GetAvailableFile then sees it and moves on to the following number.
					File.AppendAllText(fileName, String.Empty);

					try 
					{
						// Runs this same executable with /convert and waits for it. Quotes inside
						// the document name are doubled so the name stays a single argument.
						Process.Start(Assembly.GetExecutingAssembly().Location, "/convert \"" + reqResp["file"] + "\" \"" + fileName + "\" " + settings.OutputFlags + " \"" + reqResp["name"].Replace("\"", "\"\"") + "\" \"" + reqResp["from"] + "\" " + ver + " \"" + reqResp["printer"] + "\"").WaitForExit();
					}
					catch (Exception ex)
					{
						DB.Singleton.Log(DB.LOG_ERROR, "convert", ex.ToString());
					}
				}
				else // xps
					File.Copy(reqResp["file"], fileName);

				// Reloads the definitions before the steps run, so a Parse step uses the current
				// set.
				DefinitionManager.Reload();
				PostProcess(fileName, reqResp["file"], reqResp["printer"], settings);

				string xpsFilename = reqResp["file"];
				// Deletes the spool file on a background thread. It tries up to 60 times, one
				// second apart, because the file may still be locked. If every try fails, the file
				// is left in place.
				new Thread(delegate() 
				{
					for (int i=0; i < 60; i++)
					{
						try {
							File.Delete(xpsFilename);
						}
						catch
						{
							Thread.Sleep(1000);
							continue;
						}

						break;
					}
				}).Start();
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			return 200;
		}

		private int OnConvert(HttpReqResp reqResp)
		{
			try
			{
				if (reqResp["file"] == null)
					return 400;

				if (! File.Exists(reqResp["file"]))
				{
					DB.Singleton.Log(DB.LOG_ERROR, "dispatch", "File " + reqResp["file"] + " for conversion does not exists");
					return 404;
				}

				DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Converting file " + reqResp["file"]);

				Settings settings = DB.Singleton.GetSettings();
				string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			
				Util.RecordPrint(reqResp["file"], ver, settings);

				if (settings.OutputFlags[5] == '0')
					Process.Start(Assembly.GetExecutingAssembly().Location, "/convert \"" + reqResp["file"] + "\" \"" + Path.ChangeExtension(reqResp["file"], "xml") + "\" " + settings.OutputFlags + " \"\" \"\\\\" + Environment.MachineName + "\\" + Environment.UserName + "\" " + ver).WaitForExit();
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			return 200;
		}
		
		private int OnPrint(HttpReqResp reqResp)
		{
			try
			{
				// Printer names are compared in lower case. The file is added as a job to every
				// queue whose name matches. If none matches, nothing is printed and the reply is
				// still 200.
				if (reqResp["file"] == null || reqResp["printer"] == null)
					return 400;

				if (! File.Exists(reqResp["file"]))
				{
					DB.Singleton.Log(DB.LOG_ERROR, "dispatch", "File " + reqResp["file"] + " for printing does not exists");
					return 404;
				}

				LocalPrintServer printServer = new LocalPrintServer();
				foreach (PrintQueue pq in printServer.GetPrintQueues())
				{
					if (pq.Name.ToLower() == reqResp["printer"].ToLower())
						pq.AddJob(Path.GetFileName(reqResp["file"]), reqResp["file"], false);
				}
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}
			
			return 200;
		}

		private int OnSetup(HttpReqResp reqResp)
		{
			DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Configure");
			// Opens this server's own settings page in the browser.
			Util.OpenUrl("http://127.0.0.1:57823/settings");

			return 200;
		}

		private int OnDie(HttpReqResp reqResp)
		{
			DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Termination request");
			Application.Exit();

			return 200;
		}

		private int OnImport(HttpReqResp reqResp)
		{
			string file = reqResp["file"];
			writeAjax = true;

			// Polling branch. While the import process is still running, it sends a script that
			// asks for import?status=importing again one second later. Once the process has ended,
			// or its id cannot be found, it shows the settings page and clears the id.
			if (reqResp["status"] == "importing" || importProcessId != -1)
			{
				try 
				{
					if (Process.GetProcessById(importProcessId).HasExited) // Mono finds its ended children
						throw new ArgumentException();
					reqResp.Write("<script type=\"text/javascript\"> setTimeout(\"new Ajax.Updater('content', 'import?status=importing', {evalScripts:true})\", 1000); </script>");
					OnSettings(reqResp);
				} 
				catch 
				{ 
					OnSettings(reqResp);
					importProcessId = -1;
				}

				return 200;
			}

			DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Importing file " + file);

			// With no file given, it starts the import dialog and stores its id. It then calls
			// itself again, which goes into the polling branch above because the id is no longer
			// -1.
			if (file == null || file == String.Empty)
			{
				importProcessId = Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/importfile").Id;
				OnImport(reqResp);

				return 200;
			}

			try
			{
				// A .json file is decoded directly, and any other file goes through
				// Util.LoadJsonDataFile. Only the types definition and settings are imported. Any
				// other type is ignored without a message.
				Hashtable data = file.EndsWith(".json") ? Lib.Utils.JSON.JsonDecode(File.ReadAllText(file, Encoding.UTF8)) as Hashtable : Util.LoadJsonDataFile(file);

				if (! data.Contains("type"))
					throw new Exception("Unexpected format (missing type attribute)");

				if ((string) data["type"] == "definition")
					DefinitionManager.Singleton.ImportDefinition(data);
				else if ((string) data["type"] == "settings")
					Settings.ImportSettings(data);

				OnSettings(reqResp);
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
				// The message is escaped before it goes into the Ajax fragment.
				reqResp.Write("<div>" + SecurityElement.Escape(ex.Message) + "</div>");
				OnSettings(reqResp);
			}

			return 200;
		}

		private int OnExport(HttpReqResp reqResp)
		{
			string file = reqResp["file"];
			writeAjax = true;

			// The settings fragment is written first. The export then runs, and any error is added
			// after it.
			OnSettings(reqResp);

			DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Exporting file " + file);

			if (file == null || file == String.Empty)
			{
				// With no file given, it only opens the export dialog and does not wait for it.
				Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/exportfile");
				return 200;
			}

			try
			{
				Settings.ExportSettings(file);
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
				reqResp.Write("<div>" + SecurityElement.Escape(ex.Message) + "</div>");
			}

			return 200;
		}

		private int OnStats(HttpReqResp reqResp)
		{
			try
			{
				// The counts are inserted into the page as numbers. A chart image appears only
				// when the database returns a chart query.
				HttpRequestResponseWriter w = new HttpRequestResponseWriter(reqResp, Dict.Singleton["xml_printer_stats"]);
				w.Write("<table width='100%'><tr><td>{dict:documents_printed}: <span style='font-size: 300%; font-weight: bold;'>" + DB.Singleton.GetPrintedDocuments() + "</span></td><td>{dict:pages_printed}: <span style='font-size: 300%; font-weight: bold;'>" + DB.Singleton.GetPrintedPages() + "</span></td></tr></table>");

				string query = DB.Singleton.GetChartQuery();
				if (query != null)
					w.Write("<p style='text-align: center;'><img src='http://chart.apis.google.com/chart?" + query + "'/></p>");

				w.CloseWriter("Content-Type", "text/html; charset=utf-8");
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			return 200;
		}

		private int OnSettings(HttpReqResp reqResp)
		{
			try
			{
				HttpRequestResponseWriter w = null;

				if (writeAjax)
					w = new HttpRequestResponseWriter(reqResp);
				else
					w = new HttpRequestResponseWriter(reqResp, Dict.Singleton["xml_printer_settings"] + (reqResp["printer"] != null ? " (" + reqResp["printer"] + ")" : String.Empty));

				Settings settings = DB.Singleton.GetSettings();

				// printers combo
				string strPrinters = String.Empty;
				foreach (string printerName in PrinterSettings.InstalledPrinters)
					strPrinters += "<option value=\"" + printerName + "\">" + printerName + "</option>";

				// steps
				string strSteps = String.Empty;
				using (IDataReader r = DB.Singleton.GetSteps())
				{
					while (r.Read())
					{
						string action = Dict.Singleton[((Step) (long) r["type"]).ToString()];
						// For a Parse step, the command autoselect is shown in the chosen
						// language. Any other command is shown as it is stored.
						string command = (Step) (long) r["type"] == Step.Parse && (string) r["command"] == "autoselect" ? Dict.Singleton["autoselect"] : (string) r["command"];
						// Each row links to removestep and movestep using the step id. A step with
						// no printer is shown as applying to any printer.
						strSteps += "<tr><td>" + r["ord"] + "</td><td>" + (r["printer"] != DBNull.Value ? Dict.Singleton[(string) r["printer"]] : "(" + Dict.Singleton["any"] + ")") + "</td><td>" + action + "</td><td>" + command + "</td><td><a href='removestep?id=" + r["id"] + "'>{dict:remove}</a> <a href='movestep?id=" + r["id"] + "&dir=up'>{dict:move_up}</a> <a href='movestep?id=" + r["id"] + "&dir=down'>{dict:move_down}</a></td></tr>";
					}

					if (strSteps == String.Empty)
						strSteps = "({dict:no_steps_defined})";
					else
						strSteps = "<table border=\"1\" width=\"100%\" cellspacing=\"0\" cellpadding=\"5\"><tr><th>{dict:order}</th><th>{dict:restricted_to_printer}</th><th>{dict:action}</th><th>{dict:command_printer_definition_url}</th><th>&nbsp;</th></tr>" + strSteps + "</table>";
				}

				string checkForUpdates = String.Empty;

				// The update checkbox is offered only when a key is stored. It is checked when the
				// setting is missing or equals 1.
				if (Util.Key != String.Empty)
					checkForUpdates = "<tr><td class=\"b\">{dict:check_for_updates}</td><td><input type=\"checkbox\" " + (DB.Singleton.GetSettings("checkforupdates") == null || (string) DB.Singleton.GetSettings("checkforupdates") == "1" ? "checked=\"checked\" " : String.Empty) + "name=\"checkforupdates\"/></td><td></td><tr>".Replace("{check}", checkForUpdates);

				string langOptions = "<select name=\"language\">";
				foreach (string lang in Dict.Singleton.SupportedLanguages.Keys)
					langOptions += "<option value=\"" + lang + "\"" + (lang == Dict.Singleton.Language ? " selected=\"selected\"" : String.Empty) + ">" + Dict.Singleton.SupportedLanguages[lang] + "</option>";

				langOptions += "</select>";

				// Reports true only while the recorded import process exists and has not exited. A
				// -1 id throws and gives false.
				string strImporting = "true";
				try { if (Process.GetProcessById(importProcessId).HasExited) strImporting = "false"; }
				catch {	strImporting = "false"; }

				string parseOptions = String.Empty;
				using (IDataReader r = DB.Singleton.GetDefinitions())
				{
					while (r.Read())
						parseOptions += "<option value=\"" + r["name"] + "\">" + r["name"] + "</option>";
				}

				Dictionary<string, string> pars = new Dictionary<string, string>();
				pars.Add("{outputdir}", settings.OutputDir);
				// Each output checkbox reads one position of OutputFlags, in the same order in
				// which OnSetSettings writes them.
				pars.Add("{outputtext}", settings.OutputFlags[0] == '1' ? "checked='checked'" : String.Empty);
				pars.Add("{outputimage}", settings.OutputFlags[1] == '1' ? "checked='checked'" : String.Empty);
				pars.Add("{outputpath}", settings.OutputFlags[2] == '1' ? "checked='checked'" : String.Empty);
				pars.Add("{outpututf16}", settings.OutputFlags[3] == '1' ? "checked='checked'" : String.Empty);
				pars.Add("{outputdtd}", settings.OutputFlags[4] == '1' ? "checked='checked'" : String.Empty);
				pars.Add("{outputxps}", settings.OutputFlags[5] == '1' ? "checked='checked'" : String.Empty);
				pars.Add("{proxyserver}", settings.ProxyServer);
				pars.Add("{proxyuser}", settings.ProxyUser);
				pars.Add("{licensekey}", Util.GetKey(false));
				pars.Add("{checkforupdates}", Util.Key == String.Empty ? "" : checkForUpdates);
				pars.Add("{printers}", strPrinters);
				pars.Add("{steps}", strSteps);
				pars.Add("{lang_options}", langOptions);
				pars.Add("{importing}", strImporting);
				pars.Add("{parse_options}", parseOptions);
				pars.Add("{more_settings}", Plugin.Current.DispatchMoreSettingsHtml);
				pars.Add("printername", Dict.Singleton["xml_printer"]);
				// Fills the embedded settings_html template by replacing each key with its value.
				w.WriteTemplate(Properties.Resources.settings_html, pars);

				if (writeAjax)
				{
					w.CloseWriter();
					writeAjax = false;
				}
				else
					w.CloseWriter("Content-Type", "text/html; charset=utf-8");
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			return 200;
		}

		private int OnSetSettings(HttpReqResp reqResp)
		{
			try
			{
				// Rebuilds OutputFlags as six characters of '1' or '0', with '1' for each checkbox
				// that posted on. The order is text, image, path, utf16, dtd and xps. For example,
				// only the image and xps boxes checked give 010001.
				if (reqResp["outputdir"] == null || reqResp["proxyserver"] == null || reqResp["proxyuser"] == null || reqResp["proxypwd"] == null)
					return 400;

				Settings settings = DB.Singleton.GetSettings();
				settings.OutputDir = reqResp["outputdir"];
				settings.OutputFlags = String.Empty;
				settings.OutputFlags += (reqResp["outputtext"] == "on" ? '1' : '0');
				settings.OutputFlags += (reqResp["outputimage"] == "on" ? '1' : '0');
				settings.OutputFlags += (reqResp["outputpath"] == "on" ? '1' : '0');
				settings.OutputFlags += (reqResp["outpututf16"] == "on" ? '1' : '0');
				settings.OutputFlags += (reqResp["outputdtd"] == "on" ? '1' : '0');
				settings.OutputFlags += (reqResp["outputxps"] == "on" ? '1' : '0');
				settings.ProxyServer = reqResp["proxyserver"];
				settings.ProxyUser = reqResp["proxyuser"];

				// An empty password field keeps the stored password.
				if (reqResp["proxypwd"] != String.Empty)
					settings.ProxyPwd = reqResp["proxypwd"];

				Util.Key = reqResp["licensekey"];

				DB.Singleton.SetSettings(settings);

				// With no key, update checks are forced on. With a key, they follow the checkbox.
				string checkForUpdates = Util.Key == String.Empty ? "1" : (reqResp["checkforupdates"] == null ? "0" : "1");
				DB.Singleton.SetSettings("checkforupdates", checkForUpdates);

				// An unsupported language is not saved. The settings saved above stay saved even
				// if this step throws.
				if (Dict.Singleton.SupportedLanguages.ContainsKey(reqResp["language"]))
				{
					DB.Singleton.SetSettings("language", reqResp["language"]);
					Dict.Singleton.Language = reqResp["language"];
				}
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			// Every outcome redirects the browser back to the settings page.
			reqResp.SetHeader("Location", "settings");
			return 301;
		}

		private int OnAddStep(HttpReqResp reqResp)
		{
			// Only the settings page's form adds a step: a POST from this server's own page, not one that another site sends.
			string from = reqResp.Request.Headers["Origin"] ?? reqResp.Request.Headers["Referer"];
			if (reqResp.Request.HttpMethod != "POST" || (from != null && !(from + "/").StartsWith("http://" + reqResp.Request.Url.Authority + "/")))
				return 403;

			try
			{
				// The printer value (any) is stored as null, meaning the step applies to every
				// printer. Convert_to_pdf, save_as and delete take no command, and an unknown
				// action adds nothing.
				if (reqResp["action"] == "execute")
					DB.Singleton.AddStep(reqResp["printer"] == "(any)" ? null : reqResp["printer"], Step.Execute, reqResp["execute"]);
				else if (reqResp["action"] == "reprint")
					DB.Singleton.AddStep(reqResp["printer"] == "(any)" ? null : reqResp["printer"], Step.Reprint, reqResp["reprint"]);
				else if (reqResp["action"] == "parse")
					DB.Singleton.AddStep(reqResp["printer"] == "(any)" ? null : reqResp["printer"], Step.Parse, reqResp["parse"]);
				else if (reqResp["action"] == "post")
					DB.Singleton.AddStep(reqResp["printer"] == "(any)" ? null : reqResp["printer"], Step.Post, reqResp["post"]);
				else if (reqResp["action"] == "convert_to_pdf")
					DB.Singleton.AddStep(reqResp["printer"] == "(any)" ? null : reqResp["printer"], Step.ConvertToPdf, String.Empty);
				else if (reqResp["action"] == "save_as")
					DB.Singleton.AddStep(reqResp["printer"] == "(any)" ? null : reqResp["printer"], Step.SaveAs, String.Empty);
				else if (reqResp["action"] == "delete")
					DB.Singleton.AddStep(reqResp["printer"] == "(any)" ? null : reqResp["printer"], Step.Delete, String.Empty);
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}
			
			reqResp.SetHeader("Location", "settings");
			return 301;
		}

		private int OnRemoveStep(HttpReqResp reqResp)
		{
			// The id and direction are passed straight to the database, and the browser is sent
			// back to the settings page.
			DB.Singleton.RemoveStep(reqResp["id"]);
			reqResp.SetHeader("Location", "settings");

			return 301;
		}

		private int OnMoveStep(HttpReqResp reqResp)
		{
			DB.Singleton.MoveStep(reqResp["id"], reqResp["dir"]);
			reqResp.SetHeader("Location", "settings");

			return 301;
		}

		private int OnScanImage(HttpReqResp reqResp)
		{
			HttpRequestResponseWriter w = new HttpRequestResponseWriter(reqResp);

			XmlDocument dom = new XmlDocument();
			dom.XmlResolver = null;
			WebClient wc = new WebClient();

			try
			{
				// Calls this same server's scan handler over HTTP and reads its XML reply. An
				// error attribute on the root element is turned into an exception, so it is shown
				// in the page.
				string result = wc.DownloadString("http://127.0.0.1:57823/scan?scanner=" + reqResp["scanner"] + "&language=" + reqResp["ocr_language"] + "&dpi=" + reqResp["resolution"]);
				dom.LoadXml(result);

				if (dom.DocumentElement.HasAttribute("error"))
					throw new Exception(dom.DocumentElement.GetAttribute("error"));

				string imageFile = dom.SelectSingleNode("scan/image").InnerText;
				string outputFile = dom.SelectSingleNode("scan/output").InnerText;

				// save settings
				DB.Singleton.SetSettings("xmls_scanner", reqResp["scanner"]);
				DB.Singleton.SetSettings("xmls_dpi", dom.SelectSingleNode("scan/dpi").InnerText);
				DB.Singleton.SetSettings("xmls_ocrlanguage", dom.SelectSingleNode("scan/language").InnerText);
				DB.Singleton.SetSettings("xmls_spellinglanguage", reqResp["spelling_language"]);

				// The random id gives the image URL a new value on each scan.
				w.Write("<div><img width=\"500\" src=\"image?image=" + imageFile + "&id=" + new Random().Next() + "\" /></div><div align=\"center\">{dict:resolution}: " +  dom.SelectSingleNode("scan/dpi").InnerText + " DPI</div>");
				// The image handler deletes the scanned file once it has served it.
				// Post-processing therefore works on this .png copy, which the background thread
				// deletes when it is done.
				File.Copy(imageFile, imageFile + ".png");
				imageFile += ".png";
				new Thread(delegate() {

					// Same registration check as enddoc. Without a key, the copy is deleted and no
					// spelling check or steps run.
					if (Util.Key == String.Empty)
						Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/register").WaitForExit();

					if (Util.Key == String.Empty)
					{
						File.Delete(imageFile);
						DB.Singleton.Log(DB.LOG_WARNING, "dispatch", "XML Printer not registered");
						return;
					}

					CheckSpelling(outputFile, reqResp["spelling_language"]);
					// Runs the steps stored for the printer name xml_scanner, after the spelling
					// check has changed the output file.
					PostProcess(outputFile, imageFile, "xml_scanner", DB.Singleton.GetSettings());
					File.Delete(imageFile);

				}).Start();
			}
			catch (Exception ex)
			{
				w.Write("<div>" + ex.Message + "</div>");
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			return 200;
		}

		private int OnImage(HttpReqResp reqResp)
		{
			try
			{
				// The scanned image is one that scan wrote in the data folder.
				if (! InDataFolder(reqResp["image"]))
					return 400;

				Bitmap original = new Bitmap(reqResp["image"]);
				int width = 500;
				// Scales the image to 500 pixels wide and keeps its proportions. For example, a
				// 2000 by 3000 image gives 3000 / (2000 / 500) = 750 pixels high.
				int height = (int)(original.Height / (original.Width / (double)width));
				Bitmap resized = new Bitmap(width, height);
				using (Graphics g = Graphics.FromImage(resized)) 
				{
					g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
					g.DrawImage(original, new Rectangle(0, 0, resized.Width, resized.Height)); 
				}

				// The scaled image is sent as JPEG. The source file and any .tif file with the
				// same name are then deleted, so each scan image can be served once.
				resized.Save(reqResp.Response, ImageFormat.Jpeg);
				reqResp.SetHeader("Content-Type", "image/jpeg");

				original.Dispose();
				resized.Dispose();

				if (File.Exists(reqResp["image"]))
					File.Delete(reqResp["image"]);

				if (File.Exists(reqResp["image"].Replace(".png", ".tif")))
					File.Delete(reqResp["image"].Replace(".png", ".tif"));

				return 200;
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			// Returns 500 only when an exception was caught above.
			return 500;
		}

		private int OnComposer(HttpReqResp reqResp)
		{
			try
			{
				Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/composer");
			}
			catch {}

			return 200;
		}

		private int OnLogs(HttpReqResp reqResp)
		{
			try
			{
				HttpRequestResponseWriter w = new HttpRequestResponseWriter(reqResp, Dict.Singleton["xml_printer"] + " " + Dict.Singleton["logs"]);
				// The level defaults to 2, warnings and errors. The link for the current level is
				// shown in bold instead of as a link.
				string level = reqResp["level"] == null ? "2" : reqResp["level"];
				w.Write("<p><a href='reportbug'>{dict:report_a_bug_to_support}</a></p><p>{dict:show}: " + (level == "1" ? "<b>{dict:all}</b>" : "<a href='?level=1'>{dict:all}</a>") + " | " + (level == "2" ? "<b>{dict:warning_and_errors}</b>" : "<a href='logs'>{dict:warning_and_errors}</a>") + " | " + (level == "3" ? "<b>{dict:errors}</b></p>" : "<a href='?level=3'>{dict:errors}</a></p>") + "<table border=\"1\" width=\"100%\" cellspacing=\"0\" cellpadding=\"5\">");
				
				using (IDataReader r = DB.Singleton.GetLogs(reqResp["level"]))
				{
					while (r.Read())
					{
						// Severity 1 maps to info and 2 to warning, and any other value maps to
						// error. The name also selects the icon that OnResource serves.
						level = r["severity"].ToString() == "1" ? "info" : (r["severity"].ToString() == "2" ? "warning" : "error");
						// Only the angle brackets of the message are escaped, and CRLF line breaks
						// become br tags.
						w.Write("<tr><td nowrap='nowrap' valign='top' width='10%'>" + r["added2"] + "</td><td valign='top' width='1%'><img src=\"" + level + ".png\" alt=\"" + level + "\" title=\"" + level + "\"/></td><td valign='top'>" + SecurityElement.Escape(r["module"].ToString()) + "</td><td>" + ((string) r["message"]).Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r\n", "<br/>") + "</td></tr>");
					}
				}

				w.CloseWriter("Content-Type", "text/html; charset=utf-8");
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			return 200;
		}

		private int OnReportBug(HttpReqResp reqResp)
		{
			try
			{
				HttpRequestResponseWriter w = new HttpRequestResponseWriter(reqResp, "XML Printer Bugreport");

				// Shows a token page or an error page when the request carries one of these.
				// Otherwise it shows the report form.
				if (reqResp["token"] != null)
					w.Write("<p>{dict:p_report_bug_text_1}<b>" + SecurityElement.Escape(reqResp["token"]) + "</b>.</p><p><a href='logs'>{dict:back}</a></p>");
				else if (reqResp["error"] != null)
					w.Write("<p>{dict:p_report_bug_text_2}:<br/><b>" + SecurityElement.Escape(reqResp["error"]) + "</b></p><p><a href='reportbug'>{dict:try_again}</a><br/><a href='logs'>{dict:back}</a></p>");
				else
				{
					w.Write("<p>{dict:p_report_bug_text_3}</p><form action='http://support.example/bugreport' method='post'><p><b>{dict:problem_description}:</b><br/><textarea name='description' style='width: 700px; height: 300px; font-family: Arial, sans-serif;'></textarea></p><p><b>{dict:your_email_address}:</b> <input type='text' name='email'/> <input type='submit' value='{dict:submit}'/> <a href='logs'>{dict:back}</a></p>");
					// The form also sends the key, the computer id, and every log entry at level 1
					// as hidden fields.
					w.Write("<input type='hidden' name='key' value='" + Util.Key + "'/><input type='hidden' name='cid' value='" + Util.ComputerID + "'/>");

					using (IDataReader r = DB.Singleton.GetLogs("1"))
					{
						while (r.Read())
							w.Write("<input type='hidden' name='added[]' value='" + r["added"] + "'/><input type='hidden' name='severity[]' value='" + r["severity"] + "'/><input type='hidden' name='module[]' value='" + SecurityElement.Escape(r["module"].ToString()) + "'/><input type='hidden' name='message[]' value='" + SecurityElement.Escape(r["message"].ToString()) + "'/>");
					}

					w.Write("</form>");
				}

				w.CloseWriter("Content-Type", "text/html; charset=utf-8");
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			return 200;
		}

		private int OnResource(HttpReqResp reqResp)
		{
			try
			{
				if (resourceManager == null)
					resourceManager = new ResourceManager("Valrania.XMLPrinter.Properties.Resources", GetType().Assembly);

				// The resource name is the script name with dots changed to underscores, for
				// example logo.png becomes logo_png. Names that end in neither .png nor .js get no
				// body but still return 200.
				if (reqResp.Script.EndsWith(".png"))
				{
					reqResp.SetHeader("Content-Type", "image/png");
					Bitmap b = (Bitmap) resourceManager.GetObject(reqResp.Script.Replace('.', '_'));
					b.Save(reqResp.Response, ImageFormat.Png);
				}
				else if (reqResp.Script.EndsWith(".js"))
				{
					reqResp.SetHeader("Content-Type", "text/javascript");
					reqResp.Write((string) resourceManager.GetObject(reqResp.Script.Replace('.', '_')));
				}
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
			}

			return 200;
		}

		private void PostProcess(string xmlFile, string origFile, string printerName, Settings settings)
		{
			// The plugin hook runs first. The stored steps for this printer are then read in
			// order, and each external step is waited for, so the steps run one after another.
			Plugin.Current.DispatchPrePostProcess(xmlFile, origFile);

			// execute commands etc.
			using (IDataReader r = DB.Singleton.GetSteps(printerName))
			{
				while (r.Read())
				{
					Step step = Step.None;

					try 
					{
						// A row whose type cannot be cast to Step is logged and skipped. The
						// remaining steps still run.
						step = (Step) (long) r["type"];
					}
					catch (Exception ex)
					{
						DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.ToString());
						continue;
					}

					if (step == Step.Execute)
						Execute((string) r["command"], xmlFile, origFile);
					else if (step == Step.Reprint)
					{
						// Reprinting to the printer that produced the file is refused with a
						// warning. Otherwise the original file is reprinted if it ends in xps, and
						// the output file if not.
						if ((string) r["command"] == printerName)
							DB.Singleton.Log(DB.LOG_WARNING, "dispatch", "Post process - Reprint:\r\nPrinter equal with post process printer.");
						else
							Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/reprint \"" + (origFile.EndsWith("xps") ? origFile : xmlFile) + "\" \"" + (string) r["command"] + "\"").WaitForExit();
					}
					else if (step == Step.Parse)
					{
						// Parsing needs XML output, so it is skipped when OutputFlags[5] selects
						// XPS.
						if (settings.OutputFlags[5] == '1')
							DB.Singleton.Log(DB.LOG_WARNING, "parse", "Parsing skipped for XPS output");
						else
							Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/parse \"" + xmlFile + "\" \"" + (string) r["command"] + "\"").WaitForExit();
					}
					else if (step == Step.Post)
					{
						Plugin.Current.DispatchPost((string) r["command"], xmlFile, settings.ProxyServer, settings.ProxyUser, settings.ProxyPwd);
					}
					else if (step == Step.ConvertToPdf)
						Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/converttopdf \"" + xmlFile + "\" \"" + xmlFile.Replace(".xml", ".pdf") + "\"").WaitForExit();
					else if (step == Step.SaveAs)
						Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/saveas \"" + xmlFile + "\"").WaitForExit();
					else if (step == Step.Delete)
						Process.Start(Path.Combine(Application.StartupPath, "xmlprn.exe"), "/delete \"" + xmlFile + "\"").WaitForExit();
				}
			}
		}

		private void Execute(string command, string fileName, string origFile)
		{
			try
			{
				string execute, arguments = "";

				// The pattern matches any of {output, outputbase or orig}, and only then are the
				// macros replaced. For example, {outputbase} with C:\o\doc0001.xml gives
				// C:\o\doc0001. A command without any of them gets the output file appended in
				// quotes.
				if (new Regex("\\{output|outputbase|orig\\}").IsMatch(command)) // use one of macros
				{
					if (command.IndexOf("{output}") != -1)
						command = command.Replace("{output}", fileName);

					if (command.IndexOf("{outputbase}") != -1)
						command = command.Replace("{outputbase}", fileName.Substring(0, fileName.LastIndexOf('.')));

					if (command.IndexOf("{orig}") != -1)
						command = command.Replace("{orig}", origFile);
				}
				else
					command = command + " \"" + fileName + "\"";

				// A quoted program name ends at the next quote. Its arguments start two characters
				// after that quote, which skips the quote and one space. An unquoted command is
				// split at its first space.
				if (command[0] == '"')
				{
					execute = command.Substring(1, command.IndexOf('\"', 1) - 1);
					arguments = command.Substring(command.IndexOf('\"', 1) + 2);
				}
				else if (command.IndexOf(' ') != -1)
				{
					execute = command.Substring(0, command.IndexOf(' '));
					arguments = command.Substring(command.IndexOf(' ') + 1);
				}
				else
					execute = command;

				DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Executing " + execute + " with parameters " + arguments);

				Process pr = new Process();
				pr.StartInfo.FileName = execute;
				pr.StartInfo.Arguments = arguments;
				pr.Start();
				pr.WaitForExit();
			}
			catch (Exception ex)
			{
				DB.Singleton.Log(DB.LOG_ERROR, "dispatch", ex.Message);
			}
		}

		private string GetAvailableFile(string output, string extension) // returns outputNNNN.<extension> for the first NNNN not yet in use
		{
			// UNC paths are left alone. For other paths, every folder along the output path is
			// created, starting at the second separator so the drive part is skipped. For example,
			// C:\out\doc creates C:\out.
			if (! output.StartsWith(@"\\"))
			{
				char[] separators = { '\\', '/' };
				for (int pos = output.IndexOfAny(separators, output.IndexOfAny(separators) + 1); pos != -1; pos = output.IndexOfAny(separators, pos + 1))
				{
					if (! Directory.Exists(output.Substring(0, pos)))
						Directory.CreateDirectory(output.Substring(0, pos));
				}
			}

			int i = 0;
			string dir = Path.GetDirectoryName(output);

			// GetDirectoryName returns null for a root path, so the root itself is used instead.
			if (dir == null)
				dir = Directory.GetDirectoryRoot(output);

			// Counts up from 0000 while any file named baseName plus the number, with any
			// extension, exists. For example, if doc0000.xml exists, C:\out\doc gives
			// C:\out\doc0001.xml. The search stops at 9999 and returns that name.
			for (string baseName = Path.GetFileName(output); Directory.GetFiles(dir, String.Format("{0}{1:0000}.*", baseName, i)).Length != 0; i++)
			{
				if (i >= 9999)
					break;
			}

			return String.Format("{0}{1:0000}.{2}", output, i, extension);
		}

		private void CheckSpelling(string filename, string language)
		{
			// Nothing is checked for the language none, or when the .aff and .dic files for the
			// language are missing from the languages folder.
			if (language == "none")
				return;

			string affFilename = Path.Combine(Application.StartupPath, "languages", language + ".aff");
			string dicFilename = Path.Combine(Application.StartupPath, "languages", language + ".dic");

			if (!File.Exists(affFilename) || !File.Exists(dicFilename))
			{
				DB.Singleton.Log(DB.LOG_INFO, "dispatch", "Cannot find spelling files for language " + language);
				return;
			}

			XmlDocument d = new XmlDocument();
			d.XmlResolver = null;
			d.Load(filename);
			Regex reWords = new Regex(@"\b(\w+)\b");

			using (Hunspell h = new Hunspell(affFilename, dicFilename))
			{
				foreach (XmlElement text in d.SelectNodes("*/page/text"))
				{
					string orig = text.InnerText;
					
					// The matches come from the text as it was before any replacement. Words that
					// start with a digit or are spelled correctly are left alone.
					foreach (Match m in reWords.Matches(text.InnerText))
					{
						if (char.IsDigit(m.Groups[1].Value[0]))
							continue;

						if (h.Spell(m.Groups[1].Value))
							continue;

						List<string> suggestions = h.Suggest(m.Groups[1].Value);
						if (suggestions.Count > 0)
							text.InnerText = Regex.Replace(text.InnerText, @"\b" + Regex.Escape(m.Groups[1].Value) + @"\b", suggestions[0].Replace("$", "$$"));
					}

					// Keeps the text from before the spelling changes in an original attribute,
					// but only when something changed.
					if (orig != text.InnerText)
						text.SetAttribute("original", orig);
				}
			}
		
			// Writes the corrected document back over the same file.
			d.Save(filename);
		}
	}
}
