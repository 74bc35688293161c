namespace Ralnovia.Core;

/// <summary>
/// What a launch's command-line arguments ask for. Resident is a plain
/// activation; Show, Search, Settings and DictateFile act on the resident
/// windows; Mcp is a client-bridge launch; Version and Help print and exit;
/// Unknown is anything else.
/// </summary>
public enum LaunchVerb
{
    Resident,
    Show,
    Search,
    Settings,
    DictateFile,
    Mcp,
    Version,
    Help,
    Unknown,
}
