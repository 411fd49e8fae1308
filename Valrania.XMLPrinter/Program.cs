/*
 * Serves as the command-line entry point. The first argument is a slash-prefixed mode, and the
 * remaining arguments are mode-specific. Main sets an invariant culture and installs exception
 * loggers. It loads an optional plugin assembly, or falls back to the default Plugin, and applies
 * the stored UI language. Init then offers the mode to the plugin before matching it against the
 * built-in modes. These modes cover conversion, parsing with definitions, printing, file
 * management, local web pages, dialogs and configuration. A recognized mode ends with
 * Plugin.Close, and an unknown one shows a message box.
 */
using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Globalization;
using Valrania.XMLPrinter.Lib.Dom;
using Valrania.XMLPrinter.Lib.Custom;
using Valrania.XMLPrinter.Dispatcher;
using Valrania.XMLPrinter.Composer;
using Valrania.XMLPrinter.Dom;
using Valrania.XMLPrinter.Utils;

namespace Valrania.XMLPrinter
{
	public class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			// Uses the invariant culture so that numbers and dates are parsed and formatted the
			// same way on every locale.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

			Application.ThreadException += ThreadException;
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			AppDomain.CurrentDomain.UnhandledException += UnhandledException;

			// Without a leading '/' the process exits silently. For example, "/convert in.xps
			// out.xml" passes "convert" as the mode.
			if (args.Length < 1 || args[0][0] != '/')
				return;

			LoadPlugin();

			Dict.Singleton.Language=(string)DB.Singleton.GetSettings("language");

