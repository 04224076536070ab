/*
 * Checks PartnerMaster loading and saving in a temporary folder. It covers adding and finding
 * partners by name or by code in any letter case. A save made after someone else saved reports a
 * conflict for a field both people changed, while fields changed by only one side merge. Codes
 * that differ only in case are reported by Check.
 */
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class PartnerMasterTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-partner-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void PartnerIsAddedFoundAndSaved()
    {
        // PartnerMaster.台帳の場所 gives the folder under root that is used for both Load and Save.
        var folder = PartnerMaster.台帳の場所(root);
        var master = PartnerMaster.Load(folder);
        var added = master.Add("山田建設", true, false);
        Assert.Empty(master.Check());
        Assert.True(master.Save(folder, null).Saved);

        var again = PartnerMaster.Load(folder);
        Assert.Equal("山田建設", again.Find(added.Code)?.Name);
        // Looking up by name and by the lower-cased code returns the same instance, so code lookup
        // ignores letter case.
        Assert.Same(again.Find("山田建設"), again.Find(added.Code.ToLowerInvariant()));
        // Add's first flag places the partner among Customers.
        Assert.Single(again.Customers);
        var board = new BoardData { Projects = { new ProjectData { Name = "現場A", PartnerCode = added.Code } } };
        Assert.Single(again.ProjectsOf(board, again.Find(added.Code)!));
    }

    [Fact]
    public void SameFieldChangedByTwoPeopleIsAskedAndOtherFieldsMerge()
    {
        var first = PartnerMaster.Load(root);
        var code = first.Add("山田建設", true, false).Code;
        first.Save(root, null);
        var mine = PartnerMaster.Load(root);
        var theirs = PartnerMaster.Load(root);
        theirs.Find(code)!.Phone = "03-1111";
        theirs.Find(code)!.Note = "先方";
        Assert.True(theirs.Save(root, null).Saved);
        mine.Find(code)!.Phone = "03-2222";
        mine.Find(code)!.Address = "東京";

        // Both people changed Phone, so the save stops and reports that one field with both
        // values.
        var outcome = mine.Save(root, null);
        Assert.False(outcome.Saved);
        var conflict = Assert.Single(outcome.Conflicts);
        Assert.Equal(("03-2222", "03-1111"), (conflict.Mine, conflict.Theirs));

        // A resolver that answers true keeps mine. Their Note and my Address are both merged into
        // the saved partner.
        Assert.True(mine.Save(root, c => true).Saved);
        var saved = PartnerMaster.Load(root).Find(code)!;
        Assert.Equal(("03-2222", "東京", "先方"), (saved.Phone, saved.Address, saved.Note));
    }

    [Fact]
    public void DuplicateCodesAreReportedBeforeSaving()
    {
        var master = PartnerMaster.Load(root);
        var a = master.Add("A社", true, false);
        // The second code differs from the first only in case, which Check counts as one
        // duplicate.
        master.Add("B社", false, true).Code = a.Code.ToLowerInvariant();
        Assert.Single(master.Check());
    }
}
