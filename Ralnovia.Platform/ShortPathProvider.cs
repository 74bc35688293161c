using Ralnovia.Core.Seams;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform;

/// <summary>
/// The 8.3 spelling of a path (GetShortPathName), which whisper-cli needs: it reads its
/// arguments in the ANSI code page, so a model or recording under a Japanese user name would
/// not open. A file that does not exist yet (an output prefix) gets its folder's short form;
/// where no short form exists at all (8.3 names off, another OS) the path comes back as it is.
/// </summary>
public sealed class ShortPathProvider : IShortPathProvider
{
    public string? Shorten(string path)
    {
        if (!OperatingSystem.IsWindows()) return path;
        if (Short(path) is { } shortened) return shortened;
        var folder = Path.GetDirectoryName(path);
        return !string.IsNullOrEmpty(folder) && Short(folder) is { } shortFolder
            ? Path.Combine(shortFolder, Path.GetFileName(path))
            : path;
    }

    private static string? Short(string path)
    {
        var buffer = new char[260];
        var length = NativeMethods.GetShortPathNameW(path, buffer, (uint)buffer.Length);
        if (length > buffer.Length)
        {
            // Too small: the answer is the size needed, terminating null included.
            buffer = new char[length];
            length = NativeMethods.GetShortPathNameW(path, buffer, (uint)buffer.Length);
        }
        return length == 0 || length >= buffer.Length ? null : new string(buffer, 0, (int)length);
    }
}
