/*
 * Appends timestamped, level-tagged lines to one file named by Configure, moving it to a `.old`
 * sibling once it grows past a size limit. Until Configure has set a path, Write drops every
 * message. File access and configuration share one lock, so lines from different threads are never
 * interleaved.
 */
using System.Globalization;
using System.Text;

namespace Ralnovia.Core.Logging;

/// <summary>One size-rotated log file; each line is `{timestamp} [{level}] {message}`.</summary>
public static class Log
{
    public static bool DebugEnabled { get; set; }

    /// <summary>20&#160;MiB under debug logging, 5&#160;MiB otherwise.</summary>
    private const long RotateBytes = 5 * 1024 * 1024;

    private const long RotateBytesDebug = 20 * 1024 * 1024;

    private static readonly object Gate = new();
    private static string? _path;
    private static Action<string>? _afterCreate;

    public static void Configure(string path, bool debug, Action<string>? afterCreate = null)
    {
        lock (Gate)
        {
            _path = path;
            _afterCreate = afterCreate;
            DebugEnabled = debug;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        }
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    public static void Debug(string message)
    {
        if (DebugEnabled) Write("DEBUG", message);
    }

    private static void Write(string level, string message)
    {
        // The local-time timestamp is formatted before the lock is taken, so under contention
        // lines can land slightly out of timestamp order.
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                   + " [" + level + "] " + message + "\n";
        lock (Gate)
        {
            if (_path is null) return;
            // I/O and access failures drop the line instead of reaching the caller.
            try
            {
                var existing = new FileInfo(_path);
                var fresh = !existing.Exists;
                // The size is checked before appending, so the file can pass the limit by one
                // line. The limit follows DebugEnabled at the moment of writing.
                if (existing.Exists && existing.Length > (DebugEnabled ? RotateBytesDebug : RotateBytes))
                {
                    // Only one earlier generation is kept; an existing `.old` file is replaced.
                    File.Move(_path, _path + ".old", overwrite: true);
                    fresh = true;
                }
                File.AppendAllText(_path, line, new UTF8Encoding(false));
                // Runs after the line is written, for a brand-new file and after a rotation alike,
                // so the callback always sees an existing file.
                if (fresh) _afterCreate?.Invoke(_path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
