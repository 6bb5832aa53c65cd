namespace RenviNex.Models;

/// <summary>
/// Whether a typed page number is counted from the start or from the end of the document.
/// </summary>
public enum PageReference
{
    /// <summary>
    /// FromStart is the zero value and therefore the default.
    /// </summary>
    FromStart,
    FromEnd
}
