using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AltaRo;

namespace ProgressBoard;

/// <summary>
/// Works out who the user is: the startup variable, a remembered name, or someone picked from
/// people named in the data.
/// </summary>
public static class WhoAmI
{
    /// <summary>起動時の環境変数 / The startup environment variable.</summary>
    public const string EnvironmentVariable = "NWS_AI_USER";
    /// <summary>自分で入力した名前の保存名 / File where the user's remembered "私は誰" lives.</summary>
    public const string FileName = "私は誰.txt";
    /// <summary>アプリ名 / App name.</summary>
    public const string AppName = "プロジェクト管理";
    /// <summary>名前の上限（10文字）/ Name cap (10 characters).</summary>
    public const int NameMaxLength = 10;
    /// <summary>自分で入力した名前をしまうファイル（AppDataの、アプリのフォルダの中）/ The remembered-name file.</summary>
    public static string RememberedPath =>
        RememberedPathUnder(NwsPaths.UserDataFolder(AppName));
    /// <summary>
    /// Split out from RememberedPath so the file location can be given directly rather than always
    /// under the app's data folder.
    /// </summary>
    public static string RememberedPathUnder(string userDataFolder) => Path.Combine(userDataFolder, FileName);

    /// <summary>環境変数から取った人（なければ空） / The person from the environment, if any.</summary>
    public static string? EnvironmentUser() =>
        Normalize(Environment.GetEnvironmentVariable(EnvironmentVariable));

    /// <summary>
    /// 工程からだけ集める、ここに書いてよい名前たち。
    /// 担当・依頼・作業者・作成者
    /// / The people we may offer, collected from the work itself only — who it's
    /// assigned or requested with, worked with, and who made a schedule.
    /// </summary>
    public static IReadOnlyList<string> Collect(string dataPath)
        => Collect(File.Exists(dataPath) ? new ProgressDataService().Load(dataPath) : new BoardData());

    /// <summary>
    /// Names go through the same normalizing and person check, so blanks, duplicates and names with
    /// marks never reach the list.
    /// </summary>
    public static IReadOnlyList<string> Collect(BoardData data)
    {
        // Ordinal set: names that differ only in width or case stay separate entries here; only
        // the final sort is culture-aware.
        var people = new HashSet<string>(StringComparer.Ordinal);
        // A null board, project list, task list or work-plan list counts as empty instead of
        // failing.
        foreach (var project in data?.Projects ?? new List<ProjectData>())
        {
            Add(people, project.Creator);
            foreach (var task in project.Tasks ?? new List<TaskData>())
            {
                Add(people, task.Assignee);
                Add(people, task.RequestedBy);
                foreach (var member in task.WorkPlans ?? new List<WorkPlan>())
                    Add(people, member.Member);
            }
        }
        // The configured owner is always offered, even when no schedule mentions them.
        Add(people, NwsNames.Current(AppName).Owner);
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
        // Sorted by Japanese culture rules so the list follows the order a Japanese reader
        // expects.
        return people.OrderBy(x => x, StringComparer.Create(culture, false)).ToList();
    }

    /// <summary>ファイルから覚えた名前を読む（なければ、読めなければ空） / Read the remembered name, if any.</summary>
    public static string? LoadRemembered() => LoadRemembered(RememberedPath);
    public static string? LoadRemembered(string path)
    {
        // A missing or unreadable file means no remembered name; only IO and access errors are
        // caught.
        try { return File.Exists(path) ? Normalize(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>覚えられる名前か / Could this be remembered?</summary>
    public static bool CanChoose(string? name) => Normalize(name) is not null;

    public static string Choose(string name) => Choose(name, RememberedPath);

    /// <summary>選んだ名前を覚える（正規化してから保存）— 保存できないときは例外 / Remember the chosen name (normalized, saved).</summary>
    public static string Choose(string name, string rememberedPath)
    {
        // A name that normalizes to empty is refused before anything is written.
        var person = Normalize(name) ?? throw new ArgumentException("名前を入れてください。", nameof(name));
        var dir = Path.GetDirectoryName(rememberedPath);
        // A bare file name has no directory part, so there is nothing to create.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Saving happens before the signed-in user changes; if writing throws, the user stays as
        // before.
        File.WriteAllText(rememberedPath, person);
        // 選んだ人を、サインインしている人として使う
        // The chosen person becomes the signed-in user.
        VisibilityLogic.SignedInUser = person;
        return person;
    }

    /// <summary>人の名前らしく見えるか（工程から集める候補の安全網）/ Does this look like a person's name (the safety net for candidates).</summary>
    public static bool LooksLikePerson(string? name)
    {
        var n = Normalize(name);
        // Names longer than ten characters after normalizing are rejected.
        if (n is null || n.Length > NameMaxLength) return false;
        // 人の名前に、区切りや印や矢印は入らない。旧データの「高橋（依頼）」も、ここで落ちる
        // A person's name contains no separators, marks or arrows. Old responsibilities like
        // "高橋（依頼）" fail here, and the log "作成 → 完了" falls with them.
        return !n.Any(c => c is '(' or '（' or '、' or '，' or '★' or '→');
    }

    /// <summary>
    /// Turns an empty result into null, so callers only have to check for null.
    /// </summary>
    private static string? Normalize(string? value) =>
        NwsNames.Current(AppName).Normalize(value) is { Length: > 0 } n ? n : null;

    private static void Add(ISet<string> people, string? value)
    {
        var n = Normalize(value);
        // The person check runs on every name from the data as well as on chosen ones.
        if (n is not null && LooksLikePerson(n)) people.Add(n);
    }

}
