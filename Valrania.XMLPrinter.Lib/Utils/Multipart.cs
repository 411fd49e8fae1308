/*
 * Builds a multipart/form-data body in memory and posts it. AddParameter and AddFile append parts
 * to one buffer. SetUrl, SetProxy and SetCert only store settings, and Send reads them, so they
 * must be called before Send. Send writes the closing boundary, sends the buffer with an optional
 * client certificate and proxy, and returns the response body. Every failure in Send comes back as
 * text starting with "error:" rather than as an exception. Because Send appends the final boundary
 * each time, it is meant to be called once per instance.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Valrania.XMLPrinter.Lib.Custom;

namespace Valrania.XMLPrinter.Lib.Utils
{
	public class Multipart
	{
		/// <summary>
		/// Holds the whole request body. Every part is written here, and Send copies it to the
		/// request.
		/// </summary>
		MemoryStream m_stream = new MemoryStream();
		string	m_boundary;
		string certFile = null, certPwd = null, proxyServer = null, proxyUser = null, proxyPwd = null, url = null;

		public Multipart()
		{
			// The boundary is the current tick count in hex after ten dashes, so each instance
			// gets its own separator.
			m_boundary = "----------" + DateTime.Now.Ticks.ToString("x");
		}

		public void Close() {
			m_stream.Close();
		}
		
		/// <summary>
		/// Reads the "Content Type" value under the extension's key in HKEY_CLASSES_ROOT. It falls
		/// back to application/octet-stream when the key or the value is missing.
		/// </summary>
		public string GetContentType(string ext) {
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext))
				if (key != null) return (string)key.GetValue("Content Type", "application/octet-stream");
			return "application/octet-stream";
		}

		public void AddParameter(string name, string value) {
			Append("--" + m_boundary + "\r\n");
			Append("Content-Disposition: form-data; name=\"" + name + "\"\r\n");
			Append("Content-Type: text/plain; charset=US-ASCII\r\n");
			Append("Content-Transfer-Encoding: 8bit\r\n\r\n");
			Append(value + "\r\n");
		}

		public void AddFile(string filename, string fieldName) {
			FileStream fileReader = null;
			try {					
				// The file is opened before any header is written, so a file that cannot be opened
				// adds nothing to the body.
				fileReader = new FileStream(filename, FileMode.Open, FileAccess.Read);	
				Append("--" + m_boundary + "\r\n");
				// Only the part after the last separator is sent as the filename. With no
				// separator, LastIndexOfAny returns -1, and the +1 keeps the whole name.
				Append("Content-Disposition: form-data; name=\"" + fieldName + "\"; filename=\"" 
					+ filename.Substring(filename.LastIndexOfAny(new char[] { '\\', '/' })+1) + "\"\r\n");
				Append("Content-Type: " + GetContentType(Path.GetExtension(filename)) + "\r\n");
				Append("Content-Transfer-Encoding: binary\r\n\r\n");
				byte[] bytes = new byte[4096];
				int len = 0;
				// Copies the file into the body in 4096-byte chunks until Read returns 0.
				while((len = fileReader.Read(bytes, 0, bytes.Length)) != 0) {
					m_stream.Write(bytes, 0, len);
				}
				fileReader.Close();
				Append("\r\n");
			} catch (Exception e) {
				if (fileReader != null) fileReader.Close();
				// Errors are logged at severity 3 through Plugin.Current and are not rethrown, so
				// the remaining files still get added.
				Plugin.Current.DB.Log(3, "post", "Could not add file " + filename + ": " + e.ToString()); 
			}
		}

		public void Append(string str) {
			// Encoding.ASCII replaces any non-ASCII character with '?', which also affects names
			// and values.
			byte[] bytes = Encoding.ASCII.GetBytes(str);
			m_stream.Write(bytes, 0, bytes.Length);
		}

		public string Send() {
			Append("--" + m_boundary + "--\r\n");
			HttpWebResponse response = null;
			Stream s = null;
			try	{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.url);
				request.Method = "POST";
				// The length is set after the final boundary has been appended, so it matches the
				// complete body.
				request.ContentLength = m_stream.Length;
				request.ContentType = ("multipart/form-data; boundary=" + m_boundary);
				request.KeepAlive = false;
				request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
				// The timeout is in milliseconds, so 60000 means 60 seconds.
				request.Timeout = 60000;
				AddClientCertificate(request);
				AddProxy(request);
				s = request.GetRequestStream();
				// Writing left the position at the end, so the stream is rewound before it is
				// copied out.
				m_stream.Seek(0, SeekOrigin.Begin); 
				byte[] buffer = new byte[4096];
				int len = 0;
				while((len = m_stream.Read(buffer, 0, buffer.Length)) != 0) {
					s.Write(buffer, 0, len);
				}					
				s.Close();
				response = (HttpWebResponse)request.GetResponse();
				if(response.StatusCode == HttpStatusCode.OK) {
					string html = "";
					s = response.GetResponseStream();
					// One decoder for all reads keeps a character split between two reads whole.
					Decoder decoder = Encoding.UTF8.GetDecoder();
					char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
					while((len = s.Read(buffer, 0, buffer.Length)) != 0) {
						html += new string(chars, 0, decoder.GetChars(buffer, 0, len, chars, 0));
					}
					s.Close();		
					return html;
				} else {
					// Only a non-OK status that did not throw reaches here. Statuses that make
					// GetResponse throw are handled by the catch below.
					return "error:" + response.StatusDescription;
				}
			}
			catch(Exception e) {
				// Every exception becomes an "error:" string, so callers such as DispatchPost
				// never see an exception from Send.
				return "error:" + e.ToString(); 
			}
			finally {
				// Closes whichever request or response stream and response were opened, on every
				// path including errors.
				if(s != null)s.Close();
				if(response != null)response.Close();
			}
		}

		public void SetUrl(string url) {
			this.url = url;
		}

		public void SetCert(string filename, string pwd) {
			certFile = filename;
			certPwd = pwd;
		}

		public void SetProxy(string server, string username, string pwd) {
			proxyServer = server;
			proxyUser = username;
			proxyPwd = pwd;
		}

		private void AddClientCertificate(HttpWebRequest http) {
			// A client certificate is attached only after SetCert has supplied a file.
			if (certFile != null)
				http.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(certFile, certPwd));
		}

		private void AddProxy(HttpWebRequest http) {
			// No proxy is used when the server is empty. Credentials are added only when a user
			// name is present.
			if (string.IsNullOrEmpty(proxyServer)) return;
			WebProxy proxy = new WebProxy(proxyServer);
			if (!string.IsNullOrEmpty(proxyUser)) proxy.Credentials = new NetworkCredential(proxyUser, proxyPwd);
			http.Proxy = proxy;
		}
	}
}
