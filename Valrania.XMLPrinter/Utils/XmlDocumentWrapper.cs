/*
 * Builds an output XML document whose declaration names utf-16 or utf-8 and, on request, carries
 * an inline DTD for a printjob root. The DTD describes pages holding text, image and path
 * elements, with paths made of line and curve elements that list x/y points. AddElement puts
 * elements directly under the document, so it creates the root, and Save writes the result to a
 * file.
 */
using System.Xml;

namespace Valrania.XMLPrinter.Utils {
  class XmlDocumentWrapper {
    XmlDocument xmlDoc;

    public XmlDocumentWrapper(bool dtd, bool unicode, string ver) {
      xmlDoc = new XmlDocument();
      XmlDeclaration xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", (unicode) ? "utf-16" : "utf-8", null);
      xmlDoc.AppendChild(xmlDeclaration);
      // The doctype is added before any element, because a document type declaration must precede
      // the root element.
      if (dtd) {
        XmlDocumentType dtdDef = xmlDoc.CreateDocumentType("printjob", null, null, "\n<!ELEMENT printjob (page*)>\n<!ATTLIST printjob\n\tdocument CDATA #REQUIRED\n\torigin CDATA #REQUIRED\n\tversion CDATA #REQUIRED\n\tdpi CDATA #REQUIRED>\n<!ELEMENT page ((text|image|path)*)>\n<!ATTLIST page\n\tnumber CDATA #REQUIRED\n\ttype CDATA #REQUIRED\n\twidth-mm CDATA #REQUIRED\n\theight-mm CDATA #REQUIRED\n\twidth-px CDATA #REQUIRED\n\theight-px CDATA #REQUIRED\n\torientation CDATA #REQUIRED>\n<!ELEMENT text (#PCDATA)>\n<!ATTLIST text\n\tleft CDATA #REQUIRED\n\ttop CDATA #REQUIRED\n\twidth CDATA #REQUIRED\n\theight CDATA #REQUIRED\n\tfont-face CDATA #REQUIRED\n\tfont-style CDATA #IMPLIED\n\tfont-size CDATA #REQUIRED\n\tcolor CDATA #IMPLIED\n\toffset-x CDATA #IMPLIED\n\toffset-y CDATA #IMPLIED\n\tangle CDATA #IMPLIED\n\txml:space (default|preserve) \"preserve\">\n<!ELEMENT image (clip?)>\n<!ATTLIST image\n\tleft CDATA #REQUIRED\n\ttop CDATA #REQUIRED\n\twidth CDATA #REQUIRED\n\theight CDATA #REQUIRED\n\tsrc CDATA #REQUIRED>\n<!ELEMENT path (clip?,(line|curve)*)>\n<!ATTLIST path\n\tstrokecolor CDATA #IMPLIED\n\tfillcolor CDATA #IMPLIED\n\twidth CDATA #IMPLIED>\n<!ELEMENT clip (line|curve)*>\n<!ELEMENT line (point*)>\n<!ATTLIST line\n\tstyle (beginning) #IMPLIED>\n<!ELEMENT curve (point*)>\n<!ATTLIST curve\n\tstyle (beginning) #IMPLIED>\n<!ELEMENT point EMPTY>\n<!ATTLIST point\n\tx CDATA #REQUIRED\n\ty CDATA #REQUIRED>\n");
        xmlDoc.AppendChild(dtdDef);
      }
    }

    public XmlElementWrapper AddElement(string name) {
      return AddElement(name, null);
    }

    /// <summary>
    /// XmlDocument accepts a single document element, so a second call throws
    /// InvalidOperationException.
    /// </summary>
    public XmlElementWrapper AddElement(string name, string inner) {
      XmlElement elem = xmlDoc.CreateElement(name);
      if (inner != null)
        elem.InnerText = inner;
      xmlDoc.AppendChild(elem);
      return new XmlElementWrapper(elem);
    }

    public void Save(string filename) {
      xmlDoc.Save(filename);
    }
  }
}
