namespace Ralnovia.Core.Seams;

// Marks code shipped without passed evidence on real Windows, tagged with the spike it belongs to
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class UnverifiedOnWindowsAttribute(string spikeId) : Attribute
{
    /// <summary>
    /// Stored as given. AllowMultiple lets one member carry several spike ids.
    /// </summary>
    public string SpikeId { get; } = spikeId;
}
