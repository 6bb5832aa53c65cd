namespace RenviNex.Services;

/// <summary>
/// Specific reason a Save would be blocked.
/// </summary>
public enum SaveBlockReason
{
    /// <summary>
    /// None is the zero value and means nothing blocks the save. Every other member names one
    /// cause.
    /// </summary>
    None,
    /// <summary>Source PDF is not loaded (CurrentFilePath is empty or missing).</summary>
    SourceMissing,
    /// <summary>Source PDF has been renamed / moved / changed since rectangles were placed.</summary>
    SourceChanged,
    /// <summary>Destination has a conflicting ReadOnly attribute set.</summary>
    OutputReadOnlyAttr,
    /// <summary>Windows ACL denies write to the destination directory or existing file.</summary>
    OutputAccessDenied,
    /// <summary>Another process holds an exclusive lock on the destination.</summary>
    OutputLocked,
}
