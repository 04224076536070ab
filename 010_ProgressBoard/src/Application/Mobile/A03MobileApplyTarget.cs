/*
 * Applies one pending change from the phone to the board data: schedule changes go to
 * ApplySchedule, and chat changes are checked here and then posted. A chat change carries a thread
 * id of the form "projectId:suffix", as ThreadIdOf builds it. Apply splits that id, finds the
 * project (and, via FindTask, the task), and checks the sender against the staff list and the
 * thread's people. It then places attachments, posts the message and saves the project.
 * Attachments placed during the call are removed again if posting or saving fails, and every
 * outcome is returned as Applied, Rejected, Conflict or Retry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ProgressBoard.Application.Chat;
using ProgressBoard.Views.Hierarchy;

namespace ProgressBoard.Application.Mobile;

/// <summary>
/// プロジェクト管理本体のデータに、スマホからの変更を反映する先。
/// スマホからはチャットへの書き込みと予定の反映だけを受けます。
/// チャットの口は、板全体（whole）／プロジェクト全体（project）／項目ごと（項目の ID）です。
/// </summary>
public sealed partial class A03MobileApplyTarget : IMobileApplyTarget
{
    /// <summary>板全体のチャットの口。</summary>
    public const string WholeSuffix = "whole";

    /// <summary>個別の方式のときの、プロジェクト全体のチャットの口。</summary>
    public const string ProjectSuffix = "project";

    /// <summary>
    /// These are set once by the constructor; each Apply passes _dataPath to a new
    /// ProgressDataService for both load and save, and _steps to the hierarchy reads.
    /// </summary>
    string _dataPath; CompanyPeople _people; ProgressStepSettings _steps;

    public A03MobileApplyTarget(string dataPath, CompanyPeople people, ProgressStepSettings steps)
    { _dataPath = dataPath; _people = people; _steps = steps; }

    /// <summary>写真・PDF の持ち主。未設定なら添付は運びません。</summary>
    public Guid TenantId { get; init; }

    /// <summary>添付の置き場の根。渡されないなら添付は運びません。</summary>
    public string? AttachmentStore { get; init; }

    /// <summary>チャットの口を一つの文字列にする。</summary>
    public static string ThreadIdOf(ProjectData project, ProjectTaskRef task)
    {
        // チャットの方式が切り替わっていれば、板の目印の形もそれに合わせる。
        if (ProjectHierarchyCompatibility.IsWholeChat(project)) return $"{project.ProjectId:N}:{WholeSuffix}";
        // In individual mode this gives "{project N}:project" for a null task, or "{project
        // N}:{task id N}" for a task. N format has no hyphens or colons, so there is exactly one
        // colon, which Apply relies on when it splits into two parts.
        return task is null ? $"{project.ProjectId:N}:{ProjectSuffix}" : $"{project.ProjectId:N}:{TaskSeenMarks.IdOf(task):N}";
    }

    public MobileApplyResult Apply(MobilePending change)
    {
        // 予定はチャットと別に扱うので、先に分ける。
        if (change.IsSchedule) return ApplySchedule(change);

        if (!change.IsChat)
            return MobileApplyResult.Rejected("知らない種類の変更です");

        // A missing threadId becomes "", which splits into one part and is rejected just below.
        var threadId = MobilePending.Str(change.Payload, "threadId") ?? "";
        var parts = threadId.Split(':');
        if (parts.Length != 2 || !Guid.TryParse(parts[0], out var projectId))
            return MobileApplyResult.Rejected("プロジェクト管理から送ったチャットではありません");
        if (!Guid.TryParse(change.MessageId, out var messageId))
            return MobileApplyResult.Rejected("書き込みの番号がありません");

        if (!Guid.TryParse(MobilePending.Str(change.Payload, "senderUserId"), out var senderUserId))
            return MobileApplyResult.Rejected("送った人の番号がありません");

        // 送った人はスマホで変えた名前ではなく、社員の番号で辿った板の社員。
        var sender = _people.NameOf(senderUserId);
        // An unknown sender id gives Conflict rather than Rejected, and no display name is made up
        // from the payload.
        if (sender is null)
            return MobileApplyResult.Conflict("送った人が社員の一覧にありません（名前を作らずに止めました）");
        // 止めている社員からの書き込みは受けません。
        if (_people.People.Any(x => x.UserId == senderUserId && x.Stopped))
            return MobileApplyResult.Conflict("送った人は止めている社員です（入れずに止めました）");

        // The board is loaded fresh on every call, so the checks below see the chat mode as it is
        // now, not as it was when the phone sent the change.
        var store = new ProgressDataService();
        BoardData data;
        try { data = store.Load(_dataPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { return MobileApplyResult.Retry("プロジェクト管理のデータを開けませんでした"); }

        var project = data.Projects.FirstOrDefault(x => x.ProjectId == projectId);
        if (project is null) return MobileApplyResult.Rejected("プロジェクトが見つかりません");

        var whole = ProjectHierarchyCompatibility.IsWholeChat(project);
        ProjectTaskRef? task = null;
        IReadOnlyList<string> people;
        // The suffix must match the project's current mode; a message written to a thread from
        // before a mode switch gets Conflict in each of the three branches.
        if (parts[1] == WholeSuffix)
        {
            // 板全体のチャット。個別の方式に変わっていれば書かせません。
            if (!whole) return MobileApplyResult.Conflict("チャットの方式が個別に変わっています");
            people = ProjectHierarchyCompatibility.WholeChatPeople(project, _steps);
        }
        else if (parts[1] == ProjectSuffix)
        {
            // プロジェクト全体のチャット。
            if (whole) return MobileApplyResult.Conflict("チャットの方式が全体に変わっています");
            people = MemberChatUi.ProjectPeople(project);
        }
        else
        {
            if (whole) return MobileApplyResult.Conflict("チャットの方式が全体に変わっています");
            // Any other suffix is treated as a task id; FindTask returns null both for a non-GUID
            // string and for an id that matches no task.
            task = FindTask(project, parts[1]);
            if (task is null) return MobileApplyResult.Rejected("タスクが見つかりません");
            // 項目ごとのチャット。相手はその項目の人です。
            people = MemberChatUi.TaskPeople(ProjectHierarchyCompatibility.EntryOf(project, _steps, task));
        }

        // 社員の一覧にある、送った人のメール。
        var email = _people.People.FirstOrDefault(x => x.UserId == senderUserId)?.Email.Trim();
        // 送る人は相手にいるか、作り主であること。
        var creator = (project.Creator ?? "").Trim();
        // A person counts if the trimmed name matches exactly or the email matches ignoring case;
        // email is null when the sender has no staff entry, and SameMail then never matches.
        var isCreator = SameName(creator, sender) || SameMail(creator, email);
        if (!(people.Any(w => SameName(w, sender) || SameMail(w, email)) || isCreator))
            return MobileApplyResult.Rejected("このチャットに書けない人です（§31.5）");

        var chatMessages = ProjectHierarchyCompatibility.ChatOf(project, _steps, task);
        // A repeated message id changes nothing and still reports Applied, so a resend from the
        // phone is absorbed.
        if (chatMessages.Any(x => x.MessageId == messageId))
            return MobileApplyResult.Applied();   // もう届いている。送り直してもひとつです

        var text = (MobilePending.Str(change.Payload, "body") ?? "").Trim();
        // A missing or unreadable time falls back to now; AssumeUniversal reads a time without an
        // offset as UTC. This value is both the commit time and the start of the retention period.
        var accepted = DateTimeOffset.TryParse(
            MobilePending.Str(change.Payload, "acceptedAtUtc"),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var acceptedAt)
            ? acceptedAt : DateTimeOffset.UtcNow;
        // This is the same suffix ThreadIdOf puts after the colon, without the project id.
        var threadKey = !whole ? (task is null ? ProjectSuffix : TaskSeenMarks.IdOf(task).ToString("N")) : WholeSuffix;

        // 写真・PDF。期限を過ぎたもの・置けなかったものは、名前だけを本文に残します。
        var placed = new List<ProjectChatAttachment>();
        var newlyPlaced = new List<ChatAttachmentIdentity>();   // 本文が通らなかったときに外す
        // Without a TenantId or a store root there is no store, so every attachment falls through
        // to a name line in the text.
        var store2 = TenantId != Guid.Empty && !string.IsNullOrWhiteSpace(AttachmentStore)
            ? new IsolatedChatAttachmentStore(AttachmentStore) : null;
        foreach (var a in change.Attachments)
        {
            // An attachment is expired if the phone marked it or if accepted plus the retention
            // period is at or before now.
            var expired = a.Expired || accepted + ChatAttachmentPolicy.Retention <= DateTimeOffset.UtcNow;
            if (!expired && store2 is not null
                && a.LocalPath is not null && System.IO.File.Exists(a.LocalPath)
                && Guid.TryParse(a.AttachmentId, out var attachmentId))
            {
                // A read or commit failure of the listed kinds is swallowed, and the attachment
                // then becomes a name line like any that could not be placed.
                try
                {
                    var bytes = System.IO.File.ReadAllBytes(a.LocalPath);
                    // The type is taken from the bytes, not the file name; only PDF, JPEG and PNG
                    // get a kind, and anything else becomes a name line.
                    var contentType = MobilePhotoShrink.Sniff(bytes);
                    ChatAttachmentKind? kind = contentType switch
                    {
                        "application/pdf" => ChatAttachmentKind.Pdf,
                        "image/jpeg" or "image/png" => ChatAttachmentKind.Photo,
                        _ => null,
                    };
                    if (kind is not null)
                    {
                        var identity = new ChatAttachmentIdentity(
                            TenantId, projectId, threadKey, messageId, attachmentId, senderUserId);
                        // The file is committed before the post, and its identity is kept in
                        // newlyPlaced so it can be removed if the post or the save fails.
                        var stored = store2.Commit(new ChatAttachmentDraft(
                            identity, kind.Value, a.FileName, contentType, bytes.LongLength,
                            ChatAttachmentPolicy.Sha256Of(bytes)), bytes, accepted);
                        newlyPlaced.Add(identity);
                        placed.Add(new ProjectChatAttachment
                        {
                            AttachmentId = attachmentId,
                            Kind = kind == ChatAttachmentKind.Pdf ? "PDF" : "写真",
                            Name = a.FileName,
                            ContentType = contentType,
                            Bytes = bytes.Length,
                            TenantId = TenantId,
                            SenderUserId = senderUserId,
                            ThreadId = threadKey,
                            ExpiresAtUtc = stored.ExpiresAtUtc,
                        });
                        // Only a placed attachment skips the name line below.
                        continue;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or InvalidOperationException or ArgumentException)
                {
                }
            }
            // With text "hello" and an expired "a.jpg", the text becomes "hello", a newline, then
            // the expired marker with the name; with empty text, no leading newline is added.
            text = text + (text.Length > 0 ? "\n" : "")
                + (expired ? $"［添付：{a.FileName}（期限切れ）］" : $"［添付：{a.FileName}］");
        }

        // Attachments that fell back to name lines have already added text, so only a message with
        // no body and no attachments at all is rejected here.
        if (text.Length == 0 && placed.Count == 0)
            return MobileApplyResult.Rejected("書き込みの中身がありません");

        // callerAuthorized is true because membership was checked above; the message id passed in
        // is the one the duplicate check uses.
        if (!ProjectHierarchyCompatibility.TryPostChat(
            project, _steps, task, text, sender,
            Array.Empty<string>(),   // 宛先は取りません。いま送り先に選んでいる相手になる
            callerAuthorized: true,
            messageId: messageId,
            attachments: placed,
            out var error,
            senderUserId: senderUserId.ToString("D"),
            origin: "mobile"))
        {
            // Only files placed during this call are removed; earlier attachments stay.
            foreach (var identity in newlyPlaced) store2?.Remove(identity);
            return MobileApplyResult.Rejected(error);
        }

        try
        {
            // Only this project's id and data are handed to the save.
            store.SaveProjectPreservingOthers(_dataPath, projectId, project);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // 書けなかったので、置いた添付を外します。
            foreach (var identity in newlyPlaced) store2?.Remove(identity);
            // Retry lets the change come again; because nothing was saved, the duplicate check
            // will not see this message id and it is posted anew.
            return MobileApplyResult.Retry("プロジェクト管理のデータに書けませんでした");
        }
        return MobileApplyResult.Applied();
    }

    /// <summary>
    /// Walks each major, its middles and their small tasks in order, building refs with Guid.Empty
    /// for missing levels, and returns the first ref whose TaskSeenMarks id equals the target. It
    /// reads the hierarchy with ProgressStepSettings.Default().
    /// </summary>
    static ProjectTaskRef? FindTask(ProjectData project, string id)
    {
        if (!Guid.TryParse(id, out var target)) return null;
        var hierarchy = ProjectHierarchyCompatibility.Read(project, ProgressStepSettings.Default());
        foreach (var major in hierarchy.Majors)
        {
            var major0 = new ProjectTaskRef(major.MajorId, Guid.Empty, Guid.Empty);
            if (TaskSeenMarks.IdOf(major0) == target) return major0;
            foreach (var middle in major.Middles)
            {
                var middle0 = new ProjectTaskRef(major.MajorId, middle.MiddleId, Guid.Empty);
                if (TaskSeenMarks.IdOf(middle0) == target) return middle0;
                foreach (var small in middle.SmallTasks)
                {
                    var smallRef = new ProjectTaskRef(major.MajorId, middle.MiddleId, small.SmallTaskId);
                    if (TaskSeenMarks.IdOf(smallRef) == target) return smallRef;
                }
            }
        }
        return null;
    }

    /// <summary>名前は前後の空白を除いて、そのまま比べる。</summary>
    internal static bool SameName(string? a, string b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal);

    /// <summary>メールは '@' を含むときだけ、大文字小文字を区別せずに比べる。</summary>
    internal static bool SameMail(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && a.Contains('@') && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
