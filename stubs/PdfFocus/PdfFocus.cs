// Stand-in for SautinSoft PdfFocus (a PDF renderer), which is not served. It reads the PDF with
// iTextSharp for its page count and page sizes and renders each page as a blank image of the page's
// size: a plain stand-in, it does not draw the page's content.
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using iTextSharp.text.pdf;

namespace SautinSoft
{
    public class PdfFocus
    {
        PdfReader reader;

        public PdfFocusImageOptions ImageOptions { get; } = new PdfFocusImageOptions();

        /// <summary>Number of pages of the open PDF, 0 when none is open.</summary>
        public int PageCount
        {
            get { return reader == null ? 0 : reader.NumberOfPages; }
        }

        public void OpenPdf(string path)
        {
            ClosePdf();
            reader = new PdfReader(path);
        }

        /// <summary>Writes the page (1-based) as an image file; 0 on success, 1 when no such page is open.</summary>
        public int ToImage(string path, int page)
        {
            if (reader == null || page < 1 || page > reader.NumberOfPages)
                return 1;

            var size = reader.GetPageSizeWithRotation(page);
            int width = System.Math.Max(1, (int)(size.Width / 72f * ImageOptions.Dpi));
            int height = System.Math.Max(1, (int)(size.Height / 72f * ImageOptions.Dpi));
            using (Bitmap bitmap = new Bitmap(width, height))
            using (var stream = System.IO.File.Create(path))
            {
                bitmap.SetResolution(ImageOptions.Dpi, ImageOptions.Dpi);
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Color.White);

                if (ImageOptions.ImageFormat.Guid == ImageFormat.Jpeg.Guid)
                {
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    EncoderParameters parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)ImageOptions.JpegQuality);
                    bitmap.Save(stream, jpeg, parameters);
                }
                else
                {
                    bitmap.Save(stream, ImageOptions.ImageFormat);
                }
            }
            return 0;
        }

        public void ClosePdf()
        {
            if (reader != null)
                reader.Close();
            reader = null;
        }
    }

    public class PdfFocusImageOptions
    {
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;

        public int Dpi { get; set; } = 96;

        public int JpegQuality { get; set; } = 90;
    }
}
