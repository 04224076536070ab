/*
 * Connects the hierarchy workspace's two member-chat panels to a project's chat. It fills the view
 * with the messages, the unread count and the posting rights, posts new messages with photo or PDF
 * attachments, and opens or saves attachments read back from a local attachment store. The
 * constructor points the view's send callback and each panel's open, save and thumbnail callbacks
 * at this object, so later work enters through Send, OpenAttachment, SaveAttachment or Show.
 * Attachment bytes go into a store under the data folder, keyed by tenant, project, thread,
 * message, attachment and sender. Message text and attachment metadata go into the project through
 * ProjectHierarchyCompatibility and are then saved through the persist callback. When a step fails
 * after bytes were committed, those entries are removed from the store again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ProgressBoard.Application.Chat;
using ProgressBoard.Application.Mobile;

namespace ProgressBoard.Views.Hierarchy
{
    public sealed class MemberChatUi
    {
        readonly HierarchyWorkspaceView view;
        readonly ProjectData project;
        readonly ProgressStepSettings steps;
        /// <summary>
        /// Null means the project-level chat; ThreadId and the mode switch in Show both branch on
        /// it.
        /// </summary>
        readonly ProjectTaskRef task;
        /// <summary>
        /// Called again on every use, so later changes to the people are picked up; it is consulted
        /// only when the project is not in whole-chat mode.
        /// </summary>
        readonly Func<IReadOnlyList<string>> people;
        /// <summary>
        /// May be null, and then Send and ChangeMode skip saving; a false result makes both of them
        /// roll back.
        /// </summary>
        readonly Func<Task<bool>> persist;

        /// <summary>送れなかった時や、書けない時などの案内。</summary>
        public Action<string, string> Notify { get; set; }
        public Func<string> CurrentPerson { get; set; } = () => MainWindow.CurrentPerson ?? "";
        /// <summary>管理者かどうか。</summary>
        public Func<string, bool> IsAdmin { get; set; } = person => Permission.IsAdminNow(person);

        /// <summary>データの置き場所。添えた物は <c>[dataFolder]\チャット添付</c> に置く。</summary>
        public Func<string> DataFolder { get; set; } = () => Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
        /// <summary>
        /// Yields a tenant and user only when the broker login has a central session whose two ids
        /// are both non-empty; null stops Send from attaching files.
        /// </summary>
        public Func<(Guid tenantId, Guid userId)?> Identity { get; set; } = () =>
        {
            var session = App.BrokerLogin?.CentralSession;
            return session is { TenantId: var tenant, UserId: var user } && tenant != Guid.Empty && user != Guid.Empty
                ? (tenant, user) : null;
        };
        /// <summary>
        /// The single clock used for expiry checks, purging and commits, so a fixed time can be
        /// supplied in its place.
        /// </summary>
        public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

        public MemberChatUi(Window owner, HierarchyWorkspaceView view, ProjectData project, ProgressStepSettings steps,
            ProjectTaskRef task, Func<IReadOnlyList<string>> people, Func<Task<bool>> persist)
        {
            this.view = view;
            this.project = project;
            this.steps = steps;
            this.task = task;
            this.people = people;
            this.persist = persist;
            Notify = (title, message) =>
                MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            // Send is the only path that posts; the view calls it with the typed text and the
            // chosen recipients.
            view.ChatSendRequested = Send;
            // Closing the window while the chat is visible records what was shown as read.
            owner.Closed += (_, _) => { if (view.MemberChatShown) MarkRead(); };
            // The main and side panels get the same handlers, so an attachment behaves the same
            // from either place.
            foreach (var panel in new[] { view.MemberChat, view.SideMemberChat })
            {
                panel.OpenRequested = (m, a) => OpenAttachment(m, a);
                panel.SaveRequested = (m, a) => SaveAttachment(owner, m, a);
                panel.ThumbnailRequested = (m, a) =>
                {
                    try
                    {
                        // Thumbnails are best effort: a failed or throwing read yields null
                        // without any notice, unlike ReadBody.
                        return Store().TryRead(IdOf(m, a), Now(), out var body, out _) ? body : null;
                    }
                    catch (Exception) { return null; }
                };
                panel.Now = () => Now();
            }
        }

        /// <summary>添えた物を分ける会話の番号。</summary>
        string ThreadId => Whole ? "whole" : task != null ? TaskSeenMarks.IdOf(task).ToString("N") : "project";

        bool Whole => ProjectHierarchyCompatibility.IsWholeChat(project);
        /// <summary>
        /// In whole-chat mode the list comes from the project and steps instead of the supplied
        /// people.
        /// </summary>
        IReadOnlyList<string> Who() => Whole ? ProjectHierarchyCompatibility.WholeChatPeople(project, steps) : people();
        string ChatName => Whole ? "全体チャット" : "メンバーチャット";

        /// <summary>
        /// A new store object is built on each call over the same folder, so a changed DataFolder
        /// takes effect at once.
        /// </summary>
        IsolatedChatAttachmentStore Store() =>
            new IsolatedChatAttachmentStore(Path.Combine(DataFolder(), "チャット添付"));

        /// <summary>添えた物を開く時に書き出す、一時フォルダの置き場。</summary>
        static string OpenFolder =>
            Path.Combine(Path.GetTempPath(), "IXVOFEN_チャット添付");

        /// <summary>
        /// Rebuilds the stored key from the attachment's own tenant, thread and sender plus the
        /// message id, so it must match the identity built at commit time in Send.
        /// </summary>
        ChatAttachmentIdentity IdOf(ProjectChatMessage m, ProjectChatAttachment a) => new(
            a.TenantId, project.ProjectId, a.ThreadId, m.MessageId, a.AttachmentId, a.SenderUserId);

        /// <summary>置き場と、開いた物の置き場を掃除する。画面を開く度に行う。</summary>
        public void PurgeExpired()
        {
            // Failures are swallowed so that cleanup never stops the chat from being shown.
            try { Store().PurgeExpired(Now()); } catch (Exception) { }
            // 開いた物の置き場も、保存の期限で消す
            try
            {
                if (!Directory.Exists(OpenFolder)) return;
                foreach (var file in Directory.EnumerateFiles(OpenFolder))
                    if (File.GetCreationTimeUtc(file) < Now().UtcDateTime - ChatAttachmentPolicy.Retention)
                    {
                        // One locked or protected file is skipped without stopping the loop.
                        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
            }
            catch (Exception) { }
        }

        /// <summary>置き場から読む。読めなければ案内して、表示し直す。</summary>
        byte[] ReadBody(ProjectChatMessage m, ProjectChatAttachment a)
        {
            // reason carries the store's own message and is shown to the user as it is.
            if (!Store().TryRead(IdOf(m, a), Now(), out var body, out var reason))
            {
                Notify("メンバーチャット", reason);
                // The chat is redrawn after a failed read, and the caller gets null.
                Show();
                return null;
            }
            return body;
        }

        void OpenAttachment(ProjectChatMessage m, ProjectChatAttachment a)
        {
            var body = ReadBody(m, a);
            if (body == null) return;
            try
            {
                Directory.CreateDirectory(OpenFolder);
                var folder = OpenFolder;
                // The name is the attachment id in hex, with .pdf only for application/pdf and
                // .jpg for any other type, so opening the same attachment again overwrites the
                // earlier temporary copy.
                var leaf = a.AttachmentId.ToString("N") + (a.ContentType == "application/pdf" ? ".pdf" : ".jpg");
                var path = Path.Combine(folder, leaf);
                File.WriteAllBytes(path, body);
                OpenFile(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
            { Notify("メンバーチャット", "開けませんでした。もう一度お試しください。"); }
        }

        void SaveAttachment(Window owner, ProjectChatMessage m, ProjectChatAttachment a)
        {
            var body = ReadBody(m, a);
            if (body == null) return;
            // Nothing is written if the dialog is cancelled; the attachment's stored Name is
            // offered as the file name.
            var path = PickSavePath(owner, a.Name);
            if (path == null) return;
            try
            {
                File.WriteAllBytes(path, body);
                Notify("メンバーチャット", "保存しました：" + Path.GetFileName(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Notify("メンバーチャット", "保存できませんでした。保存する場所を変えて、もう一度お試しください。"); }
        }

        /// <summary>添えかけの物がある方の欄を返す。</summary>
        MemberChatPanel PanelWithPending() =>
            view.MemberChat.Pending.Count > 0 ? view.MemberChat
            : view.SideMemberChat.Pending.Count > 0 ? view.SideMemberChat : null;

        /// <summary>相手として出せる人（案件の作成者と、参加している人）。</summary>
        public static IReadOnlyList<string> ProjectPeople(ProjectData project) =>
            (project.Members ?? new List<ProjectMember>()).Select(x => x.DisplayName)
            .Append(project.Creator)
            .Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToList();

        /// <summary>
        /// Puts Responsible first, then the participants; names are trimmed, blanks dropped and
        /// duplicates removed by exact case-sensitive match. A null entry gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> TaskPeople(IProjectTaskEntry entry)
        {
            if (entry == null) return new List<string>();
            return (entry.Participants ?? new List<string>()).Prepend(entry.Responsible)
                .Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>今の人の既読のしるし。</summary>
        ReadMarks Marks() => ReadMarks.Load(DataFolder(), CurrentPerson());
        /// <summary>
        /// Marks the current chat as read in the current person's marks loaded from the data
        /// folder; any failure is ignored, so neither closing nor sending stops here.
        /// </summary>
        public void MarkRead()
        {
            try { ProjectChatReadMarks.MarkRead(project, steps, task, Marks()); } catch (Exception) { }
        }

        /// <summary>
        /// そのチャットへ書けるのは、参加者・管理者・基本情報の作成者・会社から記入権限を
        /// 付けられた人。
        /// </summary>
        bool CanPost(IReadOnlyList<string> who, string person) =>
            person.Length > 0 && (who.Contains(person, StringComparer.Ordinal)
                || IsAdmin(person) || TaskStateUi.IsProjectCreator(project, person) || Permission.CanWriteChatNow());

        /// <summary>
        /// Purges expired attachments first, then counts the unread messages against the current
        /// person's seen marks for this project and task key, and passes the posting right so the
        /// view can decide on input.
        /// </summary>
        public void Show()
        {
            PurgeExpired();
            var person = CurrentPerson().Trim();
            var chat = ProjectHierarchyCompatibility.ChatOf(project, steps, task);
            // Stays 0 if counting fails.
            var unread = 0;
            try
            {
                unread = ProjectChatReadMarks.Unread(chat,
                    ProjectChatReadMarks.SeenOf(Marks(), ProjectChatReadMarks.Key(project, task)),
                    person).Count();
            }
            catch (Exception) { /* 未読の数が出せなくても続ける */ }
            var who = Who();
            // The view is told the mode before the chat is drawn.
            view.WholeChat = Whole;
            view.ShowChat(chat, who, unread, CanPost(who, person), person);
            // 全体／個別の切り替えは、案件のチャットにだけ出す。
            if (task == null)
                view.ShowChatModeSwitch(Whole,
                    ProjectHierarchyCompatibility.CanChangeChatMode(project, person, person.Length > 0 && IsAdmin(person)),
                    ChangeMode);
        }

        /// <summary>チャットの方式（全体／個別）を変える。保存できなければ元に戻す。</summary>
        async void ChangeMode(bool whole)
        {
            var me = CurrentPerson().Trim();
            // Both strings are the values TrySetChatMode takes; before is captured ahead of the
            // change so that a failed save can set it back.
            var before = Whole ? "whole-project" : "individual";
            var after = whole ? "whole-project" : "individual";
            var admin = ProjectHierarchyCompatibility.CanChangeChatMode(project, me, me.Length > 0 && IsAdmin(me));
            // A rejected change shows the reason and redraws, leaving the mode as it was.
            if (!ProjectHierarchyCompatibility.TrySetChatMode(project, steps, after, me, admin, Now(), out var failure))
            { Notify("チャット", failure); Show(); return; }
            // persist runs only after the mode has been changed in memory; on false the earlier
            // mode is set again.
            if (persist != null && !await persist())
            {
                // 保存できなければ元の方式に戻す。
                ProjectHierarchyCompatibility.TrySetChatMode(project, steps, before, me, true, Now(), out _);
                Notify("チャット", "保存できませんでした。チャットの方式は元のままです。画面を開き直して、もう一度お試しください。");
            }
            // Redraws in every outcome past the first check, so the switch shows the mode that is
            // actually in force.
            Show();
        }

        // ------ 送る ------

        /// <summary>
        /// 書いた文と添えた物を送る。保存できなければ、置き場に足した物を戻し、書いた物は残す。
        /// </summary>
        async void Send(string text, IReadOnlyList<string> to)
        {
            var person = CurrentPerson().Trim();
            // Rights are checked against Who(), so in whole-chat mode the whole-chat people
            // decide.
            var canPost = CanPost(Who(), person);
            if (!canPost)
            {
                Notify(ChatName, "このチャットに書けるのは、参加者・基本情報の作成者・管理者、または会社から記入権限を付けられた人です。");
                return;
            }

            // Only one panel's attachments are sent, and the main panel wins when both hold some.
            var pending = PanelWithPending();
            var attachments = pending?.Pending.ToList() ?? new List<PendingChatAttachment>();
            // One message id is shared by every attachment identity and the posted message, so
            // IdOf can find the bytes later.
            var messageId = Guid.NewGuid();
            var shown = new List<ProjectChatAttachment>();
            var added = new List<ChatAttachmentIdentity>();
            var store = Store();
            if (attachments.Count > 0)
            {
                // Attachments need a tenant and user; a message with text only does not.
                var who = Identity();
                if (who == null)
                {
                    Notify("メンバーチャット", "写真や PDF を添えるには、共通ログイン（IXVOFEN）から開いてください。");
                    return;
                }
                try
                {
                    foreach (var file in attachments)
                    {
                        // Each attachment gets its own new id inside the shared message.
                        var id = new ChatAttachmentIdentity(who.Value.tenantId, project.ProjectId, ThreadId,
                            messageId, Guid.NewGuid(), who.Value.userId);
                        // Size and hash are computed from the pending bytes as they are committed.
                        var draft = new ChatAttachmentDraft(id, file.Kind, file.Name, file.ContentType,
                            file.Bytes.LongLength, ChatAttachmentPolicy.Sha256Of(file.Bytes));
                        // added holds only ids that were committed, so if the third file fails,
                        // only the first two are removed.
                        var stored = store.Commit(draft, file.Bytes, Now());
                        added.Add(id);
                        // The metadata kept in the project carries the expiry returned by the
                        // store.
                        shown.Add(new ProjectChatAttachment
                        {
                            AttachmentId = id.AttachmentId,
                            Kind = file.Kind == ChatAttachmentKind.Pdf ? "PDF" : "写真",
                            Name = file.Name,
                            ContentType = file.ContentType,
                            Bytes = file.Bytes.Length,
                            TenantId = who.Value.tenantId,
                            SenderUserId = who.Value.userId,
                            ThreadId = ThreadId,
                            ExpiresAtUtc = stored.ExpiresAtUtc
                        });
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    // Nothing was cleared yet, so the typed text and the pending attachments stay
                    // in the panel for another try.
                    foreach (var id in added) store.Remove(id);
                    Notify("メンバーチャット", "写真や PDF を置き場に保存できませんでした。書いた文と添えた物はそのままです。置き場につながっているかを確かめて、もう一度［送信］を押してください。");
                    return;
                }
            }
            // The second-to-last argument is the user id as a hyphenated GUID (format D), or null
            // when there is no session.
            if (!ProjectHierarchyCompatibility.TryPostChat(project, steps, task, text, person, to, canPost, messageId, shown, out var failure,
                    Identity()?.userId.ToString("D"), null))
            {
                // The post was rejected, so the committed bytes are removed again.
                foreach (var id in added) store.Remove(id);
                Notify("メンバーチャット", failure);
                return;
            }

            // Saving comes after the message has been added in memory; only success clears the
            // panels.
            if (persist != null && !await persist())
            {
                // 保存できなかった時は、先に置いた物を戻す
                foreach (var id in added) store.Remove(id);
                Notify("メンバーチャット", "保存できませんでした。画面を開き直して、もう一度お試しください。");
                return;
            }
            // Both panels get ClearAfterSend, because either one may have held the input.
            view.MemberChat.ClearAfterSend();
            view.SideMemberChat.ClearAfterSend();
            A03MobileRuntime.AfterChatSaved(project, steps, task, messageId);
            // MarkRead runs before Show, so the redraw uses the updated marks.
            MarkRead();
            Show();
        }

        /// <summary>保存先を選ばせる。取り消したら null。</summary>
        public static Func<Window, string, string> PickSavePath { get; set; } = (owner, name) =>
        {
            // The filter follows the suggested name's extension: .pdf in any letter case gives the
            // PDF filter, and anything else gives the photo filter.
            var dialog = new SaveFileDialog
            {
                FileName = name,
                Filter = Path.GetExtension(name).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "PDF|*.pdf" : "写真|*.jpg",
                Title = "添えられた物を保存"
            };
            // ShowDialog returns a nullable bool, and only true counts as a chosen path.
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        };

        /// <summary>ファイルを既定のアプリで開く。</summary>
        public static Action<string> OpenFile { get; set; } = path =>
        {
            // With UseShellExecute the system picks the application by the file's extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        };
    }
}
