using System.Text;
using ProgressBoard.Application.Migration;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class LegacyMigrationInventoryTests
{
    static byte[] U(string s) => Encoding.UTF8.GetBytes(s);
    const string Settings = """{"進捗項目":[{"ID":"s1","名前":"設計"}]}""";

    [Fact]
    public void ASampleDataJsonIsInventoriedCompletelyWithAnOrderIndependentManifest()
    {
        var board = """{"版":3,"これより古いアプリは使えない":1,"プロジェクト":[{"プロジェクトID":"p1","名前":"A","残件":[{"ID":"t1","件名":"x","謎":1}]}]}""";
        var reordered = """{"プロジェクト":[{"残件":[{"謎":1,"件名":"x","ID":"t1"}],"名前":"A","プロジェクトID":"p1"}],"これより古いアプリは使えない":1,"版":3}""";
        var inv = new LegacySourceTokenInventory();

        var ready = Assert.IsType<LegacySourceTokenInventoryReady>(inv.Create(U(board), U(Settings)));
        Assert.True(ready.IsCompleteInventory);
        Assert.Equal(1, ready.UnknownTokenCount);
        Assert.Contains(ready.Entries, e => e.RootKind == LegacySourceRootKind.BoardData && e.Pointer == "/プロジェクト/0/残件/0/ID" && e.Classification == LegacyTokenClassification.Registered);
        Assert.Equal(ready.ManifestHash, Assert.IsType<LegacySourceTokenInventoryReady>(inv.Create(U(reordered), U(Settings))).ManifestHash);
    }

    [Fact]
    public void DuplicateNamesAndMissingAuthorityRootsAreRefused()
    {
        var inv = new LegacySourceTokenInventory();
        Assert.Equal("MIGRATION_INVENTORY_INVALID_JSON", Assert.IsType<LegacySourceTokenInventoryRejected>(inv.Create(U("""{"版":1,"版":2}"""), U(Settings))).Code);
        Assert.False(Assert.IsType<LegacySourceTokenInventoryReady>(inv.Create(U("""{"版":1,"プロジェクト":[]}"""), U(Settings))).IsCompleteInventory);
    }
}
