/*
 * Watches the signed-in session after startup. It gates apps that need a company data folder,
 * warns when the storage folder runs low on space, polls the server for notices sent from a phone,
 * and removes local users whose deletion the server reports. The two watchers are DispatcherTimers
 * that start once and run their first check only after a full interval. Both resolve the session
 * or folder again on each tick, so they follow changes made after they started.
 */
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Threading;
using AltaRo;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace EvbeVia;

/// <summary>会社の保存先：アプリの置き場ができているか（会期の DataFolder）。</summary>
public static class CompanyFolderGate
{
    /// <summary>
    /// Null when there is no central session yet or the session carries no data folder.
    /// </summary>
    public static string? CurrentFolder() => BrilevioLoginWindow.LastCentralSession?.DataFolder;

    /// <summary>保存先が要るアプリで、まだ保存先が決まっていない時は止めます。PC診断は止めません。</summary>
    public static bool BlocksNow(string appCode) =>
        appCode != "pc-diagnostic" && string.IsNullOrWhiteSpace(CurrentFolder());
}

/// <summary>保存先の残りの空きを見張り、足りなくなったら一度だけ知らせます。</summary>
public static class DiskWatch
{
    /// <summary>
    /// Read only when the timer is created, so it must be set before Start.
    /// </summary>
    public static TimeSpan Every { get; set; } = TimeSpan.FromMinutes(10);
    static DispatcherTimer? timer;

    public static void Start(bool administrator)
    {
        if (timer is not null) return;
        // Shared by every tick through the closure. It is cleared once space recovers, so a later
        // shortage warns again.
        var told = false;
        timer = new DispatcherTimer { Interval = Every };
        timer.Tick += (_, _) =>
        {
            NwsFolders folders;
            // If the folder settings cannot be loaded, this tick is skipped and the next one tries
            // again.
            try { folders = NwsFolders.Load(BrilevioAdminTopWindow.SettingsAppName); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return; }
            // A blank main folder falls back to the folder the app started with. If both are
            // blank, nothing is checked.
            var where = string.IsNullOrWhiteSpace(folders.MainFolder) ? AuthFolderRecheck.StartedWith : folders.MainFolder;
            if (string.IsNullOrWhiteSpace(where)) return;
            // Asking to write zero bytes tests the folder's current free space against the guard's
            // rules alone.
            var result = new NwsFreeSpaceGuard().CanWrite(where, 0, folders);
            if (result.CanWrite) { told = false; return; }
            // Each failing tick is logged, but only the first in a run of failures shows a dialog.
            AppLog.Write("保存先の空き：" + result.Message);
            if (told) return;
            told = true;
            // Administrators see the guard's own message. Other users are told to contact their
            // administrator.
            FrontDialog.Show(administrator ? result.Message : "会社の保存先の空きが少なくなっています。会社の管理者にご連絡ください。",
                "保存先の空き", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        timer.Start();
    }
}

/// <summary>スマホからのお知らせを待ち受けます（POST api/v3/desktop/mobile-notices）。</summary>
public static class MobileSync
{
    public const string Path = "api/v3/desktop/mobile-notices";
    public static TimeSpan Every { get; set; } = TimeSpan.FromMinutes(2);
    static DispatcherTimer? timer;

    public static void StartPolling(Func<CentralSessionContext> session, string authFolder)
    {
        if (timer is not null) return;
        // Polls at the interval taken from Every when the timer is created.
        timer = new DispatcherTimer { Interval = Every };
        timer.Tick += async (_, _) =>
        {
            try
            {
                using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
                // The session delegate is called on each tick, so each poll sends the current
                // handle.
                using var r = await http.PostAsJsonAsync(Path, new { handle = session().SessionHandle });
                // A non-success status is treated as no notices.
                var answer = r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<Answer>() : null;
                // Each notice gets its own dialog, in the order the server sent them.
                foreach (var n in answer?.Notices ?? [])
                    FrontDialog.Show(n, "スマホからのお知らせ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
            {
                // Only the exception type is logged, and the next tick retries.
                AppLog.Write("スマホのお知らせ：聞けなかった " + e.GetType().Name);
            }
        };
        timer.Start();
    }

    sealed record Answer(List<string>? Notices);
}

/// <summary>
/// ほかの PC で消された社員の行を、手元の名簿から片付けます。消す前に控え（消した物\）を残します。
/// </summary>
public static class LocalUserArchive
{
    /// <summary>
    /// Returns how many local users were removed. Matching uses hashes only, so user names are
    /// never sent to or received from the server.
    /// </summary>
    public static int CleanUp(AuthDatabase database, IReadOnlyCollection<string> deletedEmailHashes, string signedInUserName, DateTime nowUtc)
    {
        // Lowercasing lets hashes sent in upper or mixed case match the lowercase hex computed
        // below.
        var hashes = deletedEmailHashes.Select(h => h.ToLowerInvariant()).ToHashSet();
        var removed = 0;
        foreach (var user in new UserRepository(database).GetAll())
        {
            // The signed-in user is never removed, even if that user's hash is on the list.
            if (string.Equals(user.UserName, signedInUserName, StringComparison.OrdinalIgnoreCase)) continue;
            // The hash is SHA-256 of the trimmed, lowercased user name as UTF-8, in lowercase hex,
            // so surrounding spaces and letter case do not affect a match.
            var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(user.UserName.Trim().ToLowerInvariant())));
            if (!hashes.Contains(hash)) continue;
            // The archive folder is created only when the first match is found.
            var archive = System.IO.Path.Combine(database.Folder, "消した物");
            Directory.CreateDirectory(archive);
            // The archive record is written before the delete, so a failed delete still leaves a
            // record. The file name combines the UTC time with the user id as 32 hex digits
            // without hyphens.
            File.WriteAllText(System.IO.Path.Combine(archive, nowUtc.ToString("yyyyMMddHHmmss") + "_" + user.Id.ToString("N") + ".txt"),
                user.UserName + "\n" + user.DisplayName + "\n" + nowUtc.ToString("O"));
            // A connection is opened for each removed user. File or database errors are not caught
            // and end the loop.
            using (var connection = database.Open())
            using (var delete = connection.CreateCommand())
            {
                // The id is passed as a parameter, not spliced into the SQL.
                delete.CommandText = "DELETE FROM users WHERE id = $id";
                delete.Parameters.AddWithValue("$id", user.Id);
                delete.ExecuteNonQuery();
            }
            removed++;
        }
        return removed;
    }
}
