using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace Valrania.XMLPrinter.Lib
{
	/// <summary>
	/// Serves http://127.0.0.1:port/ and http://localhost:port/, one thread a request, so a handler
	/// may call the server while it runs. The handler is picked by the first path segment.
	/// </summary>
	public class HttpServer
	{
		private Dictionary<string, HttpRequestHandlerDelegate> handlers = new Dictionary<string, HttpRequestHandlerDelegate>();
		private HttpListener listener;

		public void AddHandler(string script, HttpRequestHandlerDelegate handler)
		{
			handlers[script] = handler;
		}

		/// <summary>
		/// Returns false when the port is taken.
		/// </summary>
		public bool Start(int port)
		{
			HttpListener l = new HttpListener();
			l.Prefixes.Add("http://127.0.0.1:" + port + "/");
			l.Prefixes.Add("http://localhost:" + port + "/");
			try {
				l.Start();
			} catch (Exception) {
				l.Close();
				return false;
			}
			listener = l;
			Thread t = new Thread(Listen);
			t.IsBackground = true;
			t.Start(l);
			return true;
		}

		public void Stop()
		{
			if (listener != null) listener.Close();
			listener = null;
		}

		private void Listen(object o)
		{
			HttpListener l = (HttpListener)o;
			try {
				while (l.IsListening) {
					HttpListenerContext context = l.GetContext();
					Thread t = new Thread(Serve);
					t.IsBackground = true;
					t.Start(context);
				}
			} catch (Exception) { }
		}

		private void Serve(object o)
		{
			HttpListenerContext context = (HttpListenerContext)o;
			HttpReqResp reqResp = new HttpReqResp(context.Request);
			HttpRequestHandlerDelegate handler;
			int status;
			try {
				status = handlers.TryGetValue(reqResp.Script, out handler) ? handler(reqResp) : 404;
			} catch (Exception) {
				status = 500;
			}
			HttpListenerResponse response = context.Response;
			try {
				response.StatusCode = status;
				response.ContentType = "text/html; charset=utf-8";
				foreach (KeyValuePair<string, string> header in reqResp.headers) {
					if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = header.Value;
					else response.AddHeader(header.Key, header.Value);
				}
				byte[] body = status == 500 ? new byte[0] : reqResp.body.ToArray();
				response.ContentLength64 = body.Length;
				response.OutputStream.Write(body, 0, body.Length);
				response.Close();
			} catch (Exception) { }
		}
	}

	/// <summary>
	/// One request and its response. The response is kept in memory until the handler returns, so
	/// headers may be set after the body is written.
	/// </summary>
	public class HttpReqResp
	{
		private NameValueCollection parameters;
		private string script;
		private HttpListenerRequest request;
		internal MemoryStream body = new MemoryStream();
		internal Dictionary<string, string> headers = new Dictionary<string, string>();

		internal HttpReqResp(HttpListenerRequest request)
		{
			this.request = request;
			script = request.Url.AbsolutePath.TrimStart('/').Split('/')[0];
			parameters = HttpUtility.ParseQueryString(request.Url.Query);
			if (request.HasEntityBody && request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded"))
				using (StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding))
					parameters.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
		}

		/// <summary>
		/// A decoded query string or form value, null when absent.
		/// </summary>
		public string this[string name]
		{
			get { return parameters[name]; }
		}

		public string Script
		{
			get { return script; }
		}

		/// <summary>
		/// The request itself: its method and headers.
		/// </summary>
		public HttpListenerRequest Request
		{
			get { return request; }
		}

		public Stream Response
		{
			get { return body; }
		}

		public void Write(string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			body.Write(bytes, 0, bytes.Length);
		}

		public void SetHeader(string name, string value)
		{
			headers[name] = value;
		}
	}
}
