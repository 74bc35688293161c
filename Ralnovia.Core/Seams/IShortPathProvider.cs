namespace Ralnovia.Core.Seams;

/// <summary>
/// 8.3 short-path spelling of an already-existing file or directory.
/// Null on failure.
/// </summary>
public interface IShortPathProvider
{
    /// <summary>
    /// Callers need a fallback to the long path when this returns null.
    /// </summary>
    string? Shorten(string path);
}
