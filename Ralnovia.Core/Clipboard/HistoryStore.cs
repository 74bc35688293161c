using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace Ralnovia.Core.Clipboard;

/// <summary>
/// The on-disk history store: one JSONL file, one entry per line. Every line is
/// read before the store is adopted: a legacy row makes the whole store load
/// degraded, and a degraded store is never mutated or persisted. Lines that are
/// neither schema rows nor legacy rows are skipped.
/// </summary>
public sealed class HistoryStore
{
    /// <summary>
    /// User-applied display names are single lines capped at 200 characters.
    /// The limit is enforced here so every caller stores the same value.
    /// </summary>
    public const int DisplayNameMaxLength = 200;

    /// <summary>
    /// WriteIndented stays false because each entry must fit on one line. Null fields are omitted,
    /// and non-ASCII text is written unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    private readonly object _gate = new();
    private readonly string _path;
    private readonly string _blobsDirectory;
    private readonly Action<string>? _afterWrite;
    private readonly Func<long> _now;
    private readonly List<ClipEntry> _entries = new();

    /// <summary>
    /// Count cap for unpinned entries, 1000 by default; callers set it (and
    /// <see cref="TtlDays"/>) from settings before <see cref="Load"/>.
    /// </summary>
    public int MaxCount { get; set; } = 1000;

