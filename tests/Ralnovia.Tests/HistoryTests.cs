using Ralnovia.Core;
using Ralnovia.Core.Clipboard;

namespace Ralnovia.Tests;

/// <summary>A data root under the temporary directory, removed afterwards.</summary>
public sealed class TempRoot : IDisposable
{
    public TempRoot() => Directory.CreateDirectory(Paths.Root);
    public AppPaths Paths { get; } = new(
        Path.Combine(Path.GetTempPath(), "ralnovia-test-" + Guid.NewGuid().ToString("N")), Path.GetTempPath());
    public void Dispose() => Directory.Delete(Paths.Root, recursive: true);
}

public class HistoryTests
{
    private const string Owner = "owner-1";

    // The store and capture as AppHost joins them; only the file protection is stood in.
    private static HistoryStore Open(AppPaths paths, List<string> written, Func<long>? now = null, int maxCount = 1000,
        int ttlDays = 0)
    {
        var store = new HistoryStore(paths.History, paths.Blobs, written.Add, now)
        { MaxCount = maxCount, TtlDays = ttlDays };
        store.Load();
        return store;
    }

    private static void Capture(HistoryStore store, AppPaths paths, List<string> written, string text, long tsms) =>
        store.Add(TextCapture.MakeEntry(text, Owner, tsms, "Ralnovia", ClipEntry.DictationBundleId, paths.Blobs,
            written.Add)!);

    [Fact]
    public void CapturesAreDedupedPinnedCappedAndSurviveReload()
    {
        using var root = new TempRoot();
        var written = new List<string>();
        var store = Open(root.Paths, written, maxCount: 3);
        Capture(store, root.Paths, written, "first", 1000);
        Capture(store, root.Paths, written, "second", 2000);
        var (secondUid, firstUid) = (store.Snapshot()[0].Uid, store.Snapshot()[1].Uid);
        Assert.True(store.TogglePin(firstUid));
        Capture(store, root.Paths, written, "third", 3000);
        Capture(store, root.Paths, written, "second", 4000);  // the same text again: one row, counted twice
        Capture(store, root.Paths, written, "fourth", 5000);
        var big = new string('x', TextCapture.SpillBytes + 1);
        Capture(store, root.Paths, written, big, 6000);          // a fourth unpinned row: the oldest unpinned goes, not the older pin

        var reloaded = Open(root.Paths, written, maxCount: 3).Snapshot();
        Assert.Equal(["file", "text", "text", "text"], reloaded.Select(e => e.Kind));
        Assert.Equal([null, "fourth", "second", "first"], reloaded.Select(e => e.Text));
        var second = reloaded[2];
        Assert.Equal((secondUid, 2000L, 4000L, 2), (second.Uid, second.FirstTsms!.Value, second.Tsms, second.CopyCount!.Value));
        Assert.True(reloaded[3].IsPinned && reloaded[3].IsDictation);
        var spill = reloaded[0].Files!.Single();
        Assert.Equal(big, File.ReadAllText(Path.Combine(root.Paths.Blobs, spill.Name)));
        Assert.Contains(root.Paths.History, written);
        Assert.Contains(spill.Path, written);

        // Removing the spilled row sweeps its blob on the same write.
        Assert.True(store.Remove(reloaded[0].Cid));
        Assert.Empty(Directory.GetFiles(root.Paths.Blobs));
    }

    [Fact]
    public void LoadSkipsGarbledRowsAndRefusesAStoreWithALegacyRow()
    {
        using var root = new TempRoot();
        var row = System.Text.Json.JsonSerializer.Serialize(ClipEntry.MakeText("kept", Owner, 5, null, null));
        File.WriteAllLines(root.Paths.History, [row, "", "{not json", "{\"tsms\":1,\"cid\":\"nope\"}"]);
        Assert.Equal(["kept"], Open(root.Paths, []).Snapshot().Select(e => e.Text));

        File.AppendAllLines(root.Paths.History, ["{\"kind\":\"text\",\"text\":\"old\"}"]);
        var before = File.ReadAllText(root.Paths.History);
        var written = new List<string>();
        var store = Open(root.Paths, written);
        Assert.True(store.IsDegraded);
        Assert.Empty(store.Snapshot());
        store.Add(ClipEntry.MakeText("new", Owner, 6, null, null));
        Assert.Equal(-1, store.AddPinnedText("pin", null, Owner));
        Assert.False(store.ApplyLimits());
        Assert.Empty(written);
        Assert.Equal(before, File.ReadAllText(root.Paths.History));
    }

