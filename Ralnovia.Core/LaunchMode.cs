namespace Ralnovia.Core;

/// <summary>
/// What the process was started to do. The resident process and one short-lived process per
/// invocation share this one executable; a window opens hidden and is shown on demand. Only
/// meaningful on Windows and Linux — macOS is Swift and resolves its modes there.
/// </summary>
public enum LaunchVerb
{
    /// <summary>No verb: the long-lived tray residence.</summary>
    Resident,

    /// <summary>Ask the resident to raise its window; nothing is started to stand in.</summary>
    Show,

    /// <summary>Open the window with <c>Argument</c> as its first query. <c>Argument</c> crosses
    /// the verb's own boundary intact, so a query with a space in it survives the trip.</summary>
    Search,

    /// <summary>Open the window at the settings page.</summary>
    Settings,

    /// <summary>Transcribe the WAV file at <c>Argument</c> and print the transcript.</summary>
    DictateFile,

    /// <summary>The per-host StreamableHTTP bridge. Outside the resident so no agent host owns
    /// its lifetime; it reaches the resident's live session through the control plane.</summary>
    Mcp,

    /// <summary>Print the version. Documented, never an <c>Unknown</c> verb.</summary>
    Version,

    /// <summary>Print usage, naming the verbs.</summary>
    Help,

    /// <summary>An argument that is not a verb this binary knows. Recognised and rejected,
    /// never treated as a lost resident (that would be a startup UNC-path activation).</summary>
    Unknown,
}

/// <param name="Argument">The argument after the verb for <c>Show</c>, <c>Search</c>,
/// <c>Settings</c>, <c>DictateFile</c> and <c>Mcp</c>, or null when there is none; the verb
/// itself for <c>Unknown</c>; null otherwise.</param>
public readonly record struct LaunchMode(LaunchVerb Verb, string? Argument)
{
    /// <summary>
    /// args must be non-null. Verbs match case-sensitively, so "Show" parses as Unknown.
    /// </summary>
    public static LaunchMode Parse(string[] args)
    {
        if (args.Length == 0)
        {
            return new(LaunchVerb.Resident, null);
        }
        // Only the second argument is kept and later ones are dropped: `search foo bar` searches
        // "foo", so a query with spaces must arrive as one quoted argument.
        var argument = args.Length > 1 ? args[1] : null;
        return args[0] switch
        {
            "show" => new(LaunchVerb.Show, argument),
            "search" => new(LaunchVerb.Search, argument),
            "settings" => new(LaunchVerb.Settings, argument),
            "dictate-file" => new(LaunchVerb.DictateFile, argument),
            "mcp" => new(LaunchVerb.Mcp, argument),
            "--version" => new(LaunchVerb.Version, null),
            "--help" => new(LaunchVerb.Help, null),
            var unknown => new(LaunchVerb.Unknown, unknown),
        };
    }
}
