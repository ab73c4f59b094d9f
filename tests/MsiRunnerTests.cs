using Xunit;

namespace RenbeVex.Tests;

public class MsiRunnerTests
{
    [Fact]
    public void ActionDescriptionTakesTheSecondSentence()
    {
        Assert.Equal("Copying new files", MsiRunner.ActionDescription("Action 12:00:01: InstallFiles. Copying new files. [1] [2]"));
        Assert.Equal("Writing values", MsiRunner.ActionDescription("Action 12:00:01: WriteRegistryValues. [1]Writing values [2]. Key"));
        Assert.Equal("", MsiRunner.ActionDescription("Action 12:00:01: InstallFiles. File: [1], Size: [2]"));
        Assert.Equal("", MsiRunner.ActionDescription("Action 12:00:01: InstallFiles"));
        Assert.Equal("", MsiRunner.ActionDescription(null));
    }
}
