/*
 * Saves a screen region to an image file in one of three ways: a window's rectangle searched for
 * its largest panel shape, a fixed caller-given rectangle, or an element found through UI
 * Automation. The window-based capturers read the window bounds through Win32, screenshot them
 * with ImageHelper.TakeScreenshot, and hand the bitmap to CaptureVisual. CaptureVisual runs
 * CaptureVisualShape up to four times, on the plain or inverted image, with or without a strict
 * rectangle test, and picks one crop. The only shared state is TempPath, which is forwarded as the
 * folder for debug images. All outcomes are reported through Program.Log.
 */
using AForge;
using AForge.Imaging;
using AForge.Math.Geometry;
using JoinIn.ScreenCapture.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;

namespace JoinIn.ScreenCapture.Model
{
    /// <summary>
    /// Finds and saves screen regions. Each capture returns false on failure instead of throwing,
    /// so Program can map the result to an exit code.
    /// </summary>
    public static class ScreenCapturer
    {
        #region Win32

        /// <summary>
        /// Sequential layout of four 32-bit integers in left, top, right, bottom order, so
        /// GetWindowRect can fill it through a ref argument.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public Int32 Left;        
            public Int32 Top;       
            public Int32 Right;       
            public Int32 Bottom;       
        }

        /// <summary>
        /// Gives the handle of the window that has focus now. CaptureAnything uses it without first
        /// bringing any window forward.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Callers ignore the Boolean result and rely on the sleep that follows for the window to
        /// show.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern Boolean SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Callers ignore the return value. If the call leaves the struct untouched, its zero
        /// fields make Rectangle.Empty, which TakeScreenshot turns into null, so the capture
        /// returns false.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowRect(IntPtr hWnd, ref Rect rect);

        #endregion

        #region Properties, Indexers & Events

        /// <summary>
        /// Read only by AutomaticCapture and CaptureAnything. Both pass saveTemp as false, so with
        /// those callers the folder is never written to.
        /// </summary>
        internal static string TempPath { get; set; }

        #endregion

        #region Capturers

        /// <summary>
        /// Captures the main window of the first "Grid 3" process found. The loop always returns on
        /// its first pass, so any further processes are never tried.
        /// </summary>
        public static Boolean AutomaticCapture(String filePath)
        {
            // Covers the Win32 calls, the screenshot and CaptureVisual's file saves, so any
            // exception ends as a logged false.
            try
            {
                Program.Log("Automatic Grid 3 Capture.");

                // Matches the process name without its extension. An empty array means no such
                // process is running.
                var processesG3 = Process.GetProcessesByName("Grid 3");
                if (!(processesG3.Length>0))
                {
                    Program.Log("Grid3 not found.");

                    return false;
                }

                Program.Log($"{processesG3.Length} Grid 3 found");
                foreach (var item in processesG3)
                {
                    // TakeScreenshot copies pixels from the screen, not from the window, so the
                    // window has to be on top or overlapping windows end up in the image.
                    SetForegroundWindow(item.MainWindowHandle);
                    // Gives the window time to come to the front and repaint before the screen is
                    // copied.
                    Thread.Sleep(175);

                    // new() zeroes all four fields before the Win32 call fills them.
                    Rect rectG3 = new();
                    GetWindowRect(item.MainWindowHandle, ref rectG3);

                    // The Win32 rectangle is LTRB, so width and height are worked out as
                    // differences. Example: Left 100, Right 900 gives width 800.
                    var image = ImageHelper.TakeScreenshot(new System.Drawing.Rectangle(rectG3.Left, rectG3.Top, rectG3.Right - rectG3.Left, rectG3.Bottom - rectG3.Top));

                    // Null comes from an empty rectangle or from an exception that TakeScreenshot
                    // has already logged.
                    if (image is null)
                        return false;

                    // saveTemp is false, so no debug images are written and TempPath is passed but
                    // not used.
                    return CaptureVisual(image, filePath, false, TempPath);
                }

                // Reached only if the array were empty, which the length check above already rules
                // out.
                return false;
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                return false;
            }
        }
        /// <summary>
        /// Captures whatever window is in the foreground, then hands it to the same shape detection
        /// that AutomaticCapture uses.
        /// </summary>
        public static Boolean CaptureAnything(String filePath)
        {
            try
            {
                Program.Log("Automatic Capture.");

                // No window is brought forward and there is no delay, so whichever window has
                // focus at this moment is captured.
                Rect windowRect = new();
                GetWindowRect(GetForegroundWindow(), ref windowRect);

                var image = ImageHelper.TakeScreenshot(new System.Drawing.Rectangle(windowRect.Left, windowRect.Top, windowRect.Right - windowRect.Left, windowRect.Bottom - windowRect.Top));

                if (image is null)
                    return false;

                return CaptureVisual(image, filePath, false, TempPath);
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                return false;
            }
        }

