/*
 * Collects a run of text with its font, color and box so later pieces can be appended to it.
 * fontChars falls back to the content itself whenever no font characters are given.
 */
namespace Valrania.XMLPrinter.Utils {
  class LastTextInfo {
    public string content;
    public readonly string face, style, size;
    public readonly double left, top;
    public double width;
    public readonly double height;
    public readonly string color;
    public string fontChars;
    public readonly bool forcedBreak;

    public LastTextInfo(string content,string face, string style, string size, double left, double top, double width, double height, string color, string fontChars, bool forcedBreak) {
      this.content = content;
      this.face = face;
      this.style = style;
      this.size = size;
      this.left = left;
      this.top = top;
      this.width = width;
      this.height = height;
      this.color = color;
      this.fontChars = (fontChars == string.Empty) ? content : fontChars;
      this.forcedBreak = forcedBreak;
    }

    /// <summary>
    /// Width is recomputed so the box spans from the original left edge to the right edge of the
    /// new piece; e.g. left 10 and a piece at left 30 with width 5 give width 25.
    /// </summary>
    public void AddContent(string content, string fontChars, double width, double left) {
      this.content += content;
      this.fontChars += (fontChars == string.Empty) ? content : fontChars;
      this.width = left + width - this.left;
    }
  }
}