    [Fact]
    public void TtlExpiresOnlyOldUnpinnedRows()
    {
        using var root = new TempRoot();
        const long day = 86_400_000L;
        var now = 100 * day;
        var store = Open(root.Paths, [], () => now);
        store.Add(ClipEntry.MakeText("old", Owner, now - 10 * day, null, null));
        store.Add(ClipEntry.MakeText("old pinned", Owner, now - 10 * day, null, null));
        store.TogglePin(store.Snapshot()[0].Uid);
        store.Add(ClipEntry.MakeText("undated", Owner, 0, null, null));
        store.Add(ClipEntry.MakeText("recent", Owner, now - day, null, null));

        Assert.Equal(0, store.CountExpiring(0));
        Assert.Equal(1, store.CountExpiring(7));
        store.TtlDays = 7;
        Assert.True(store.ApplyLimits());
        Assert.False(store.ApplyLimits());
        Assert.Equal(["recent", "undated", "old pinned"], store.Snapshot().Select(e => e.Text));
        Assert.Equal(2, store.RemoveAll(includePins: false));
        Assert.Equal(["old pinned"], store.Snapshot().Select(e => e.Text));
    }

    [Fact]
    public void PinnedBlockKeepsADenseOrderThroughEdits()
    {
        using var root = new TempRoot();
        var store = Open(root.Paths, []);
        store.Add(ClipEntry.MakeText("b", Owner, 1, null, null));
        Assert.Equal(0, store.AddPinnedText("a", "  name\n two  ", Owner));
        Assert.Equal(1, store.AddPinnedText("b", null, Owner));   // the captured row is pinned, not doubled
        Assert.Equal(2, store.AddPinnedText("c", null, Owner));
        Assert.Equal(0, store.AddPinnedText("a", "renamed", Owner));
        Assert.Equal(3, store.Snapshot().Count);
        Assert.Equal("renamed", store.Pinned()[0].Pin!.DisplayName);

        Assert.False(store.MovePins([2], 1));                   // out of bounds for the batch
        Assert.False(store.MovePins([0, 5], -1));
        Assert.True(store.MovePins([1, 2], -1));
        Assert.Equal(["b", "c", "a"], store.Pinned().Select(e => e.Text));

        Assert.Same(store.Pinned()[2], store.PinnedConflict(0, "a"));
        Assert.Null(store.PinnedConflict(0, "b"));
        Assert.True(store.UpdatePinned(0, "a", null));           // takes the other row's text: that row goes
        Assert.Equal(["a", "c"], store.Pinned().Select(e => e.Text));
        Assert.Null(store.Pinned()[0].Pin!.DisplayName);
        Assert.False(store.UpdatePinned(0, "a", null));

        store.Unpin([0, 7]);
        Assert.Equal([("c", 0)], store.Pinned().Select(e => (e.Text, e.Pin!.Order)));
        Assert.False(store.TogglePin(store.Pinned()[0].Uid));
        Assert.Empty(store.Pinned());
        Assert.Equal(HistoryStore.DisplayNameMaxLength,
            HistoryStore.NormalizedDisplayName(new string('n', 300))!.Length);
    }

    [Fact]
    public void TextSpillsOnlyPastTheLimit()
    {
        using var root = new TempRoot();
        Assert.Null(TextCapture.MakeEntry("", Owner, 1, null, null, root.Paths.Blobs, null));
        var inline = TextCapture.MakeEntry(new string('é', TextCapture.SpillBytes / 2), Owner, 1, null, null,
            root.Paths.Blobs, null)!;
        Assert.Equal(("text", (long?)TextCapture.SpillBytes), (inline.Kind, inline.Size));
        var spilled = TextCapture.MakeEntry(new string('é', TextCapture.SpillBytes / 2 + 1), Owner, 1, null, null,
            root.Paths.Blobs, null)!;
        var again = TextCapture.MakeEntry(new string('é', TextCapture.SpillBytes / 2 + 1), Owner, 2, null, null,
            root.Paths.Blobs, null)!;
        Assert.Equal(("file", (string?)null), (spilled.Kind, spilled.Text));
        Assert.Equal(spilled.Cid, again.Cid);
        Assert.Single(Directory.GetFiles(root.Paths.Blobs));
    }
}
