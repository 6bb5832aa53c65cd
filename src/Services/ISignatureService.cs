/*
 * Contract for signing a PDF into an output path at the given rectangles, with an optional
 * signature image.
 */
using RenviNex.Models;

namespace RenviNex.Services;

public interface ISignatureService
{
    Task SignDocumentAsync(
        string inputPath,
        string outputPath,
        string thumbprint,
        IReadOnlyList<SignatureRectangle> signatureRectangles,
        string? signatureImagePath = null);

    /// <summary>
    /// Returns whether signing is possible, plus an optional message.
    /// </summary>
    Task<(bool CanSign, string? Message)> CanSignDocumentAsync(string inputPath);
}
