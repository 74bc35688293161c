namespace Ralnovia.Core;

/// <summary>
/// Where Ralnovia keeps its files. Everything sits under one root so it can be found, backed up
/// or wiped in line — while the clip's audio stays in a <b>temporary</b> directory, because
/// audio is personal data and never lives next to the index. Nothing is read or
/// created here, so it is safe on every platform and under test.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string root, string temporaryRoot)
    {
        Root = root;
        // Only the path is built here; nothing creates the folder, so whoever first writes audio
        // must create it.
        DictationTemp = Path.Combine(temporaryRoot, "ralnovia");
    }

    /// <summary>Where a record's audio actually lives. Removable without warning — the index
    /// keeps the record and its text, so losing audio never loses a transcription.</summary>
    public string DictationTemp { get; }

    /// <summary>Resolves the persistent root: <c>IXSARIO_HOME</c> when set, the platform's local
    /// application data otherwise.</summary>
    public static AppPaths Resolve()
    {
        // An empty IXSARIO_HOME counts as unset. Any other value is used as given, so a relative
        // one resolves against the working directory.
        var redirected = Environment.GetEnvironmentVariable("IXSARIO_HOME");
        return new AppPaths(
            root: !string.IsNullOrEmpty(redirected)
                ? redirected
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Ralnovia"),
            temporaryRoot: Path.GetTempPath());
    }

    public string Root { get; }
    /// <summary>
    /// These paths are rebuilt from Root on every read, never cached.
    /// </summary>
    public string History => Path.Combine(Root, "history.jsonl");
    public string Blobs => Path.Combine(Root, "blobs");
    public string Settings => Path.Combine(Root, "settings.json");
    public string Dictionary => Path.Combine(Root, "dictionary");
    public string Models => Path.Combine(Root, "models");
    /// <summary>
    /// The log sits one folder deeper than the other files, so a writer must create "logs" first.
    /// </summary>
    public string LogFile => Path.Combine(Root, "logs", "Ralnovia.log");
    public string MachineId => Path.Combine(Root, "machine-id");

    /// <summary>The diagnostics opt-in lives here, beside the history it gates — not in
    /// <c>settings.json</c>. A second switch inside settings would let the hub and the engine
    /// disagree about one fact, and this one turns on disk writes that settings switches do not.
    /// The hub still shows it under the diagnostics heading.</summary>
    public string DebugMarker => Path.Combine(Root, "debug");

    /// <summary>The store update's timing and state — when it last looked, what the user turned
    /// down. Beside the rest of the data, so backing the folder up keeps it.</summary>
    public string UpdateState => Path.Combine(Root, "update-state.json");

    /// <summary>
    /// The language is joined as given, e.g. "en" gives &lt;Root&gt;/dictionary/en.tsv; an empty
    /// language gives a file named ".tsv".
    /// </summary>
    public string DictionaryFile(string language) => Path.Combine(Dictionary, language + ".tsv");
}
