namespace Elrelia.Signer.Core.Utils
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Linq;
    using Elrelia.Signer.Core;
    using Elrelia.Signer.Core.Utils.CRLogger;

    /// <summary>
    /// Logic to assist with generating signature visualization image based on given template
    /// </summary>
    public class ImageGenerationHelper
    {
        /// <summary>
        /// Text to test the template font size with for wrapping
        /// </summary>
        private const string FontTester = "THE QUICK BROWN FOX JUMPS OVER THE LAZY DOG.";

        /// <summary>
        /// Factor to make the signature to look better(more pixels)
        /// </summary>
        private const int SignatureScalingFactor = 4;

        /// <summary>
        /// Draws the signature visualization image with given watermark and text and config
        /// </summary>
        /// <param name="watermark">The watermark to use</param>
        /// <param name="text">The text to use</param>
        /// <param name="template">The template to use for generation</param>
        /// <param name="config">The configuration</param>
        /// <returns>The generated image</returns>
        public static Image DrawSignature(Image watermark, string text, AppearanceTemplate template, Appearance config)
        {
            if (watermark != null)
            {
                // Content area is the box scaled by 4, less 6 border widths per axis: 3 per side
                // for the border plus the 2-width white background. A 200x55 box with border 2
                // gives 788x208.
                var scaledContentSize = new Size((int)config.SignatureBoxWidth * SignatureScalingFactor - template.BorderWidth * 6, (int)config.SignatureBoxHeight * SignatureScalingFactor - template.BorderWidth * 6);
                // Watermark takes this percentage of the content width and the text gets the rest;
                // 30% of 788 gives 236 and 551, with truncation dropping a pixel.
                var watermarkSize = new Size((int)(template.WatermarkSpacePercentage / 100f * scaledContentSize.Width), scaledContentSize.Height);
                // Over a background watermark the text has the whole content area.
                var textSize = template.WatermarkPosition == AppearanceTemplate.WatermarkPositioning.BACKGROUND_IMAGE_WITH_DEFAULT_TEXT_FORMATTING ? scaledContentSize : new Size((int)((1 - (template.WatermarkSpacePercentage / 100f)) * scaledContentSize.Width), scaledContentSize.Height);
                // When IgnoresText is set, textImage stays null and the side-by-side cases below
                // merge the watermark alone.
                Image textImage = template.IgnoresText ? null : DrawTextWrapped(text, template, textSize);

                // Size accounting for margins of watermark
                var watermarkSizeMinusMargins = new Size(watermarkSize.Width - (2 * template.WatermarkLeftRightMargin), watermarkSize.Height - (2 * template.WatermarkTopBottomMargin));

                // Calculate rescaling factor to fit with desired margins
                var resizeFactor = Math.Max((float)watermark.Width / watermarkSizeMinusMargins.Width, (float)watermark.Height / watermarkSizeMinusMargins.Height);

                // Resize image to margin fitting size
                Image resizedWatermark = ResizeImage(watermark, (int)(watermark.Width / resizeFactor), (int)(watermark.Height / resizeFactor));

                // Add margins to image(scaling the image in the process)
                Image resizedWatermarkWithMargins = AddMargins(resizedWatermark, template.WatermarkTopBottomMargin, template.WatermarkLeftRightMargin, template.BackgroundColor);
                resizedWatermark.Dispose();
                Image combinedImage = null;

                // Only these three positions set combinedImage; any other value leaves it null
                // before the whitespace step.
                switch (template.WatermarkPosition)
                {
                    case AppearanceTemplate.WatermarkPositioning.LOW_TEXT_HIGH_IMAGE: //Image on left, text on right
                        combinedImage = MergeImagesInLine(new Image[] { resizedWatermarkWithMargins, textImage }.Where(x => x != null).ToArray(), Color.White, VerticalAlign.Center); // Staple them together
                        break;
                    case AppearanceTemplate.WatermarkPositioning.HIGH_TEXT_LOW_IMAGE: //Text on left, Image on right
                        combinedImage = MergeImagesInLine(new Image[] { textImage, resizedWatermarkWithMargins }.Where(x => x != null).ToArray(), Color.White, VerticalAlign.Center); // Staple them together
                        break;
                    case AppearanceTemplate.WatermarkPositioning.BACKGROUND_IMAGE_WITH_DEFAULT_TEXT_FORMATTING: //Image in background
                        // With text, the text is drawn over the watermark, both centred on a canvas as
                        // large as the larger of them; the text's white background is left out.
                        if (!template.IgnoresText)
                        {
                            combinedImage = new Bitmap(Math.Max(resizedWatermarkWithMargins.Width, textImage.Width), Math.Max(resizedWatermarkWithMargins.Height, textImage.Height));
                            using (var graphics = Graphics.FromImage(combinedImage))
                            using (var whiteAsClear = new ImageAttributes())
                            {
                                whiteAsClear.SetColorKey(Color.White, Color.White);
                                graphics.Clear(Color.White);
                                graphics.DrawImage(resizedWatermarkWithMargins, new Rectangle((combinedImage.Width - resizedWatermarkWithMargins.Width) / 2, (combinedImage.Height - resizedWatermarkWithMargins.Height) / 2, resizedWatermarkWithMargins.Width, resizedWatermarkWithMargins.Height));
                                graphics.DrawImage(textImage, new Rectangle((combinedImage.Width - textImage.Width) / 2, (combinedImage.Height - textImage.Height) / 2, textImage.Width, textImage.Height), 0, 0, textImage.Width, textImage.Height, GraphicsUnit.Pixel, whiteAsClear); // Overlay them
                            }
                        }
                        else
                            combinedImage = MergeImagesInLine(new Image[] { resizedWatermarkWithMargins }, Color.White, VerticalAlign.Center); // Just use image with white background
                        break;
                }
                resizedWatermarkWithMargins.Dispose();
                textImage?.Dispose();

                // Determine vertical & horizontal whitespace
                var horizontalWhitespace = scaledContentSize.Width - combinedImage.Width;
                // Whitespace can be negative when the merged image is larger than the content
                // area; AddMargins then falls back to its default size.
                var verticalWhitespace = scaledContentSize.Height - combinedImage.Height;

                // Add whitespace to make output the same size as signature box size(with base 4 scaling)
                combinedImage = Replace(combinedImage, AddMargins(combinedImage, verticalWhitespace, 0, 0, horizontalWhitespace, Color.White));

                // Border
                combinedImage = Replace(combinedImage, AddMargins(combinedImage, template.BorderWidth, template.BorderWidth, template.BorderColor));

                // Background
                return Replace(combinedImage, AddMargins(combinedImage, template.BorderWidth * 2, template.BorderWidth * 2, Color.White));
            }
            else
            {
                // Same arithmetic as the watermark branch, but the whole content width is given to
                // the text.
                var scaledContentSize = new Size((int)config.SignatureBoxWidth * SignatureScalingFactor - template.BorderWidth * 6, (int)config.SignatureBoxHeight * SignatureScalingFactor - template.BorderWidth * 6);
                var textSize = new Size(scaledContentSize.Width, scaledContentSize.Height);

                // Check if text is set to not be ignored
                if (!template.IgnoresText)
                {
                    // The IgnoresText test here is always false because the enclosing if has
                    // already excluded it.
                    Image textImage = template.IgnoresText ? null : DrawTextWrapped(text, template, textSize);

                    // Determine vertical & horizontal whitespace
                    var horizontalWhitespace = scaledContentSize.Width - textImage.Width;
                    var verticalWhitespace = scaledContentSize.Height - textImage.Height;

                    // Add whitespace to make output the same size as signature box size(with base 4 scaling)
                    textImage = Replace(textImage, AddMargins(textImage, verticalWhitespace, 0, 0, horizontalWhitespace, Color.White));

                    // Border
                    textImage = Replace(textImage, AddMargins(textImage, template.BorderWidth, template.BorderWidth, template.BorderColor));

                    // Background
                    return Replace(textImage, AddMargins(textImage, template.BorderWidth * 2, template.BorderWidth * 2, Color.White));
                }
                else
                {
                    // Without a watermark and without text there is nothing to draw, so this case
                    // is reported and raised as error 10004.
                    TreeLogger.Instance.ReportWarning("The template requested that text be ignored in favour of a watermark image, but no image was provided or the file could not be accessed.");
                    throw new Core.HandledException("The template requested that text be ignored in favour of a watermark image, but no image was provided or the file could not be accessed.", (int)Core.HandledException.Codes.SignerInvalidWatermarkError);
                }
            }
        }

        /// <summary>
        /// Draws the text wrapped to size of a textbox
        /// </summary>
        /// <param name="text">The text to draw</param>
        /// <param name="template">The template to use</param>
        /// <param name="textBoxSize">The textbox size</param>
        /// <returns>The wrapped text image output</returns>
        public static Image DrawTextWrapped(string text, AppearanceTemplate template, Size textBoxSize)
        {
            var shouldContinue = true;
            Image finalTextImage = null;
            string wrappedText = text ?? string.Empty;

            // Tries sizes from the template font downward in steps of one point until the wrapped
            // text fits both width and height. If nothing fits before the size reaches zero, the
            // last attempt is returned even though it overflows.
            for (float fontSize = template.TextFont.Size; shouldContinue && fontSize > 0; fontSize--) //hack to resize font to wrap. shouldContinue boolean should always tell us if doesn't fit in width and/or too tall, then break.
            {
                wrappedText = text ?? string.Empty;

                Font scaledFont = GetFont(template, fontSize);
                // Average glyph size is measured from three lines of a test pangram, so width per
                // character is an estimate and is not exact for the real text.
                var fontTestText = FontTester + "\r\n" + FontTester + "\r\n" + FontTester;
                Image fontTestingImage = DrawText(fontTestText, scaledFont, Color.Black, Color.White);
                var fontWidth = (float)fontTestingImage.Width / FontTester.Length;
                // Height per line is image height divided by line count, which is 3 here.
                var fontHeight = (float)fontTestingImage.Height / (fontTestText.Count(x => x == '\n') + 1);
                fontTestingImage.Dispose();

                var lastSpace = -1;
                var lastWrap = -1;
                float currentWidth = 0;
                float currentHeight = 0;
                // Wrapping is rebuilt from the original text on each pass because the previous
                // pass changed wrappedText.
                for (int i = 0; i < wrappedText.Length; i++)
                {
                    currentWidth += fontWidth;
                    if (wrappedText[i] == ' ')
                        lastSpace = i;

                    // Set new appropriate text with newline
                    if (currentWidth > textBoxSize.Width && lastSpace > lastWrap)
                    {
                        lastWrap = lastSpace;
                        wrappedText = wrappedText.Remove(lastSpace, 1);
                        // Replacing one space with two characters shifts later indexes by one, and
                        // the loop bound rereads Length on each pass.
                        wrappedText = wrappedText.Insert(lastSpace, "\r\n");
                        currentWidth = 0;
                        currentHeight += fontHeight;
                    }
                    else if (i > 0 && wrappedText[i] == '\n' && wrappedText[i - 1] == '\r')
                    {
                        currentWidth = 0;
                        lastSpace = -1;
                        currentHeight += fontHeight;
                    }
                }

                // Create image with transparent background
                finalTextImage?.Dispose();
                using (var drawnText = DrawText(wrappedText, scaledFont, Color.Black, Color.Transparent))
                    finalTextImage = AddMargins(drawnText, 0, 0, Color.White);

                // Check if text is confined or not
                if (finalTextImage.Height > textBoxSize.Height)
                {
                    // Leading and trailing whitespace can add height, so the text is drawn again
                    // trimmed before the fit check.
                    wrappedText = wrappedText.Trim();
                    finalTextImage.Dispose();
                    using (var drawnText = DrawText(wrappedText, scaledFont, Color.Black, Color.Transparent))
                        finalTextImage = AddMargins(drawnText, 0, 0, Color.White);
                }
                scaledFont.Dispose();

                if (finalTextImage.Width <= textBoxSize.Width && finalTextImage.Height <= textBoxSize.Height) //return data if it fits in both width and height
                    shouldContinue = false;
            }

            return finalTextImage;
        }

        /// <summary>
        /// Draws the text with given font and colors
        /// </summary>
        /// <param name="text">The text to draw</param>
        /// <param name="font">The font to use</param>
        /// <param name="textColor">The text color</param>
        /// <param name="backColor">The background color</param>
        /// <returns>The text image output</returns>
        public static Image DrawText(string text, Font font, Color textColor, Color backColor)
        {
            //first, create a dummy bitmap just to get a graphics object
            Image bitmap = new Bitmap(1, 1);
            Graphics graphics = Graphics.FromImage(bitmap);

            // Text is rendered at four times the font size to match the 4x scaled box, but the fit
            // check in DrawTextWrapped compares it against the scaled box.
            var upscaledFontSize = font.Size * SignatureScalingFactor;
            var upscaledFont = new Font(font.FontFamily, upscaledFontSize, font.Style);

            // Measure the text's size
            var upScaledTextSize = graphics.MeasureString(text, upscaledFont);
            // textSize is measured but not used; the bitmap size comes from the upscaled
            // measurement.
            SizeF textSize = graphics.MeasureString(text, font);
            bitmap.Dispose();
            graphics.Dispose();

            // Create a new image of the right size
            bitmap = new Bitmap((int)upScaledTextSize.Width, (int)upScaledTextSize.Height);

            // Generate graphics
            graphics = Graphics.FromImage(bitmap);
            // A transparent backColor only holds until AddMargins draws this onto an opaque fill.
            graphics.Clear(backColor);
            var textBrush = new SolidBrush(textColor);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias; // increase quality with antialias
            graphics.DrawString(text, upscaledFont, textBrush, 0, 0);
            graphics.Save();

            // Dispose temporary objects
            textBrush.Dispose();
            upscaledFont.Dispose();
            graphics.Dispose();

            return bitmap;
        }

        /// <summary>
        /// Resizes the given image to the given width and height
        /// </summary>
        /// <param name="image">The image to resize</param>
        /// <param name="width">The width to resize to</param>
        /// <param name="height">The height to resize to</param>
        /// <returns>The resulting image</returns>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy with the TileFlipXY wrap mode stops edge pixels from blending with
                // transparent black while resizing.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                using (var wr = new ImageAttributes())
                {
                    wr.SetWrapMode(WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wr);
                }

                graphics.Save();
            }

            return destImage;
        }

        /// <summary>
        /// Finds the best size for image to fit a given box size.
        /// </summary>
        /// <param name="imageWidth">The image width</param>
        /// <param name="imageHeight">The image height</param>
        /// <param name="maxWidth">The box width</param>
        /// <param name="maxHeight">The box height</param>
        /// <returns>The new image size</returns>
        public static Size FindBestFitSize(float imageWidth, float imageHeight, float maxWidth, float maxHeight)
        {
            // Figure out the ratio
            var ratioX = imageWidth / maxWidth;
            // A zero box dimension makes the ratio infinite and the result 0x0.
            var ratioY = imageHeight / maxHeight;

            // use whichever ratio is larger
            var ratio = Math.Max(ratioX, ratioY);

            // now we can get the new height and width
            return new Size((int)(imageWidth / ratio), (int)(imageHeight / ratio));
        }

        /// <summary>
        /// Adds the margins to the image with specified top/bottom margins and left/right margins
        /// </summary>
        /// <param name="image">The image to add margins to</param>
        /// <param name="topBotMargin">The top and bottom margin</param>
        /// <param name="leftRightMargin">The left and right margin</param>
        /// <param name="marginColor">The margin color</param>
        /// <returns>The resulting image</returns>
        public static Image AddMargins(Image image, int topBotMargin, int leftRightMargin, Color marginColor)
        {
            return AddMargins(image, topBotMargin, topBotMargin, leftRightMargin, leftRightMargin, marginColor);
        }

        /// <summary>
        /// Adds the margins to the image with specified margins
        /// </summary>
        /// <param name="image">The image to add margins to</param>
        /// <param name="topMargin">The top margin</param>
        /// <param name="botMargin">The bottom margin</param>
        /// <param name="leftMargin">The left margin</param>
        /// <param name="rightMargin">The right margin</param>
        /// <param name="marginColor">The margin color</param>
        /// <returns>The resulting image</returns>
        public static Image AddMargins(Image image, int topMargin, int botMargin, int leftMargin, int rightMargin, Color marginColor)
        {
            int newWidth = image.Width + leftMargin + rightMargin;
            int newHeight = image.Height + topMargin + botMargin;

            // A negative size, for example from large margins or negative whitespace, is replaced
            // by a fixed 200x55 canvas. The image is still drawn at its margin offsets, so it can
            // be clipped.
            if (newWidth < 0 || newHeight < 0)
            {
                newWidth = 200;
                newHeight = 55;
                TreeLogger.Instance.ReportWarning("Size constraints for signature box were invalid, check margins and size. Used default 200x55 size to complete operation.");
            }

            Image resizedImage = new Bitmap(newWidth, newHeight);
            Graphics graphics = Graphics.FromImage(resizedImage);
            SolidBrush marginBrush = new SolidBrush(marginColor);

            graphics.FillRectangle(marginBrush, 0, 0, resizedImage.Width, resizedImage.Height);
            // The source is drawn at its own size, offset by the left and top margins.
            graphics.DrawImage(image, new Rectangle(leftMargin, topMargin, image.Width, image.Height));
            graphics.Save();

            // Dispose temporary objects
            marginBrush.Dispose();
            graphics.Dispose();

            return resizedImage;
        }

        /// <summary>
        /// Merge array of images into one
        /// </summary>
        /// <param name="imageArray">Image array</param>
        /// <param name="background">The background color</param>
        /// <param name="verticalAlign">The vertical align option useful when different sized images</param>
        /// <returns>The resulting merged image</returns>
        public static Image MergeImagesInLine(Image[] imageArray, Color background, VerticalAlign verticalAlign)
        {
            return MergeImagesInLine(imageArray, background, (int)verticalAlign);
        }

        /// <summary>
        /// Merge array of images into one
        /// </summary>
        /// <param name="imageArray">Image array</param>
        /// <param name="background">The background color</param>
        /// <param name="verticalAlign">The vertical align option useful when different sized images</param>
        /// <returns>The resulting merged image</returns>
        public static Image MergeImagesInLine(Image[] imageArray, Color background, int verticalAlign)
        {
            // Determine size of new image (width = sum of aggregate widths; height = max height found in array)
            int newImageWidth = imageArray.Aggregate(0, (accum, curr) => accum + curr.Width);
            // The canvas height is the tallest image and its width is the sum of all widths. A
            // null entry throws here.
            int newImageHeight = imageArray.Aggregate(0, (accum, curr) => accum >= curr.Height ? accum : curr.Height);

            // Create new image
            var newImage = new Bitmap(newImageWidth, newImageHeight);
            var graphics = Graphics.FromImage(newImage);
            var backgroundBrush = new SolidBrush(background);
            graphics.FillRectangle(backgroundBrush, 0, 0, newImageWidth, newImageHeight);

            // Combine images side by side with increasing x based on image index in array
            int currentX = 0;
            foreach (var image in imageArray)
            {
                switch (verticalAlign)
                {
                    // An unknown value draws at the top.
                    case (int)VerticalAlign.Center:
                        // Odd height differences put the extra pixel below the image.
                        graphics.DrawImage(image, new Rectangle(currentX, (int)Math.Floor((newImageHeight - image.Height) / 2f), image.Width, image.Height));
                        currentX += image.Width;
                        break;
                    case (int)VerticalAlign.Bottom:
                        graphics.DrawImage(image, new Rectangle(currentX, newImageHeight - image.Height, image.Width, image.Height));
                        currentX += image.Width;
                        break;
                    case (int)VerticalAlign.Top:
                    default:
                        graphics.DrawImage(image, new Rectangle(currentX, 0, image.Width, image.Height));
                        currentX += image.Width;
                        break;
                }
            }

            graphics.Save();

            // Dispose temporary objects
            backgroundBrush.Dispose();
            graphics.Dispose();

            return newImage;
        }

        /// <summary>
        /// Disposes the image a step replaced and returns the step's result
        /// </summary>
        private static Image Replace(Image replaced, Image result)
        {
            replaced.Dispose();
            return result;
        }

        public static float RecalculateImageHeight(float originalHeight, AppearanceTemplate config, int missingLines = 0)
        {
            Font scaledFont = GetFont(config);

            float fontSize = scaledFont.Size;

            // Font size in points is subtracted once per missing line and treated as one line's
            // height.
            return originalHeight - fontSize * missingLines;
        }

        private static Font GetFont(AppearanceTemplate config)
        {
            // Style is cast straight across, so the template values must line up with
            // System.Drawing.FontStyle.
            return new Font(config.TextFont.Familyname, config.TextFont.Size, (System.Drawing.FontStyle)config.TextFont.Style);
        }

        private static Font GetFont(AppearanceTemplate config, float fontSize)
        {
            return new Font(config.TextFont.Familyname, fontSize, (System.Drawing.FontStyle)config.TextFont.Style);
        }

        public enum VerticalAlign
        {
            Top,
            Center,
            Bottom
        }
    }
}
