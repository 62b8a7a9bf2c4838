// Replacement for the AForge.NET imaging library (AForge, AForge.Imaging, AForge.Math.Geometry), which
// is not served: the blob and shape members ScreenCapturer uses, doing the same work.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge
{
    /// <summary>A point with integer coordinates.</summary>
    public struct IntPoint
    {
        public int X;
        public int Y;

        public IntPoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}

namespace AForge.Imaging
{
    /// <summary>One connected region found by BlobCounter.</summary>
    public class Blob
    {
        internal int Label;
        internal Rectangle Bounds;
    }

    /// <summary>Finds the connected regions (8-connected) of non-black pixels in an image.</summary>
    public class BlobCounter
    {
        private int[] labels;
        private int width;
        private Blob[] blobs = new Blob[0];

        public bool FilterBlobs { get; set; }
        public int MinWidth { get; set; } = 1;
        public int MinHeight { get; set; } = 1;

        public void ProcessImage(Bitmap image)
        {
            width = image.Width;
            int height = image.Height;
            var pixels = new int[width * height];
            var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
            image.UnlockBits(data);

            labels = new int[pixels.Length];
            var found = new List<Blob>();
            var stack = new Stack<int>();
            for (int start = 0; start < pixels.Length; start++)
            {
                if (labels[start] != 0 || (pixels[start] & 0xFFFFFF) == 0)
                    continue;
                int label = found.Count + 1, minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                labels[start] = label;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int index = stack.Pop(), x = index % width, y = index / width;
                    minX = System.Math.Min(minX, x); maxX = System.Math.Max(maxX, x);
                    minY = System.Math.Min(minY, y); maxY = System.Math.Max(maxY, y);
                    for (int ny = System.Math.Max(y - 1, 0); ny <= System.Math.Min(y + 1, height - 1); ny++)
                        for (int nx = System.Math.Max(x - 1, 0); nx <= System.Math.Min(x + 1, width - 1); nx++)
                        {
                            int next = ny * width + nx;
                            if (labels[next] == 0 && (pixels[next] & 0xFFFFFF) != 0)
                            {
                                labels[next] = label;
                                stack.Push(next);
                            }
                        }
                }
                found.Add(new Blob { Label = label, Bounds = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1) });
            }
            if (FilterBlobs)
                found.RemoveAll(blob => blob.Bounds.Width < MinWidth || blob.Bounds.Height < MinHeight);
            blobs = found.ToArray();
        }

        public Blob[] GetObjectsInformation() => blobs;

        /// <summary>The region's outermost pixels: both ends of each of its rows, then of each of its columns.</summary>
        public List<IntPoint> GetBlobsEdgePoints(Blob blob)
        {
            var points = new List<IntPoint>();
            var seen = new HashSet<long>();
            var b = blob.Bounds;
            for (int y = b.Top; y < b.Bottom; y++)
                AddEnds(points, seen, b.Left, b.Right, x => labels[y * width + x] == blob.Label, x => new IntPoint(x, y));
            for (int x = b.Left; x < b.Right; x++)
                AddEnds(points, seen, b.Top, b.Bottom, y => labels[y * width + x] == blob.Label, y => new IntPoint(x, y));
            return points;
        }

        private static void AddEnds(List<IntPoint> points, HashSet<long> seen, int from, int to, Func<int, bool> inBlob, Func<int, IntPoint> point)
        {
            int first = from, last = to - 1;
            while (first < to && !inBlob(first))
                first++;
            while (last > first && !inBlob(last))
                last--;
            if (first == to)
                return;
            foreach (var end in new[] { point(first), point(last) })
                if (seen.Add(((long)end.X << 32) | (uint)end.Y))
                    points.Add(end);
        }
    }
}

namespace AForge.Math.Geometry
{
    public enum PolygonSubType
    {
        Unknown,
        Rectangle,
    }

    /// <summary>Tells whether a cloud of edge points outlines a quadrilateral, and of what kind.</summary>
    public class SimpleShapeChecker
    {
        private const double MinAcceptableDistortion = 0.5;
        private const double RelativeDistortionLimit = 0.03;
        private const double AngleError = 7;

