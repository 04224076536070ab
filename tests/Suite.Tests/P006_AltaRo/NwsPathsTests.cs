/*
 * Checks how NwsPaths picks the data root and the app folders. The common login's session root
 * wins, then the NWS_AI_DATA variable, then a root chosen on this PC and stored in a file under
 * the local folder. App folders join the root with a code prefix and the app name.
 */
using AltaRo;

namespace Suite.Tests.P006_AltaRo;

[Collection(AltaRoRoot.Name)]
public class NwsPathsTests
{
    [Fact]
    public void DataRootAndAuthFolder_ComeFromTheEnvironment_ThenTheSignedInCompanyFolder()
    {
        using var root = new AltaRoRoot();
        var company = Path.Combine(root.Root, "company");

        Assert.Equal(company, NwsPaths.ChosenRoot);
        // Decide returns both the app folder and where its root came from.
        Assert.Equal((Path.Combine(company, "A03_プロジェクト管理"), NwsPaths.Source.EnvironmentVariable), NwsPaths.Decide("プロジェクト管理"));
        Assert.Equal(Path.Combine(company, "A01_共通ログイン"), NwsPaths.AuthFolder);
        Assert.Equal(Path.Combine(company, "A09_AIメール", "x.json"), NwsPaths.SharedFile("AIメール", "x.json"));
        // SharedFile creates the app folder even though no file was written.
        Assert.True(Directory.Exists(Path.Combine(company, "A09_AIメール")));

        // The common login's company folder wins over the environment.
        var session = Path.Combine(root.Root, "session");
        // Setting SessionRoot moves both CurrentRoot and AuthFolder onto it.
        NwsPaths.SessionRoot = session;
        Assert.Equal(session, NwsPaths.CurrentRoot());
        Assert.Equal(Path.Combine(session, "A01_共通ログイン"), NwsPaths.AuthFolder);
    }

    [Fact]
    public void WithoutTheEnvironment_TheRootChosenOnThisPcIsUsed_AndAMissingChoiceIsNull()
    {
        using var root = new AltaRoRoot();
        Environment.SetEnvironmentVariable("NWS_AI_DATA", null);
        Assert.Null(NwsPaths.ChosenRoot);

        var chosen = Path.Combine(root.Root, "nas");
        Directory.CreateDirectory(Path.Combine(root.Root, "local", "IXVOFEN"));
        // The chosen-root file holds one path, and the trailing newline is trimmed on read.
        File.WriteAllText(Path.Combine(root.Root, "local", "IXVOFEN", NwsPaths.ChosenRootFile), chosen + "\n");
        Assert.Equal(chosen, NwsPaths.ChosenRoot);
        // A null from CheckRootWritable means no problem was found for this path.
        Assert.Null(NwsPaths.CheckRootWritable(chosen));
    }

    [Fact]
    public void AnAppsOldUserLedger_IsCopiedToTheCommonLoginFolderOnce_WithoutOverwriting()
    {
        using var root = new AltaRoRoot();
        File.WriteAllText(NwsPaths.SharedFile("プロジェクト管理", "landeria.db"), "old");
        // The old landeria.db is copied from the app folder into the common login folder.
        NwsPaths.CopyAuthOnce("プロジェクト管理");
        var copied = Path.Combine(NwsPaths.AuthFolder, "landeria.db");
        Assert.Equal("old", File.ReadAllText(copied));

        File.WriteAllText(copied, "current");
        // A copy already exists there, so the second call leaves the newer content alone.
        NwsPaths.CopyAuthOnce("プロジェクト管理");
        Assert.Equal("current", File.ReadAllText(copied));
    }
}
