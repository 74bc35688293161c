using Ralnovia.Core;

namespace Ralnovia.Tests;

public class LaunchModeTests
{
    /// <summary>
    /// With no arguments the program runs resident. A verb's argument is taken as given, even with
    /// spaces. "--version" ignores anything after it. An unrecognised argument comes back as
    /// Unknown carrying its text.
    /// </summary>
    [Fact]
    public void VerbsAndTheirArgumentsAreRecognized()
    {
        Assert.Equal(new LaunchMode(LaunchVerb.Resident, null), LaunchMode.Parse([]));
        Assert.Equal(new LaunchMode(LaunchVerb.Settings, null), LaunchMode.Parse(["settings"]));
        Assert.Equal(new LaunchMode(LaunchVerb.Search, "two words"), LaunchMode.Parse(["search", "two words"]));
        Assert.Equal(new LaunchMode(LaunchVerb.Version, null), LaunchMode.Parse(["--version", "x"]));
        Assert.Equal(new LaunchMode(LaunchVerb.Unknown, "--snapshotx"), LaunchMode.Parse(["--snapshotx"]));
    }
}
