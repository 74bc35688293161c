/*
 * Wraps the Win32 clipboard for reading text into history, writing the program's own text, and
 * saving and restoring the whole clipboard around a paste. ReadTextForHistory, WriteText, Snapshot
 * and Restore each open the clipboard through Open, which retries, and close it in a finally
 * block, so an exception partway through still releases it. Data passes through movable global
 * memory blocks that are locked only while bytes are copied. Line endings are converted with
 * LineEndings.ToStore on read and LineEndings.ToClipboard on write. Restore records the resulting
 * sequence number so that a monitor comparing SequenceNumber can tell that write apart.
 */
using System.Runtime.InteropServices;
using Ralnovia.Core.Clipboard;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform.Clipboard;

// The windows clipboard access seam, shared by history and paste.
[UnverifiedOnWindows("C1")]
[UnverifiedOnWindows("C2")]
public sealed class WindowsClipboard
{
    /// <summary>
    /// Open makes up to 10 attempts and sleeps 100 ms after each failure, so it can block the
    /// caller for about one second before giving up.
    /// </summary>
    private const int OpenRetries = 10;
    private const int OpenRetryDelayMilliseconds = 100;
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 bytes; Snapshot skips a format whose block is larger than this
    /// instead of copying it.
    /// </summary>
    private const long MaximumSnapshotBytes = 64L * 1024 * 1024;

    private readonly nint _owner;

