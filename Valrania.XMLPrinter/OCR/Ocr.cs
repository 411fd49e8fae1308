/*
 * Runs text recognition on an image file, using ModiOcr when it reports itself available and GOcr
 * otherwise; only ModiOcr receives the language, and GetLanguages returns null unless ModiOcr is
 * available.
 */
using Valrania.XMLPrinter.Lib;

namespace Valrania.XMLPrinter.OCR {
  class Ocr {
    public void Process(string imageFile, string fileName, int dpi, int width, int height, string language) {
      if (IsModiAvailable())
        new ModiOcr().Process(imageFile, fileName, dpi, width, height, language);
      else
        new GOcr().Process(imageFile, fileName, dpi, width, height);
    }

    public static bool IsModiAvailable() {
      return ModiOcr.IsModiAvailable();
    }

    public static string[] GetLanguages() {
      if (!ModiOcr.IsModiAvailable())
        return null;

      // Copies the keys of ModiOcr.Languages into an array in their enumeration order.
      string[] languages = new string[ModiOcr.Languages.Keys.Count];
      int i = 0;
      foreach (string key in ModiOcr.Languages.Keys) {
        languages[i] = key;
        i++;
      }
      return languages;
    }

  }
}
