/*
 * Wraps an XmlElement to build the printjob tree. Attributes are read and written through an
 * indexer taking "@name", and children are created in the same owner document. PrependPathChilds
 * turns XPS path markup into line, curve and point elements: it tokenizes the markup, then walks
 * the tokens while tracking the move point and the current line or curve. Transform applies the
 * render matrix to each coordinate before it is converted with the dpi. AppendFilledRect writes a
 * closed rectangle outline in the coordinates it is given.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Valrania.XMLPrinter.Utils {
  class XmlElementWrapper {
    private XmlElement xmlElem;

    internal XmlElementWrapper(XmlElement e) {
      this.xmlElem = e;
    }

    /// <summary>
    /// Replaces this element in its parent with a new empty one; the old wrapper still points at
    /// the detached element, so callers must use the returned wrapper, and the element must have a
    /// parent.
    /// </summary>
    public XmlElementWrapper ResetTo(string name) {
      XmlElement elem = xmlElem.OwnerDocument.CreateElement(name);
      xmlElem.ParentNode.ReplaceChild(elem, xmlElem);
      return new XmlElementWrapper(elem);
    }


    public string this[string name] {
      get {
        // Only names beginning with "@" are handled; other names read as null and writes to them
        // are ignored. An empty attribute also reads as null.
        if (name.StartsWith("@")) {
          name = name.Remove(0, 1);
          string value = xmlElem.GetAttribute(name);
          return value == string.Empty ? null : value;
        }
        return null;
      }
      set {
        if (name.StartsWith("@")) {
          name = name.Remove(0, 1);

          // delete attribute
          if (value == null || value == string.Empty) {
            xmlElem.Attributes.RemoveNamedItem(name);
            return;
          }

          XmlAttribute attribute = (XmlAttribute)xmlElem.Attributes.GetNamedItem(name);

          if (attribute == null) {
            // create new attribute
            XmlAttribute att = xmlElem.OwnerDocument.CreateAttribute(name);
            att.Value = value;
            xmlElem.Attributes.Append(att);
            return;
          }

          attribute.Value = value;
        }
      }
    }

    public string Name { 
      get { return xmlElem.Name; } 
    }

    public XmlElementWrapper PrependChild(string name) {
      XmlElement elem = xmlElem.OwnerDocument.CreateElement(name);
      xmlElem.PrependChild(elem);
      return new XmlElementWrapper(elem);
    }
    
    /// <summary>
    /// The new element shares the owner document but stays detached until it is passed to
    /// AddChild(XmlElementWrapper).
    /// </summary>
    public XmlElementWrapper CreateChild(string name) {
      return new XmlElementWrapper(this.xmlElem.OwnerDocument.CreateElement(name));
    }

    public XmlElementWrapper AddChild(string name) {
      return AddChild(name, null);
    }

    public XmlElementWrapper AddChild(string name, string innerText) {
      XmlElement elem = this.xmlElem.OwnerDocument.CreateElement(name);
      if (innerText != null)
        elem.InnerText = innerText;
      xmlElem.AppendChild(elem);
      return new XmlElementWrapper(elem);
    }

    /// <summary>
    /// If the wrapped element is already in the tree, AppendChild moves it here rather than copying
    /// it.
    /// </summary>
    public void AddChild(XmlElementWrapper wrapper) {
      xmlElem.AppendChild(wrapper.xmlElem);
    }

    public void RemoveChild(XmlElementWrapper wrapper) {
      xmlElem.RemoveChild(wrapper.xmlElem);
    }

    public void PrependPathChilds(string name, string xpsPathData, int dpi, System.Drawing.Rectangle rect, double[] renderTransform) {
      XmlElementWrapper resultPath = this;
      if (name != null)
        resultPath = PrependChild(name);

      bool first = false;
      XmlElementWrapper firstPoint = null;
      XmlElementWrapper currentLine = null;
      List<string> parts = new List<string>();

      // Digits, '-', '.' and ',' extend the last token, whitespace closes it, and any letter
      // becomes its own token followed by a new empty one; e.g. "M 1,2 L 3,4" gives "m", "1,2",
      // "", "l", "3,4". The markup must begin with a letter, since a leading digit or space
      // indexes an empty list, and lowercasing makes command letters match in either case.
      foreach (char currChar in xpsPathData.ToLower()) {
        if ((currChar >= '0' && currChar <= '9') || currChar == '-' || currChar == '.' || currChar == ',') {
          parts[parts.Count - 1] += currChar;
        } else if (currChar == ' ' || currChar == '\n' || currChar == '\r' || currChar == '\t') {
          if (parts[parts.Count - 1] != string.Empty)
            parts.Add(string.Empty);
        } else {
          parts.Add(currChar.ToString()); parts.Add(string.Empty);
        }
      }

      if (parts[parts.Count - 1] == string.Empty)
        parts.RemoveAt(parts.Count - 1);

      bool wasCurve = false;

      // Empty tokens and letters other than m, l, c and z match no branch and are skipped.
      for (int i = 0; i < parts.Count; i++) {
        string instruct = parts[i];

        // The move point is kept aside and only attached to the first line or curve that follows,
        // a new element marked as the beginning.
        if (instruct == "m") {
          // The token after "m" is read as its coordinate pair, and i advances past it.
          string[] p = parts[++i].Split(',');
          firstPoint = new XmlElementWrapper(resultPath.xmlElem.OwnerDocument.CreateElement("point"));
          double x = double.Parse(p[0], System.Globalization.NumberFormatInfo.InvariantInfo);
          double y = double.Parse(p[1], System.Globalization.NumberFormatInfo.InvariantInfo);
          Transform(renderTransform, ref x, ref y);
          firstPoint["@x"] = Conversion.XpsMetrics2XmlMetricsInt(x, dpi).ToString();
          firstPoint["@y"] = Conversion.XpsMetrics2XmlMetricsInt(y, dpi).ToString();
          // first being false means the move point is not yet attached; clearing currentLine makes
          // the next l or c open a new element.
          first = false;
          currentLine = null;

        } else if (instruct == "l" || instruct == "c") {
          string lineType = instruct == "l" ? "line" : "curve";
          wasCurve = instruct == "l" ? false : true;

          // Consecutive commands of the same kind share one element, so "l 1,1 l 2,2" yields one
          // line with two points; switching between l and c opens a new element.
          if (currentLine == null || currentLine.xmlElem.Name != lineType)
            currentLine = resultPath.AddChild(lineType);
          // The move point element itself is attached once, to the first line or curve after each
          // m, which is marked as the beginning.
          if (firstPoint != null && first == false) {
            currentLine["@style"] = "beginning";
            currentLine.AddChild(firstPoint);
            first = true;
          }
        } else if (instruct == "z" && currentLine != null) {
          // After a curve, closing opens a new line element so the segment back to the start is
          // straight; the closing point copies the move point's converted coordinates, so an m
          // must have come earlier.
          if (wasCurve)
            currentLine = resultPath.AddChild("line");
          XmlElementWrapper p1 = currentLine.AddChild("point");
          p1["@x"] = firstPoint["@x"];
          p1["@y"] = firstPoint["@y"];
          currentLine = null;
        } else if (instruct.IndexOf(',') > -1) {
          string[] p = instruct.Split(',');
          // A coordinate pair has to follow an l or c, because after m or z currentLine is null.
          XmlElementWrapper p1 = currentLine.AddChild("point");
          double x = double.Parse(p[0], System.Globalization.NumberFormatInfo.InvariantInfo);
          double y = double.Parse(p[1], System.Globalization.NumberFormatInfo.InvariantInfo);
          Transform(renderTransform, ref x, ref y);
          p1["@x"] = Conversion.XpsMetrics2XmlMetricsInt(x, dpi).ToString();
          p1["@y"] = Conversion.XpsMetrics2XmlMetricsInt(y, dpi).ToString();
        }
      }
    }
    
    /// <summary>
    /// Applies an affine matrix ordered m11, m12, m21, m22, offsetX, offsetY; e.g. {2,0,0,2,10,5}
    /// maps (1,1) to (12,7). A null or shorter array leaves the point unchanged.
    /// </summary>
    public static void Transform(double[] renderTransform, ref double x, ref double y) {
      if (renderTransform == null || renderTransform.Length < 6)
        return;

      double transX = renderTransform[0] * x + renderTransform[2] * y + renderTransform[4];
      double transY = renderTransform[1] * x + renderTransform[3] * y + renderTransform[5];

      x = transX;
      y = transY;
    }

    private XmlElementWrapper Clone() {
      // XmlNode.Clone makes a deep copy that belongs to the same document but has no parent.
      return new XmlElementWrapper((XmlElement)xmlElem.Clone());
    }

    public void AddComment(string text) {
      xmlElem.AppendChild(xmlElem.OwnerDocument.CreateComment(text));
    }

    public void RemoveAllChildElements() {
      // Iterates backwards because removing a node shifts the indexes after it; text and comment
      // nodes are kept.
      for (int i = xmlElem.ChildNodes.Count - 1; i >= 0; i--) {
        XmlNode node = xmlElem.ChildNodes[i];
        if (node.NodeType == XmlNodeType.Element)
          xmlElem.RemoveChild(node);
      }
    }

    public XmlElement XmlElement {
      get { return this.xmlElem; }
    }

    internal XmlElementWrapper AppendFilledRect(System.Drawing.Rectangle rect, int color) {
      XmlElementWrapper path = this.AddChild("path");
      // The color is written as lowercase hex without zero padding, e.g. 255 becomes "#ff".
      path["@fillcolor"] = "#" + color.ToString("x");
      XmlElementWrapper line = path.AddChild("line");
      line["@style"] = "beginning";
      // Five points trace top-left, top-right, bottom-right, bottom-left and back to top-left to
      // close the outline; coordinates are written as given, without dpi conversion.
      XmlElementWrapper pos = line.AddChild("point");
      pos["@x"] = rect.Left.ToString();
      pos["@y"] = rect.Top.ToString();
      pos = line.AddChild("point");
      pos["@x"] = rect.Right.ToString();
      pos["@y"] = rect.Top.ToString();
      pos = line.AddChild("point");
      pos["@x"] = rect.Right.ToString();
      pos["@y"] = rect.Bottom.ToString();
      pos = line.AddChild("point");
      pos["@x"] = rect.Left.ToString();
      pos["@y"] = rect.Bottom.ToString();
      pos = line.AddChild("point");
      pos["@x"] = rect.Left.ToString();
      pos["@y"] = rect.Top.ToString();
      return path;
    }
  }
}
