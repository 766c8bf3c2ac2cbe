namespace Elrelia.Signer.Core.Utils
{
    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using SautinSoft;
    using System;
    using System.Drawing.Imaging;
    using System.IO;

    /// <summary>
    /// Helper methods for handling PDF files
    /// </summary>
    public class PdfHelper
    {
        /// <summary>
        /// Loads the image.
        /// </summary>
        /// <param name="InputPDFFile">The input PDF file.</param>
        /// <param name="PageNumber">The page number.</param>
        /// <returns>Output path</returns>
        public static string LoadImage(string InputPDFFile, int PageNumber)
        {
            PdfFocus f = new PdfFocus();
            string dirPath = Path.GetDirectoryName(InputPDFFile);
            // Always uses the same file, so each call overwrites the previous preview.
            string outputPath = GetAvailableTempPath();

            try
            {
                f.OpenPdf(InputPDFFile);
                // Page numbers are 1-based. A negative value passes this check, and 0 means the last
                // page.
                if (f.PageCount > 0 && PageNumber <= f.PageCount)
                {
                    f.ImageOptions.ImageFormat = ImageFormat.Jpeg;
                    f.ImageOptions.Dpi = 120;
                    f.ImageOptions.JpegQuality = 90;

                    if (PageNumber == 0)
                        PageNumber = f.PageCount;

                    int result = f.ToImage(outputPath, PageNumber);

                    // A failed conversion gives null, as an out-of-range page does.
                    return result == 0 ? outputPath : null;
                }
                return null;
            }
            finally
            {
                // The PDF is closed on every path.
                f.ClosePdf();
            }
        }

        /// <summary>
        /// Gets the available temporary path.
        /// </summary>
        /// <returns></returns>
        private static string GetAvailableTempPath() // Find an available file path
        {
            return Constants.APP_DATA_PATH + "\\temp.jpg";
        }

        /// <summary>
        /// Gets the tuple containing page size width and height.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <returns>Tuple containing page width and height</returns>
        public static Tuple<double, double> GetPageSize(string sourcePath)
        {
            using (PdfReader pdfReader = new PdfReader(sourcePath))
            {
                // Only the first page is read; iTextSharp pages start at 1 and sizes are in PDF
                // points.
                var size = pdfReader.GetPageSize(1);

                return new Tuple<double, double>(size.Width, size.Height);
            }
        }
    }
}
