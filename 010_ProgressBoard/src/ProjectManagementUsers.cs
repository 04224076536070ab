/*
 * Keeps the list of users allowed into project management in a JSON ledger in a shared folder.
 * Load returns an empty ledger when the file is missing, and Save writes through
 * NonDestructiveFile with a check that re-reads the temporary file. SaveChosen and
 * RegisterFromCommonLogin treat negative CommonUserIds as placeholders. WithCompanyPeople builds
 * placeholder rows from the company list, SaveChosen stores the chosen ones, and a later login
 * replaces the matching placeholder with the real id. The writing methods reload the file before
 * changing it, so they work on the stored data rather than on this instance.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AltaRo;

namespace ProgressBoard;

public sealed class ProjectManagementUsers
{
    public const string FileName = "プロジェクト管理利用者.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public List<ProjectManagementUser> Users { get; init; } = new();

    public static string DefaultPath() => NwsPaths.SharedFile("プロジェクト管理", FileName);

    public static ProjectManagementUsers Load(string? path = null)
    {
        path ??= DefaultPath();
        // A missing file gives an empty ledger; malformed JSON throws from here and is not caught.
        if (!File.Exists(path)) return new ProjectManagementUsers();
        return JsonSerializer.Deserialize<ProjectManagementUsers>(File.ReadAllText(path), Json) ?? new ProjectManagementUsers();
    }

    /// <summary>
    /// Disabled entries do not grant access.
    /// </summary>
    public bool Contains(int commonUserId)
        => Users.Any(x => x.CommonUserId == commonUserId && x.IsEnabled);

    /// <summary>
    /// Id 0 is excluded, and the result is sorted by display name using the current culture.
    /// </summary>
    public IReadOnlyList<ProjectManagementUser> EnabledUsers()
        => Users.Where(x => x.IsEnabled && x.CommonUserId != 0)
            .OrderBy(x => x.DisplayName, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// Selected ids become members only if they belong to enabled users. Existing members whose id
    /// is not an enabled user are kept, while enabled users left unselected are dropped. Example:
    /// selected {3}, enabled {3, 5}, existing {5, 7} gives members 3 and 7.
    /// </summary>
    public List<ProjectMember> SelectMembers(IEnumerable<int> commonUserIds, IEnumerable<ProjectMember>? existing = null)
    {
        var selected = commonUserIds.ToHashSet();
        var members = EnabledUsers().Where(x => selected.Contains(x.CommonUserId)).Select(x => new ProjectMember
        {
            CommonUserId = x.CommonUserId,
            DisplayName = CleanName(x.DisplayName) is { Length: > 0 } n ? n : x.UserName,
        }).ToList();
        var enabledIds = EnabledUsers().Select(x => x.CommonUserId).ToHashSet();
        members.AddRange((existing ?? Array.Empty<ProjectMember>()).Where(x => x.CommonUserId != 0 && !enabledIds.Contains(x.CommonUserId)));
        // Keeps the first entry for each id, so a freshly selected member wins over an existing
        // one.
        return members.GroupBy(x => x.CommonUserId).Select(x => x.First()).ToList();
    }

    /// <summary>
    /// Administrators pass without the file being read.
    /// </summary>
    public static bool CanEnter(int commonUserId, bool isUserAdministrator, string? path = null)
        => isUserAdministrator || Load(path).Contains(commonUserId);

    public static string CleanName(string? name)
    {
        var value = (name ?? "").Trim();
        // A blank name or the fixed unset-name marker gives "", so callers fall back to UserName.
        return value.Length == 0 || value == "名前未設定" ? "" : value;
    }

    public static bool RegisterFromCommonLogin(int commonUserId, string userName, string displayName, string commonRole, string? path = null)
        => RegisterFromCommonLogin(commonUserId, userName, displayName, commonRole, out _, path);

    public static bool RegisterFromCommonLogin(
        int commonUserId, string userName, string displayName, string commonRole,
        out int? replacedPlaceholder, string? path = null)
    {
        replacedPlaceholder = null;
        // Zero and negative ids are refused, since negative ids are reserved for placeholders.
        if (commonUserId <= 0) return false;
        try
        {
            var data = Load(path);
            if (data.Users.Any(x => x.CommonUserId == commonUserId)) return false;
            // A placeholder matches on a negative id plus a trimmed, case-insensitive UserName
            // match.
            int placeholder = data.Users.FindIndex(x =>
                x.CommonUserId < 0
                && string.Equals(x.UserName.Trim(), (userName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (placeholder >= 0)
            {
                var old = data.Users[placeholder];
                // UserName, CentralUserId and IsEnabled come from the placeholder. The role is
                // replaced unless the new one is null, and the display name is replaced unless the
                // new one is blank.
                data.Users[placeholder] = new ProjectManagementUser
                {
                    CommonUserId = commonUserId,
                    UserName = old.UserName,
                    CentralUserId = old.CentralUserId,
                    CommonRole = commonRole ?? old.CommonRole,
                    IsEnabled = old.IsEnabled,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? old.DisplayName : displayName.Trim(),
                };
                data.Save(path);
                // Reports the replaced negative id so the caller can remap references to it.
                replacedPlaceholder = old.CommonUserId;
                return true;
            }
            data.Users.Add(new ProjectManagementUser
            {
                CommonUserId = commonUserId,
                UserName = userName ?? "",
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? userName ?? "" : displayName.Trim(),
                CommonRole = commonRole ?? "",
                IsEnabled = true,
            });
            data.Save(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // I/O and JSON failures report false, the same as when nothing was added.
            return false;
        }
    }

    /// <summary>
    /// Returns a new ledger and leaves this one unchanged. A person is skipped when there is no
    /// email, when the email already matches a UserName here, or when the person's placeholder id
    /// was already added.
    /// </summary>
    public ProjectManagementUsers WithCompanyPeople(CompanyPeople people)
    {
        var result = new ProjectManagementUsers();
        result.Users.AddRange(Users);
        foreach (var person in people.Active)
        {
            if (person.Email.Length == 0) continue;
            if (Users.Any(x => string.Equals(x.UserName.Trim(), person.Email, StringComparison.OrdinalIgnoreCase))) continue;
            int id = CompanyPeople.PlaceholderId(person.UserId);
            if (result.Users.Any(x => x.CommonUserId == id)) continue;
            result.Users.Add(new ProjectManagementUser
            {
                CommonUserId = id,
                UserName = person.Email,
                DisplayName = person.Name,
                CentralUserId = person.UserId.ToString("D"),
                CommonRole = "社員の一覧",
                IsEnabled = true,
            });
        }
        return result;
    }

    public int SaveChosen(IEnumerable<int> chosenIds, string? path = null)
    {
        try
        {
            // Only negative-id rows held in this instance are candidates, e.g. those built by
            // WithCompanyPeople.
            var chosen = Users.Where(x => x.CommonUserId < 0 && chosenIds.Contains(x.CommonUserId)).ToList();
            if (chosen.Count == 0) return 0;
            var data = Load(path);
            // Rows already stored, by id or by trimmed case-insensitive UserName, are skipped.
            var added = chosen.Where(x => !data.Users.Any(y =>
                y.CommonUserId == x.CommonUserId
                || string.Equals(y.UserName.Trim(), x.UserName.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
            if (added.Count == 0) return 0;
            data.Users.AddRange(added);
            data.Save(path);
            return added.Count;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return 0;
        }
    }

    public void Replace(IEnumerable<ProjectManagementUser> users)
    {
        // Duplicate ids keep the last occurrence; the list is only changed in memory and is not
        // saved here.
        Users.Clear();
        Users.AddRange(users.GroupBy(x => x.CommonUserId)
            .Select(x => x.Last())
            .OrderBy(x => x.DisplayName, StringComparer.CurrentCulture));
    }

    public string Save(string? path = null)
    {
        path ??= DefaultPath();
        string json = JsonSerializer.Serialize(this, Json) + Environment.NewLine;
        return NonDestructiveFile.WriteText(path, json, "プロジェクト管理利用者更新前", temp =>
        {
            // Null JSON in the temporary file throws InvalidDataException from inside the write.
            if (JsonSerializer.Deserialize<ProjectManagementUsers>(File.ReadAllText(temp), Json) is null)
                throw new InvalidDataException("プロジェクト管理利用者台帳を確認できませんでした。");
        });
    }
}

public sealed class ProjectManagementUser
{
    public int CommonUserId { get; init; }
    public string UserName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string CommonRole { get; init; } = "";
    public bool IsEnabled { get; init; } = true;
    public string CentralUserId { get; init; } = "";
}
