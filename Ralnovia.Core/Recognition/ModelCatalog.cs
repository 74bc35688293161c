/*
 * Lists the downloadable recognition model files with their expected byte size and SHA-256 hash,
 * and resolves a saved model preference to a catalog entry or to a file on disk. Named maps a
 * setting to a catalog model, falling back to the default. UsablePath looks for an existing file,
 * trying the configured one before scanning a directory in FallbackOrder. Completeness here is
 * judged by file size alone through IsCompleteAt.
 */
namespace Ralnovia.Core.Recognition;

/// <summary>Verified whisper.cpp GGML models used by Ralnovia.</summary>
public sealed record WhisperModel(string FileName, string BaseUrl, long ExpectedBytes, string Sha256, string SizeLabel = "", string TitleKey = "", string PurposeKey = "")
{
    public string Url => BaseUrl + "/" + FileName;
    /// <summary>
    /// Checks only the length, so a file of the expected size or larger counts as complete even if
    /// its hash does not match.
    /// </summary>
    public bool IsCompleteAt(string path)
    {
        try { return File.Exists(path) && new FileInfo(path).Length >= ExpectedBytes; }
        catch (IOException) { return false; }
    }
}

/// <summary>The app's public dictation model.</summary>
public static class ModelCatalog
{
    private const string WhisperBase = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";
    private const string VadBase = "https://huggingface.co/ggml-org/whisper-vad/resolve/main";

    public static readonly WhisperModel Turbo5 = new(
        "ggml-large-v3-turbo-q5_0.bin",
        WhisperBase,
        574041195L,
        "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2",
        "574 MB", "windows.model.turboQ5.title", "windows.model.turboQ5.purpose");

    public static readonly WhisperModel Turbo = new(
        "ggml-large-v3-turbo.bin",
        WhisperBase,
        1624555275L,
        "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69",
        "1.6 GB", "dictation.model.largeV3Turbo.title", "windows.model.turbo.purpose");

    public static readonly WhisperModel Large = new(
        "ggml-large-v3.bin",
        WhisperBase,
        3095033483L,
        "64d182b440b98d5203c4f9bd541544d84c605196c4f7b845dfa11fb23594d1e2",
        "3.1 GB", "dictation.model.largeV3.title", "windows.model.large.purpose");

    public static readonly WhisperModel Medium = new(
        "ggml-medium.bin",
        WhisperBase,
        1533763059L,
        "6c14d5adee5f86394037b4e4e8b59f1673b6cee10e3cf0b11bbdbee79c156208",
        "1.5 GB", "dictation.model.medium.title", "dictation.model.medium.purpose");

    public static readonly WhisperModel Small = new(
        "ggml-small.bin",
        WhisperBase,
        487601967L,
        "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b",
        "488 MB", "windows.model.small.title", "windows.model.small.purpose");

    /// <summary>
    /// The VAD model is not in Choices, so only Find returns it.
    /// </summary>
    public static readonly WhisperModel Vad = new(
        "ggml-silero-v5.1.2.bin",
        VadBase,
        885098L,
        "29940d98d42b91fbd05ce489f3ecf7c72f0a42f027e4875919a28fb4c04ea2cf");

    public static WhisperModel DefaultModel => Turbo5;

    public static IReadOnlyList<WhisperModel> Choices { get; } = [Turbo5, Turbo, Large, Medium, Small];
    /// <summary>Other complete installations accepted if the selected model is absent.</summary>
    public static IReadOnlyList<WhisperModel> FallbackOrder { get; } = [Turbo5, Turbo, Large, Medium, Small];
    /// <summary>Exact public model, including the VAD model used by the recognizer.</summary>
    public static WhisperModel? Find(string fileName)
        => Choices.Append(Vad).FirstOrDefault(m => string.Equals(m.FileName, fileName, StringComparison.OrdinalIgnoreCase));
    /// <summary>Interprets a file name or path saved from a public recognition-model preference.</summary>
    public static WhisperModel Named(string? setting)
    {
        if (string.IsNullOrWhiteSpace(setting)) return DefaultModel;
        // Replacing '/' lets a path saved with forward slashes still give its file name, e.g.
        // "C:/models/ggml-small.bin" becomes "ggml-small.bin" and resolves to Small; any
        // unrecognised name returns DefaultModel.
        var name = System.IO.Path.GetFileName(setting.Trim().Replace('/', System.IO.Path.DirectorySeparatorChar));
        return Choices.FirstOrDefault(m => string.Equals(m.FileName, name, StringComparison.OrdinalIgnoreCase))
            ?? DefaultModel;
    }

    /// <summary>Exact configured model if complete; otherwise the first complete fallback.</summary>
    public static string? UsablePath(string? setting, string directory)
    {
        var name = (setting ?? "").Trim();
        if (name.Length > 0)
        {
            // Only the file name part decides which catalog model is meant, so any directory in a
            // relative setting is ignored.
            var fileName = System.IO.Path.GetFileName(name.Replace('/', System.IO.Path.DirectorySeparatorChar));
            var model = Choices.FirstOrDefault(m => string.Equals(m.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            var rooted = System.IO.Path.IsPathRooted(name);
            if (model is null)
            {
                // A rooted path to a file outside the catalog is accepted if it exists, with no
                // size check.
                if (rooted && File.Exists(name)) return name;
            }
            else
            {
                // A rooted path to a catalog file is used only if it is complete; otherwise the
                // same file name is tried in the directory.
                if (rooted && model.IsCompleteAt(name)) return name;
                var path = System.IO.Path.Combine(directory, model.FileName);
                if (model.IsCompleteAt(path)) return path;
            }
        }
        // Reached when the setting is empty or its file was not found complete; e.g. a setting of
        // "ggml-medium.bin" with no complete medium file but a complete Turbo5 file in the
        // directory returns the Turbo5 path.
        foreach (var model in FallbackOrder)
        {
            var path = System.IO.Path.Combine(directory, model.FileName);
            if (model.IsCompleteAt(path)) return path;
        }
        // Null means no complete model was found.
        return null;
    }
}
