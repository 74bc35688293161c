using Ralnovia.Core.Update;

namespace Ralnovia.Tests;

public class UpdateRulesTests
{
    [Fact]
    public void TheRecordedCheckAndDismissalCarryAcrossALaunch()
    {
        using var root = new TempRoot();
        var path = root.Paths.UpdateState;
        // A fixed epoch keeps the saved text exact: a minute later is 1700000060000 ms.
        var launch = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000);

        // No record yet: the first check comes thirty seconds after launch; switched off, none at all.
        var state = UpdateState.Load(path);
        Assert.Equal(UpdateState.Empty, state);
        Assert.Equal(TimeSpan.FromSeconds(30), UpdatePolicy.DelayUntilCheck(true, 24, launch, state.LastCheck, launch));
        Assert.Null(UpdatePolicy.DelayUntilCheck(false, 24, launch, null, launch));
        // An interval of zero hours means no checks, just like switching them off.
        Assert.Null(UpdatePolicy.DelayUntilCheck(true, 0, launch, null, launch));

        // The check answers and its version is dismissed, as AppUpdater remembers them.
        (state with { LastCheck = launch.AddMinutes(1), DismissedVersion = "1.2.0-rc1", QuietlyApplied = "1.1.0" })
            .Save(path);
        var loaded = UpdateState.Load(path);
        Assert.Equal(new UpdateState(launch.AddMinutes(1), "1.2.0-rc1", "1.1.0"), loaded);
        // Saving goes through a '*.tmp-*' file, and none may be left behind.
        Assert.Empty(Directory.GetFiles(root.Paths.Root, "*.tmp-*"));

        // The next launch keeps the cadence from that check; an overdue one runs at once, and a
        // record from the future (a clock set back) waits out the first-check delay.
        var relaunch = launch.AddHours(2);
        // The interval is 24 h from the check at launch+1 min; relaunching at +2 h leaves 24 h + 1
        // min − 2 h = 22 h 1 min.
        Assert.Equal(TimeSpan.FromHours(22) + TimeSpan.FromMinutes(1),
            UpdatePolicy.DelayUntilCheck(true, 24, relaunch, loaded.LastCheck, relaunch));
        var late = launch.AddDays(3);
        // Overdue shows up as a negative delay, which the caller takes as 'check now'.
        Assert.True(UpdatePolicy.DelayUntilCheck(true, 24, late, loaded.LastCheck, late) < TimeSpan.Zero);
        var early = launch.AddHours(-1);
        // A recorded check later than now does not count towards the cadence.
        Assert.Equal(TimeSpan.FromSeconds(30), UpdatePolicy.DelayUntilCheck(true, 24, early, loaded.LastCheck, early));

        // The dismissed version is not offered again unasked; a manual check or a newer one is.
        Assert.False(UpdatePolicy.ShouldOffer("1.2.0-RC1", loaded.DismissedVersion!, manual: false));
        Assert.True(UpdatePolicy.ShouldOffer("1.2.0-rc1", loaded.DismissedVersion!, manual: true));
        Assert.True(UpdatePolicy.ShouldOffer("1.2.0", loaded.DismissedVersion!, manual: false));

        // Clearing the values drops them from the file.
        (loaded with { DismissedVersion = "", QuietlyApplied = null }).Save(path);
        // An empty string and null are both left out of the file; the schema field is always
        // written and the text ends with a newline.
        Assert.Equal("{\"schema\":1,\"lastCheckTsms\":1700000060000}\n", File.ReadAllText(path));
    }

    /// <summary>
    /// A wrong or missing schema, a non-object, truncated JSON, wrong field types, or milliseconds
    /// beyond DateTimeOffset's range must all load as Empty without throwing.
    /// </summary>
    [Theory]
    [InlineData("{\"schema\":2,\"dismissedVersion\":\"1.0\"}")]
    [InlineData("{\"dismissedVersion\":\"1.0\"}")]
    [InlineData("[1]")]
    [InlineData("{\"schema\":1,")]
    [InlineData("{\"schema\":1,\"lastCheckTsms\":\"soon\",\"dismissedVersion\":5}")]
    [InlineData("{\"schema\":1,\"lastCheckTsms\":999999999999999999,\"dismissedVersion\":\"1.0\"}")]
    public void AForeignOrBrokenStateFileIsNoRecord(string contents)
    {
        using var root = new TempRoot();
        File.WriteAllText(root.Paths.UpdateState, contents);
        Assert.Equal(UpdateState.Empty, UpdateState.Load(root.Paths.UpdateState));
    }

    [Fact]
    public void OnlyAnHttpsOrLoopbackFeedIsTrustedAndAQuietInstallWaitsForIdle()
    {
        // Surrounding spaces are trimmed before the feed is parsed.
        Assert.Equal("https://updates.example/win/", UpdatePolicy.FeedUri(" https://updates.example/win/ ")?.AbsoluteUri);
        // Plain http is accepted only for a loopback host.
        Assert.NotNull(UpdatePolicy.FeedUri("http://127.0.0.1:8080/releases/"));
        Assert.Null(UpdatePolicy.FeedUri("http://updates.example/win/"));
        Assert.Null(UpdatePolicy.FeedUri("updates/win"));
        Assert.Null(UpdatePolicy.FeedUri(" "));

        Assert.True(UpdatePolicy.ShouldApplyQuietly(true, busy: false, TimeSpan.FromMinutes(5)));
        // The idle threshold is five minutes and is inclusive; 4.9 minutes is too soon.
        Assert.False(UpdatePolicy.ShouldApplyQuietly(true, busy: false, TimeSpan.FromMinutes(4.9)));
        Assert.False(UpdatePolicy.ShouldApplyQuietly(true, busy: true, TimeSpan.FromHours(1)));
        Assert.False(UpdatePolicy.ShouldApplyQuietly(false, busy: false, TimeSpan.FromHours(1)));
    }
}
