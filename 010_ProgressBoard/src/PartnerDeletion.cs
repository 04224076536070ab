/*
 * Soft-deletes and restores partners, branches and contacts by setting flags on them rather than
 * removing entries. Before deleting, each delete method checks the admin flag and whether the item
 * is already deleted, then calls UsageOf, which scans projects for unfinished ones and for future
 * outsourcing schedules that still use the target. Marking saves the prior InUse value and stamps
 * a shared time string. Children removed in a cascade carry DeletedWithParent, so a restore brings
 * back only children with that flag and the same DeletedAt as their parent. Results come back as a
 * bool with an out error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard;

/// <summary>取引先マスタから削除する・戻す（取引先定義書 改善2）。
/// 削除は印を付けるだけにする。使っているあいだは消さない。</summary>
public static class PartnerDeletion
{
    /// <summary>
    /// Every Try method checks the admin flag first and returns NotAdminText before looking at
    /// anything else.
    /// </summary>
    public const string NotAdminText = "取引先を消す・戻すのは管理者だけです。";
    public const string OwnCompanyText = "自社は消せません。";
    public const string SameCodeText = "同じコードの取引先がもう有るので戻しません（上書きしません）。コードを確かめてください。";
    public const string ParentDeletedText = "上の会社（支店）が削除済みなので、先に上を戻してください。";

    /// <summary>使用中かどうかの照合。使っていれば理由の文言、使っていなければnull。自社は消せない。
    /// personIds が無ければ、取引先のコード・社名で未完了案件を、取引先IDで先の外注予定を見る。
    /// personIds があれば、その担当者IDで先の外注予定だけを見る。
    /// </summary>
    public static string? UsageOf(Partner partner, IEnumerable<ProjectData> projects, DateTime today,
        IEnumerable<string>? personIds = null)
    {
        // The own-company check runs before any scan, so even a call with personIds returns
        // OwnCompanyText for the own company. Partner deletion lets that text block, while branch
        // and contact deletion ignore it.
        if (partner.IsOwnCompany) return OwnCompanyText;
        var settings = ProgressStepSettings.Default();
        var unfinished = new List<string>();
        var futureSchedules = new List<string>();
        // A null set selects partner mode, which matches by code, name and partner ID. A non-null
        // set, even an empty one, selects contact mode: only outsourcing entries whose PersonId is
        // in the set count, and the unfinished-project check is skipped.
        var personSet = personIds != null ? personIds.ToHashSet(StringComparer.Ordinal) : null;
        foreach (var project in projects ?? Array.Empty<ProjectData>())
        {
            bool done;
            try
            {
                // A project whose state cannot be read counts as not done, so if it matches the
                // partner it still blocks deletion.
                var state = ProjectHierarchyCompatibility.Read(project, settings).ProjectState;
                done = state?.Completed == true || state?.ForceCompleted == true;
            }
            catch (Exception) { done = false; }
            // この取引先（コード、または社名）で使っている未完了案件。
            if (personSet == null && ((string.Equals(project.PartnerCode, partner.Code, StringComparison.OrdinalIgnoreCase) && partner.Code.Length > 0) ||
                 (string.Equals(project.Customer, partner.Name, StringComparison.Ordinal) && partner.Name.Length > 0)) &&
                !done)
                unfinished.Add($"{project.ProjectNumber} {project.Name}".Trim());
            // この担当者たち（personIds）、無ければこの取引先IDで入っている先の外注の予定。
            List<ProjectScheduleEntry> entries;
            // The project is read again for its schedules. A read failure gives an empty list, so
            // that project adds nothing to the schedule reasons.
            try { entries = ProjectHierarchyCompatibility.Read(project, settings).Schedules ?? new(); }
            catch (Exception) { entries = new(); }
            // Only dates are compared, so a schedule that ends today counts as future even after
            // its end time has passed; cancelled entries are ignored.
            foreach (var entry in entries.Where(s => !s.Cancelled && s.End.Date >= today.Date))
                foreach (var via in entry.Outsourcing ?? new())
                    if (personSet != null ? personSet.Contains(via.PersonId) : (partner.Id.Length > 0 && via.PartnerId == partner.Id))
                        futureSchedules.Add($"{entry.Start:M/d} {entry.Title}".Trim());
        }
        // Unfinished projects take precedence over schedules. At most five are listed, so seven
        // matches give the first five joined with ・ followed by ほか.
        if (unfinished.Count > 0)
            return "まだ終わっていない案件で使っています（" + string.Join("・", unfinished.Take(5)) + (unfinished.Count > 5 ? " ほか" : "") +
                   "）。案件を終えるか、取引先を替えてから消してください。";
        // Schedule labels are de-duplicated before the first five are taken, and no ほか marker is
        // added when more remain.
        if (futureSchedules.Count > 0)
            return "この先の外注の予定に入っています（" + string.Join("・", futureSchedules.Distinct().Take(5)) +
                   "）。予定を取り消すか、相手を替えてから消してください。";
        return null;
    }

    /// <summary>会社を削除する：支店・担当者も一緒に印を付けて消す。</summary>
    public static bool TryDeletePartner(Partner partner, bool isAdmin, string by, DateTime now,
        IEnumerable<ProjectData> projects, out string error)
    {
        if (!isAdmin) { error = NotAdminText; return false; }
        if (partner.Deleted) { error = "その取引先はもう削除されています。"; return false; }
        // Called without personIds, so the partner-mode checks run and the own company comes back
        // as OwnCompanyText, which blocks its deletion here.
        var usage = UsageOf(partner, projects, now);
        if (usage != null) { error = usage; return false; }
        // One timestamp string, accurate to the second, is shared by the partner and every child
        // marked in this call. TryRestorePartner brings children back only when their DeletedAt
        // equals the partner's.
        var at = now.ToString("yyyy-MM-dd HH:mm:ss");
        Mark(partner, by, at, withParent: false);
        // Branches and contacts that are already deleted are skipped. Their own DeletedAt and
        // DeletedWithParent stay as they were, so restoring the partner leaves them deleted.
        foreach (var branch in partner.Branches.Where(b => !b.Deleted))
        {
            MarkBranch(branch, by, at, withParent: true);
            foreach (var c in branch.Contacts.Where(c => !c.Deleted)) MarkContact(c, by, at, withParent: true);
        }
        error = "";
        return true;
    }

    /// <summary>支店を削除する：ぶら下がる担当者も印を付けて消す。</summary>
    public static bool TryDeleteBranch(Partner partner, Branch branch, bool isAdmin, string by, DateTime now,
        IEnumerable<ProjectData> projects, out string error)
    {
        if (!isAdmin) { error = NotAdminText; return false; }
        if (branch.Deleted) { error = "その支店はもう削除されています。"; return false; }
        // Contact mode over the branch's contacts that have a non-empty ID. If none has an ID the
        // set is empty and nothing can match, so only the own-company text can come back, and the
        // next line ignores it.
        var usage = UsageOf(partner, projects, now, branch.Contacts.Select(c => c.Id).Where(id => id.Length > 0));
        if (usage != null && !partner.IsOwnCompany) { error = usage; return false; }
        var at = now.ToString("yyyy-MM-dd HH:mm:ss");
        MarkBranch(branch, by, at, withParent: false);
        foreach (var c in branch.Contacts.Where(c => !c.Deleted)) MarkContact(c, by, at, withParent: true);
        error = "";
        return true;
    }

    /// <summary>担当者を削除する。担当者IDがあれば、その人が入った先の外注予定と照合する。</summary>
    public static bool TryDeleteContact(Partner partner, Contact contact, bool isAdmin, string by, DateTime now,
        IEnumerable<ProjectData> projects, out string error)
    {
        if (!isAdmin) { error = NotAdminText; return false; }
        if (contact.Deleted) { error = "その担当者はもう削除されています。"; return false; }
        // A contact with an empty Id skips the usage check and is deleted directly.
        if (contact.Id.Length > 0)
        {
            var usage = UsageOf(partner, projects, now, new[] { contact.Id });
            if (usage != null && !partner.IsOwnCompany) { error = usage; return false; }
        }
        // withParent false keeps this contact deleted when its branch is later restored, because a
        // branch restore only brings back contacts marked as deleted with their parent.
        MarkContact(contact, by, now.ToString("yyyy-MM-dd HH:mm:ss"), withParent: false);
        error = "";
        return true;
    }

    /// <summary>削除の取り消し（会社分）：一緒に消えた支店・担当者も戻す。同じコードが有れば中止（上書きしない）。</summary>
    public static bool TryRestorePartner(PartnerMaster master, Partner partner, bool isAdmin, out string error)
    {
        if (!isAdmin) { error = NotAdminText; return false; }
        if (!partner.Deleted) { error = "その取引先は削除されていません。"; return false; }
        // The code clash is checked case-insensitively against the other live partners; a partner
        // with an empty code skips the check.
        if (partner.Code.Length > 0 && (master.Items ?? new()).Any(x => !ReferenceEquals(x, partner) && !x.Deleted && string.Equals(x.Code, partner.Code, StringComparison.OrdinalIgnoreCase)))
            { error = SameCodeText; return false; }
        // DeletedAt is captured before Unmark clears it, because this stamp identifies the
        // children deleted in the same call.
        var at = partner.DeletedAt;
        Unmark(partner);
        foreach (var branch in partner.Branches.Where(b => b.Deleted && b.DeletedWithParent && b.DeletedAt == at))
        {
            UnmarkBranch(branch);
            foreach (var c in branch.Contacts.Where(c => c.Deleted && c.DeletedWithParent && c.DeletedAt == at)) UnmarkContact(c);
        }
        error = "";
        return true;
    }

    /// <summary>削除の取り消し（支店分）：親が消えたままならその旨を伝える。一緒に消えた担当者も戻す。</summary>
    public static bool TryRestoreBranch(Partner partner, Branch branch, bool isAdmin, out string error)
    {
        if (!isAdmin) { error = NotAdminText; return false; }
        // The parent is checked before the branch's own flag, so a branch under a deleted partner
        // gets ParentDeletedText even if the branch itself is not deleted.
        if (partner.Deleted) { error = ParentDeletedText; return false; }
        if (!branch.Deleted) { error = "その支店は削除されていません。"; return false; }
        var at = branch.DeletedAt;
        UnmarkBranch(branch);
        foreach (var c in branch.Contacts.Where(c => c.Deleted && c.DeletedWithParent && c.DeletedAt == at)) UnmarkContact(c);
        error = "";
        return true;
    }

    /// <summary>削除の取り消し（担当者分）：支店が消えたままならその旨を伝える。</summary>
    public static bool TryRestoreContact(Partner partner, Branch branch, Contact contact, bool isAdmin, out string error)
    {
        if (!isAdmin) { error = NotAdminText; return false; }
        if (partner.Deleted || branch.Deleted) { error = ParentDeletedText; return false; }
        if (!contact.Deleted) { error = "その担当者は削除されていません。"; return false; }
        UnmarkContact(contact);
        error = "";
        return true;
    }

    /// <summary>削除済みの取引先（復元の一覧用：削除日時の新しい順）。</summary>
    public static IReadOnlyList<Partner> DeletedPartners(PartnerMaster master) =>
        (master.Items ?? new()).Where(x => x.Deleted).OrderByDescending(x => x.DeletedAt, StringComparer.Ordinal).ToList();

    /// <summary>削除済みの印が付いた名前の見せ方（一覧）。</summary>
    public static string DisplayName(Partner partner) => partner == null ? "" : (partner.Deleted ? "（削除済み）" : "") + partner.Name;

    // 印の付け外し。削除前の「使う」を覚えておき、戻すときにそれに戻す。
    private static void Mark(Partner p, string by, string at, bool withParent)
    { p.InUseBeforeDelete = p.InUse; p.InUse = false; p.Deleted = true; p.DeletedAt = at; p.DeletedBy = by; p.DeletedWithParent = withParent; }
    /// <summary>
    /// InUse must be copied into InUseBeforeDelete before it is cleared. Marking an item twice
    /// would store false there, which is why callers skip entries that are already deleted.
    /// </summary>
    private static void MarkBranch(Branch b, string by, string at, bool withParent)
    { b.InUseBeforeDelete = b.InUse; b.InUse = false; b.Deleted = true; b.DeletedAt = at; b.DeletedBy = by; b.DeletedWithParent = withParent; }
    private static void MarkContact(Contact c, string by, string at, bool withParent)
    { c.InUseBeforeDelete = c.InUse; c.InUse = false; c.Deleted = true; c.DeletedAt = at; c.DeletedBy = by; c.DeletedWithParent = withParent; }
    /// <summary>
    /// Clearing DeletedAt and DeletedWithParent keeps a later cascade restore from matching stale
    /// stamps.
    /// </summary>
    private static void Unmark(Partner p)
    { p.InUse = p.InUseBeforeDelete; p.Deleted = false; p.DeletedAt = ""; p.DeletedBy = ""; p.DeletedWithParent = false; }
    private static void UnmarkBranch(Branch b)
    { b.InUse = b.InUseBeforeDelete; b.Deleted = false; b.DeletedAt = ""; b.DeletedBy = ""; b.DeletedWithParent = false; }
    private static void UnmarkContact(Contact c)
    { c.InUse = c.InUseBeforeDelete; c.Deleted = false; c.DeletedAt = ""; c.DeletedBy = ""; c.DeletedWithParent = false; }
}
