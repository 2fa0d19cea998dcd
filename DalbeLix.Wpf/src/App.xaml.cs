using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace DalbeLix.Wpf;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Some Windows graphics combinations report D3D/DXGI shared-surface
        // failures for this large data UI. WPF's software renderer is stable and
        // fast enough for the application without altering the UI.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;
    }

    /// <summary>
    /// Logs, shows and shuts down on any UI-thread exception; the process exits with code -1
    /// instead of the default crash.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var ex = e?.Exception;
        string message = ex == null ? "发生未知界面错误" : ex.Message;

        try
        {
            // Overwrites the same file each time, so only the latest fatal error is kept. The
            // UTF-8 BOM is written.
            File.WriteAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fatal-error.log"),
                ex == null ? message : ex.ToString(),
                new UTF8Encoding(true));
        }
        catch
        {
            // Logging must never prevent the visible error path below.
        }

        // Marked handled first so WPF does not end the process before the message box appears.
        e.Handled = true;
        try
        {
            MessageBox.Show(message, "zenterio", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
        }

        try
        {
            if (Application.Current != null)
            {
                Application.Current.Shutdown(-1);
            }
        }
        catch
        {
        }
    }
}
