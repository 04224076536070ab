/*
 * When the app opens, copies the shared data into the backup folder if the admin's schedule says a
 * backup is due, then reports the result. Due looks back from today to find the latest scheduled
 * slot. Sources decides whether the project documents folder needs its own copy. The last-taken
 * time is saved only when every copy succeeds, so a partly failed backup is still due at the next
 * opening. IO, access and JSON errors are swallowed so the app still opens.
 */
using System.IO;
using System.Text.Json;
using AltaRo;

namespace ProgressBoard;

/// <summary>
/// 自動バックアップ。管理者が決めた予定（バックアップの予定.json）の時刻を過ぎていれば、開いたときに
/// まず写して（バックアップ）から画面を見せる。結果はサーバーへ知らせる（BackupRunReporter）。
/// </summary>
public static class BackupSettingsSync
{
    /// <summary>写すのは管理者のパソコンだけ（予定を決めるのも管理者）。</summary>
    public static bool RunsOn(bool isAdmin) => isAdmin;

    public static void 開いたときに写してから見る(string appName, string? sessionHandle, string? serverUrl)
    {
        try
        {
            var plan = BrilevioBackupSchedule.Load(appName);
            var now = DateTime.Now;
            if (!Due(plan, now)) return;
            var folders = NwsFolders.Load(appName);
            var results = new List<BrilevioBackup.Result>();
            foreach (var (source, name) in Sources(NwsPaths.SharedDataFolder(appName)))
            {
                // A source that is missing, or that overlaps the backup folder, is not copied.
                if (BrilevioBackup.CheckBefore(source, folders.BackupFolder).Count > 0) continue;
                results.Add(BrilevioBackup.Run(source, Path.Combine(folders.BackupFolder, name)));
            }
            // Nothing was copied, so the schedule is left unchanged and nothing is reported.
            if (results.Count == 0) return;
            if (results.All(r => r.Success)) { plan.取りました(now); plan.Save(appName); }
            // Without a session or a server there is nobody to tell.
            if (!string.IsNullOrWhiteSpace(sessionHandle) && !string.IsNullOrWhiteSpace(serverUrl))
                BackupRunReporter.Report(appName, now.ToUniversalTime(), string.Join("\n", results.Select(r => r.Message)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// 写す物：プロジェクト管理のデータのフォルダー（data.json と、その横の台帳）と、プロジェクトの資料フォルダー
    /// （資料フォルダーの下。データのフォルダーの中にあれば一つ目に含まれる）。それぞれバックアップ先の名前の下へ写す。
    /// </summary>
    private static IReadOnlyList<(string Source, string Name)> Sources(string dataFolder)
    {
        var projects = ProjectFolder.RootFor(dataFolder);
        // A trailing separator is added before the prefix test, so C:\Data2 is not taken to be
        // inside C:\Data. The test ignores case.
        var inside = Path.GetFullPath(projects).StartsWith(Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        return inside ? [(dataFolder, "プロジェクト管理のデータ")] : [(dataFolder, "プロジェクト管理のデータ"), (projects, "プロジェクトの資料")];
    }

    /// <summary>予定の時刻（毎日、または選んだ曜日）のうち最近のものを過ぎ、その後まだ取っていないか。</summary>
    public static bool Due(BrilevioBackupSchedule plan, DateTime now)
    {
        if (plan.どうする == BrilevioBackupSchedule.やり方.なし) return false;
        // Checks today and the six days before it, newest first. Example: a daily plan at 18:00,
        // and now is Tuesday 09:00. Tuesday's slot is still ahead, so Monday 18:00 is the slot,
        // and a backup is due unless the last one was taken at or after it.
        for (var day = now.Date; day > now.Date.AddDays(-7); day = day.AddDays(-1))
        {
            var slot = day.AddHours(plan.時).AddMinutes(plan.分);
            if (slot > now) continue;
            if (plan.どうする == BrilevioBackupSchedule.やり方.週ごと && !plan.曜日.Contains(day.DayOfWeek)) continue;
            return !DateTime.TryParseExact(plan.最後に取った日, "yyyy-MM-dd HH:mm", null, System.Globalization.DateTimeStyles.None, out var last) || last < slot;
        }
        // No slot in the past week matched, as happens with a weekly plan that has no days chosen.
        return false;
    }
}
