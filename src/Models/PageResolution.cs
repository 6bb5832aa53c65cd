namespace RenviNex.Models
{
    /// <summary>
    /// Holds the result of resolving a page specification string into a concrete
    /// ordered list of physical page indices.
    /// </summary>
    /// <param name="Pages">
    /// Ordered, de-duplicated list of 0-based page indices that were matched by the
    /// specification and that fall within the physical range of the source PDF.
    /// </param>
    /// <param name="HasOutOfRange">
    /// <see langword="true"/> when the specification referenced at least one page
    /// whose logical number exceeds the valid printed-number range (i.e. there are
    /// printed numbers in the spec that have no corresponding physical page).
    /// </param>
    public sealed record PageResolution(IReadOnlyList<int> Pages, bool HasOutOfRange);
}
