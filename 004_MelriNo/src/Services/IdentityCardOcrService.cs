/*
 * Reads the machine-readable zone of an identity card from a Base64 image. One half of the image
 * is cropped, sharpened and thresholded, then Tesseract finds candidate MRZ lines. parseText turns
 * those lines into IdentityCardData with names, card series and number, and a checksum-checked
 * identification number. RunOcrOnBase64Image tries the lower half first, tries the upper half only
 * when the lower half yields nothing, and reports every failure as SoftwareOperationException. The
 * Tesseract engine is built once in the constructor, shared by all calls and released in Dispose.
 */
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using System.Drawing;
using Tesseract;

namespace MelriNo.Services
{
    public class IdentityCardOcrService : IDisposable
    {
        /// <summary>
        /// Subscribers receive the processed image size and the raw MRZ text that was found.
        /// </summary>
        public event EventHandler<string> LogMessageEvent;
        private readonly TesseractEngine engine = null;

        public IdentityCardOcrService(ApplicationPaths applicationPaths)
        {
            string trainingDataDir;

            // The configured directory is preferred; failing that, a "tessdata" folder relative to
            // the current working directory is used.
            if (Directory.Exists(applicationPaths.OcrTrainingData))
            {
                trainingDataDir = applicationPaths.OcrTrainingData;
            }
            else if (Directory.Exists("tessdata"))
            {
                trainingDataDir = "tessdata";
            }
            else
            {
                throw new SoftwareOperationException("Could not find OCR training data.");
            }

            // Loads the English training data from the chosen folder, so that folder must contain
            // it.
            engine = new TesseractEngine(trainingDataDir, "eng", EngineMode.Default);
        }

