/*
 * Lets the user install the MSI package shipped beside the program, remove the product installed
 * from it, or cancel a run. The constructor reads the package's properties once. Each run goes
 * through MsiRunner on a worker thread. When the run ends, the window sets the status from the
 * result code and reads the installed state again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace RenbeVex;

public partial class SetupWindow : Window
{
    // Shipped beside the program, under the name App's crash dialog gives.
    private static readonly string Package = Path.Combine(AppContext.BaseDirectory, "TelnoRoInstaller.msi");

    private readonly MsiRunner _runner = new();
    /// <summary>
    /// Null if the package can't be read or has no upgrade code; ReadInstalled then treats nothing
    /// as installed.
    /// </summary>
    private readonly string? _upgradeCode;
    private readonly bool _readable;
    private string? _installed; // product code of the installed TelnoRo

    public SetupWindow()
    {
        InitializeComponent();
        // MsiRunner raises these on the run's own thread.
        _runner.Progress += p => Dispatcher.InvokeAsync(() => Bar.Value = p);
        _runner.Status += s => Dispatcher.InvokeAsync(() => StatusText.Text = s);

        var name = MsiRunner.ReadProperty(Package, "ProductName");
        _readable = name != null;
        if (_readable)
            PackageText.Text = $"To install: {name} {MsiRunner.ReadProperty(Package, "ProductVersion")}";
        else
            StatusText.Text = $"The package {Package} can't be read.";
        _upgradeCode = MsiRunner.ReadProperty(Package, "UpgradeCode");
        ReadInstalled();
    }

    private void ReadInstalled()
    {
        // Only the first related product is used, so with several installed, Remove acts on that
        // one.
        _installed = _upgradeCode == null ? null : MsiRunner.RelatedProducts(_upgradeCode).FirstOrDefault();
        InstalledText.Text = _installed == null ? "TelnoRo is not installed."
            : $"Installed: TelnoRo {MsiRunner.ProductInfo(_installed, "VersionString")}";
        SetRunning(false);
    }

    private void SetRunning(bool running)
    {
        // Install needs a readable package, and Remove needs an installed product; while a run is
        // active, only Cancel is enabled.
        InstallButton.IsEnabled = !running && _readable;
        RemoveButton.IsEnabled = !running && _installed != null;
        CancelButton.IsEnabled = running;
    }

    private void OnInstall(object sender, RoutedEventArgs e) => Run(() => _runner.Install(Package, ""));

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // The Remove button is enabled only when _installed is set. The value is copied here
        // because ReadInstalled replaces the field after the run.
        var code = _installed!;
        Run(() => _runner.Uninstall(code, ""));
    }

    private void OnCancel(object sender, RoutedEventArgs e) => _runner.CancelRequested = true;

    // Not caught here: an exception from the run, awaited on the UI thread, reaches App's crash handler.
    private async void Run(Func<uint> run)
    {
        _runner.CancelRequested = false; // MsiRunner never clears it
        Bar.Value = 0;
        SetRunning(true);
        // The await resumes on the UI thread, so the status and button updates below are safe to
        // make directly.
        uint code = await Task.Run(run);
        StatusText.Text = code switch
        {
            MsiRunner.Success => "Done.",
            MsiRunner.SuccessRebootRequired => "Done. Restart Windows to finish.",
            MsiRunner.UserExit => "Cancelled.",
            _ => _runner.LastError ?? $"Windows Installer stopped with code {code}."
        };
        // This also calls SetRunning(false), which re-enables the buttons.
        ReadInstalled();
    }
}
