/*
 * Keeps mail projects in a single JSON file, and each operation reloads and rewrites the whole
 * list. A project is created Active and gains members and message links from mail cases looked up
 * in a CaseStore. Its status moves through Completed, ReopenScheduled and back to Active. Status
 * changes go through Update, which loads, applies a change and saves, all under one instance lock.
 * Project, member and link ids are hashes of their input text, so the same project and email
 * always give the same member id.
 */
namespace PrineRel;

using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed record MailProject(
    string ProjectId,
    string Name,
    string Status,
    string CreatedAtUtc,
    string? CompletedAtUtc,
    string? ReopenDate,
    IReadOnlyList<ProjectMember> Members,
    IReadOnlyList<ProjectMailLink> MailLinks);

public sealed record MemberPreview(
    string ProjectId,
    string MessageId,
    string DisplayName,
    string EmailAddress,
    string Subject);

public sealed class ProjectStore
{
    /// <summary>
    /// Indented output, shared by Load and Save, so the stored file stays readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Instance lock around each load-modify-save cycle, so two calls on this store cannot
    /// interleave their rewrites of the file.
    /// </summary>
    private readonly object gate = new();
    private readonly string path;
    /// <summary>
    /// Clock source, defaulting to UtcNow, so callers can supply a fixed time.
    /// </summary>
    private readonly Func<DateTimeOffset> now;

