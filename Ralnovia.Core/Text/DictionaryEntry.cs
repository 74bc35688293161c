namespace Ralnovia.Core.Text;

/// <summary>
/// One vocabulary entry. <paramref name="Misheard"/> empty makes it a plain hint: the spelling is worth telling the recogniser about,
/// and there is nothing in the transcript to replace. Disabling is how an entry is kept while it must not reach the recogniser
/// or the transcript — in the file, where backing the folder up keeps it, and never rewritten by Ralnovia.
/// </summary>
public sealed record DictionaryEntry(string Correct, string Misheard = "", bool Enabled = true)
{
    /// <summary>A person who deleted both columns of a row meant a delete, not a disable next to it.</summary>
    public bool IsEmpty => Correct.Length == 0 && Misheard.Length == 0;
}