        /// <summary>
        /// Runs the OCR process on a base64 encoded image
        /// </summary>
        /// <param name="back"> If true it will check for the text on the lower half of the image,
        ///                      otherwise it will check on the upper half</param>
        /// <returns>List of text lines that match the given criteria: length exactly 36 and containing at least one "<"</returns>
        public List<string> processByOrientation(string base64Image, bool back)
        {
            List<string> lines = new();

            byte[] bytes = Convert.FromBase64String(base64Image);

            using (Bitmap inputBitmap = new(new MemoryStream(bytes)))
            {
                // The work bitmap is half the source height, rounded down. For a 501-pixel-high
                // image it has 250 rows, and the lower-half crop starts at row 250, so row 500 is
                // never read.
                using (Bitmap bitmap = new Bitmap(inputBitmap.Width, inputBitmap.Height / 2))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        Rectangle cropRect = back ? new Rectangle(0, inputBitmap.Height / 2, inputBitmap.Width, inputBitmap.Height / 2) :
                                                    new Rectangle(0, 0, inputBitmap.Width, inputBitmap.Height / 2);


                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                        // Source and destination rectangles have the same size, so the chosen half
                        // is copied at its original scale.
                        g.DrawImage(inputBitmap,
                                    new Rectangle(0, 0, inputBitmap.Width, inputBitmap.Height / 2),
                                    cropRect,
                                    GraphicsUnit.Pixel);

                        using Bitmap sharpBitmap = ImageManipulation.Sharpen(bitmap, 1);

                        // RemoveNoise works in place and returns the same bitmap.
                        Bitmap outputBitmap = ImageManipulation.RemoveNoise(sharpBitmap);

                        LogMessageEvent?.Invoke(this, "ImageSize: " + outputBitmap.Size.ToString());

                        using Pix pix = BitmapToTesseractPix(outputBitmap);

                        // SparseText mode looks for scattered text without assuming a page layout.
                        using (Page page = engine.Process(pix, PageSegMode.SparseText))
                        {
                            string recognizedText = page.GetText();
                            using (ResultIterator ri = page.GetIterator())
                            {
                                ri.Begin();
                                // Each iteration reads one text line. The condition then moves to
                                // the next line in the paragraph, else the first line of the next
                                // paragraph, else the next block, and it ends when all three moves
                                // fail.
                                do
                                {
                                    string resultLine = ri.GetText(PageIteratorLevel.TextLine);
                                    if (resultLine != null)
                                    {
                                        // Spaces inside a recognized line and its trailing newline
                                        // are removed before the length test.
                                        resultLine = resultLine.Replace(" ", "");
                                        resultLine = resultLine.Replace("\n", "");

                                        if (resultLine.Length == 36 && resultLine.Contains("<"))
                                        {
                                            lines.Add(resultLine);
                                        }
                                    }
                                } while (ri.Next(PageIteratorLevel.Para, PageIteratorLevel.TextLine)
                                        || ri.Next(PageIteratorLevel.Block, PageIteratorLevel.Para)
                                        || ri.Next(PageIteratorLevel.Block));
                            }
                        }
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Processes a BASE64 encoded image in order to identify if there is any ID Card information available.
        /// If the image contains an ID Card tries to parse data out of it and return it as an IDCardData
        /// </summary>
        public IdentityCardData RunOcrOnBase64Image(string base64Image)
        {
            try
            {
                List<string> lines = processByOrientation(base64Image, true);
                if (lines.Count >= 1)
                {
                    // Exactly two lines are taken in reading order: the first as the name line,
                    // the second as the number line.
                    if (lines.Count == 2)
                    {
                        LogMessageEvent?.Invoke(this, "MRZ Data: " + lines[lines.Count - 2] + " " + lines[lines.Count - 1]);
                        return parseText(lines[lines.Count - 2], lines[lines.Count - 1]);
                    }
                    // With one line, or more than two, only the last line is parsed. A "<<<" run
                    // marks it as a name line; otherwise it is treated as the number line.
                    LogMessageEvent?.Invoke(this, "MRZ Data: " + lines[lines.Count - 1]);
                    return lines[lines.Count - 1].Contains("<<<") ? parseText(lines[lines.Count - 1], null) : parseText(null, lines[lines.Count - 1]);
                }
                // Reached only when the lower half produced no matching line.
                lines = processByOrientation(base64Image, false);
                if (lines.Count >= 1)
                {
                    if (lines.Count == 2)
                    {
                        LogMessageEvent?.Invoke(this, "MRZ Data: " + lines[lines.Count - 2] + " " + lines[lines.Count - 1]);
                        return parseText(lines[lines.Count - 2], lines[lines.Count - 1]);
                    }
                    LogMessageEvent?.Invoke(this, "MRZ Data: " + lines[lines.Count - 1]);
                    return lines[lines.Count - 1].Contains("<<<") ? parseText(lines[lines.Count - 1], null) : parseText(null, lines[lines.Count - 1]);
                }
                throw new SoftwareOperationException("Could not read Identity Card information.");
            }
            catch (SoftwareOperationException)
            {
                throw;
            }
            catch (Exception)
            {
                throw new SoftwareOperationException("Could not read Identity Card information.");
            }
        }

        /// <summary>
        /// Converts a Bitmap image to a Tesseract Pix object.
        /// Pix is an interface used by Tesseract to read the image.
        /// </summary>
        private Pix BitmapToTesseractPix(Bitmap bmp)
        {
            // ImageConverter encodes the bitmap as image-file bytes, which Pix.LoadFromMemory
            // decodes into Tesseract's own image type.
            ImageConverter converter = new();

            byte[] byteArray = (byte[])converter.ConvertTo(bmp, typeof(byte[]));

            return Pix.LoadFromMemory(byteArray);
        }

        /// <summary>
        /// Parses the first and second lines of a MRZ (Machine Readable Zone) on a Romanian ID card
        /// </summary>
        /// <param name="nameLine">If text does not contain "<<<" use the null value</param>
        /// <param name="cnpLine">If text contains "<<<" use the null value</param>
        /// <returns>Identity Card Information</returns>
        private IdentityCardData parseText(string nameLine, string cnpLine)
        {
            IdentityCardData idCardData = new IdentityCardData();
            if (nameLine != null)
            {
                // Runs of '<' leave empty pieces. For "IDROUABC<<DE<FG<<<" the pieces are
                // "IDROUABC", "", "DE", "FG", "", "", "", so FamilyName becomes "ABC" and
                // OtherNames becomes "DE FG".
                string[] nameSplitLine = nameLine.Split('<');
                if (nameSplitLine.Length >= 2)
                {
                    for (int i = 0; i < nameSplitLine.Length; i++)
                    {
                        if (i == 0)
                        {
                            string firstWord = nameSplitLine[i];
                            firstWord = firstWord.Substring(5); // Remove IDROU prefix
                            if (!string.IsNullOrEmpty(firstWord))
                            {
                                idCardData.FamilyName = firstWord;
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(nameSplitLine[i]))
                            {
                                // Eliminate all '<' characters
                                idCardData.OtherNames += nameSplitLine[i] + ' ';
                            }
                        }
                    }
                    // Drops the trailing space left by joining the names.
                    idCardData.OtherNames = idCardData.OtherNames.TrimEnd();
                }
                // The name counts as valid when at least one of the two names is non-empty.
                idCardData.IsNameValid = isNameValid(idCardData.FamilyName, idCardData.OtherNames);
            }
            if (cnpLine != null)
            {
                // Takes six characters at positions 13 to 18 and six at positions 29 to 34. With
                // one leading digit they form a 13-character candidate.
                string digits1 = cnpLine.Substring(13, 6);
                string digits2 = cnpLine.Substring(29, 6);
                for (int i = 0; i < digits1.Length; i++)
                {
                    if (!char.IsNumber(digits1[i]))
                    {
                        // A non-digit in either group returns early, leaving the identity number,
                        // card series and card number unset.
                        return idCardData;
                    }
                }
                for (int i = 0; i < digits2.Length; i++)
                {
                    if (!char.IsNumber(digits2[i]))
                    {
                        return idCardData;
                    }
                }
                // try each possible first digit until the resulting CNP is valid
                for (int i = 1; i < 10; i++)
                {
                    // Candidates are tried from 1 upward. The first one whose year and check digit
                    // pass is kept, and higher leading digits are never tried.
                    string newCnpString = i.ToString() + digits1 + digits2;
                    if (isCNPValid(newCnpString))
                    {
                        idCardData.IdentityNumber = newCnpString;
                        break;
                    }
                }
                // When no candidate passed, IdentityNumber keeps its previous value, and this
                // records whether that value passes the check.
                idCardData.IsIdentityNumberValid = isCNPValid(idCardData.IdentityNumber);
                // The series is the first two characters and the card number the next six.
                idCardData.CardSeries = cnpLine.Substring(0, 2);
                idCardData.CardNumber = cnpLine.Substring(2, 6);
            }

            return idCardData;
        }

        /// <summary>
        /// Validates a Romanian Identification number
        /// </summary>
        /// <returns>True if valid, False otherwise</returns>
        public static bool isCNPValid(string p_cnp)
        {
            if (String.IsNullOrEmpty(p_cnp))
            {
                return false;
            }

            int i;
            int year = 0;
            int hashResult = 0;
            int[] cnp = new int[13];
            // Weights for the first twelve digits; their weighted sum modulo 11 gives the expected
            // thirteenth digit.
            int[] hashTable = { 2, 7, 9, 1, 4, 6, 3, 5, 8, 2, 7, 9 };

            if (p_cnp.Length != 13)
            {
                return false;
            }

            for (i = 0; i < 13; i++)
            {
                cnp[i] = 0;
                // A non-digit character fails TryParse and counts as 0 rather than rejecting the
                // string.
                Int32.TryParse(p_cnp[i].ToString(), out cnp[i]);
                if (i < 12)
                {
                    hashResult = hashResult + (cnp[i] * hashTable[i]);
                }
            }

            // For example, a weighted sum of 131 gives 131 % 11 = 10, which maps to 1, so the last
            // digit must be 1.
            hashResult = hashResult % 11;
            if (hashResult == 10)
            {
                hashResult = 1;
            }

            // Digits two and three give the two-digit year, and the first digit selects the
            // century.
            year = (cnp[1] * 10) + cnp[2];
            switch (cnp[0])
            {
                case 1:
                case 2:
                    {
                        year += 1900;
                    }
                    break;
                case 3:
                case 4:
                    {
                        year += 1800;
                    }
                    break;
                case 5:
                case 6:
                    {
                        year += 2000;
                    }
                    break;
                // For these first digits with year digits 05, the year is 2005 if that is at least
                // fourteen years before the current year, and 1905 otherwise.
                case 7:
                case 8:
                case 9:
                    {
                        year += 2000;
                        if (year > (DateTime.Now.Year - 14))
                        {
                            year -= 100;
                        }
                    }
                    break;
                default:
                    {
                        return false;
                    }
            }

            if ((year < 1800) || (year > 2099))
            {
                return false;
            }

            // The thirteenth digit must equal the computed remainder, so any other check digit
            // rejects the number.
            if (cnp[12] != hashResult)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if at least one of familyName or otherName are not null 
        /// </summary>
        public static bool isNameValid(string familyName, string otherName)
        {
            return !String.IsNullOrEmpty(familyName) || !String.IsNullOrEmpty(otherName);
        }

        public void Dispose()
        {
            // Releases the native Tesseract engine; processByOrientation cannot run after this.
            engine?.Dispose();
        }
    }
}
