namespace RenviNex.Models;

/// <summary>
/// How the page list is selected: every page, a single page, or a range.
/// </summary>
public enum PageSelectionMode
{
    /// <summary>
    /// AllPages is the zero value and therefore the default selection.
    /// </summary>
    AllPages,
    SinglePage,
    Range
}
