/*
 * Defines the base plugin, which holds a shared dictionary and database and offers overridable
 * hooks. Most defaults do nothing or return empty, false or "(none)". Close closes the database,
 * and OpenDocument loads a Document from a file. DispatchPost gathers every file that shares the
 * given file's base name, uploads them in one multipart POST, and logs the server's reply. The
 * static Current property is the instance that other code, such as Multipart's error logging,
 * reaches through.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Valrania.XMLPrinter.Lib.Utils;
using Valrania.XMLPrinter.Lib.Dom;

namespace Valrania.XMLPrinter.Lib.Custom
{
	public class Plugin
	{
		// a singleton interface to the current plugin in use
		public static Plugin Current { get; set; }

		// plugin setup
		public Plugin(IDict dict, IDB db)
		{
			Dict = dict;
			DB = db;
		}

		// Dict is for all translatable strings
		public IDict Dict { get; set; }

		// Database is for long term storage
		public IDB DB { get; set; }

		public virtual string Name 
		{
			get { return "(none)"; }
		}

		public virtual bool Init(string mode, string[] args)
		{
			return false;
		}

		public virtual void Close(string mode)
		{
			DB.Close();
		}

		//////////////////
		/* PLUGIN FILES */
		//////////////////

		public virtual Document OpenDocument(string filename)
		{
			Document doc = new Document();
			doc.Load(filename);
			return doc;
		}

		/////////////////
		/* CONFIGURATION */
		/////////////////

		public virtual void Configure(string key, string value)
		{
		}

		//////////////
		/* LANGUAGE */
		//////////////

		public virtual string LanguageSuffix 
		{
			get { return string.Empty; }
		}

		//////////////
		/* DISPATCH */
		//////////////

		public virtual void DispatchInitServer(HttpServer httpServer)
		{
		}

		public virtual string DispatchMoreSettingsHtml
		{
			get { return string.Empty; }
		}

		public virtual void DispatchPrePostProcess(string outputFile, string origFile)
		{
		}

		/// <summary>
		/// Accepts a server certificate only when no SSL policy error was reported.
		/// </summary>
		private static bool ValidateServerCertificate(
		      object sender,
		      X509Certificate certificate, 
		      X509Chain chain, 
		      System.Net.Security.SslPolicyErrors sslPolicyErrors)
  		{
   			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}
		
		public virtual void DispatchPost(string url, string fileName, 
			string proxyServer, string proxyUser, string proxyPassword)
		{
	 		// ServicePointManager's callback is process-wide, so this rule applies to every later
	 		// HTTPS request in the application, not just this upload.
	 		ServicePointManager.ServerCertificateValidationCallback =
		          new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
			Multipart multipart = new Multipart();
			if (url.IndexOf('#')!=-1)
				url = url.Substring(0,url.IndexOf('#'));
			// fileName must include a directory ('\' or '/') and an extension. C:\out\inv.pdf uploads
			// every file matching C:\out\inv*.*, such as inv.xml or invoice.txt.
			int i = fileName.LastIndexOfAny(new char[] { '\\', '/' });
			string path = fileName.Substring(0, i+1);
			DirectoryInfo dir = new DirectoryInfo(path);
			// LastIndexOf('.') finds the last dot, so "C:\out\inv.v2.pdf" gives the mask
			// "inv.v2*.*".
			FileInfo[] files = dir.GetFiles(fileName.Substring(i+1, fileName.LastIndexOf('.')-i-1) + "*.*");
			int j = 0;
			foreach(FileInfo fi in files){
				// Form fields are named file0, file1, … in the order GetFiles returns the matches.
				if (File.Exists(fi.FullName)) multipart.AddFile(fi.FullName, "file" + j++);
			}
			// The proxy is set only when a user name is given; a server with an empty user is not
			// used here.
			if (proxyUser!=string.Empty) 
				multipart.SetProxy(proxyServer, proxyUser, proxyPassword);
			multipart.SetUrl(url);
			// Send returns either the response body or text starting with "error:", and both are
			// logged at severity 1.
			DB.Log(1, "post", multipart.Send());
		}
		
		public virtual void DispatchPostParse(string filename, Definition definition, double score)
		{
		}
	}
}
