/*
 * Checks the start menu logic: ItemsFor offers administrators five items in a fixed order and
 * other users only project management and exit. ChoiceFor maps just those two items to a choice,
 * and Users gives None. UserCount reads the user store kept under a folder.
 */
using LandeRia;
using LandeRia.Storage;
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Start;

/// <summary>The administrator's first screen: what it offers, and which choice opens the board.</summary>
public sealed class MenuTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010s-menu-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void OnlyAdministratorsSeeTheAdminItems_AndOnlyProjectManagementOpensTheBoard()
    {
        Assert.Equal([IxvoFenMenuItem.ProjectManagement, IxvoFenMenuItem.ProjectMaster, IxvoFenMenuItem.Users,
            IxvoFenMenuItem.CommonAdmin, IxvoFenMenuItem.Exit], IxvoFenMenuLogic.ItemsFor(isAdmin: true));
        Assert.Equal([IxvoFenMenuItem.ProjectManagement, IxvoFenMenuItem.Exit], IxvoFenMenuLogic.ItemsFor(isAdmin: false));
        Assert.Equal(IxvoFenMenuChoice.ProjectManagement, IxvoFenMenuLogic.ChoiceFor(IxvoFenMenuItem.ProjectManagement));
        Assert.Equal(IxvoFenMenuChoice.Exit, IxvoFenMenuLogic.ChoiceFor(IxvoFenMenuItem.Exit));
        Assert.Equal(IxvoFenMenuChoice.None, IxvoFenMenuLogic.ChoiceFor(IxvoFenMenuItem.Users));

        // An empty folder counts zero users; creating one through UserRepository over an
        // AuthDatabase at the same root and file name raises the count to 1.
        Assert.Equal(0, IxvoFenMenuLogic.UserCount(root));
        new UserRepository(new AuthDatabase(root, "landeria.db")).Create("carol@example.test", "Carol", UserRole.Admin, "Correct-Horse-9", DateTime.UtcNow);
        Assert.Equal(1, IxvoFenMenuLogic.UserCount(root));
    }
}