    public WindowsClipboard(nint owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// The system counter changes on every clipboard content change, including the writes made by
    /// WriteText and Restore.
    /// </summary>
    public long SequenceNumber => NativeMethods.GetClipboardSequenceNumber();

    private bool Open()
    {
        for (var i = 0; i < OpenRetries; i++)
        {
            if (NativeMethods.OpenClipboard(_owner)) return true;
            Thread.Sleep(OpenRetryDelayMilliseconds);
        }

        // This runs only after every attempt has failed: the holding window is resolved to a
        // process id just for the log line, and the result is still false.
        NativeMethods.GetWindowThreadProcessId(NativeMethods.GetOpenClipboardWindow(), out var holder);
        Log.Info($"the clipboard could not be opened; held by process {holder}");
        return false;
    }

    /// <summary>
    /// Registered when the type is initialised; a registered name maps to the same format id for
    /// every process, so these ids match markers that other applications set.
    /// </summary>
    private static readonly uint FormatExclude =
        NativeMethods.RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
    private static readonly uint FormatHistory =
        NativeMethods.RegisterClipboardFormatW("CanIncludeInClipboardHistory");
    private static readonly uint FormatCloud =
        NativeMethods.RegisterClipboardFormatW("CanUploadToCloudClipboard");
    private static readonly uint FormatViewerIgnore =
        NativeMethods.RegisterClipboardFormatW("Clipboard Viewer Ignore");

    // Excluded when the exclude or viewer-ignore marker is present, or when the history
    // marker is present with a value of zero.
    private static bool MarkedExcluded()
    {
        if (NativeMethods.IsClipboardFormatAvailable(FormatExclude)) return true;
        if (NativeMethods.IsClipboardFormatAvailable(FormatViewerIgnore)) return true;
        if (NativeMethods.IsClipboardFormatAvailable(FormatHistory))
        {
            // The history marker carries a 32-bit value. Only a readable value of zero excludes; a
            // null or unlockable block falls through to false.
            var data = NativeMethods.GetClipboardData(FormatHistory);
            if (data != nint.Zero)
            {
                var locked = NativeMethods.GlobalLock(data);
                if (locked != nint.Zero)
                {
                    var value = Marshal.ReadInt32(locked);
                    NativeMethods.GlobalUnlock(data);
                    return value == 0;
                }
            }
        }
        return false;
    }

    // Read the clipboard for a history entry: the unicode text only, honouring the markers.
    public string? ReadTextForHistory(out bool excluded)
    {
        // Set before Open so that a null result from an unopened clipboard reads as not excluded;
        // null with excluded true means the markers hid the content.
        excluded = false;
        if (!Open()) return null;
        try
        {
            if (MarkedExcluded())
            {
                excluded = true;
                return null;
            }

            // MarkedExcluded and ReadUnicodeText do not open the clipboard themselves and depend
            // on the Open above.
            return ReadUnicodeText();
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    private static string? ReadUnicodeText()
    {
        if (!NativeMethods.IsClipboardFormatAvailable(Win32.CfUnicodeText)) return null;
        var handle = NativeMethods.GetClipboardData(Win32.CfUnicodeText);
        if (handle == nint.Zero) return null;
        var locked = NativeMethods.GlobalLock(handle);
        if (locked == nint.Zero) return null;
        try
        {
            // Reads up to the first NUL character in the block.
            var text = Marshal.PtrToStringUni(locked);
            return text is null ? null : LineEndings.ToStore(text);
        }
        finally
        {
            // Unlocking in finally keeps the block from staying locked if the line-ending
            // conversion throws.
            NativeMethods.GlobalUnlock(handle);
        }
    }

    // Write our own transformed text, tagged by kind. The markers are ours alone.
    public bool WriteText(string storeText, OwnWriteKind kind)
    {
        if (!Open()) return false;
        try
        {
            // Clearing first removes every format left by other programs, so afterwards the
            // clipboard holds only this text and the markers.
            if (!NativeMethods.EmptyClipboard()) return false;
            if (!SetUnicodeText(LineEndings.ToClipboard(storeText))) return false;
            // Failures while setting markers are not reported; the write counts as successful once
            // the text is set.
            SetMarkers(kind);
            return true;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    private static void SetMarkers(OwnWriteKind kind)
    {
        // cloud off on every own write.
        SetDword(FormatCloud, 0);
        if (kind == OwnWriteKind.Transient)
        {
            // transient: exclude present, history off.
            SetDword(FormatExclude, 1);
            SetDword(FormatHistory, 0);
        }
        // polished: no history markers at all.
    }

    private static bool SetUnicodeText(string text)
    {
        // Two bytes per UTF-16 code unit plus a terminator: "hi" has Length 2, so (2 + 1) * 2 = 6
        // bytes.
        var bytes = (text.Length + 1) * 2;
        var handle = NativeMethods.GlobalAlloc(Win32.GmemMoveable, (UIntPtr)(uint)bytes);
        if (handle == nint.Zero) return false;
        var locked = NativeMethods.GlobalLock(handle);
        if (locked == nint.Zero)
        {
            NativeMethods.GlobalFree(handle);
            return false;
        }

        Marshal.Copy(text.ToCharArray(), 0, locked, text.Length);
        // For "hi" the characters fill bytes 0–3, and this writes the 16-bit zero terminator at
        // offset 2 * 2 = 4.
        Marshal.WriteInt16(locked, text.Length * 2, 0);
        NativeMethods.GlobalUnlock(handle);

        // When SetClipboardData succeeds the system takes ownership of the block, so it is freed
        // here only on failure.
        if (NativeMethods.SetClipboardData(Win32.CfUnicodeText, handle) == nint.Zero)
        {
            NativeMethods.GlobalFree(handle);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each marker is a four-byte block holding one 32-bit integer.
    /// </summary>
    private static void SetDword(uint format, int value)
    {
        var handle = NativeMethods.GlobalAlloc(Win32.GmemMoveable, (UIntPtr)4);
        if (handle == nint.Zero) return;
        var locked = NativeMethods.GlobalLock(handle);
        if (locked == nint.Zero)
        {
            NativeMethods.GlobalFree(handle);
            return;
        }

        Marshal.WriteInt32(locked, value);
        NativeMethods.GlobalUnlock(handle);

        if (NativeMethods.SetClipboardData(format, handle) == nint.Zero)
            NativeMethods.GlobalFree(handle);
    }

    // Snapshot every memory format present, for the paste save/restore. Handle-like
    // formats (bitmaps, palettes, metafiles, owner-display) are excluded: saving their handles
    // and restoring them is unsafe, and the loss is accepted.
    public IReadOnlyList<KeyValuePair<uint, byte[]>>? Snapshot()
    {
        // The result is null only when the clipboard cannot be opened; if no format qualifies, it
        // is an empty list.
        if (!Open()) return null;
        try
        {
            var formats = new List<KeyValuePair<uint, byte[]>>();
            uint format = 0;
            // Passing 0 returns the first format, and each later call takes the previous one; a
            // return of 0 ends the loop.
            while ((format = NativeMethods.EnumClipboardFormats(format)) != 0)
            {
                if (!IsMemoryFormat(format)) continue;
                var handle = NativeMethods.GetClipboardData(format);
                if (handle == nint.Zero) continue;

                var size = (long)NativeMethods.GlobalSize(handle).ToUInt64();
                var locked = NativeMethods.GlobalLock(handle);
                // Zero-sized and oversized blocks are skipped, and the block is unlocked if the
                // lock succeeded.
                if (locked == nint.Zero || size <= 0 || size > MaximumSnapshotBytes)
                {
                    if (locked != nint.Zero) NativeMethods.GlobalUnlock(handle);
                    continue;
                }

                var bytes = new byte[size];
                Marshal.Copy(locked, bytes, 0, bytes.Length);
                NativeMethods.GlobalUnlock(handle);
                formats.Add(new KeyValuePair<uint, byte[]>(format, bytes));
            }

            return formats;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>
    /// This is a deny-list: any id not listed, registered formats included, is copied as a plain
    /// memory block.
    /// </summary>
    private static bool IsMemoryFormat(uint format)
    {
        return format != Win32.CfBitmap
            && format != Win32.CfPalette
            && format != Win32.CfMetafilePict
            && format != Win32.CfEnhancedMetafile
            && format != Win32.CfOwnerDisplay
            && format != Win32.CfDspMetafilePict
            && format != Win32.CfDspBitmap
            && format != Win32.CfDspEnhancedMetafile;
    }

    public void Restore(IReadOnlyList<KeyValuePair<uint, byte[]>> formats)
    {
        if (!Open()) return;
        try
        {
            // Emptying first means formats absent from the snapshot do not survive the restore.
            NativeMethods.EmptyClipboard();
            foreach (var pair in formats)
            {
                // Each block is allocated at exactly the snapshot's byte length and then filled
                // with the saved bytes.
                var handle = NativeMethods.GlobalAlloc(Win32.GmemMoveable, (UIntPtr)(ulong)pair.Value.Length);
                if (handle == nint.Zero) continue;
                var locked = NativeMethods.GlobalLock(handle);
                if (locked == nint.Zero)
                {
                    NativeMethods.GlobalFree(handle);
                    continue;
                }

                Marshal.Copy(pair.Value, 0, locked, pair.Value.Length);
                NativeMethods.GlobalUnlock(handle);

                if (NativeMethods.SetClipboardData(pair.Key, handle) == nint.Zero)
                    NativeMethods.GlobalFree(handle);
            }
        }
        finally
        {
            NativeMethods.CloseClipboard();
            // This is reached only when Open succeeded, because the early return above comes
            // before the try.
            LastRestoreSequence = SequenceNumber;
        }
    }

    // After a paste's restore, the sequence number that restore created is recorded, so
    // the history monitor can recognise (and ignore) its own write.
    public long LastRestoreSequence { get; private set; } = -1;
}
