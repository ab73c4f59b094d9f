/*
 * Tests MsiRunner against the TelnoRoInstaller.msi package. They check property reading, parsing
 * of action messages, install progress and status, cancelling, failure on a missing package, and
 * uninstalling. Installed state is checked through RelatedProducts, using the package's own
 * upgrade code.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RenbeVex.Tests;

// One class: the stand-in has one handler and one records file, so runs must not overlap.
public class MsiRunnerTests
{
    private const string Package = "TelnoRoInstaller.msi";
    private static readonly string UpgradeCode = MsiRunner.ReadProperty(Package, "UpgradeCode")!;

    /// <summary>
    /// xUnit creates a new instance for each test, so this file is deleted before every test. The
    /// Single and Empty checks on RelatedProducts rely on this.
    /// </summary>
    public MsiRunnerTests() => File.Delete("msistub-products.txt");

    [Fact]
    public void ActionDescriptionTakesTheSecondSentence()
    {
        // The result is the second sentence of the message, with bracketed fields removed. It is
        // empty when there is no second sentence, when the message is null, or for a sentence such
        // as "File: [1], Size: [2]".
        Assert.Equal("Copying new files", MsiRunner.ActionDescription("Action 12:00:01: InstallFiles. Copying new files. [1] [2]"));
        Assert.Equal("Writing values", MsiRunner.ActionDescription("Action 12:00:01: WriteRegistryValues. [1]Writing values [2]. Key"));
        Assert.Equal("", MsiRunner.ActionDescription("Action 12:00:01: InstallFiles. File: [1], Size: [2]"));
        Assert.Equal("", MsiRunner.ActionDescription("Action 12:00:01: InstallFiles"));
        Assert.Equal("", MsiRunner.ActionDescription(null));
    }

    [Fact]
    public void InstallReportsProgressAndRecordsTheProduct()
    {
        var runner = new MsiRunner();
        var status = new List<string>();
        var progress = new List<double>();
        runner.Status += status.Add;
        runner.Progress += progress.Add;

        Assert.Equal(MsiRunner.Success, runner.Install(Package, ""));

        Assert.Contains("InstallFiles", status);
        // Progress must never decrease and must end at 1.0, to six decimal places.
        Assert.Equal(progress.OrderBy(p => p), progress); // never goes back
        Assert.Equal(1.0, progress[^1], 6);
        // The install must record exactly one related product, and its code must be the package's
        // ProductCode.
        var code = Assert.Single(MsiRunner.RelatedProducts(UpgradeCode));
        Assert.Equal(MsiRunner.ReadProperty(Package, "ProductCode"), code);
        Assert.Equal("1.2.3", MsiRunner.ProductInfo(code, "VersionString"));
    }

    [Fact]
    public void CancelStopsTheInstall()
    {
        var runner = new MsiRunner();
        // Cancelling at the first status message must end the install with UserExit and leave
        // nothing recorded.
        runner.Status += _ => runner.CancelRequested = true;

        Assert.Equal(MsiRunner.UserExit, runner.Install(Package, ""));
        Assert.Empty(MsiRunner.RelatedProducts(UpgradeCode));
    }

    [Fact]
    public void MissingPackageFailsWithAMessage()
    {
        var runner = new MsiRunner();

        // Any failure code is accepted, but a message must be left for the window to show.
        Assert.NotEqual(MsiRunner.Success, runner.Install("missing.msi", ""));
        Assert.NotNull(runner.LastError);
    }

    [Fact]
    public void UninstallRemovesTheProduct()
    {
        var runner = new MsiRunner();
        runner.Install(Package, "");
        var code = Assert.Single(MsiRunner.RelatedProducts(UpgradeCode));

        Assert.Equal(MsiRunner.Success, runner.Uninstall(code, ""));
        Assert.Empty(MsiRunner.RelatedProducts(UpgradeCode));
        Assert.Equal(1605u, runner.Uninstall(code, "")); // ERROR_UNKNOWN_PRODUCT
    }

    [Fact]
    public void ReadPropertyGivesNullForWhatIsNotThere()
    {
        Assert.Equal("1.2.3", MsiRunner.ReadProperty(Package, "ProductVersion"));
        // The window depends on this null result for a missing property or package to decide
        // whether the package is readable.
        Assert.Null(MsiRunner.ReadProperty(Package, "NoSuchProperty"));
        Assert.Null(MsiRunner.ReadProperty("missing.msi", "ProductVersion"));
    }
}
