/*
 * Holds one piece of recognized text with its position, extent, size and font style in public
 * fields.
 */
namespace Valrania.XMLPrinter.OCR
{
   internal class GOcrText
   {
      public string value;
      public int left;
      public int top;
      public int width;
      public int height;
      public int size;
      public System.Drawing.FontStyle fontStyle;

      public GOcrText()
      {
         this.value = "";
         // -1 marks each box coordinate as unset; size and fontStyle keep their type defaults.
         this.left = -1;
         this.top = -1;
         this.width = -1;
         this.height = -1;
      }
   }
}
