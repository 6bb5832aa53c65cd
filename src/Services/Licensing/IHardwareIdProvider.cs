namespace RenviNex.Services.Licensing;

/// <summary>
/// Computes a stable per-machine hardware id hash.
/// </summary>
public interface IHardwareIdProvider
{
    /// <summary>Returns the hwid_hash.</summary>
    string Compute();
}