        /// <summary>
        /// Corners: the point farthest from the centre, the point farthest from that one, and on each
        /// side of the line through those two the point farthest from it. The points fit when every one
        /// lies within the tolerance of a side.
        /// </summary>
        public bool IsQuadrilateral(List<IntPoint> edgePoints, out List<IntPoint> corners)
        {
            corners = null;
            if (edgePoints.Count < 4)
                return false;
            double cx = 0, cy = 0;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var p in edgePoints)
            {
                cx += p.X; cy += p.Y;
                minX = System.Math.Min(minX, p.X); maxX = System.Math.Max(maxX, p.X);
                minY = System.Math.Min(minY, p.Y); maxY = System.Math.Max(maxY, p.Y);
            }
            var centre = new IntPoint((int)System.Math.Round(cx / edgePoints.Count), (int)System.Math.Round(cy / edgePoints.Count));
            var first = Farthest(edgePoints, p => Distance(p, centre));
            var second = Farthest(edgePoints, p => Distance(p, first));
            var left = Farthest(edgePoints, p => Side(first, second, p));
            var right = Farthest(edgePoints, p => -Side(first, second, p));
            var tolerance = System.Math.Max(MinAcceptableDistortion, RelativeDistortionLimit * ((maxX - minX) + (maxY - minY)) / 2);
            var length = Distance(first, second);
            if (length == 0 || Side(first, second, left) / length <= tolerance || -Side(first, second, right) / length <= tolerance)
                return false;

            var polygon = new List<IntPoint> { first, left, second, right };
            foreach (var p in edgePoints)
            {
                var nearest = double.MaxValue;
                for (int i = 0; i < 4; i++)
                    nearest = System.Math.Min(nearest, SegmentDistance(p, polygon[i], polygon[(i + 1) % 4]));
                if (nearest > tolerance)
                    return false;
            }
            corners = polygon;
            return true;
        }

        /// <summary>Rectangle when every angle is right within AngleError degrees.</summary>
        public PolygonSubType CheckPolygonSubType(List<IntPoint> corners)
        {
            if (corners.Count != 4)
                return PolygonSubType.Unknown;
            for (int i = 0; i < 4; i++)
            {
                IntPoint a = corners[(i + 3) % 4], b = corners[i], c = corners[(i + 1) % 4];
                double ux = a.X - b.X, uy = a.Y - b.Y, vx = c.X - b.X, vy = c.Y - b.Y;
                var angle = System.Math.Atan2(System.Math.Abs(ux * vy - uy * vx), ux * vx + uy * vy) * 180 / System.Math.PI;
                if (System.Math.Abs(angle - 90) > AngleError)
                    return PolygonSubType.Unknown;
            }
            return PolygonSubType.Rectangle;
        }

        private static IntPoint Farthest(List<IntPoint> points, Func<IntPoint, double> measure)
        {
            var best = points[0];
            var bestValue = measure(best);
            foreach (var p in points)
            {
                var value = measure(p);
                if (value > bestValue)
                {
                    best = p;
                    bestValue = value;
                }
            }
            return best;
        }

        private static double Distance(IntPoint a, IntPoint b) => System.Math.Sqrt((double)(a.X - b.X) * (a.X - b.X) + (double)(a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>Twice the signed area of a, b, p: positive on one side of the line a–b, negative on the other.</summary>
        private static double Side(IntPoint a, IntPoint b, IntPoint p) => (double)(b.X - a.X) * (p.Y - a.Y) - (double)(b.Y - a.Y) * (p.X - a.X);

        private static double SegmentDistance(IntPoint p, IntPoint a, IntPoint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
            var t = lengthSquared == 0 ? 0 : System.Math.Max(0, System.Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared));
            double nx = a.X + t * dx - p.X, ny = a.Y + t * dy - p.Y;
            return System.Math.Sqrt(nx * nx + ny * ny);
        }
    }
}
