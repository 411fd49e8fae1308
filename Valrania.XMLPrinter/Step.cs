/*
 * Numbered processing steps stored as long values, with None as zero.
 */
namespace Valrania.XMLPrinter {
    [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    enum Step : long { None = 0, Execute = 1, Reprint = 2, Parse = 3, Post = 4, ConvertToPdf = 5, SaveAs = 6, Delete = 7}
}
