using System.Reflection;
using Ralnovia.Core.Recognition;

namespace Ralnovia.Tests;

/// <summary>A model folder that <see cref="LocalJapaneseModels.IsReady"/> accepts: every file of the
/// bundle at its exact size (sparse, so nothing is written), the Vosk folder marked unpacked.</summary>
public static class LocalModels
{
    /// <summary>
    /// Creates the bundle files, then the two marker files, and returns the same directory so calls
    /// can be chained.
    /// </summary>
    public static string Ready(string directory)
    {
        // Reads private static fields by name through reflection, so renaming OnlineFiles or
        // VoskSha in LocalJapaneseModels breaks this helper at run time.
        static T Field<T>(string name) => (T)typeof(LocalJapaneseModels).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        static void Sparse(string path, long bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var file = File.Create(path);
            file.SetLength(bytes);
        }
        foreach (var artifact in LocalJapaneseModels.Files)
            Sparse(Path.Combine(directory, artifact.Group, artifact.File.FileName), artifact.File.ExpectedBytes);
        var vosk = Path.Combine(directory, LocalJapaneseModels.VoskDirectory);
        foreach (var (path, bytes) in Field<(string, long)[]>("OnlineFiles"))
            Sparse(Path.Combine(vosk, path), bytes);
        // The marker contents are the expected hash and the bundle id, so a stale marker from
        // another bundle would not match.
        File.WriteAllText(Path.Combine(vosk, ".archive-sha256"), Field<string>("VoskSha"));
        File.WriteAllText(Path.Combine(directory, ".ready"), LocalJapaneseModels.BundleId);
        return directory;
    }
}
