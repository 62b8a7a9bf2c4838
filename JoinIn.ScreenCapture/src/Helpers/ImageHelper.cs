/*
 * Provides Bitmap helpers for taking, cropping and recoloring screen captures, plus a query for
 * the display scaling factor through gdi32. TakeScreenshot scales the requested rectangle by
 * GetScalingFactor before copying from the screen, and the resulting bitmap can then be passed to
 * CropImage, ConvertToBlackAndWhite or InvertColors. Every image method logs through Program.Log
 * and returns null instead of throwing, so callers must check for null. None of the methods keep
 * state between calls, and each one returns a new bitmap without changing its source.
 */
using JoinIn.ScreenCapture;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using Image = System.Drawing.Image;

namespace JoinIn.ScreenCapture.Helpers
{
    public static class ImageHelper
    {
        #region Win32

        /// <summary>
        /// Reads a device capability, such as a screen height, from a device context;
        /// GetScalingFactor is its only caller here.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        #endregion

        #region Extensions

        /// <summary>
        /// Returns the pixel count as a double, so a null image gives NaN rather than throwing.
        /// </summary>
        public static Double Area(this Bitmap image)
        {
            if (image is null)
                return Double.NaN;
            return image.Height * image.Width;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a new bitmap whose red, green and blue are each replaced by one minus their
        /// value, while alpha is kept; a channel at 0.2 becomes 0.8. Returns null for a null source
        /// or when drawing fails.
        /// </summary>
        public static Bitmap InvertColors(this Bitmap source)
        {
            if (source is null)
                return null;
            try
            {
                Bitmap newImage = new Bitmap(source.Width, source.Height);

                Graphics g = Graphics.FromImage(newImage);

                // The -1 on the diagonal negates each color channel, and the 1s in the last row
                // add an offset of one, giving 1 - value; the fourth row passes alpha through
                // unchanged.
                ColorMatrix colorMatrix = new ColorMatrix(
                   new float[][]
                   {
                            new float[] {-1, 0, 0, 0, 0},
                            new float[] {0, -1, 0, 0, 0},
                            new float[] {0, 0, -1, 0, 0},
                            new float[] {0, 0, 0, 1, 0},
                            new float[] {1, 1, 1, 0, 1}
                   });

                ImageAttributes imageAttributes = new ImageAttributes();

                imageAttributes.SetColorMatrix(colorMatrix);

                // Drawing through imageAttributes applies the matrix to each pixel while copying
                // the source at its full size into the new bitmap.
                g.DrawImage(source, new System.Drawing.Rectangle(0, 0, source.Width, source.Height),
                            0, 0, source.Width, source.Height, GraphicsUnit.Pixel, imageAttributes);
                g.Dispose();
                imageAttributes.Dispose();

                return newImage;
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                return null;
            }
        }
        /// <summary>
        /// Copies a screen area into a new bitmap, first scaling the rectangle from logical to
        /// physical pixels. With a factor of 1.5, a 100x50 rectangle at (10, 20) becomes a 150x75
        /// copy taken from (15, 30). Returns null for an empty rectangle or when the copy fails.
        /// </summary>
        public static Bitmap TakeScreenshot(System.Drawing.Rectangle rectangle)
        {
            if (rectangle == System.Drawing.Rectangle.Empty)
                return null;

            try
            {
                Program.Log("Taking screenshot...");

                System.Drawing.Size size = new System.Drawing.Size(rectangle.Width, rectangle.Height);
                Single scalingFactor = GetScalingFactor();
                // The casts to int drop any fraction, so with a factor of 1.25 a width of 101
                // becomes 126.
                System.Drawing.Size newSize = new System.Drawing.Size((int)(size.Width * scalingFactor), (int)(size.Height * scalingFactor));
                Program.Log($"Screenshot size set to ({newSize.Width}, {newSize.Height}) while actual size is ({size.Width}, {size.Height}).");
                Bitmap newBitmap = new Bitmap(newSize.Width, newSize.Height);
                using (Graphics g = Graphics.FromImage(newBitmap))
                {
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    // The source corner is scaled by the same factor as the size, so the copied
                    // area lines up with the rectangle in physical pixels; it is drawn at (0, 0)
                    // of the new bitmap.
                    g.CopyFromScreen((int)(rectangle.Left * scalingFactor), (int)(rectangle.Top * scalingFactor), 0, 0, newSize, CopyPixelOperation.SourceCopy);
                }

                Program.Log("Screenshot taken.");
                return newBitmap;
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                return null;
            }
        }
        /// <summary>
        /// Returns a new bitmap the size of rectangle that holds the part of source under
        /// rectangle, drawn in pixel units without scaling. An empty rectangle or null source gives
        /// null, as does any drawing error.
        /// </summary>
        public static Bitmap CropImage(Bitmap source, System.Drawing.Rectangle rectangle)
        {
            if (rectangle == System.Drawing.Rectangle.Empty || source is null)
                return null;

            try
            {
                Program.Log($"Cropping the image by {rectangle}...");
                Bitmap result = new Bitmap(rectangle.Width, rectangle.Height);
                using (Graphics g = Graphics.FromImage(result))
                {
                    g.DrawImage(source, new System.Drawing.Rectangle(0, 0, result.Width, result.Height), rectangle, GraphicsUnit.Pixel);
                }
                Program.Log("Image cropped.");
                return result;
            }
            catch (Exception ex)
            {
                Program.Log(ex);

                return null;
            }
        }
        /// <summary>
        /// Makes each pixel pure black or pure white from the plain average of its red, green and
        /// blue, keeping its alpha. The cutoff is 255 minus threshold, so the default of 20 gives
        /// 235: an average of 210 becomes black, or white when invert is set, while 240 becomes
        /// white, or black when invert is set. Reads and writes pixel by pixel, so the cost grows
        /// with the image area.
        /// </summary>
        public static Bitmap ConvertToBlackAndWhite(Bitmap source, bool invert, int threshold = 20)
        {
            if (source is null)
                return null;
            try
            {
                Program.Log("Converting to the black and white image...");
                // The result keeps the source's pixel format; if SetPixel cannot write that
                // format, the exception is logged and null is returned.
                Bitmap result = new Bitmap(source.Width, source.Height, source.PixelFormat);
                if (invert)
                {
                    for (int i = 0; i < source.Height; i++)
                        for (int j = 0; j < source.Width; j++)
                        {
                            var color = source.GetPixel(j, i);
                            // Integer division truncates the average, so (200, 210, 221) gives
                            // 210.
                            var gray = (color.R + color.G + color.B) / 3;
                            gray = gray < (255 - threshold) ? 255 : 0;

                            result.SetPixel(j, i, System.Drawing.Color.FromArgb(color.A, gray, gray, gray));
                        }
                }
                else
                {
                    for (int i = 0; i < source.Height; i++)
                        for (int j = 0; j < source.Width; j++)
                        {
                            var color = source.GetPixel(j, i);
                            var gray = (color.R + color.G + color.B) / 3;
                            gray = gray < (255 - threshold) ? 0 : 255;

                            result.SetPixel(j, i, System.Drawing.Color.FromArgb(color.A, gray, gray, gray));
                        }
                }

                Program.Log("Image converted to the black and white.");
                return result;
            }
            catch (Exception ex)
            {
                Program.Log(ex);

                return null;
            }
        }

        /// <summary>
        /// Keeps the clipboard text untouched: the method only logs, and the Obsolete attribute
        /// makes every call raise a compiler warning.
        /// </summary>
        [Obsolete("Copying image to clipboard has been disabled to preserve the clipboard text.")]
        public static void CopyToClipboard(Bitmap image)
        {
            if (image is null)
                return;
            try
            {
                Program.Log("Copying image to clipboard has been disabled to preserve the clipboard text.");
            }
            catch (Exception ex)
            {
                Program.Log(ex);
            }
        }

        /// <summary>
        /// Gets the display scaling factor.
        /// </summary>
        /// <returns>The display scaling factor.</returns>
        private static Single GetScalingFactor()
        {
            using Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            // The device context taken by GetHdc must be released with ReleaseHdc before the
            // Graphics object is used again or disposed.
            IntPtr desktop = g.GetHdc();
            int LogicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.VERTRES);
            int PhysicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.DESKTOPVERTRES);
            g.ReleaseHdc(desktop);

            // Physical height divided by logical height; a 2160-pixel panel reported as 1440
            // logical pixels gives 1.5, and an unscaled display gives 1.
            return (Single)PhysicalScreenHeight / LogicalScreenHeight;
        }

        #endregion

        #region Constants

        /// <summary>
        /// Contains values for getting the display DPI information as parameter of the GetDeviceCaps Win32 function.
        /// </summary>
        private enum DeviceCap
        {
            /// <summary>
            /// Logical screen height.
            /// </summary>
            VERTRES = 10,

            /// <summary>
            /// Physical screen height.
            /// </summary>
            DESKTOPVERTRES = 117,
        }

        #endregion
    }
}
