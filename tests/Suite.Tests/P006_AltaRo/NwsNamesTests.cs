/*
 * Checks loading, saving and use of the assistant and owner display names. A missing file is
 * written with the defaults on the first Load, and a broken one falls back to the defaults.
 */
using AltaRo;

namespace Suite.Tests.P006_AltaRo;

[Collection(AltaRoRoot.Name)]
public class NwsNamesTests
{
    [Fact]
    public void Names_AreLoadedSavedAndReplaceThePlaceholders()
    {
        using var root = new AltaRoRoot();
        var first = NwsNames.Load("プロジェクト管理");
        Assert.Equal(NwsNames.DefaultPrimary, first.Primary);
        Assert.True(File.Exists(NwsPaths.SharedFile("プロジェクト管理", NwsNames.FileName)));

        // The surrounding spaces are trimmed, and the unknown tone comes back as Polite.
        first.Primary = "  ハナ ";
        first.Owner = "社長";
        first.PrimaryProfile.Tone = "ぞんざい";
        first.Save("プロジェクト管理");

        var names = NwsNames.Current("プロジェクト管理");
        Assert.Equal("ハナ", names.Primary);
        Assert.Equal(NwsTone.Polite, names.PrimaryProfile.Tone);
        // Apply replaces the {AI主} and {決める人} placeholders with the saved names.
        Assert.Equal("ハナから社長へ", names.Apply("{AI主}から{決める人}へ"));
        // Normalize maps キング to the current primary name.
        Assert.Equal("ハナ", names.Normalize("キング"));
        Assert.True(NwsNames.IsAiName("ハナ", "プロジェクト管理"));
        Assert.False(NwsNames.IsAiName("社長", "プロジェクト管理"));
    }

    [Fact]
    public void ABrokenFile_GivesTheDefaults_AndCheckFindsDuplicatesAndLongNames()
    {
        using var root = new AltaRoRoot();
        // JSON that cannot be parsed does not throw; Load returns the defaults.
        File.WriteAllText(NwsPaths.SharedFile("共通", NwsNames.FileName), "{ broken");
        var names = NwsNames.Load("共通");
        Assert.Equal(NwsNames.DefaultOwner, names.Owner);

        names.Primary = "同じ";
        names.Secondary = "同じ";
        // An owner one character over MaxLength triggers the too-long message, and identical
        // primary and secondary names trigger the duplicate one.
        names.Owner = new string('長', NwsNames.MaxLength + 1);
        var problems = names.Check();
        Assert.Contains(problems, p => p.Contains("同じ名前"));
        Assert.Contains(problems, p => p.Contains("長すぎます"));
    }
}
