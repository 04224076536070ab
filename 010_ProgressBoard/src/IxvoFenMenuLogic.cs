/*
 * Picks the S1 menu entries for a user and maps an entry to a choice. It also counts registered
 * users by opening the auth database in the given data folder.
 */
namespace ProgressBoard;

/// <summary>
/// 共通メニュー（S1）に何を出すかを決める。管理者だけが
/// プロジェクトの管理・社内ユーザ・共通管理を見る
/// </summary>
public static class IxvoFenMenuLogic
{
    public static IReadOnlyList<IxvoFenMenuItem> ItemsFor(bool isAdmin)
        => isAdmin
            ? [IxvoFenMenuItem.ProjectManagement, IxvoFenMenuItem.ProjectMaster, IxvoFenMenuItem.Users, IxvoFenMenuItem.CommonAdmin, IxvoFenMenuItem.Exit]
            : [IxvoFenMenuItem.ProjectManagement, IxvoFenMenuItem.Exit];

    /// <summary>
    /// Only ProjectManagement and Exit map to a choice. Every other entry, including the admin-only
    /// ones, yields None.
    /// </summary>
    public static IxvoFenMenuChoice ChoiceFor(IxvoFenMenuItem item) => item switch
    {
        IxvoFenMenuItem.ProjectManagement => IxvoFenMenuChoice.ProjectManagement,
        IxvoFenMenuItem.Exit => IxvoFenMenuChoice.Exit,
        _ => IxvoFenMenuChoice.None,
    };

    /// <summary>
    /// 登録されているユーザの数
    /// </summary>
    public static int UserCount(string dataFolder)
    {
        var db = new LandeRia.Storage.AuthDatabase(dataFolder, "landeria.db");
        db.Initialize();
        return new LandeRia.Storage.UserRepository(db).GetAll().Count;
    }
}