        /// <summary>
        /// Walks the automation tree in the order Custom, then DataItem, then the
        /// "SymbolWorkspaceView" element. Every match is saved to the same path, so the last one
        /// found wins.
        /// </summary>
        private static Boolean CaptureAutomation(IntPtr handle, String filePath)
        {
            // Set to true only after a match has been screenshotted. An exception after one match
            // still returns true from the catch path.
            Boolean result = false;

            try
            {
                Program.Log("Getting main window...");

                // Any exception from this lookup, or the one thrown below, is caught further down
                // and logged, and result is returned as false.
                AutomationElement root = AutomationElement.FromHandle(handle);
                if (root is null)
                    throw new Exception("Grid 3 window not found.");

                Program.Log("Getting custom elements...");

                // TreeScope.Children searches only direct children, so the target must sit exactly
                // at window, then Custom, then DataItem, then SymbolWorkspaceView.
                var elements = root.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Custom));
                if (elements is null || elements.Count < 1)
                    return false;

                Program.Log("Getting data items...");

                foreach (AutomationElement custom in elements)
                {
                    var dataItems = custom.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataItem));
                    if (dataItems != null && dataItems.Count >= 1)
                    {
                        Program.Log("Getting correct data item...");

                        foreach (AutomationElement dataItem in dataItems)
                        {
                            // FindFirst returns at most one workspace per data item.
                            var element = dataItem.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ClassNameProperty, "SymbolWorkspaceView"));
                            if (element is not null)
                            {
                                Program.Log("Desirable element found.");
                                // BoundingRectangle holds doubles, and the casts below truncate
                                // them. For example, X 10.7 becomes 10.
                                System.Windows.Rect boundingRectangle = element.Current.BoundingRectangle;

                                var image = ImageHelper.TakeScreenshot(new System.Drawing.Rectangle((int)boundingRectangle.X, (int)boundingRectangle.Y, (int)boundingRectangle.Width, (int)boundingRectangle.Height));
                                // Returns false at once, even if an earlier match was already
                                // saved.
                                if (image is null)
                                    return false;

                                // With a blank path nothing is written, but the match still counts
                                // as success.
                                if (!String.IsNullOrWhiteSpace(filePath))
                                {
                                    Program.Log($"Saving image to {filePath}.");
                                    image.Save(filePath);
                                    Program.Log("Image saved.");
                                }

                                // Only logs, because the clipboard copy is disabled.
                                ImageHelper.CopyToClipboard(image);

                                result = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log(ex);
            }
            return result;
        }
        /// <summary>
        /// Looks for the largest quadrilateral panel. Passes 1 and 2 use the plain image and the
        /// inverted image. Passes 3 and 4 run only if both earlier passes fail, and they also
        /// require a strict rectangle. When both passes in a pair succeed, the larger crop is used.
        /// </summary>
        public static Boolean CaptureVisual(Bitmap image, String filePath, Boolean saveTemp, string tempPath)
        {
            // Debug files use fixed names in tempPath, so each run overwrites the last run's
            // files.
            if (saveTemp)
                Program.Log($"Aux folder {tempPath}.");

            if (saveTemp)
                image.Save(Path.Combine(tempPath, "screenshot.png"));

            Bitmap result = null;

            Program.Log("Pass 1.");
            // Pass 1 uses the plain screenshot and accepts any quadrilateral.
            var success1 = CaptureVisualShape(image, out var screenshot1, false, false, saveTemp, tempPath);

            if (saveTemp)
                screenshot1?.Save(Path.Combine(tempPath, "pass1.png"));

            Program.Log($"Data{(success1 ? " " : " not ")}found on Pass 1.");

            Program.Log("Pass 2.");
            // Inverting before binarizing swaps which regions come out white, so this pass finds
            // panels with the opposite contrast to pass 1.
            var success2 = CaptureVisualShape(image, out var screenshot2, true, false, saveTemp, tempPath);

            if (saveTemp)
                screenshot2?.Save(Path.Combine(tempPath, "pass2.png"));

            Program.Log($"Data{(success2 ? " " : " not ")}found on Pass 2.");

            if (success1 && success2)
            {
                // Both crops are non-null here because each success sets its out bitmap. A tie
                // goes to pass 2, because the comparison is strict: 400×300 against 400×300 picks
                // screenshot2.
                if (screenshot1.Area() > screenshot2.Area())
                    result = screenshot1;
                else
                    result = screenshot2;
            }
            else if (!success1 && !success2)
            {
                // checkShape makes CaptureVisualShape skip any quadrilateral that
                // SimpleShapeChecker does not classify as a Rectangle.
                Program.Log("Pass 3.");
                var success3 = CaptureVisualShape(image, out var screenshot3, false, true, saveTemp, tempPath);

                if (saveTemp)
                    screenshot3?.Save(Path.Combine(tempPath, "pass3.png"));

                Program.Log($"Data{(success3 ? " " : " not ")}found on Pass 3.");

                Program.Log("Pass 4.");
                var success4 = CaptureVisualShape(image, out var screenshot4, true, true, saveTemp, tempPath);

                if (saveTemp)
                    screenshot4?.Save(Path.Combine(tempPath, "pass4.png"));

                Program.Log($"Data{(success4 ? " " : " not ")}found on Pass 4.");

                if (success3 && success4)
                {
                    if (screenshot3.Area() > screenshot4.Area())
                        result = screenshot3;
                    else
                        result = screenshot4;
                }
                else if (success3)
                {
                    result = screenshot3;
                }
                else
                {
                    // Also reached when neither pass 3 nor pass 4 succeeded. screenshot4 is then
                    // null and the check below returns false.
                    result = screenshot4;
                }
            }
            else if (success1)
            {
                result = screenshot1;
            }
            else
            {
                result = screenshot2;
            }

            // In the other branches a success always comes with a non-null crop, so only a failure
            // of both passes 3 and 4 gets here with null.
            if (result is null)
                return false;

            // A blank path skips the save but still returns true.
            if (!String.IsNullOrWhiteSpace(filePath))
            {
                Program.Log($"Saving image to {filePath}.");
                result.Save(filePath);
                Program.Log("Image saved.");
            }

            if (saveTemp)
                result.Save(Path.Combine(tempPath, "result.png"));

            ImageHelper.CopyToClipboard(result);

            return true;
        }
        /// <summary>
        /// Binarizes the image, finds blobs, and keeps the largest quadrilateral covering at least
        /// 1% and less than 70% of the screenshot. The crop is always taken from the original
        /// colour screenshot, not the binarized one.
        /// </summary>
        private static Boolean CaptureVisualShape(Bitmap screenshot, out Bitmap captured, bool tryInverted, bool checkShape, bool saveBW, string tempPath)
        {
            // An out parameter must be assigned on every path, so it is set to null before any
            // early return.
            captured = null;

            if (screenshot is null)
                return false;

            try
            {
                using Bitmap inverted = tryInverted ? ImageHelper.InvertColors(screenshot) : null;
                using Bitmap image = ImageHelper.ConvertToBlackAndWhite(tryInverted ? inverted : screenshot, false);

                // Writes bw.png or bwI.png, depending on which binarized input this pass uses.
                if (saveBW)
                    image.Save(Path.Combine(tempPath, "bw" + (tryInverted ? "I" : "") + ".png"));

                // A fresh counter for each call. ProcessImage has to run before
                // GetObjectsInformation and GetBlobsEdgePoints, which read the state it leaves.
                BlobCounter blobCounter = new BlobCounter();

                // Turns on size filtering. Without it the MinHeight and MinWidth limits below have
                // no effect.
                blobCounter.FilterBlobs = true;
                // Drops blobs smaller than 5×5 pixels before shape checks, which cuts down noise
                // and work.
                blobCounter.MinHeight = 5;
                blobCounter.MinWidth = 5;
                blobCounter.ProcessImage(image);
                Blob[] blobs = blobCounter.GetObjectsInformation();

                // Uses the checker's default tolerances for deciding whether an outline is a
                // quadrilateral.
                SimpleShapeChecker shapeChecker = new SimpleShapeChecker();
                // Placeholder extremes, only read after found is true, and by then all four have
                // been overwritten together.
                var minX = Int32.MaxValue;
                var maxX = Int32.MinValue;
                var minY = Int32.MaxValue;
                var maxY = Int32.MinValue;

                var found = false;
                // Starting at zero means a degenerate quadrilateral with zero width or height can
                // never be picked.
                var area = 0.0;
                if (blobs is null || blobs.Length < 1)
                {
                    Program.Log("No blobs found.");
                    return false;
                }

                foreach (var blob in blobs)
                {
                    // Boundary pixels of the blob, which the shape checker fits corners to.
                    List<IntPoint> edgePoints = blobCounter.GetBlobsEdgePoints(blob);

                    if (edgePoints is not null && edgePoints.Count >= 1)
                        if (shapeChecker.IsQuadrilateral(edgePoints, out List<IntPoint> cornerPoints))
                        {
                            // Passes 1 and 2 leave checkShape false, so trapezoids and other
                            // quadrilaterals are accepted there.
                            if (checkShape && shapeChecker.CheckPolygonSubType(cornerPoints) != PolygonSubType.Rectangle)
                                continue;
                            // Takes the axis-aligned box around the four corners. Corners (10,20),
                            // (110,25), (105,95) and (8,90) give left 8, right 110, top 20, bottom
                            // 95, width 102, height 75 and area 7650.
                            var left = cornerPoints.Min(x => x.X);
                            var right = cornerPoints.Max(x => x.X);
                            var top = cornerPoints.Min(x => x.Y);
                            var bottom = cornerPoints.Max(x => x.Y);
                            var width = right - left;
                            var height = bottom - top;
                            var newArea = width * height;

                            // The area check comes before the size limits. A rejected shape leaves
                            // area unchanged, so a later, smaller shape that fits the limits can
                            // still be picked.
                            if (newArea > area)
                            {
                                var screenshotArea = screenshot.Area();
                                // Integer division first. For a 1000×800 image (800,000), the area
                                // must be at least 8,000 and below 560,000. The upper limit
                                // rejects the window frame itself.
                                if (newArea >= (screenshotArea / 100) * 70 || (newArea < (screenshotArea / 100) * 1))
                                    continue;
                                found = true;
                                area = newArea;
                                minX = left;
                                maxX = right;
                                minY = top;
                                maxY = bottom;
                            }
                        }
                }

                if (!found)
                    return false;

                // FromLTRB takes maxX − minX as the width, so the rightmost corner column and
                // bottom corner row fall just outside the crop.
                var newImage = ImageHelper.CropImage(screenshot, System.Drawing.Rectangle.FromLTRB(minX, minY, maxX, maxY));

                // CropImage returns null on an empty rectangle or a logged exception.
                if (newImage is null)
                    return false;
                captured = newImage;

                return true;
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                return false;
            }
        }
        /// <summary>
        /// With findG3 set, brings Grid 3 to the front before the fixed-rectangle capture. Only the
        /// first process is used.
        /// </summary>
        public static Boolean ManualCapture(String filePath, System.Drawing.Rectangle rectangle, bool findG3)
        {
            try
            {
                Program.Log("Manual Capture.");

                // Without findG3 the rectangle is captured at once, whatever window is on top.
                if(findG3)
                {
                    var processesG3 = Process.GetProcessesByName("Grid 3");
                    if (!(processesG3.Length > 0))
                    {
                        Program.Log("Grid3 not found.");

                        return false;
                    }

                    Program.Log($"{processesG3.Length} Grid 3 found");
                    foreach (var item in processesG3)
                    {
                        // Same bring-to-front and 175 ms wait as AutomaticCapture, so the
                        // rectangle shows Grid 3 and not what covered it.
                        SetForegroundWindow(item.MainWindowHandle);
                        Thread.Sleep(175);

                        // Calls the two-argument overload, so "Manual Capture." is logged twice.
                        return ManualCapture(filePath, rectangle);
                    }

                    // Not reached in practice, because the length check guarantees at least one
                    // loop pass.
                    return false;
                }

                return ManualCapture(filePath, rectangle);
            }
            catch (Exception ex)
            {
                Program.Log(ex);

                return false;
            }
        }
        /// <summary>
        /// Captures the rectangle exactly as given, with no shape detection. TakeScreenshot scales
        /// it to physical pixels, and an empty rectangle gives false.
        /// </summary>
        public static Boolean ManualCapture(String filePath, System.Drawing.Rectangle rectangle)
        {
            try
            {
                Program.Log("Manual Capture.");
                var image = ImageHelper.TakeScreenshot(rectangle);

                if (image is null)
                    return false;

                // A blank path skips the save but still returns true.
                if (!String.IsNullOrWhiteSpace(filePath))
                {
                    Program.Log($"Saving image to {filePath}.");
                    image.Save(filePath);
                    Program.Log("Image saved.");
                }

                // Only logs, because the clipboard copy is disabled.
                ImageHelper.CopyToClipboard(image);

                return true;
            }
            catch (Exception ex)
            {
                Program.Log(ex);
                return false;
            }
        }

        #endregion
    }
}
