/*
 * Runs the WPF app as a single instance: a global named mutex makes any later launch shut down at
 * once, rendering is forced into software mode, and unhandled exceptions are shown in an error
 * box.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace RenbeVex;

public partial class App : Application
{
    /// <summary>
    /// Kept in a field so the owned mutex stays referenced while the app runs.
    /// </summary>
    private Mutex? _single;

    // Keep WPF scaling for DPI changes switched on before any window exists.
    static App() => AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);

    protected override void OnStartup(StartupEventArgs e)
    {
        _single = new Mutex(true, @"Global\RenbeVex", out bool first);
        if (!first) { Shutdown(); return; } // a second launch just exits

        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly; // never touch the GPU driver

        // Marking the exception handled stops WPF's default crash; the app then exits with code 1
        // after the box closes.
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            ShowCrash(args.Exception);
            Shutdown(1);
        };
        // Exceptions from other threads only get the message box; no shutdown is requested here.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            ShowCrash(args.ExceptionObject as Exception);

        base.OnStartup(e);
    }

    private static void ShowCrash(Exception? ex) =>
        MessageBox.Show("TelnoRo Setup stopped unexpectedly.\n\n" + (ex?.Message ?? "Unknown error")
                        + "\n\nYou can install with https://downloads.example/TelnoRoInstaller.msi instead.",
            "TelnoRo Setup", MessageBoxButton.OK, MessageBoxImage.Error);
}
