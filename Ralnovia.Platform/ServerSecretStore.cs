using System.Security.Cryptography;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Recognition;

namespace Ralnovia.Platform;

/// <summary>
/// The Ralnovia Server sign-in (origin, key id and secret) in <c>server-secret.bin</c> under the
/// data root, sealed with DPAPI for the current user: the file opens only in this user's
/// Windows session, and stays private to the user like every other data file.
/// </summary>
public sealed class ServerSecretStore(string dataRoot) : IServerSecretStore
{
    private readonly string _path = Path.Combine(dataRoot, "server-secret.bin");

    public byte[]? Read()
    {
        try
        {
            return File.Exists(_path)
                ? ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Another user's or another machine's file: as good as signed out.
            Log.Warn("the server sign-in could not be read: " + e.GetType().Name);
            return null;
        }
    }

    public void Write(byte[] bytes)
    {
        Directory.CreateDirectory(dataRoot);
        var temporary = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temporary, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        File.Move(temporary, _path, true);
        PrivateFiles.Reassert(_path);
    }

    public void Delete() => File.Delete(_path);
}
