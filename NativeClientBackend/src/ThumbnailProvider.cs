using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace NativeClientBackend
{
    [Flags]
    internal enum ThumbnailOptions
    {
        None = 0
    }

    /// <summary>
    /// Thumbnails with System.Drawing alone, so that they work under Mono as on Windows: an image
    /// file's picture scaled to fit, keeping its proportions; a folder, a drive or a video as the
    /// icon of its kind drawn at the asked size.
    /// </summary>
    internal static class ThumbnailProvider
    {
        enum Kind { Folder, Drive, Video }

        public static Bitmap GetThumbnail(string path, int width, int height, ThumbnailOptions options)
        {
            if (Directory.Exists(path))
            {
                bool drive = Array.Exists(DriveInfo.GetDrives(), d => d.Name == path);
                return DrawIcon(drive ? Kind.Drive : Kind.Folder, width, height);
            }
            using (var image = Image.FromFile(path))
            {
                double scale = Math.Min((double)width / image.Width, (double)height / image.Height);
                var thumbnail = new Bitmap(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
                using (var g = Graphics.FromImage(thumbnail))
                using (var edges = new ImageAttributes())
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Mirrored edges keep the border pixels from fading into transparency.
                    edges.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(image, new Rectangle(0, 0, thumbnail.Width, thumbnail.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, edges);
                }
                return thumbnail;
            }
        }

        public static Bitmap GetVideoThumbnail(string path, int width, int height, ThumbnailOptions options)
        {
            return DrawIcon(Kind.Video, width, height);
        }

        // Drawn on a 16 x 16 grid, scaled to the smaller side and centred.
        static Bitmap DrawIcon(Kind kind, int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                float scale = Math.Min(width, height) / 16f;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TranslateTransform((width - 16 * scale) / 2, (height - 16 * scale) / 2);
                g.ScaleTransform(scale, scale);
                using (var pen = new Pen(Color.DimGray, 0.5f))
                {
                    switch (kind)
                    {
                        case Kind.Folder:
                            g.FillRectangle(Brushes.DarkGoldenrod, 1, 2.5f, 6, 2);
                            g.FillRectangle(Brushes.Goldenrod, 1, 4, 14, 10);
                            g.DrawRectangle(pen, 1, 4, 14, 10);
                            break;
                        case Kind.Drive:
                            g.FillRectangle(Brushes.Silver, 1, 5, 14, 6);
                            g.DrawRectangle(pen, 1, 5, 14, 6);
                            g.FillEllipse(Brushes.LimeGreen, 11.5f, 7, 2, 2);
                            break;
                        case Kind.Video:
                            g.FillRectangle(Brushes.Black, 1, 3, 14, 10);
                            for (float x = 2; x < 15; x += 2.5f)
                            {
                                g.FillRectangle(Brushes.White, x, 3.5f, 1, 1);
                                g.FillRectangle(Brushes.White, x, 11.5f, 1, 1);
                            }
                            g.FillPolygon(Brushes.White, new[] { new PointF(6.5f, 5.5f), new PointF(6.5f, 10.5f), new PointF(10.5f, 8) });
                            break;
                    }
                }
            }
            return bitmap;
        }
    }
}
