// Replacement for the parts of Syncfusion's PDF library that RenviNex calls (the library is only
// served under a paid licence key). Built on PDFsharp (MIT). Geometry in points, origin at the
// top-left corner of the page, as the callers compute it.
namespace Syncfusion.Drawing
{
    public readonly record struct PointF(float X, float Y);

    public readonly record struct SizeF(float Width, float Height);

    public readonly record struct RectangleF(float X, float Y, float Width, float Height);
}

namespace Syncfusion.Licensing
{
    /// <summary>Takes the key it is given; nothing in this replacement depends on it.</summary>
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