			if (!Init(args[0].Substring(1), args))
			{
				MessageBox.Show("Unrecognized request: \"" + args[0] + "\"", "XML Printer");
			}
			else
			{
				Plugin.Current.Close(args[0].Substring(1));
			}
		}

		static void LoadPlugin()
		{
			try
				{
				// Any failure here falls to the default plugin. That includes a missing
				// plugin.dll, a missing type (which gives a null reference), or no constructor
				// taking (IDict, IDB).
				Assembly a=Assembly.LoadFile(Path.Combine(Application.StartupPath, "plugin.dll"));
				Type t=a.GetType("Valrania.XMLPrinter.Plugin.Plugin");
				ConstructorInfo c=t.GetConstructor(new Type[] { typeof(IDict), typeof(IDB) });
				Plugin.Current=(Plugin)c.Invoke(new object[] { Dict.Singleton, DB.Singleton });
				}
			catch
				{
				Plugin.Current=new Plugin(Dict.Singleton, DB.Singleton); // Default implementation
				}
		}

		static bool Init(string mode, string[] args)
		{
		// The plugin sees every mode first and claims it by returning true, so it can override any
		// built-in mode below.
		if (Plugin.Current.Init(mode, args))
			return true;
		else if (mode == "stats")
		    {
		    // The next four modes only open pages served on the local machine in the default
		    // browser.
		    Util.OpenUrl("http://localhost:57823/stats");
		    return true;
		    }
		else if (mode == "setup")
		    {
		    Util.OpenUrl("http://localhost:57823/settings");
		    return true;
		    }
		else if (mode == "scanner")
		    {
		    Util.OpenUrl("http://localhost:57823/xmlscanner");
		    return true;
		    }
		else if (mode == "logs")
		    {
		    Util.OpenUrl("http://localhost:57823/logs");
		    return true;
		    }
		else if (mode == "die")
		    {
		    // Response errors are ignored, so the request succeeds quietly even when nothing is
		    // listening.
		    try { WebRequest.Create("http://localhost:57823/die").GetResponse().Close(); }
		    catch {}
		    return true;
		    }
		else if (mode == "register")
			{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			new RegisterForm().ShowDialog();
			return true;
			}
		else if (mode == "dispatch")
			{
			// A computer ID is generated once and then reused on later runs.
			if (Util.ComputerID =="")
				{
				Guid g = Guid.NewGuid();
				Util.ComputerID = g.ToString();
				}
			try
				{
				// Application.Run blocks until the dispatcher form closes.
				Application.Run(new Dispatch());
				}
			catch (DispatcherAlreadyRunningException)
				{
					// No need for anything
				}
			catch (DispatcherException de)
				{
				 try
					{
					string logpath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XML Printer");
					// Uses one log file per day under the common application data folder. A later
					// failure on the same day overwrites it.
					string logf=Path.Combine(logpath, string.Format("error-{0:yyyy-MM-dd}.log", DateTime.Now));
					File.WriteAllText(logf, de.ToString());
					MessageBox.Show("XML Printer Dispatcher failed to start." +
						"\r\nContact support@vendor.example" +
						"\r\n\r\nAdditional information about the error can be found in file: " +
						"\r\n\"" + logf + "\"", "XML Printer");
					}
				 catch (Exception e)
					{
					MessageBox.Show("XML Printer Dispatcher failed to start." +
						"\r\nContact support@vendor.example" +
						"\r\n\r\nAdditional information: can't write to log file because \"" + e.Message + "\"", "XML Printer");
					}
				}
			catch (Exception e)
				{
				MessageBox.Show(e.Message, "XML Printer");
				}
			finally
				{
				// Logged on every outcome, including a normal exit.
				DB.Singleton.Log(DB.LOG_INFO, "dispatch","Terminating");
				}
			return true;
			}
		else if (mode == "convert" && args.Length >= 3)
			{
			if (Util.ComputerID =="")
				{
				Guid g = Guid.NewGuid();
				Util.ComputerID = g.ToString();
				}
			try
				{
				string outputflags=(args.Length>3) ? args[3] : (string)DB.Singleton.GetSettings("outputflags");
				string relative_directory=(args.Length>4) ? args[4] : "XML Printer Document";
				string serverdata=(args.Length>5) ? args[5] : @"\\"+System.Environment.MachineName+@"\"+System.Environment.UserName;
				string clientversion=(args.Length>6) ? args[6] : System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
				string printjobname=(args.Length>7) ? args[7] : "command line";
				XpsToXmlConverter converter = new XpsToXmlConverter(args[1], args[2], outputflags);
				converter.Convert(relative_directory, serverdata, clientversion, printjobname);
				DB.Singleton.Log(DB.LOG_INFO, "convert", converter.GetStats());
				Util.RemoveBOM(args[2]);
				}
			catch (Exception e)
				{
				DB.Singleton.Log(DB.LOG_ERROR, "convert", e.ToString());
				}
			finally
				{
				// The database is closed even after a failed conversion, because the process ends
				// right after this mode.
				DB.Singleton.Close();
				}
			return true;
			}
		else if (mode == "parse" && args.Length>=3)
			{
			Document doc = new Document();
			doc.Load(args[1]);

			DefinitionManager.Reload();

			// Try all defininitions
			double bestMatch=0;
			Definition bestDefinition=null;
			// Scores each definition, or only the one named by args[2] unless that is
			// "autoselect". A strict greater-than keeps the first of several equal scores, and a
			// score of 0 is never chosen.
			foreach (string definition in DefinitionManager.Singleton.DefinitionNames)
				{
				if ((definition==args[2]) || (args[2]=="autoselect"))
					{
					Definition curdef = DefinitionManager.Singleton[definition];
					DefinitionMapper def_mapper=new DefinitionMapper(curdef);

					double score=def_mapper.MapDocument(doc);
					if (score>bestMatch)
						{
						bestMatch=score;
						bestDefinition=curdef;
						}

					// Make sure IDs are not visible during parsing	and grouping for next definition
					foreach (System.Xml.XmlElement text in doc.XmlDocument.SelectNodes("//text[@id]"))
						text.RemoveAttribute("id");
					foreach (System.Xml.XmlElement text in doc.XmlDocument.SelectNodes("//text[@group]"))
						text.RemoveAttribute("group");
					}
				}

			if (bestDefinition==null)
				DB.Singleton.Log(DB.LOG_WARNING, "parse", "Definition \"" + args[2] + "\" not found");
			else
				{
				// Without a fourth argument, the parsed output overwrites the input file.
				string destfile=args[(args.Length>3) ? 3 : 1];

				DefinitionMapper mapper=new DefinitionMapper(bestDefinition);
				// Mapping runs again because the ids and groups from the scoring pass were
				// stripped.
				mapper.MapDocument(doc);
				System.Xml.XmlDocument xmldoc=new System.Xml.XmlDocument();
				xmldoc.AppendChild(xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null));
				xmldoc.AppendChild(xmldoc.CreateElement(bestDefinition.Name));
				bestDefinition.Process(doc, xmldoc.DocumentElement);
				doc.Close();

				xmldoc.Save(destfile);
				Util.RemoveBOM(destfile);
				// The score is logged as a percentage: 0.87345 is logged as 87.35%.
				DB.Singleton.Log(DB.LOG_INFO, "parse", "Definition \"" + bestDefinition.Name + "\" scored " + Math.Round(bestMatch * 100, 2) + "%");

				Plugin.Current.DispatchPostParse(destfile, bestDefinition, bestMatch);
				}
			return true;
			}
		else if (mode == "reprint" && args.Length==3)
			{
			// The suffix is checked without a dot or case, and the argument order is file first,
			// then printer name.
			if (args[1].ToLower().EndsWith("xps"))
				Printer.PrintXps(args[2], args[1]);
			else
				new Printer().PrintXml(args[2], args[1]);
			return true;
			}
		else if (mode == "converttopdf" && args.Length==3)
			{
			Document doc = new Document();
			doc.Load(args[1]);
			doc.ConvertToPdf(args[2]);
			doc.Close();
			return true;
			}
		else if (mode == "saveas" && args.Length==2)
			{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			try
				{
				SaveFileDialog saveFileDialog=new SaveFileDialog();
				saveFileDialog.Filter=(args[1].ToLower().EndsWith(".xml") ? "XML Files (*.xml)|*.xml" : "XPS Files (*.xps)|*.xps") + "|All Files (*.*)|*.*";
				if (saveFileDialog.ShowDialog()==DialogResult.OK)
					{
					DB.Singleton.Log(DB.LOG_INFO, "SaveAs", "Saving " + args[1] + " to " + saveFileDialog.FileName);
					if (args[1].ToLower().EndsWith(".xml"))
						{
						Document doc=new Document();
						doc.Load(args[1]);

						string dstpath=Path.GetDirectoryName(saveFileDialog.FileName) + "\\";
						string filename=Path.GetFileNameWithoutExtension(saveFileDialog.FileName);

						// Copies each referenced image and .ttf font that resolves inside the
						// document folder to the target folder. The XML is then pointed at the
						// copies, so the saved file stays self-contained.
						foreach (Document.Page page in doc)
							{
							foreach (Document.ImageElement image in page.ImageElements)
								{
								if (IsInsideBase(doc.BaseDirectory, image.Src) && File.Exists(doc.BaseDirectory + image.Src))
									{
									try
										{
										// The new name is the chosen base name plus the source's
										// suffix from its last '_'. For example, "doc_image.jpg"
										// saved as "report.xml" becomes "report_image.jpg".
										// Per-file failures are logged as warnings and do not stop
										// the save.
										string newfile=filename + Path.GetFileName(image.Src.Substring(image.Src.LastIndexOf('_')));
										File.Copy(doc.BaseDirectory + image.Src, dstpath+newfile, true);
										image.XmlElement.SetAttribute("src", newfile);
										}
									catch (Exception ex)
										{
										DB.Singleton.Log(DB.LOG_WARNING, "SaveAs", ex.Message);
										}
									}
								}
							foreach (Document.TextElement text in page.TextElements)
								{
								if (text.FontFamilyFile.EndsWith(".ttf") && IsInsideBase(doc.BaseDirectory, text.FontFamilyFile) && File.Exists(doc.BaseDirectory + text.FontFamilyFile))
									{
									try
										{
										string newfile=filename + Path.GetFileName(text.FontFamilyFile.Substring(text.FontFamilyFile.LastIndexOf('_')));
										File.Copy(doc.BaseDirectory + text.FontFamilyFile, dstpath+newfile, true);
										text.XmlElement.SetAttribute("font-face", newfile);
										}
									catch (Exception ex)
										{
										DB.Singleton.Log(DB.LOG_WARNING, "SaveAs", ex.Message);
										}
									}
								}
							}
						doc.XmlDocument.Save(saveFileDialog.FileName);
						doc.Close();
						}
					else
						File.Copy(args[1], saveFileDialog.FileName, true);
					}
				else
					DB.Singleton.Log(DB.LOG_INFO, "SaveAs", "Save as dialog cancelled");
				}
			catch (Exception e)
				{
				DB.Singleton.Log(DB.LOG_ERROR, "SaveAs", e.ToString());
				}
			return true;
			}
		else if (mode == "delete" && args.Length==2)
			{
			try
				{
				DB.Singleton.Log(DB.LOG_INFO, "Delete", "Deleting " + args[1]);
				if (args[1].ToLower().EndsWith(".xml"))
					{
					Document doc=new Document();
					doc.Load(args[1]);

					// Referenced images and fonts inside the document folder are deleted before
					// the XML itself. Each failure is only logged.
					foreach (Document.Page page in doc)
						{
						foreach (Document.ImageElement image in page.ImageElements)
							{
							if (IsInsideBase(doc.BaseDirectory, image.Src) && File.Exists(doc.BaseDirectory + image.Src))
								{
								try
									{
									File.Delete(doc.BaseDirectory + image.Src);
									}
								catch (Exception ex)
									{
									DB.Singleton.Log(DB.LOG_WARNING, "Delete", ex.Message);
									}
								}
							}
						foreach (Document.TextElement text in page.TextElements)
							{
							if (text.FontFamilyFile.EndsWith(".ttf") && IsInsideBase(doc.BaseDirectory, text.FontFamilyFile) && File.Exists(doc.BaseDirectory + text.FontFamilyFile))
								{
								try
									{
									File.Delete(doc.BaseDirectory + text.FontFamilyFile);
									}
								catch (Exception ex)
									{
									DB.Singleton.Log(DB.LOG_WARNING, "Delete", ex.Message);
									}
								}
							}
						}
					doc.Close();
					}
				File.Delete(args[1]);
				}
			catch (Exception e)
				{
				DB.Singleton.Log(DB.LOG_ERROR, "Delete", e.ToString());
				}
			return true;
			}
		else if (mode == "composer")
			{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			MainForm mainForm = new MainForm();
			if (args.Length > 1)
				mainForm.LoadDocument(args[1]);
			try
				{
				Application.Run(mainForm);
				}
			catch (Exception e)
				{
				MessageBox.Show(e.Message, "XML Printer");
				}

			return true;
			}
		else if (mode == "import" && args.Length==2)
			{
			// The path is escaped for the query string, and request failures are ignored.
			try { WebRequest.Create("http://localhost:57823/import?file="+Uri.EscapeUriString(args[1])).GetResponse().Close(); }
			catch {}
			return true;
			}
		else if (mode == "export" && args.Length==2)
			{
			try { WebRequest.Create("http://localhost:57823/export?file="+Uri.EscapeUriString(args[1])).GetResponse().Close(); }
			catch {}
			return true;
			}
		else if (mode == "importfile" && args.Length==1)
			{
			OpenFileDialog openFileDialog=new OpenFileDialog();
			openFileDialog.Filter="Data files (*.dat)|*.dat|All files (*.*)|*.*";
			openFileDialog.DefaultExt="dat";
			if (openFileDialog.ShowDialog()==DialogResult.OK)
				{
				try
					{
					Hashtable data=Util.LoadJsonDataFile(openFileDialog.FileName);
					if (!data.Contains("type"))
						throw new Exception("Unexpected format (missing type attribute)");

					// Types other than "definition" and "settings" are accepted without any
					// action.
					if ((string)data["type"]=="definition")
						DefinitionManager.Singleton.ImportDefinition(data);
					else if ((string)data["type"]=="settings")
						Settings.ImportSettings(data);
					}
				catch (Exception e)
					{
					MessageBox.Show(e.Message, "XML Printer");
					}
				}
			return true;
			}
		else if (mode == "exportfile" && args.Length==1)
			{
			SaveFileDialog saveFileDialog=new SaveFileDialog();
			saveFileDialog.DefaultExt="dat";
			saveFileDialog.Filter="XML Printer settings file (*.dat)|*.dat";
			if(saveFileDialog.ShowDialog()==DialogResult.OK)
				{
				try { Settings.ExportSettings(saveFileDialog.FileName); }
				catch (Exception e) { MessageBox.Show(e.Message, "XML Printer"); }
				}
			return true;
			}
		else if (mode == "version")
			{
			MessageBox.Show("XML Printer version: "+Assembly.GetExecutingAssembly().GetName().Version.ToString()+"\r\nPlugin loaded: "+Plugin.Current.Name, "XML Printer");
			return true;
			}
		else if (mode == "configure")
			{
			// Each argument has the form option=value, and an argument without '=' gets an empty
			// value. For example, "clearsteps" removes all steps, and "step=add,3,Print" calls
			// AddStep with step 3 and "Print".
			for (int i=1; i<args.Length; ++i)
				{
				int pos=args[i].IndexOf('=');

				string option=(pos!=-1) ? args[i].Substring(0, pos) : args[i];
				string val=(pos!=-1) ? args[i].Substring(pos+1) : String.Empty;

				if ((option=="outputdir")
					|| (option=="outputflags")
					|| (option=="proxyserver")
					|| (option=="proxyuser")
					|| (option=="proxypwd"))
					{
					// Only the proxy password is encrypted before it is stored.
					DB.Singleton.SetSettings(option, (option=="proxypwd") ? Util.Encrypt(val) : val);
					}
				else if ((option=="language") && (Dict.Singleton.SupportedLanguages.ContainsKey(val)))
					DB.Singleton.SetSettings(option, val);
				else if ((option=="step" && (val=="clear"))
					|| (option=="clearsteps"))
					{
					DB.Singleton.RemoveAllSteps();
					}
				else if ((option=="step" && (val.StartsWith("add,")))
					|| (option=="addstep"))
					{
					// add,termno-step
					if (val.StartsWith("add,"))
						val=val.Substring(4);
					int pos2=val.IndexOf(',');
					// A step value without a comma is skipped.
					if (pos2!=-1)
						DB.Singleton.AddStep(null, (Step)long.Parse(val.Substring(0, pos2)), val.Substring(pos2+1));
					}
				else
					{
					Plugin.Current.Configure(option, val);
					}
				}
			return true;
			}
	
		return false;
		}

		/// <summary>
		/// Resolves base+relative and checks that the result stays under the base folder, using the
		/// same plain concatenation as the callers. For example, base "C:\docs\" with "..\a.jpg"
		/// gives "C:\a.jpg", which is rejected. The comparison ignores case, and any path error
		/// counts as outside.
		/// </summary>
		private static bool IsInsideBase(string baseDirectory, string relative)
		{
		try
			{
			// Appending "x" and taking its directory normalizes the base and keeps only the part
			// up to its last separator.
			string basePath=Path.GetDirectoryName(Path.GetFullPath((baseDirectory ?? string.Empty) + "x"));
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				basePath+=Path.DirectorySeparatorChar;
			string fullPath=Path.GetFullPath((baseDirectory ?? string.Empty) + relative);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}
		catch (Exception)
			{
			return false;
			}
		}

		private static void ThreadException(object sender, ThreadExceptionEventArgs e)
		{
		try
			{
			// Logging errors are swallowed so that the handler itself never throws.
			DB.Singleton.Log(DB.LOG_ERROR,"main",e.Exception.ToString());
			}
		catch {}
		}

		private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
		try
			{
			DB.Singleton.Log(DB.LOG_ERROR,"main",e.ExceptionObject.ToString());
			}
		catch {}
		}
	}
}
