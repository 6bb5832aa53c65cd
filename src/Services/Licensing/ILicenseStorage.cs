namespace RenviNex.Services.Licensing;

/// <summary>
/// Persistent local license cache.
/// </summary>
public interface ILicenseStorage
{
    StoredLicense? Load();
    void Save(StoredLicense data);
    void Clear();
    /// <summary>
    /// The tamper check is separate from Load, so callers must ask for it explicitly.
    /// </summary>
    bool IsTampered();
    /// <summary>
    /// Reads only the stored token. Returns null if there is none.
    /// </summary>
    string? LoadTokenOnly();
}
