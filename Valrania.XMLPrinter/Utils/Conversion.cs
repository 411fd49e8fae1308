using System;
using System.Globalization;

namespace Valrania.XMLPrinter.Utils {
  /// <summary>
  /// XPS lengths are in 1/96 inch; the XML output counts pixels at the output dpi. Numbers are read
  /// and written invariantly.
  /// </summary>
  static class Conversion {
    public static int XpsMetrics2XmlMetricsInt(double value, int dpi) {
      return (int)Math.Round(XpsMetrics2XmlMetricsDouble(value, dpi));
    }

    public static int XpsMetrics2XmlMetricsInt(string value, int dpi) {
      return XpsMetrics2XmlMetricsInt(Double2Double(value), dpi);
    }

    public static double XpsMetrics2XmlMetricsDouble(double value, int dpi) {
      return value * dpi / 96.0;
    }

    public static double XpsMetrics2XmlMetricsDouble(string value, int dpi) {
      return XpsMetrics2XmlMetricsDouble(Double2Double(value), dpi);
    }

    public static double Double2Double(string value) {
      return double.Parse(value, CultureInfo.InvariantCulture);
    }

    public static int Double2Int(string value) {
      return (int)Math.Round(Double2Double(value));
    }

    /// <summary>
    /// A whole number, as Document reads left, top, width, height and angle with int.Parse.
    /// </summary>
    public static string RoundDouble(double value) {
      return Math.Round(value).ToString(CultureInfo.InvariantCulture);
    }

    public static string RoundDouble(double value, int digits) {
      return Math.Round(value, digits).ToString(CultureInfo.InvariantCulture);
    }
  }
}
