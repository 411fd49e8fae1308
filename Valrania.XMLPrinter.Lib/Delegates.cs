/*
 * Declares a callback for mouse clicks on document elements and an int-returning HTTP request
 * handler.
 */
using System.Windows.Forms;
using System.Web;
using Valrania.XMLPrinter.Lib.Dom;

namespace Valrania.XMLPrinter.Lib
{
	public delegate void ElementClickEventHandler(object sender, MouseEventArgs e, Document.Element element);
	public delegate int HttpRequestHandlerDelegate(HttpReqResp reqResp);
}
