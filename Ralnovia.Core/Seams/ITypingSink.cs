namespace Ralnovia.Core.Seams;

/// <summary>
/// Keyboard typing of text chunks. PostUnicode returns false when the
/// in-flight chunk is cancelled; a true return says the chunk was posted.
/// </summary>
public interface ITypingSink
{
    /// <summary>
    /// On false, stop posting further chunks, because the chunk was cancelled, not posted.
    /// </summary>
    bool PostUnicode(string chunk);
    bool PostReturn(bool shift);
    void Pause();
}
