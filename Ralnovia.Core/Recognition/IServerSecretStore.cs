namespace Ralnovia.Core.Recognition;

/// <summary>Stores one managed server's secret bytes.</summary>
public interface IServerSecretStore
{
    /// <summary>
    /// The result can be null, so callers must handle an absent secret.
    /// </summary>
    byte[]? Read();
    void Write(byte[] bytes);
    void Delete();
}
