namespace RenviNex.Models;

/// <summary>
/// Corner a freshly created signature rectangle is anchored at.
/// </summary>
public enum AnchorCorner
{
    /// <summary>
    /// BottomRight is the zero value, so an unset anchor is BottomRight.
    /// </summary>
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft,
}
