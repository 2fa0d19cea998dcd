/*
 * Renders a laid-out WPF element to a PNG at the screen's device pixel density, after asking the
 * user for a path through a save dialog. The image goes to a temporary file beside the target and
 * is moved into place only after encoding succeeds. A leftover temporary file is removed
 * afterwards. BuildDefaultFileName supplies the dialog's suggested name.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DalbeLix.Wpf.Infrastructure
{
    public static class ChartScreenshotService
    {
        public static string SaveWithDialog(FrameworkElement chart, string filePrefix, string filter)
        {
            if (chart == null) throw new ArgumentNullException("chart");
            // Checked before the dialog opens, so an element without layout fails without
            // prompting the user.
            if (chart.ActualWidth < 1 || chart.ActualHeight < 1) throw new InvalidOperationException("Chart layout is not ready.");
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = filter,
                DefaultExt = ".png",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = BuildDefaultFileName(filePrefix, DateTime.Now)
            };
            // Returns null when the user cancels.
            if (dialog.ShowDialog() != true) return null;

            string temporaryPath = dialog.FileName + ".tmp";
            try
            {
                chart.UpdateLayout();
                Matrix deviceMatrix = Matrix.Identity;
                PresentationSource source = PresentationSource.FromVisual(chart);
                if (source != null && source.CompositionTarget != null) deviceMatrix = source.CompositionTarget.TransformToDevice;
                // The device transform's scale sets the resolution: at 150% scaling M11 is 1.5, so
                // a 400×300 element becomes 600×450 pixels at 144 DPI. A non-positive scale falls
                // back to 1.
                double scaleX = deviceMatrix.M11 <= 0 ? 1.0 : deviceMatrix.M11;
                double scaleY = deviceMatrix.M22 <= 0 ? 1.0 : deviceMatrix.M22;
                int pixelWidth = Math.Max(1, (int)Math.Ceiling(chart.ActualWidth * scaleX));
                int pixelHeight = Math.Max(1, (int)Math.Ceiling(chart.ActualHeight * scaleY));
                RenderTargetBitmap bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96.0 * scaleX, 96.0 * scaleY, PixelFormats.Pbgra32);
                bitmap.Render(chart);
                bitmap.Freeze();
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (FileStream stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    encoder.Save(stream);
                }
                // The existing file is deleted first because File.Move fails when the destination
                // exists.
                if (File.Exists(dialog.FileName)) File.Delete(dialog.FileName);
                File.Move(temporaryPath, dialog.FileName);
                return dialog.FileName;
            }
            finally
            {
                // Runs after both success and exceptions. After a successful move the temporary
                // file is gone, so this only cleans up after a failure, and deletion errors are
                // ignored so they do not mask the original exception.
                if (File.Exists(temporaryPath))
                {
                    try { File.Delete(temporaryPath); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A blank prefix becomes "Chart" and each character invalid in file names becomes '_', so
        /// "A:B" yields "A_B_" followed by the yyyyMMdd_HHmmss timestamp and ".png".
        /// </summary>
        public static string BuildDefaultFileName(string filePrefix, DateTime timestamp)
        {
            string safePrefix = string.IsNullOrWhiteSpace(filePrefix) ? "Chart" : filePrefix.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) safePrefix = safePrefix.Replace(invalid, '_');
            return safePrefix + "_" + timestamp.ToString("yyyyMMdd_HHmmss") + ".png";
        }
    }
}
