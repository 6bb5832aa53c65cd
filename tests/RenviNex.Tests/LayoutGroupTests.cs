/*
 * Exercises the layout groups. Changes are written through LayoutGroupService and read back by a
 * fresh service instance. The tests also cover page-rule resolution, index extraction from file
 * names, grouping of opened documents by index, and how the active group survives PresetsViewModel
 * reloads. Groups persist between service instances, so each test clears them with DeleteAll
 * before it starts.
 */
using RenviNex.Models;
using RenviNex.Services;
using RenviNex.ViewModels;

namespace RenviNex.Tests;

public class LayoutGroupTests
{
    [Fact]
    public void EveryChangeIsReadBackFromTheFileByANewService()
    {
        var service = new LayoutGroupService();
        service.DeleteAll();
        var group = new LayoutGroup { Name = "Plans", IndexRule = new IndexExtractionRule { IndexFromEnd = 2, IndexLength = 2 } };
        service.AddGroup(group);
        var preset = new NamedPreset { Name = "A", Rect = new RectangleData(AnchorCorner.TopLeft, 10, 20, 120, 40) };
        service.AddPresetToGroup(group.Id, preset);
        service.AddPresetToGroup(group.Id, new NamedPreset { Name = "B" });

        // A new service instance reads only what was stored, so this proves that AddGroup and
        // AddPresetToGroup persisted the group.
        var read = Assert.Single(new LayoutGroupService().LoadGroups());
        Assert.Equal((2, 2), (read.IndexRule!.IndexFromEnd, read.IndexRule.IndexLength));
        Assert.Equal((AnchorCorner.TopLeft, 20d), (read.Presets[0].Rect.Anchor, read.Presets[0].Rect.OffsetY));

        preset.Name = "A2";
        service.UpdatePresetInGroup(group.Id, preset);
        // The id read back from storage still removes preset B, so ids survive the round trip.
        service.DeletePresetFromGroup(group.Id, read.Presets[1].Id);
        service.RenameGroup(group.Id, "Plans 2");
        Assert.Equal(("Plans 2", "A2", 1), Summary(new LayoutGroupService().LoadGroups()[0]));

        read = new LayoutGroupService().LoadGroups()[0];
        read.Presets.Add(new NamedPreset { Name = "C" });
        read.MultiPageRule = new MultiPageRule { Mode = PageSelectionMode.SinglePage, SinglePage = 2 };
        // UpdateGroup stores the whole group as given: presets A2 and C, so the count is 2, plus
        // the new page rule.
        service.UpdateGroup(read);
        var updated = new LayoutGroupService().LoadGroups()[0];
        Assert.Equal(2, updated.Presets.Count);
        Assert.True(read.MultiPageRule.ValueEquals(updated.MultiPageRule));

        service.AddGroup(new LayoutGroup { Name = "Autre" });
        service.DeleteGroup(group.Id);
        Assert.Equal("Autre", Assert.Single(new LayoutGroupService().LoadGroups()).Name);
        service.DeleteAll();
        Assert.Empty(new LayoutGroupService().LoadGroups());

        static (string, string, int) Summary(LayoutGroup g) => (g.Name, g.Presets[0].Name, g.Presets.Count);
    }

    [Fact]
    public void PageRulesResolveZeroBasedPagesAndFlagMissingOnes()
    {
        // Resolves the rule against a five-page document, giving zero-based page indexes.
        PageResolution Resolve(PageSelectionMode mode, PageReference reference = PageReference.FromStart, int single = 1, int start = 1, int end = 1)
            => new MultiPageRule { Mode = mode, Reference = reference, SinglePage = single, RangeStart = start, RangeEnd = end }.ResolvePages(5);

        Assert.Equal([0, 1, 2, 3, 4], Resolve(PageSelectionMode.AllPages).Pages);
        Assert.Equal([1], Resolve(PageSelectionMode.SinglePage, single: 2).Pages);
        Assert.Equal([4], Resolve(PageSelectionMode.SinglePage, PageReference.FromEnd, single: 1).Pages);
        Assert.Equal([1, 2, 3], Resolve(PageSelectionMode.Range, start: 2, end: 4).Pages);
        // Pages 1 to 2 counted from the end are the last two pages, indexes 3 and 4.
        Assert.Equal([3, 4], Resolve(PageSelectionMode.Range, PageReference.FromEnd, start: 1, end: 2).Pages);
        var pastTheEnd = Resolve(PageSelectionMode.Range, start: 4, end: 7);
        // Pages 4 to 7 keep the existing indexes 3 and 4 and flag the rest as out of range, while
        // pages 4 to 5 fit exactly.
        Assert.Equal([3, 4], pastTheEnd.Pages);
        Assert.True(pastTheEnd.HasOutOfRange);
        Assert.False(Resolve(PageSelectionMode.Range, start: 4, end: 5).HasOutOfRange);
        Assert.Equal("Dernière page", new MultiPageRule { Mode = PageSelectionMode.SinglePage, Reference = PageReference.FromEnd }.Describe());
    }

