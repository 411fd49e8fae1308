/*
 * Runs an external OCR executable on an image and turns its XML output either into a one-page
 * print-job XML file (Process) or into a list of GOcrText runs (GetTexts). Both paths first write
 * a grayscale binary PGM copy next to the input image, start the engine hidden and block until it
 * exits, then walk page/block/line in the engine's XML. Within each line, characters join into
 * runs; a space splits a run when no run has begun on the line or when it is wider than one and a
 * half times the widest element appended so far. The temporary PGM and XML files are deleted on
 * the normal paths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

namespace Valrania.XMLPrinter.OCR
{
    internal class GOcr
    {
        #region Public methods

        /// <summary>
        /// Writes the print-job XML to fileName; dpi, width and height are only copied into the
        /// page attributes and are not read from the image. A missing image or an exception while
        /// running the engine returns without writing anything.
        /// </summary>
        public void Process(string imageFile, string fileName, int dpi, int width, int height)
        {

            if (!System.IO.File.Exists(imageFile))
            {
                return;
            }

            Image im = Image.FromFile(imageFile);
            // Replacing every dot of the file name keeps the base name unique per input, so
            // "scan.1.png" becomes "scan_1_png.pgm" and the XML path is "scan_1_png.xml".
            string tempFilePgm = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(imageFile), System.IO.Path.GetFileName(imageFile).Replace('.', '_')) + ".pgm";
            string tempFileXml = System.IO.Path.ChangeExtension(tempFilePgm, ".xml");

            WriteImageData(tempFilePgm, im);
            im.Dispose();

            try
            {
                // WaitForExit blocks the calling thread until the engine finishes, with no
                // timeout.
                Process gOcr = new Process();

                // The engine executable is expected in the same folder as this program.
                gOcr.StartInfo.FileName = System.IO.Path.Combine(Application.StartupPath, "gocr047.exe");
                // Paths are quoted so spaces in folder names survive; the file given after -o is
                // the XML read back afterwards.
                gOcr.StartInfo.Arguments = "-i \"" + tempFilePgm + "\" -o \"" + tempFileXml + "\" -f XML";
                gOcr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Start throws if gocr047.exe is not in the startup folder, which the catch turns
                // into a silent return after removing the PGM.
                gOcr.Start();
                gOcr.WaitForExit();
                gOcr.Dispose();
            }
            catch
            {
                System.IO.File.Delete(tempFilePgm);
                return;
            }

            // The engine's XML is read here, before both temporary files are removed.
            WriteXML(tempFileXml, fileName, dpi, width, height);

            System.IO.File.Delete(tempFileXml);
            System.IO.File.Delete(tempFilePgm);
        }

        /// <summary>
        /// Performs the OCR and returns the list of found texts.
        /// </summary>
        public List<GOcrText> GetTexts(string imageFile)
        {
            // Returns null, not an empty list, when the image is missing or running the engine
            // throws.
            if (!System.IO.File.Exists(imageFile))
            {
                return null;
            }

            Image im = Image.FromFile(imageFile);
            string tempFilePgm = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(imageFile), System.IO.Path.GetFileName(imageFile).Replace('.', '_')) + ".pgm";
            string tempFileXml = System.IO.Path.ChangeExtension(tempFilePgm, ".xml");

            WriteImageData(tempFilePgm, im);
            im.Dispose();

            try
            {
                Process gOcr = new Process();

                gOcr.StartInfo.FileName = System.IO.Path.Combine(Application.StartupPath, "gocr047.exe");
                gOcr.StartInfo.Arguments = "-i \"" + tempFilePgm + "\" -o \"" + tempFileXml + "\" -f XML";
                gOcr.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                gOcr.Start();
                gOcr.WaitForExit();
                gOcr.Dispose();
            }
            catch
            {
                System.IO.File.Delete(tempFilePgm);
                return null;
            }

            // GetTextFields deletes the XML file itself after parsing it, so only the PGM is
            // removed here.
            System.IO.File.Delete(tempFilePgm);
            return GetTextFields(tempFileXml);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Writes the image data to the image file.
        /// </summary>
        void WriteImageData(string outFile, Image im)
        {
            // Binary PGM ('P5'): an ASCII header with width, height and a maximum gray value of
            // 255, then one byte per pixel, row by row from the top.
            System.IO.FileStream fs = new System.IO.FileStream(outFile, System.IO.FileMode.Create);
            ASCIIEncoding asc = new ASCIIEncoding();

            fs.Write(asc.GetBytes("P5\n"), 0, asc.GetBytes("P5\n").Length);
            fs.Write(asc.GetBytes(im.Width.ToString() + " " + im.Height.ToString() + "\n"), 0, asc.GetBytes(im.Width.ToString() + " " + im.Height.ToString() + "\n").Length);
            fs.Write(asc.GetBytes("255" + "\n"), 0, asc.GetBytes("255\n").Length);

            for (int row = 0; row < im.Height; row++)
            {
                for (int col = 0; col < im.Width; col++)
                {
                    // The cast needs a raster image, for which Image.FromFile returns a Bitmap;
                    // GetPixel is called once per pixel.
                    Color c = ((Bitmap)im).GetPixel(col, row);
                    // The weights 0.3, 0.59 and 0.11 sum to 1, so the result fits a byte; pure red
                    // (255,0,0) gives 76.5, truncated to 76.
                    fs.WriteByte((byte)(c.R * 0.3 + c.G * 0.59 + c.B * 0.11));
                }
            }
            fs.Close();
        }

        /// <summary>
        /// Builds runs like WriteXML, but a run's height stays that of its first character and each
        /// run's top is clamped to the previous run's bottom. Every run gets size 12, and the XML
        /// file is deleted before returning.
        /// </summary>
        private List<GOcrText> GetTextFields(string xmlFile)
        {
            List<GOcrText> texts = new List<GOcrText>();

            //now open the data file
            XmlDocument fileXml = new XmlDocument();
            fileXml.Load(xmlFile);


            bool moveNext = true;
            int wordLeft = 0;
            int wordTop = 0;
            int wordHeight = 0;
            // Bottom edge (top + height) of the latest run; it is not reset per line, so the clamp
            // below reaches across lines.
            int dy = 0;

            //loop through each line and collect the texts
            foreach (XmlNode node in fileXml.SelectNodes("page/block/line"))
            {
                // Widest element appended to the current run on this line; 0 means no run has
                // begun on the line yet.
                int dx = 0;
                moveNext = true;
                foreach (XmlNode word in node.ChildNodes)
                {
                    if (word.Name == "space")
                    {
                        // With widest element dx 10, a space 16 wide (16 > 15) ends the run and
                        // the next character starts a new one, while a space 12 wide is appended
                        // as ' '.
                        if (dx == 0 || dx * 1.5 < int.Parse(word.Attributes["dx"].Value))
                        {
                            moveNext = true;
                            continue;
                        }
                    }

                    // '(PICTURE)' elements never start a run; they, and a narrow space after a
                    // split, fall to the else branch.
                    if (moveNext && word.Name != "space" && word.Attributes["value"].Value != "(PICTURE)")
                    {
                        // If the previous run had top 100 and height 20, dy is 120, and a run
                        // whose y is 115 gets top 120.
                        wordTop = (int.Parse(word.Attributes["y"].Value) < dy) ? dy : int.Parse(word.Attributes["y"].Value);
                        wordLeft = int.Parse(word.Attributes["x"].Value);
                        wordHeight = int.Parse(word.Attributes["dy"].Value);
                        dx = int.Parse(word.Attributes["dx"].Value);
                        
                        texts.Add(new GOcrText());
                        texts[texts.Count - 1].value = word.Attributes["value"].Value;
                        texts[texts.Count - 1].left = int.Parse(word.Attributes["x"].Value);
                        texts[texts.Count - 1].top = wordTop;
                        texts[texts.Count - 1].width = int.Parse(word.Attributes["dx"].Value);
                        texts[texts.Count - 1].height = wordHeight;
                        moveNext = false;
                    }
                    else if (texts.Count != 0)
                    {
                        // Elements that cannot start a run join the latest run, if any;
                        // '(PICTURE)' characters are dropped here.
                        if (word.Name == "space" || word.Attributes["value"].Value != "(PICTURE)")
                        {
                            if (word.Name == "space")
                            {
                                texts[texts.Count - 1].value += " ";
                                // Width runs from the run's left edge to the appended element's
                                // right edge: left 50, x 90, dx 8 gives 48.
                                texts[texts.Count - 1].width = int.Parse(word.Attributes["x"].Value) + int.Parse(word.Attributes["dx"].Value) - wordLeft;
                            }
                            else
                            {
                                texts[texts.Count - 1].value += word.Attributes["value"].Value;
                                texts[texts.Count - 1].width = int.Parse(word.Attributes["x"].Value) + int.Parse(word.Attributes["dx"].Value) - wordLeft;
                                int yy = int.Parse(word.Attributes["y"].Value);
                                int dyy = int.Parse(word.Attributes["dy"].Value);
                            }
                            
                            // Spaces count too, so an appended space wider than the current dx
                            // raises the threshold for the next split.
                            dx = (dx < int.Parse(word.Attributes["dx"].Value)) ? int.Parse(word.Attributes["dx"].Value) : dx;
                            dy = texts[texts.Count - 1].top + texts[texts.Count - 1].height;
                        }
                    }
                }
            }

            System.IO.File.Delete(xmlFile);

            foreach (GOcrText text in texts)
            {
                text.size = 12;
            }

            return texts;
        }
 
        /// <summary>
        /// Picks a font size and style by measuring the text in the generic sans-serif family at
        /// sizes 6 to 22 in steps of 2, each as regular, bold and italic, 27 candidates in all. A
        /// candidate replaces the best when both its height and width are at least as close to a
        /// quarter of the OCR box as the best's, so later candidates win ties. With no Graphics it
        /// returns leaving the text unchanged; if no candidate qualifies, size 0 and regular are
        /// stored.
        /// </summary>
        private void GetTextSize(GOcrText text, Graphics g)
        {
            if (g == null)
            {
                return;
            }

            Size size = new Size(0, 0);
            int tSize = 0;
            FontStyle tStyle = FontStyle.Regular;

            for (int currSize = 6; currSize < 24; currSize += 2)
            {
                for (int style = 0; style < 3; style++)
                {
                    FontStyle candidateStyle = (style == 0) ? FontStyle.Regular : ((style == 1) ? FontStyle.Bold : FontStyle.Italic);

                    Size candidateSize = g.MeasureString(text.value, new Font(FontFamily.GenericSansSerif, currSize, candidateStyle, GraphicsUnit.Point)).ToSize();

                    // Integer division: text.height 40 and width 200 give targets 10 and 50.
                    if ((Math.Abs(size.Height - (text.height / 4)) >= Math.Abs(candidateSize.Height - (text.height / 4))) && Math.Abs(size.Width - (text.width / 4)) >= Math.Abs(candidateSize.Width - (text.width / 4)))
                    {
                        size = candidateSize;
                        tSize = currSize;
                        tStyle = candidateStyle;
                    }
                }
            }
            text.size = tSize;
            text.fontStyle = tStyle;
        }

        /// <summary>
        /// Builds a print-job document with one portrait page whose dimensions come from the
        /// arguments, not from the image.
        /// </summary>
        private void WriteXML(string xmlFile, string fileName, int docDpi, int docWidth, int docHeight)
        {
            XmlDocument fileXml = new XmlDocument();
            fileXml.Load(xmlFile);

            XmlDocument printjobXml = new XmlDocument();
            printjobXml.AppendChild(printjobXml.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement nodePrintjob = printjobXml.CreateElement("printjob");
            nodePrintjob.SetAttribute("document", "Scanned document");
            nodePrintjob.SetAttribute("origin", "\\\\" + Environment.MachineName + "\\" + Environment.UserName);
            nodePrintjob.SetAttribute("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            nodePrintjob.SetAttribute("dpi", docDpi.ToString());
            printjobXml.AppendChild(nodePrintjob);

            XmlElement nodePage = printjobXml.CreateElement("page");
            nodePage.SetAttribute("number", "1");
            nodePage.SetAttribute("type", "");
            nodePage.SetAttribute("width-px", docWidth.ToString());
            nodePage.SetAttribute("height-px", docHeight.ToString());
            // Pixels / dpi × 25.4, truncated: 2480 px at 300 dpi gives 209.97, written as 209.
            nodePage.SetAttribute("width-mm", ((int)((double)docWidth / (double)docDpi * 25.4)).ToString());
            nodePage.SetAttribute("height-mm", ((int)((double)docHeight / (double)docDpi * 25.4)).ToString());
            nodePage.SetAttribute("orientation", "portrait");
            nodePrintjob.AppendChild(nodePage);

            bool moveNext = true;
            XmlElement nodeText = null;
            int wordLeft = 0;
            int wordTop = 0;
            int wordHeight = 0;

            //loop through each Word and write in the new XML
            foreach (XmlNode node in fileXml.SelectNodes("page/block/line"))
            {
                // Reset per line, so spaces before a line's first character are skipped and no run
                // continues from the previous line.
                int dx = 0;
                moveNext = true;
                
                foreach (XmlNode word in node.ChildNodes)
                {
                    if (word.Name == "space")
                    {
                        if (dx == 0 || dx * 1.5 < int.Parse(word.Attributes["dx"].Value))
                        {
                            moveNext = true;
                            continue;
                        }
                    }

                    // Unlike GetTextFields, the top is the first character's y with no clamp
                    // against earlier runs; font-face is empty and font-size fixed at 10.
                    if (moveNext && word.Name != "space" && word.Attributes["value"].Value != "(PICTURE)")
                    {
                        wordTop = int.Parse(word.Attributes["y"].Value);
                        wordLeft = int.Parse(word.Attributes["x"].Value);
                        wordHeight = int.Parse(word.Attributes["dy"].Value);
                        dx = int.Parse(word.Attributes["dx"].Value);
                        nodeText = nodePage.AppendChild(printjobXml.CreateElement("text")) as XmlElement;
                        nodeText.InnerText = word.Attributes["value"].Value;
                        nodeText.Attributes.Append(printjobXml.CreateAttribute("left")).Value = word.Attributes["x"].Value;
                        nodeText.Attributes.Append(printjobXml.CreateAttribute("top")).Value = word.Attributes["y"].Value;
                        nodeText.Attributes.Append(printjobXml.CreateAttribute("width")).Value = word.Attributes["dx"].Value;
                        nodeText.Attributes.Append(printjobXml.CreateAttribute("height")).Value = word.Attributes["dy"].Value;
                        nodeText.Attributes.Append(printjobXml.CreateAttribute("font-face")).Value = string.Empty;
                        nodeText.Attributes.Append(printjobXml.CreateAttribute("font-size")).Value = "10";
                        moveNext = false;
                    }
                    else if (nodeText != null)
                    {
                        // '(PICTURE)' elements are dropped; other characters and narrow spaces
                        // join the current text element.
                        if (word.Name == "space" || word.Attributes["value"].Value != "(PICTURE)")
                        {
                            if (word.Name == "space")
                            {
                                nodeText.InnerText += " ";
                                int width = int.Parse(word.Attributes["x"].Value) + int.Parse(word.Attributes["dx"].Value) - wordLeft;
                                nodeText.Attributes["width"].Value = width.ToString();
                            }
                            else
                            {
                                nodeText.InnerText += word.Attributes["value"].Value;
                                int width = int.Parse(word.Attributes["x"].Value) + int.Parse(word.Attributes["dx"].Value) - wordLeft;
                                nodeText.Attributes["width"].Value = width.ToString();
                                int yy = int.Parse(word.Attributes["y"].Value);
                                int dyy = int.Parse(word.Attributes["dy"].Value);

                                // A character higher than the run's top moves the top up to
                                // its own and grows the height by the same amount. Below the
                                // top, dyy is rebased to the run's top so it can be compared
                                // with wordHeight.
                                if (yy < wordTop)
                                {
                                    wordHeight += (wordTop - yy);
                                    wordTop = yy;
                                    nodeText.Attributes["top"].Value = yy.ToString();
                                    nodeText.Attributes["height"].Value = wordHeight.ToString();
                                }
                                else if (yy > wordTop)
                                {
                                    dyy += (yy - wordTop);
                                }

                                if (dyy > wordHeight)
                                {
                                    wordHeight = dyy;
                                    nodeText.Attributes["height"].Value = dyy.ToString();
                                }
                            }
                            // This runs for every appended element and writes the height
                            // computed above.
                            nodeText.Attributes["height"].Value = wordHeight.ToString();
                            // Keeps the widest appended element, spaces included, as the base of
                            // the 1.5× split test.
                            dx = (dx < int.Parse(word.Attributes["dx"].Value)) ? int.Parse(word.Attributes["dx"].Value) : dx;
                        }
                    }
                }
            }

            // Saved only after every line is processed, so an exception while parsing leaves no
            // output file.
            printjobXml.Save(fileName);
        }

        #endregion
    }
}
