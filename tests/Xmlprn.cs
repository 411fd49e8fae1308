using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// Runs xmlprn.exe (copied beside the tests) as the user does, and the dispatcher it serves.
	/// </summary>
	static class Xmlprn
	{
		public static readonly string Dir = Path.GetDirectoryName(typeof(Xmlprn).Assembly.Location);
		public static readonly string Url = "http://127.0.0.1:57823/";
		static Process dispatcher;

		public static Process Start(params string[] args)
		{
			ProcessStartInfo si = new ProcessStartInfo("mono", "xmlprn.exe " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
			si.WorkingDirectory = Dir;
			si.UseShellExecute = false;
			si.EnvironmentVariables["XMLPRINTER_SCANNER_PAGE"] = Path.Combine(Dir, "scanner-page.png");
			return Process.Start(si);
		}

		/// <summary>Runs a mode to its end; false when it did not end in time.</summary>
		public static bool Run(int seconds, params string[] args)
		{
			using (Process p = Start(args))
			{
				if (p.WaitForExit(seconds * 1000)) return true;
				p.Kill();
				return false;
			}
		}

		public static string Get(string path, out HttpStatusCode status)
		{
			HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url + path);
			r.AllowAutoRedirect = false;
			try
			{
				using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
				using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
				{
					status = resp.StatusCode;
					return sr.ReadToEnd();
				}
			}
			catch (WebException e) when (e.Response != null)
			{
				status = ((HttpWebResponse)e.Response).StatusCode;
				e.Response.Close();
				return null;
			}
		}

		public static string Get(string path)
		{
			HttpStatusCode status;
			return Get(path, out status);
		}

		/// <summary>Starts `xmlprn /dispatch` unless one answers already; returns the one it started.</summary>
		public static Process EnsureDispatcher()
		{
			for (int i = 0; i < 300; i++)
			{
				try { Get("logs"); return dispatcher; }
				catch (WebException) { }
				if (i == 0 && (dispatcher == null || dispatcher.HasExited)) dispatcher = Start("/dispatch");
				Thread.Sleep(100);
			}
			throw new TimeoutException("dispatcher did not start");
		}
	}
}