    public ProjectStore(string path, Func<DateTimeOffset>? now = null)
    {
        this.path = path;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // Creates the parent directory up front so the first Save can write its temporary file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public IReadOnlyList<MailProject> All()
    {
        lock (this.gate)
            return this.Load();
    }

    public MailProject Create(string name)
    {
        // Null is treated as empty, then trimmed, so whitespace-only names are rejected.
        name = (name ?? "").Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("プロジェクト名称を入力してください。");

        lock (this.gate)
        {
            List<MailProject> all = this.Load();
            // Names compare case-insensitively, and only against projects not Completed; a
            // ReopenScheduled project still blocks its name. If "Alpha" is Completed, a new
            // "alpha" is accepted.
            if (all.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) &&
                x.Status != "Completed"))
                throw new InvalidOperationException("同じ名称の進行中プロジェクトがあります。");
            // The round-trip UTC timestamp serves as CreatedAtUtc and also seeds the id, so
            // projects created with the same name at different instants get different ids.
            string now = this.now().ToUniversalTime().ToString("O");
            MailProject project = new(
                Id("project", name + "\n" + now),
                name, "Active", now, null, null,
                Array.Empty<ProjectMember>(), Array.Empty<ProjectMailLink>());
            all.Add(project);
            this.Save(all);
            return project;
        }
    }

    public MemberPreview PreviewMember(string projectId, string messageId, CaseStore cases)
    {
        this.EnsureProject(projectId);
        // The message id must match exactly; SingleOrDefault throws if two cases share the same
        // MessageId.
        MailCase mail = cases.All().SingleOrDefault(x => x.MessageId == messageId) ??
            throw new KeyNotFoundException("対象メールが見つかりません。");
        // The sender must be a bare address; a form like "Name <a@b>" fails normalization, because
        // the parsed Address differs from the input.
        string email = NormalizeEmail(mail.From);
        return new(projectId, messageId, DisplayName(email), email, mail.Subject);
    }

    public MailProject AddMember(string projectId, string messageId,
        string displayName, string emailAddress, CaseStore cases)
    {
        MemberPreview preview = this.PreviewMember(projectId, messageId, cases);
        string email = NormalizeEmail(emailAddress);
        if (!string.Equals(email, preview.EmailAddress, StringComparison.Ordinal))
            throw new InvalidOperationException("本人メールアドレスが対象メールと一致しません。");
        displayName = (displayName ?? "").Trim();
        if (displayName.Length == 0)
            throw new InvalidOperationException("本人名を入力してください。");

        lock (this.gate)
        {
            List<MailProject> all = this.Load();
            int index = Find(all, projectId);
            MailProject project = all[index];
            List<ProjectMember> members = project.Members.ToList();
            // An existing member is matched by normalized email and reused as is; its stored
            // display name is not replaced by the new one.
            ProjectMember? member = members.SingleOrDefault(x => x.EmailAddress == email);
            string now = this.now().ToUniversalTime().ToString("O");
            if (member is null)
            {
                member = new(Id("member", projectId + "\n" + email),
                    projectId, displayName, email, now);
                members.Add(member);
            }
            List<ProjectMailLink> links = project.MailLinks.ToList();
            // Each message is linked at most once per project, so repeating the call for the same
            // message adds nothing.
            if (!links.Any(x => x.MessageId == messageId))
                links.Add(new ProjectMailLink(
                    Id("link", projectId + "\n" + messageId),
                    projectId, member.MemberId, messageId, preview.Subject, now));
            // The record is rebuilt with new lists and the whole project list is saved again.
            all[index] = project with { Members = members, MailLinks = links };
            this.Save(all);
            return all[index];
        }
    }

    /// <summary>
    /// Calling this again keeps the first CompletedAtUtc. It works from any status, so it also
    /// cancels a pending reopen by clearing ReopenDate.
    /// </summary>
    public MailProject Complete(string projectId) =>
        this.Update(projectId, project => project with
        {
            Status = project.Status == "Completed" ? project.Status : "Completed",
            CompletedAtUtc = project.CompletedAtUtc ??
                this.now().ToUniversalTime().ToString("O"),
            ReopenDate = null
        });

    public MailProject ScheduleReopen(string projectId, DateOnly reopenDate)
    {
        // The reopen date is checked against today's local date from the clock, and today itself
        // is allowed.
        if (reopenDate < DateOnly.FromDateTime(this.now().LocalDateTime.Date))
            throw new InvalidOperationException("復活予定日は今日以降を指定してください。");

        return this.Update(projectId, project =>
        {
            // This check runs inside Update, so it sees the status as stored. A project already
            // ReopenScheduled can be given a new date.
            if (project.Status != "Completed" &&
                project.Status != "ReopenScheduled")
                throw new InvalidOperationException("完了したプロジェクトだけ復活予定を登録できます。");
            return project with
            {
                Status = "ReopenScheduled",
                ReopenDate = reopenDate.ToString("yyyy-MM-dd")
            };
        });
    }

    public MailProject ConfirmReopen(string projectId) =>
        this.Update(projectId, project =>
        {
            // Requires a scheduled reopen with a parsable date. A date of tomorrow throws below,
            // while today or earlier succeeds.
            if (project.Status != "ReopenScheduled" ||
                !DateOnly.TryParse(project.ReopenDate, out DateOnly date))
                throw new InvalidOperationException("復活予定が登録されていません。");
            if (date > DateOnly.FromDateTime(this.now().LocalDateTime.Date))
                throw new InvalidOperationException("復活予定日前です。");
            // Clearing CompletedAtUtc means the next Complete records a fresh completion time.
            return project with
            {
                Status = "Active",
                CompletedAtUtc = null,
                ReopenDate = null
            };
        });

    /// <summary>
    /// The change delegate runs inside the lock. If it throws, Save is skipped and the file stays
    /// as it was.
    /// </summary>
    private MailProject Update(string projectId, Func<MailProject, MailProject> change)
    {
        lock (this.gate)
        {
            List<MailProject> all = this.Load();
            int index = Find(all, projectId);
            all[index] = change(all[index]);
            this.Save(all);
            return all[index];
        }
    }

    private void EnsureProject(string projectId)
    {
        // Only checks that the project exists; the lock is released before the caller continues.
        lock (this.gate)
            Find(this.Load(), projectId);
    }

    private static int Find(List<MailProject> all, string projectId)
    {
        int index = all.FindIndex(x => x.ProjectId == projectId);
        if (index < 0)
            throw new KeyNotFoundException("プロジェクトが見つかりません。");
        return index;
    }

    private List<MailProject> Load()
    {
        // A missing file, or JSON that deserializes to null, both yield an empty list.
        List<MailProject> all = File.Exists(this.path)
            ? JsonSerializer.Deserialize<List<MailProject>>(File.ReadAllText(this.path), Json) ?? []
            : [];
        // Members and links stored without a ProjectId get it filled in from their project. This
        // happens in memory and is persisted on the next Save.
        for (int i = 0; i < all.Count; i++)
        {
            MailProject project = all[i];
            List<ProjectMember> members = project.Members.Select(x =>
                string.IsNullOrWhiteSpace(x.ProjectId) ? x with { ProjectId = project.ProjectId } : x).ToList();
            List<ProjectMailLink> links = project.MailLinks.Select(x =>
                string.IsNullOrWhiteSpace(x.ProjectId) ? x with { ProjectId = project.ProjectId } : x).ToList();
            all[i] = project with { Members = members, MailLinks = links };
        }
        return all;
    }

    private void Save(List<MailProject> all)
    {
        // Writes a temporary file and then moves it over the target with overwrite, so the file is
        // replaced as a whole.
        string tmp = this.path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, Json), new UTF8Encoding(false));
        File.Move(tmp, this.path, true);
    }

    private static string NormalizeEmail(string value)
    {
        // The whole address, including the local part, is lowercased before parsing.
        value = (value ?? "").Trim().ToLowerInvariant();
        try
        {
            MailAddress address = new(value);
            if (!string.Equals(address.Address, value, StringComparison.OrdinalIgnoreCase))
                throw new FormatException();
            return value;
        }
        catch
        {
            throw new InvalidOperationException("本人メールアドレスを正しく入力してください。");
        }
    }

    private static string DisplayName(string email) => email.Split('@')[0];

    /// <summary>
    /// Keeps the first 16 lowercase hex characters (64 bits) of the SHA-256 hash, giving ids like
    /// "member-" plus 16 hex digits.
    /// </summary>
    private static string Id(string prefix, string value) =>
        prefix + "-" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..16];
}
