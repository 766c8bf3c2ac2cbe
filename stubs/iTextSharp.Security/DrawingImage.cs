// Adapter, not a served library: iText 5's Image.GetInstance(System.Drawing.Image, BaseColor), which
// iTextSharp.LGPLv2.Core lacks. The drawing is handed on to the port as PNG bytes.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace iTextSharp.text
{
    public static class DrawingImage
    {
        /// <summary>An iText image of the drawing; when color is given, transparent pixels take that color.</summary>
        public static Image GetInstance(System.Drawing.Image image, BaseColor color)
        {
            using (Bitmap bitmap = new Bitmap(image.Width, image.Height))
            using (MemoryStream png = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    if (color != null)
                        g.Clear(Color.FromArgb(color.ToArgb()));
                    g.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                bitmap.Save(png, ImageFormat.Png);
                return Image.GetInstance(png.ToArray());
            }
        }
    }
}