    public HistoryStore(string path, string blobsDirectory,
                        Action<string>? afterWrite = null, Func<long>? now = null)
    {
        _path = path;
        _blobsDirectory = blobsDirectory;
        _afterWrite = afterWrite;
        // The clock returns Unix milliseconds, the same unit as Tsms, for the TTL cutoffs.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>TTL window in days; 0 = unlimited (skip the TTL filter).</summary>
    public int TtlDays { get; set; }

    /// <summary>
    /// True after <see cref="Load"/> found a legacy row in the store.
    /// A degraded store holds no entries and is never mutated or persisted.
    /// </summary>
    public bool IsDegraded { get; private set; }

    /// <summary>
    /// Raised after the store's content changes. The store owns no timer:
    /// TTL pruning happens on the next mutation or <see cref="ApplyLimits"/>.
    /// </summary>
    public event Action? Changed;

    public void Load()
    {
        lock (_gate)
        {
            // Reloading starts from an empty, non-degraded state.
            _entries.Clear();
            IsDegraded = false;
            if (!File.Exists(_path)) return;
            foreach (var line in File.ReadAllLines(_path, new UTF8Encoding(false)))
            {
                if (line.Length == 0) continue;   // blank lines skipped, file not rewritten
                var entry = ParseRow(line, out var legacy);
                if (legacy)
                {
                    // entries are read fully before acting: adopt or refuse whole.
                    IsDegraded = true; _entries.Clear(); return;
                }
                if (entry != null) _entries.Add(entry);
            }
            // The store is rewritten only when limits pruned something. Skipped blank or invalid
            // lines stay in the file until the next write, which serializes parsed entries only.
            if (Prune()) Persist();               // limits pruned on load
        }
    }

    /// <summary>
    /// Parse one history line. Returns the entry, or null when the row is not an
    /// entry. Sets <paramref name="legacy"/> for a parseable legacy row (a JSON
    /// object with a string "kind" that is not a schema row), which makes the
    /// whole store load degraded. Any other non-entry row is invalid: null, not
    /// degraded.
    /// </summary>
    private static ClipEntry? ParseRow(string line, out bool legacy)
    {
        legacy = false;
        try
        {
            using var document = JsonDocument.Parse(line);
            var row = document.RootElement;
            // Only a row that fails the schema check can count as legacy.
            if (!StoreMigration.IsSchemaRow(row))
            {
                legacy = row.ValueKind == JsonValueKind.Object
                         && row.TryGetProperty("kind", out var kind)
                         && kind.ValueKind == JsonValueKind.String;
                return null;
            }
            // A schema row must also carry "kind" and "owner" as strings.
            if (!row.TryGetProperty("kind", out var cidKind)
                || cidKind.ValueKind != JsonValueKind.String
                || !row.TryGetProperty("owner", out var owner)
                || owner.ValueKind != JsonValueKind.String)
                return null;
            return JsonSerializer.Deserialize<ClipEntry>(row, JsonOptions);
        }
        catch (JsonException)
        {
            return null;   // defensive: the file may hold a garbled line
        }
    }

    /// <summary>Newest → oldest copy, so presentation applies no further ordering.</summary>
    public IReadOnlyList<ClipEntry> Snapshot()
    {
        // Entries are appended oldest first, so reversing gives newest first. The copy lets
        // callers iterate without holding the lock.
        lock (_gate) return _entries.AsEnumerable().Reverse().ToList();
    }

    /// <summary>
    /// Record a capture: an entry with the same cid is replaced by this one,
    /// which inherits its pin, first-seen time, uid and any capture-time fields
    /// it lacks, and counts one more copy. The store is then pruned and persisted.
    /// </summary>
    public void Add(ClipEntry entry)
    {
        lock (_gate)
        {
            if (IsDegraded) return;   // store:degraded — no mutation
            // The existing row is read before removal so its fields can be inherited. The new
            // entry is re-added at the end, making it the newest.
            var existing = _entries.FirstOrDefault(e => e.Cid == entry.Cid);
            _entries.RemoveAll(e => e.Cid == entry.Cid);
            entry.Pin = existing?.Pin;   // preserves order and display name
            // The first-seen time comes from the existing row's FirstTsms, else its Tsms. Without
            // an existing row, it is the entry's own FirstTsms, else its Tsms.
            entry.FirstTsms = existing?.FirstTsms ?? (existing != null ? existing.Tsms : entry.FirstTsms ?? entry.Tsms);
            // A first capture counts 1. An existing row with no count counts as 1, so it becomes
            // 2; a count of 3 becomes 4.
            entry.CopyCount = (existing != null ? existing.CopyCount ?? 1 : 0) + 1;
            entry.App ??= existing?.App;
            entry.BundleId ??= existing?.BundleId;
            entry.OcrText ??= existing?.OcrText;
            entry.Width ??= existing?.Width;
            entry.Height ??= existing?.Height;
            // The ephemeral flag and the audio payload with its length are kept
            // from the earlier capture when this one carries none.
            entry.Ephemeral ??= existing?.Ephemeral;
            if (entry.Audio == null)
            {
                entry.Audio = existing?.Audio;
                entry.AudioSeconds = existing?.AudioSeconds;
            }
            // The uid is kept so TogglePin callers holding it still find the row.
            if (existing != null)
                entry.Uid = existing.Uid;
            _entries.Add(entry);
            Prune();
            Persist();
        }
        // Changed is raised after the lock is released, so handlers never run while holding _gate.
        Changed?.Invoke();
    }

    /// <summary>
    /// Remove one clip by cid (works on pinned rows too). Returns false when the
    /// cid is absent. Remaining pin orders renumber contiguously so a deleted
    /// middle slot never leaves a numbering gap.
    /// </summary>
    public bool Remove(string cid)
    {
        bool removed;
        lock (_gate)
        {
            removed = _entries.RemoveAll(e => e.Cid == cid) > 0;
            if (removed) { RenumberPinsLocked(); Persist(); }
        }
        if (removed) Changed?.Invoke();
        return removed;
    }

    /// <summary>
    /// Remove every entry, or every unpinned entry when
    /// <paramref name="includePins"/> is false. Unreferenced spill files are
    /// swept by the following write.
    /// </summary>
    public int RemoveAll(bool includePins)
    {
        int removed;
        lock (_gate)
        {
            // When pins are kept, the survivors keep their orders unchanged, so no renumbering is
            // needed.
            removed = _entries.RemoveAll(e => includePins || !e.IsPinned);
            if (removed > 0) Persist();
        }
        if (removed > 0) Changed?.Invoke();
        return removed;
    }

    /// <summary>
    /// The pinned rows in display order: pin order ascending, then array
    /// position. This is the single source of the pinned order, so every
    /// position-based operation agrees on positions.
    /// </summary>
    public IReadOnlyList<ClipEntry> Pinned()
    {
        lock (_gate) return PinnedLocked().Select(i => _entries[i]).ToList();
    }

    /// <summary>
    /// Toggle pin by stable UID; entries with no UID are not toggleable.
    /// Returns true if now pinned.
    /// </summary>
    public bool TogglePin(string uid)
    {
        var pinned = false;
        var changed = false;
        lock (_gate)
        {
            var index = _entries.FindIndex(e => e.Uid == uid);
            if (index >= 0 && !IsDegraded)
            {
                if (_entries[index].IsPinned)
                {
                    // Clearing Pin also drops the row's display name and key.
                    _entries[index].Pin = null;   // unpinned keeps plain bookkeeping
                }
                else
                {
                    _entries[index].Pin = NewPin(null);
                    pinned = true;
                }
                // Renumbering closes the gap an unpin leaves, and it places a new pin (max order +
                // 1) last.
                RenumberPinsLocked();
                Persist();
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
        return pinned;
    }

    /// <summary>
    /// Unpin the pinned rows at the given 0-based display positions: only the
    /// pin record is cleared — uid, first and copyCount are kept. Out-of-range
    /// positions are skipped. Remaining orders renumber densely from 0.
    /// </summary>
    public void Unpin(IEnumerable<int> positions)
    {
        lock (_gate)
        {
            var order = PinnedLocked();
            // Positions index the order captured before any change, so clearing one pin does not
            // shift the others.
            foreach (var p in positions.Where(p => p >= 0 && p < order.Count))
                _entries[order[p]].Pin = null;
            RenumberPinsLocked();
            Persist();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Move the pinned rows at the given 0-based display positions by
    /// <paramref name="offset"/> slots; changes only the pin order. No-op unless
    /// the batch is non-empty, every position is pinned, and the move stays
    /// in bounds for the whole batch. Returns true iff the order changed.
    /// </summary>
    public bool MovePins(IReadOnlyCollection<int> positions, int offset)
    {
        lock (_gate)
        {
            var order = PinnedLocked();
            // Sorting lets the bounds checks use only the first and last positions.
            var batch = positions.OrderBy(p => p).ToList();
            if (batch.Count == 0 || offset == 0 || batch.Any(p => p < 0 || p >= order.Count))
                return false;
            if (offset < 0)
            {
                if (batch[0] + offset < 0) return false;
                // Moving up walks ascending so each row passes the one above before its neighbour
                // moves. For example, {1,2} by -1 on A,B,C,D gives B,C,A,D.
                foreach (var p in batch)
                    (order[p], order[p + offset]) = (order[p + offset], order[p]);
            }
            else
            {
                if (batch[^1] + offset >= order.Count) return false;
                // Moving down walks descending for the same reason.
                foreach (var p in batch.AsEnumerable().Reverse())
                    (order[p], order[p + offset]) = (order[p + offset], order[p]);
            }
            ApplyPinOrderLocked(order);
            Persist();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Add text straight into the pinned block. A text already captured just
    /// becomes pinned (existing cid and uid kept), so a clip is never
    /// duplicated; an already pinned text only takes the new name. Returns the
    /// pinned position, or -1 for empty input or a degraded store.
    /// </summary>
    public int AddPinnedText(string text, string? displayName, string owner)
    {
        if (string.IsNullOrEmpty(text)) return -1;
        var normalizedName = NormalizedDisplayName(displayName);
        int position;
        bool changed;
        lock (_gate)
        {
            if (IsDegraded) return -1;   // store:degraded — no mutation
            // The cid derives from the text, so the same text matches an already captured row.
            var cid = ContentId.Text(text);
            var existingIndex = _entries.FindIndex(e => e.Cid == cid);
            if (existingIndex >= 0 && _entries[existingIndex].IsPinned)
            {
                position = PinnedLocked().IndexOf(existingIndex);
                if (normalizedName == null || _entries[existingIndex].Pin!.DisplayName == normalizedName)
                    return position;
                _entries[existingIndex].Pin!.DisplayName = normalizedName;
                Persist();
                changed = true;
            }
            else
            {
                // An unpinned existing row keeps its array position; its pin order of max + 1 puts
                // it last in the pinned block.
                if (existingIndex >= 0) _entries[existingIndex].Pin = NewPin(normalizedName);
                else
                {
                    var entry = ClipEntry.MakeText(text, owner, _now(), null, null);
                    entry.FirstTsms = entry.Tsms;
                    entry.CopyCount = 1;
                    entry.Pin = NewPin(normalizedName);
                    _entries.Add(entry);
                    // The new row is pinned and exempt from the caps, but adding it can evict the
                    // oldest unpinned row.
                    Prune();
                }
                RenumberPinsLocked();
                position = PinnedLocked().Count - 1;   // a newly pinned row takes the last slot
                Persist();
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
        return position;
    }

    /// <summary>
    /// The edit conflict check: returns the other row that already holds the
    /// edited text's cid, or null when editing the text is safe — always for
    /// an unchanged text, and for a text change only when no other row holds
    /// the new text's cid.
    /// </summary>
    public ClipEntry? PinnedConflict(int position, string newText)
    {
        if (string.IsNullOrEmpty(newText)) return null;   // "" is a no-text edit
        lock (_gate)
        {
            var order = PinnedLocked();
            if (position < 0 || position >= order.Count) return null;
            var target = order[position];
            // An unchanged text never conflicts, even though its own row holds the cid.
            if (_entries[target].Text == newText) return null;
            var cid = ContentId.Text(newText);
            return _entries.Where((e, i) => i != target && e.Cid == cid).FirstOrDefault();
        }
    }

    /// <summary>
    /// Edit one pinned row: a new text recomputes size and cid, and any other
    /// row with the new cid is removed; the uid is kept. An empty/blank name
    /// clears the display name to null. Returns true when anything changed.
    /// </summary>
    public bool UpdatePinned(int position, string? newText, string? displayName)
    {
        lock (_gate)
        {
            var order = PinnedLocked();
            if (IsDegraded || position < 0 || position >= order.Count) return false;
            var idx = order[position];
            var entry = _entries[idx];
            string? normalizedName = NormalizedDisplayName(displayName);
            bool textChanged = false;
            // Only text rows take new text. A null or empty newText keeps the current text.
            if (!string.IsNullOrEmpty(newText) && entry.Kind == "text" && entry.Text != newText)
            {
                entry.Text = newText;
                entry.Cid = ContentId.Text(newText);
                entry.Size = Encoding.UTF8.GetByteCount(newText);
                textChanged = true;
            }
            // A null or blank displayName clears an existing name, so callers must pass the
            // current name to keep it.
            bool renamed = entry.Pin!.DisplayName != normalizedName;
            if (!textChanged && !renamed) return false;
            entry.Pin!.DisplayName = normalizedName;
            if (textChanged)
                // The new cid leaves no second row behind.
                _entries.RemoveAll(e => !ReferenceEquals(e, entry) && e.Cid == entry.Cid);
            // A row removed for sharing the new cid may have been pinned, and renumbering closes
            // its slot.
            RenumberPinsLocked();
            Persist();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The display-name rule: single line or nothing — fold every whitespace
    /// run to one space, trim, then keep the first up-to-200 characters. An
    /// all-empty result is null ("no name").
    /// </summary>
    public static string? NormalizedDisplayName(string? raw)
    {
        if (raw == null) return null;
        // A null separator array splits on all whitespace. For example, "  a\n\tb " becomes "a b".
        var oneLine = string.Join(" ", raw.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        if (oneLine.Length == 0) return null;
        return oneLine.Length <= DisplayNameMaxLength
            ? oneLine
            : oneLine[..DisplayNameMaxLength];
    }

    /// <summary>
    /// A new pin slot: one past the current block maximum, plus a fresh key.
    /// </summary>
    private PinInfo NewPin(string? name)
    {
        // With no pins, DefaultIfEmpty(-1) makes the first order 0.
        var maxOrder = _entries.Where(e => e.Pin != null)
                               .Select(e => e.Pin!.Order)
                               .DefaultIfEmpty(-1)
                               .Max();
        return new PinInfo
        {
            Order = maxOrder + 1,
            DisplayName = name,
            Key = Guid.NewGuid().ToString().ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Pinned entry indices in display order — pin order ascending, then array
    /// position for ties.
    /// </summary>
    private List<int> PinnedLocked() =>
        _entries.Select((e, i) => (e, i))
                .Where(p => p.e.IsPinned)
                .OrderBy(p => p.e.Pin!.Order).ThenBy(p => p.i)
                .Select(p => p.i)
                .ToList();

    /// <summary>
    /// Assign pin orders from a display order — order[k] gets Pin.Order = k.
    /// </summary>
    private void ApplyPinOrderLocked(List<int> order)
    {
        for (var k = 0; k < order.Count; k++)
            _entries[order[k]].Pin!.Order = k;
    }

    /// <summary>
    /// Renumber pinned orders to contiguous 0-based display positions. This is a
    /// no-op for a normal increasing pin stack but backs every mutation that
    /// might create a sparse or negative-order shape.
    /// </summary>
    private void RenumberPinsLocked() => ApplyPinOrderLocked(PinnedLocked());

    /// <summary>Apply count/TTL limits after count or TTL setting changes.</summary>
    public bool ApplyLimits()
    {
        bool changed;
        lock (_gate)
        {
            changed = !IsDegraded && Prune();
            if (changed)
                Persist();
        }
        if (changed)
            Changed?.Invoke();
        return changed;
    }

    /// <summary>
    /// How many unpinned entries a TTL of <paramref name="ttlDays"/> would
    /// expire. Zero for an unlimited TTL; pinned entries never expire.
    /// </summary>
    public int CountExpiring(int ttlDays)
    {
        if (ttlDays <= 0) return 0;
        // There are 86_400_000 ms per day. The long literal keeps the product from overflowing
        // int: 30 days is 2_592_000_000.
        var cutoff = _now() - ttlDays * 86_400_000L;
        lock (_gate) return _entries.Count(e => !e.IsPinned && e.Tsms > 0 && e.Tsms < cutoff);
    }

    /// <summary>
    /// Drop expired/over-count unpinned entries. Pinned rows are exempt from
    /// both caps. Called with the lock held.
    /// </summary>
    private bool Prune()
    {
        var before = _entries.Count;
        if (TtlDays > 0)
        {
            var cutoff = _now() - TtlDays * 86_400_000L;
            // Rows with Tsms of 0 or less never expire by TTL.
            _entries.RemoveAll(e => !e.IsPinned && e.Tsms > 0 && e.Tsms < cutoff);
        }
        var removed = before - _entries.Count;

        // Evict the oldest unpinned rows first: walk forward from the front,
        // skipping pinned rows, until the cap is satisfied.
        var overflow = _entries.Count(e => !e.IsPinned) - MaxCount;
        // Rows are appended in capture order, so the front holds the oldest.
        for (var i = 0; overflow > 0 && i < _entries.Count;)
        {
            if (_entries[i].IsPinned) { i++; continue; }   // pinned rows: exempt from both caps
            // i is not advanced because the next row shifts into slot i.
            _entries.RemoveAt(i);
            overflow--;
            removed++;
        }
        return removed > 0;
    }

    /// <summary>
    /// Atomic write: tmp file in the target directory → File.Move(overwrite) —
    /// same-volume rename, so a reader never catches a partial file.
    /// </summary>
    private void Persist()
    {
        // A degraded store is never written, whichever caller reaches here.
        if (IsDegraded) return;
        var text = new StringBuilder();
        foreach (var entry in _entries)
        {
            text.Append(JsonSerializer.Serialize(entry, JsonOptions));
            text.Append('\n');   // one note per line; each line is independent
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The temp file sits beside the target so the move is a rename on the same volume. The
        // GUID keeps temp names distinct.
        var tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(text.ToString()));
        File.Move(tmp, _path, overwrite: true);
        // The callback runs on the final path, after the rename has replaced the old file.
        _afterWrite?.Invoke(_path);   // encrypt after write
        // The sweep runs after the write, so its referenced set matches what is on disk.
        SweepOrphanSpills();
    }

    /// <summary>
    /// Delete every text-*.txt spill file in the blobs directory that no entry's
    /// Files references any more.
    /// </summary>
    private void SweepOrphanSpills()
    {
        if (!Directory.Exists(_blobsDirectory)) return;
        // Names are matched case-insensitively.
        var referenced = new HashSet<string>(_entries.SelectMany(e => e.Files ?? new()).Select(f => f.Name),
                                             StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(_blobsDirectory, "text-*.txt"))
        {
            if (referenced.Contains(Path.GetFileName(file))) continue;
            // Only IOException is absorbed; any other failure propagates out of Persist.
            try { File.Delete(file); }
            catch (IOException) { }   // file in use — left for a later sweep
        }
    }
}
