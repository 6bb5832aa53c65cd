/*
 * Opens a generated three-page PDF through the main view model. It checks that the active layout
 * group's page rule decides which pages get a signature rectangle, including a rule that points
 * past the document's end.
 */
using RenviNex.Models;
using RenviNex.Services;
using RenviNex.ViewModels;

namespace RenviNex.Tests;

public class DocumentTests
{
    /// <summary>The main view model over the real services, without a licence service.</summary>
    internal static MainViewModel NewMainViewModel(ILayoutGroupService groups) => new(
        () => new PdfRenderService(),
        new SignatureService(new CertificateService()),
        new CertificateService(),
        groups,
        new SettingsService());

    [Fact]
    public async Task OpensADocumentAndPlacesOneRectanglePerPageOfTheActiveRule()
    {
        var groups = new LayoutGroupService();
        groups.DeleteAll();
        var path = TestFiles.MakePdf(Path.Combine(TestEnvironment.NewFolder(), "three.pdf"), 3);

        var vm = NewMainViewModel(groups);
        await vm.OpenDocumentAsync(path);
        // Opening the same path a second time must not add a second entry to OpenDocuments.
        await vm.OpenDocumentAsync(path);

        Assert.Single(vm.OpenDocuments);
        Assert.Equal(3, vm.TotalPages);
        // The keys are zero-based page indexes, while each rectangle's PageNumber is one-based.
        Assert.Equal([0, 1, 2], vm.SignatureRectangles.Keys.Order());
        Assert.Equal([1, 2, 3], vm.SignatureRectangles.Values.Select(r => r.PageNumber).Order());
        var layout = vm.OpenDocuments[0].Session.RenderService.GetPageLayout(0);
        // The generated pages measure 595 by 842 points, which is A4.
        Assert.Equal(595, layout.WidthPts, 0);
        Assert.Equal(842, layout.HeightPts, 0);

        groups.AddGroup(new LayoutGroup { Name = "Dernière", MultiPageRule = new MultiPageRule { Mode = PageSelectionMode.SinglePage, Reference = PageReference.FromEnd, SinglePage = 1 } });
        var lastPage = NewMainViewModel(groups);
        await lastPage.OpenDocumentAsync(path);
        var rect = Assert.Single(lastPage.SignatureRectangles);
        // Page 1 counted from the end is the last page: index 2, page number 3.
        Assert.Equal(2, rect.Key);
        Assert.Equal(3, rect.Value.PageNumber);

        groups.DeleteAll();
        groups.AddGroup(new LayoutGroup { Name = "Page 5", MultiPageRule = new MultiPageRule { Mode = PageSelectionMode.SinglePage, SinglePage = 5 } });
        var missingPage = NewMainViewModel(groups);
        await missingPage.OpenDocumentAsync(path);
        Assert.Equal(3, missingPage.TotalPages);
        // A rule for page 5 on a three-page document opens the file but places no rectangle.
        Assert.Empty(missingPage.SignatureRectangles);
        groups.DeleteAll();
    }
}