    [Fact]
    public void IndexIsReadFromTheEndOfTheName()
    {
        Assert.Equal("Indice extrait : B", new GroupEditViewModel { HasIndexRule = true }.PreviewResult);
        // "P25006-04-008 - B" has 17 characters. Going back 7 from the end starts at index 10, and
        // taking 3 characters gives "008".
        Assert.Equal("008", new IndexExtractionRule { IndexFromEnd = 7, IndexLength = 3 }.Extract("P25006-04-008 - B"));
        // The start would fall before the beginning of "AB", so there is no index.
        Assert.Null(new IndexExtractionRule { IndexFromEnd = 3, IndexLength = 2 }.Extract("AB"));
        // Starting at the last character, two characters would run past the end of the name, so
        // the result is null.
        Assert.Null(new IndexExtractionRule { IndexFromEnd = 1, IndexLength = 2 }.Extract("AB"));
    }

    [Fact]
    public async Task DocumentsAreGroupedByIndexAndTakeTheirPreset()
    {
        var service = new LayoutGroupService();
        service.DeleteAll();
        var presetA = new NamedPreset { Name = "A", Rect = new RectangleData(AnchorCorner.TopLeft, 30, 40, 150, 50) };
        service.AddGroup(new LayoutGroup
        {
            Name = "Indices",
            IndexRule = new IndexExtractionRule(),
            Presets = [presetA, new NamedPreset { Name = "B", Rect = new RectangleData(AnchorCorner.BottomLeft, 5, 5, 90, 30) }]
        });
        var dir = TestEnvironment.NewFolder();
        var vm = DocumentTests.NewMainViewModel(service);

        foreach (var name in new[] { "x-A.pdf", "y-B.pdf", "z-C.pdf" })
            await vm.OpenDocumentAsync(TestFiles.MakePdf(Path.Combine(dir, name), 1));

        // The documents ending in A and B find presets with those names, and C has none, so it
        // lands under "Preset manquant".
        Assert.Equal(["Indice A", "Indice B", "Preset manquant"], vm.GroupedDocuments.Select(g => g.GroupName));
        var docA = vm.GroupedDocuments[0].Documents.Single().Session.SignatureRectangles[0];
        // Document A takes preset A's anchor, offsets and size unchanged.
        Assert.Equal((AnchorCorner.TopLeft, 30d, 40d, 150d, 50d), (docA.Anchor, docA.OffsetX, docA.OffsetY, docA.Width, docA.Height));
        service.DeleteAll();
    }

    [Fact]
    public async Task ReloadKeepsTheActiveGroupByIdAndPlacementFollowsIt()
    {
        var service = new LayoutGroupService();
        service.DeleteAll();
        service.AddGroup(new LayoutGroup { Name = "Toutes" });
        var last = new LayoutGroup { Name = "Dernière", MultiPageRule = new MultiPageRule { Mode = PageSelectionMode.SinglePage, Reference = PageReference.FromEnd } };
        service.AddGroup(last);
        var vm = DocumentTests.NewMainViewModel(service);
        await vm.OpenDocumentAsync(TestFiles.MakePdf(Path.Combine(TestEnvironment.NewFolder(), "three.pdf"), 3));
        var presets = vm.PresetsViewModel;
        // Activates the second group, "Dernière", whose rule keeps only the last page.
        presets.Groups[1].SetAsActiveCommand.Execute(null);

        presets.Reload();
        // Reload rebuilds the group list, and the active group is found again as the new item in
        // the same place.
        Assert.Same(presets.Groups[1], presets.ActiveGroup);
        Assert.True(presets.ActiveGroup!.IsActive);
        // The last-page rule leaves a single rectangle on index 2.
        Assert.Equal(2, Assert.Single(vm.SignatureRectangles).Key);

        service.DeleteGroup(last.Id);
        presets.Reload();
        // Once the active group is deleted, the first group becomes active and its rule puts
        // rectangles on all three pages.
        Assert.Same(presets.Groups[0], presets.ActiveGroup);
        Assert.Equal(3, vm.SignatureRectangles.Count);

        service.AddGroup(last);
        presets.Reload();
        presets.Groups[1].SetAsActiveCommand.Execute(null);
        service.DeleteAll();
        presets.Reload();
        // With no groups left, nothing is active and the three rectangles already placed stay.
        Assert.Null(presets.ActiveGroup);
        Assert.Equal(3, vm.SignatureRectangles.Count);
    }
}
