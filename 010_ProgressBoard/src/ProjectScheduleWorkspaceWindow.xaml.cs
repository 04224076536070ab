/*
 * A WPF window that builds one schedule entry for a project, limited to a scope that can be the
 * whole project, one L task, one M task or one S task. The constructor validates the inputs, walks
 * the project hierarchy to fill the task picker, and fills the pickers for members, vehicles,
 * equipment and, for outsourced M tasks, outsourced people. Input changes re-run the overlap check
 * and the resource note. SaveAsync checks the inputs and packs them into a
 * ProjectScheduleSaveCommand for the injected save delegate; after a successful save, the saved
 * schedule id lets the outsource mail dialog open.
 */
using JalvoVo;
using ProgressBoard.Resources;
using ProgressBoard.Outsourcing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ProgressBoard;

public partial class ProjectScheduleWorkspaceWindow : Window
{
    /// <summary>
    /// Only read here; it is the project whose hierarchy, member list, name and UpdatedAt the
    /// window works from.
    /// </summary>
    private readonly ProjectData project;
    private readonly ProgressStepSettings steps;
    /// <summary>
    /// Decides which small tasks are listed, which label IdentityText shows, and whether choosing
    /// an S task is required before saving.
    /// </summary>
    private readonly ProjectScheduleScope scope;
    /// <summary>
    /// Version token sent with each save command; after a successful save it is re-read from
    /// project.UpdatedAt.
    /// </summary>
    private string entityVersion;
    /// <summary>
    /// Projects searched by the overlap check; when the caller passes none, it is just this
    /// project.
    /// </summary>
    private readonly IReadOnlyList<ProjectData> availabilityProjects;
    /// <summary>
    /// Injected persistence; SaveAsync awaits it and reports its Success and Message, and keeps its
    /// ScheduleId for the mail dialog.
    /// </summary>
    private readonly Func<ProjectScheduleSaveCommand, Task<(bool Success, Guid ScheduleId, string Message)>> save;
    private readonly Func<Task<bool>> editBasicInfo;
    /// <summary>
    /// Small tasks in scope keyed by SmallTaskId; TaskInput items carry the same id in Tag, so a
    /// selection is resolved through this map.
    /// </summary>
    private readonly Dictionary<Guid, ProjectSmallTaskEntry> tasks = [];
    /// <summary>
    /// Enabled project members keyed by CommonUserId; SaveAsync refuses any selected id that is not
    /// a key here.
    /// </summary>
    private readonly Dictionary<int, ProjectManagementUser> members = [];
    /// <summary>
    /// Null while the 'whole scope' item is selected or no item is selected.
    /// </summary>
    private ProjectSmallTaskEntry selectedTask;
    /// <summary>
    /// Re-entrancy guard for SaveAsync, so a second click while a save is awaited does nothing.
    /// </summary>
    private bool saving;
    /// <summary>
    /// The title most recently filled in automatically; TaskInput_SelectionChanged compares the
    /// current text with it to tell whether the user has typed their own title.
    /// </summary>
    private string autoTitle = "";

    /// <summary>予定の既定名。範囲の名があれば、プロジェクト名のあとに付ける。</summary>
    public static string DefaultTitle(string projectName, string scopeName) =>
        string.IsNullOrWhiteSpace(scopeName) ? (projectName ?? "").Trim() : (projectName ?? "").Trim() + "　" + scopeName.Trim();

    private readonly ResourceCatalog resources;
    private readonly int applicantId;
    private readonly string applicantName;
    private readonly string senderMail;
    /// <summary>
    /// Filled only when the scope's M task is marked as outsourced.
    /// </summary>
    private OutsourceRegistration[] outsourceCandidates = [];   // 表示順に並んでいる候補
    private Func<Task<bool>> persistProject;       // プロジェクト日程を保存する
    private Func<Guid, ProjectScheduleEntry> reloadSchedule;   // 保存した予定を読み直す
    private Func<ProjectManagementUsers> reloadUsers;
    /// <summary>
    /// Guid.Empty until the first successful save; OutsourceMail_Click refuses to open the mail
    /// dialog before then.
    /// </summary>
    private Guid lastSavedScheduleId;              // 外注へのメールへの引き渡し用

    public ProjectScheduleWorkspaceWindow(ProjectData project, ProgressStepSettings steps,
        ProjectScheduleScope scope,
        Func<ProjectScheduleSaveCommand, Task<(bool Success, Guid ScheduleId, string Message)>> save,
        Func<Task<bool>> editBasicInfo = null,
        IReadOnlyList<ProjectData> authorizedAvailabilityProjects = null,
        ProjectManagementUsers users = null, ResourceCatalog resources = null,
        (int Id, string Name)? applicant = null,
        Func<Task<bool>> persistProject = null,
        Func<Guid, ProjectScheduleEntry> reloadSchedule = null,
        Func<ProjectManagementUsers> reloadUsers = null)
    {
        this.resources = resources;
        this.persistProject = persistProject;
        this.reloadSchedule = reloadSchedule;
        this.reloadUsers = reloadUsers;
        // Applicant falls back from the explicit argument to App.User, and the id ends at 0 when
        // neither exists.
        applicantId = applicant?.Id ?? App.User?.Id ?? 0;
        applicantName = applicant?.Name ?? App.User?.DisplayName ?? MainWindow.CurrentPerson ?? "";
        var usersCatalog = users ?? ProjectManagementUsers.Load();
        // The sender mail is the UserName of the user whose CommonUserId equals applicantId, or
        // empty when none matches.
        senderMail = usersCatalog.Users.FirstOrDefault(u => u.CommonUserId == applicantId)?.UserName ?? "";
        users = usersCatalog;   // 差出人を引くのと同じ辞書を使う
        ArgumentNullException.ThrowIfNull(project); ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(scope); ArgumentNullException.ThrowIfNull(save);
        // A scope that belongs to a different project, or a project with no id yet, is rejected
        // before any field is assigned.
        if (project.ProjectId == Guid.Empty || scope.ProjectId != project.ProjectId)
            throw new ArgumentException("保存済みProjectIdと日程scopeが必要です。", nameof(project));
        this.project = project; this.steps = steps; this.scope = scope;
        availabilityProjects = authorizedAvailabilityProjects ?? [project];
        // A project with no UpdatedAt sends an empty version string.
        entityVersion = project.UpdatedAt ?? "";
        this.editBasicInfo = editBasicInfo; this.save = save; InitializeComponent();
        ImproveButtons.AttachTo(this, "プロジェクト管理", "プロジェクト日程", () => MainWindow.CurrentPerson);
        Title = project.Name + "｜プロジェクト日程";
        BasicInfoButton.Visibility = editBasicInfo == null ? Visibility.Collapsed : Visibility.Visible;
        ProjectText.Text = project.Name;
        // Any scope type other than the three named ones, including Project, shows the
        // whole-project label.
        IdentityText.Text = scope.Type switch
        {
            ProjectScheduleScopeType.Major => "範囲：このLタスク",
            ProjectScheduleScopeType.Middle => "範囲：このMタスク",
            ProjectScheduleScopeType.SmallTask => "範囲：このSタスク",
            _ => "範囲：プロジェクト全体"
        };
        IdentityText.ToolTip = null;
        // Defaults to today 09:00–10:00, so the overlap check has a valid period right away once a
        // member is picked.
        StartDateInput.SelectedDate = EndDateInput.SelectedDate = DateTime.Today;
        StartTimeInput.Text = "09:00";
        EndTimeInput.Text = "10:00";
        // Member and time edits only refresh the overlap check; the date pickers and end time also
        // refresh the resource note, because the implied 24:00 end depends on them.
        MemberInput.SelectionChanged += (_, _) => UpdateAvailability();
        StartDateInput.SelectedDateChanged += (_, _) => { UpdateAvailability(); UpdateResourceNote(); };
        EndDateInput.SelectedDateChanged += (_, _) => { UpdateAvailability(); UpdateResourceNote(); };
        StartTimeInput.TextChanged += (_, _) => UpdateAvailability();
        EndTimeInput.TextChanged += (_, _) => { UpdateAvailability(); UpdateResourceNote(); };
        string scopeName = "";
        // Deleted L and M entries are skipped along with everything under them, while small tasks
        // are not filtered on Deleted.
        foreach (var major in ProjectHierarchyCompatibility.Read(project, steps).Majors.Where(x => !x.Deleted))
        {
            // The scope's own name is found during the same walk; it stays empty for a Project
            // scope or when the scoped entry is absent or deleted.
            if (scope.Type == ProjectScheduleScopeType.Major && major.MajorId == scope.MajorId) scopeName = major.Name;
            foreach (var middle in major.Middles.Where(x => !x.Deleted))
            {
                if (scope.Type == ProjectScheduleScopeType.Middle && middle.MiddleId == scope.MiddleId) scopeName = middle.Name;
                foreach (var child in middle.SmallTasks)
                {
                    if (scope.Type == ProjectScheduleScopeType.SmallTask && child.SmallTaskId == scope.TaskId) scopeName = child.Name;
                    // Each small task is listed only when InScope accepts its whole path, so in a
                    // SmallTask scope at most the one matching task appears.
                    if (!InScope(major, middle, child)) continue;
                    tasks[child.SmallTaskId] = child;
                    TaskInput.Items.Add(new ComboBoxItem { Content = $"{major.Name} › {middle.Name} › {child.Name}", Tag = child.SmallTaskId });
                }
            }
        }
        autoTitle = DefaultTitle(project.Name, scopeName);
        TitleInput.Text = autoTitle;
        // In a SmallTask scope the only listed task is preselected; if it is missing, nothing is
        // selected and saving stays blocked. Other scopes get a Guid.Empty item at index 0 that
        // means no task.
        if (scope.Type == ProjectScheduleScopeType.SmallTask)
            TaskInput.SelectedItem = TaskInput.Items.OfType<ComboBoxItem>()
                .SingleOrDefault(x => x.Tag is Guid id && id == scope.TaskId);
        else { TaskInput.Items.Insert(0, new ComboBoxItem { Content = "この範囲全体（Small Taskを指定しない）", Tag = Guid.Empty }); TaskInput.SelectedIndex = 0; }
        // Only enabled users who also appear in project.Members become candidates.
        var permitted = project.Members.Select(x => x.CommonUserId).ToHashSet();
        foreach (var member in (users ?? ProjectManagementUsers.Load()).EnabledUsers().Where(x => permitted.Contains(x.CommonUserId)))
        {
            members[member.CommonUserId] = member;
            var memberItem = new ListBoxItem { Content = NameOf(member), Tag = member.CommonUserId };
            AutomationProperties.SetAutomationId(memberItem, $"S012-MEMBER-{member.CommonUserId}");
            AutomationProperties.SetName(memberItem, NameOf(member));
            MemberInput.Items.Add(memberItem);
        }
        // With no candidates, SaveAsync can never pass its member check, so the message is shown
        // up front.
        if (MemberInput.Items.Count == 0) ResultText.Text = "このプロジェクトには、予定に入れられる参加メンバーがいません。保存はできません。";
        FillResources(VehicleInput, ResourceKind.Vehicle);
        FillResources(EquipmentInput, ResourceKind.Equipment);
        switch (scope.Type)
        {
            // Outsourced people are offered only for M and S scopes, looked up through the scope's
            // MajorId and MiddleId in a freshly read hierarchy.
            case ProjectScheduleScopeType.Middle or ProjectScheduleScopeType.SmallTask:
                var m = ProjectHierarchyCompatibility.Read(project, steps).Majors
                    .SingleOrDefault(x => x.MajorId == scope.MajorId)
                    ?.Middles.SingleOrDefault(x => x.MiddleId == scope.MiddleId);
                if (m != null && m.IsOutsource)
                {
                    outsourceCandidates = (m.Outsourcing ?? []).ToArray();
                    OutsourceBlock.Visibility = Visibility.Visible;
                    foreach (var p in outsourceCandidates)
                    {
                        var outsourceItem = new ListBoxItem
                        {
                            Content = p.Display + (string.IsNullOrWhiteSpace(p.Mail) ? "（メールなし）" : ""),
                            Tag = p
                        };
                        AutomationProperties.SetAutomationId(outsourceItem, "S012-OUTSOURCE-" + p.PersonId);
                        AutomationProperties.SetName(outsourceItem, p.Display);
                        OutsourceInput.Items.Add(outsourceItem);
                    }
                    // A disabled placeholder with no Tag explains the empty list;
                    // SelectedOutsource and OutsourceCandidateCount skip it because they require
                    // an OutsourceRegistration tag.
                    if (OutsourceInput.Items.Count == 0)
                        OutsourceInput.Items.Add(new ListBoxItem
                        {
                            Content = "（この M に登録した外注の人はいません。M の画面の「外注登録」のタブで登録します）",
                            IsEnabled = false
                        });
                }
                break;
        }
        VehicleInput.SelectionChanged += (_, _) => UpdateResourceNote();
        EquipmentInput.SelectionChanged += (_, _) => UpdateResourceNote();
        // Runs each refresh once so the labels match the defaults before any user input.
        UpdateTaskText(); UpdateAvailability(); UpdateResourceNote();
    }

    private void FillResources(ListBox box, ResourceKind kind)
    {
        box.Items.Clear();
        // Without a catalog the list is disabled and left empty, with no placeholder.
        if (resources == null) { box.IsEnabled = false; return; }
        foreach (var item in resources.Active(kind))
        {
            var resourceItem = new ListBoxItem
            {
                Content = item.DisplayName,
                Tag = item.ResourceId
            };
            // Automation ids use the Guid's N format (32 hex digits, no hyphens).
            AutomationProperties.SetAutomationId(resourceItem,
                $"S012-{(kind == ResourceKind.Vehicle ? "VEHICLE" : "EQUIP")}-{item.ResourceId:N}");
            AutomationProperties.SetName(resourceItem, item.DisplayName);
            box.Items.Add(resourceItem);
        }
        if (box.Items.Count == 0)
            // 0件のリストボックスは何をするかわからないので、登録がないことを出す
            box.Items.Add(new ListBoxItem
            {
                Content = kind == ResourceKind.Vehicle ? "（登録された車両はありません）" : "（登録された機材設備はありません）",
                IsEnabled = false
            });
    }

    /// <summary>選ばれている車両・機材設備を集める</summary>
    private List<ScheduleResource> SelectedResources()
    {
        // Vehicles come before equipment, each in list order; placeholder items have no Guid tag
        // and so are never collected.
        var result = new List<ScheduleResource>();
        void Take(ListBox box, ResourceKind kind)
        {
            foreach (var item in box.Items.OfType<ListBoxItem>().Where(
                x => x.IsSelected && x.Tag is Guid))
                if (!result.Any(r => r.Kind == kind && r.ResourceId == (Guid)item.Tag))
                    result.Add(new ScheduleResource
                    {
                        Kind = kind,
                        ResourceId = (Guid)item.Tag,
                        Name = item.Content?.ToString() ?? ""
                    });
        }
        Take(VehicleInput, ResourceKind.Vehicle);
        Take(EquipmentInput, ResourceKind.Equipment);
        return result;
    }

    /// <summary>
    /// A blank end time means the end is implied instead of invalid; SaveAsync and
    /// UpdateResourceNote both use this.
    /// </summary>
    private bool EndTimeImplied => string.IsNullOrWhiteSpace(EndTimeInput.Text);

    /// <summary>選んだ車両・機材設備と、終了未入力の時の注記を出す</summary>
    private void UpdateResourceNote()
    {
        if (ResourceNote == null) return;   // 画面をまだ作っている途中
        int count = SelectedResources().Count;
        string rest;
        {
            // The note about the implied end appears only when the end time is blank and a start
            // date is set; the end date falls back to the start date for display.
            if (EndTimeImplied && StartDateInput.SelectedDate is DateTime d0)
                rest = $"終了未入力：{EndDateInput.SelectedDate ?? d0:M/d} の 24:00 まで。"
                       + $"同じ車両・機材設備を次に使えるのは "
                       + $"{ResourceBooking.NextAvailable(ResourceBooking.ImpliedEnd(d0, EndDateInput.SelectedDate)):M/d HH:mm} から。";
            else rest = "";
        }
        // With 2 resources and a blank end time, the text is the count sentence, a newline, then
        // the implied-end sentence; with no resources and a filled end time it is empty.
        ResourceNote.Text = (count == 0 ? "" : $"選んだ車両・機材設備 {count} 件。同じ物の先の予約と重なる時、終了から 2 時間以内の時は保存できません。")
            + (rest.Length == 0 ? "" : (count == 0 ? "" : "\n") + rest);
    }

    /// <summary>
    /// Each narrower scope also matches the parent ids, so a task is accepted only when its full
    /// L/M/S path matches the scope.
    /// </summary>
    private bool InScope(ProjectMajorEntry major, ProjectMiddleEntry middle, ProjectSmallTaskEntry task) => scope.Type switch
    {
        ProjectScheduleScopeType.Project => true,
        ProjectScheduleScopeType.Major => scope.MajorId == major.MajorId,
        ProjectScheduleScopeType.Middle => scope.MajorId == major.MajorId && scope.MiddleId == middle.MiddleId,
        ProjectScheduleScopeType.SmallTask => scope.MajorId == major.MajorId
                                                        && scope.MiddleId == middle.MiddleId && scope.TaskId == task.SmallTaskId,
        _ => false
    };

    private void TaskInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The 'whole scope' item has Guid.Empty as Tag, which is not a key in tasks, so choosing
        // it clears selectedTask.
        selectedTask = (TaskInput.SelectedItem as ComboBoxItem)?.Tag is Guid id && tasks.TryGetValue(id, out var value) ? value : null;
        if (selectedTask != null && TitleInput != null)
        {
            var suggested = DefaultTitle(project.Name, selectedTask.Name);
            // The title is replaced only while it still equals the last automatic title (trimmed),
            // so text the user typed is kept; autoTitle moves on either way.
            if (TitleInput.Text.Trim() == autoTitle) TitleInput.Text = suggested;
            autoTitle = suggested;
        }
        UpdateTaskText(); UpdateAvailability();
    }

    /// <summary>社員の判別は画面に出す名。氏名がない時だけユーザー名を出す</summary>
    private static string NameOf(ProjectManagementUser member) =>
        string.IsNullOrWhiteSpace(member.DisplayName) ? member.UserName : member.DisplayName;

    /// <summary>選択中の参加メンバー（重複なし・選択順）</summary>
    private List<int> SelectedMemberIds() =>
        MemberInput.Items.OfType<ListBoxItem>().Where(x => x.IsSelected).Select(x => x.Tag).OfType<int>().Distinct().ToList();

    /// <summary>
    /// Used by automated tests to read and set the title; writes go straight to the text box.
    /// </summary>
    public string ScheduleTitle { get => TitleInput.Text; set => TitleInput.Text = value; }
    public string ResultMessage => ResultText.Text;

    /// <summary>画面上の参加メンバー（選んだ順の参照用・自動テスト用）</summary>
    public IReadOnlyList<int> SelectedMembers => SelectedMemberIds();
    /// <summary>参加メンバー欄の選択方式（自動テスト用）</summary>
    public string MemberSelectionModeForTest => MemberInput.SelectionMode.ToString();
    /// <summary>参加メンバー欄の候補数（自動テスト用）</summary>
    public int MemberItemCountForTest => MemberInput.Items.Count;
    /// <summary>参加メンバー欄を指定したメンバーにする（自動テスト用）</summary>
    public void SelectMembers(params int[] ids)
    {
        // Replaces the whole selection: items whose id is not given are deselected.
        foreach (var item in MemberInput.Items.OfType<ListBoxItem>())
            item.IsSelected = item.Tag is int id && ids.Contains(id);
        UpdateAvailability();
    }
    public void SelectTask(Guid taskId) => TaskInput.SelectedItem =
        TaskInput.Items.OfType<ComboBoxItem>().FirstOrDefault(x => x.Tag is Guid id && id == taskId);
    public void SetPeriod(DateTime start, DateTime end)
    {
        // Times are written as HH:mm so TryReadDateTime can parse them back; the TextChanged
        // handlers refresh the overlap check.
        StartDateInput.SelectedDate = start.Date; StartTimeInput.Text = start.ToString("HH:mm");
        EndDateInput.SelectedDate = end.Date; EndTimeInput.Text = end.ToString("HH:mm");
    }
    /// <summary>終了日時の時刻の欄を空にする（自動テスト用）</summary>
    public void ClearEndTime()
    {
        // A blank end time makes SaveAsync use the implied end.
        EndTimeInput.Text = "";
        UpdateResourceNote();   // 終了未入力の注記を出し直す
    }

    /// <summary>指定した車両・機材設備を選ぶ（自動テスト用）</summary>
    public void SelectResources(params Guid[] ids)
    {
        // Ids are matched across both lists, so a single call can select vehicles and equipment
        // together.
        foreach (var item in VehicleInput.Items.OfType<ListBoxItem>().Concat(EquipmentInput.Items.OfType<ListBoxItem>()))
            item.IsSelected = item.Tag is Guid id && ids.Contains(id);
        UpdateResourceNote();
    }
    /// <summary>車両・機材設備の注記（自動テスト用）</summary>
    public string ResourceNoteText => ResourceNote.Text;
    /// <summary>車両欄の候補数（自動テスト用）</summary>
    public int VehicleCandidateCount =>
        VehicleInput.Items.OfType<ListBoxItem>().Count(x => x.Tag is Guid);

    /// <summary>
    /// In a SmallTask scope the text warns that saving waits for a task; other scopes say the entry
    /// covers the whole scope.
    /// </summary>
    private void UpdateTaskText() => TaskText.Text = selectedTask == null
        ? (scope.Type == ProjectScheduleScopeType.SmallTask
            ? "Sタスクを選んでください。選ぶまでは保存しません。"
            : "この範囲全体に入れます。必要なときだけSタスクを選んでください。")
        : "選んだSタスク：" + selectedTask.Name;

    /// <summary>
    /// Combines the picker date with an hh:mm time and fails when either is missing or unreadable.
    /// </summary>
    private static bool TryReadDateTime(DatePicker dateInput, TextBox timeInput, out DateTime value)
    {
        value = default;
        if (dateInput.SelectedDate is not DateTime date) return false;
        // The time is parsed with the invariant culture and must lie between 00:00 and 23:59.
        if (!TimeSpan.TryParseExact(timeInput.Text?.Trim(), @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var time)
            || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1)) return false;
        // Returns true unless the combined value equals default(DateTime).
        return (value = date.Date.Add(time)) != default;
    }

    /// <summary>保存前の確認。時刻が確認できない予定は、保存してよい状態とは見なさない。</summary>
    private void UpdateAvailability()
    {
        // Handlers can fire while the window is still being built, before the text block exists.
        if (EmployeeAvailabilityText == null) return;
        var selected = SelectedMemberIds();
        // The check runs only with at least one member and a readable period whose end is after
        // its start; a blank end time leaves only the hint shown.
        if (selected.Count == 0 || !TryReadDateTime(StartDateInput, StartTimeInput, out var start)
            || !TryReadDateTime(EndDateInput, EndTimeInput, out var end) || end <= start)
        { EmployeeAvailabilityText.Text = "参加メンバーと開始・終了を選択すると、このプロジェクト内の予定の重複を確認できます。"; return; }
        var unknown = 0; var conflicts = new List<string>();
        foreach (var id in selected)
        {
            // Local times are converted with the local UTC offset at each moment, so a period that
            // crosses a daylight-saving change gets two different offsets.
            var snap = ProjectScheduleAvailability.ForMember(availabilityProjects, steps, id,
                new DateTimeOffset(start, TimeZoneInfo.Local.GetUtcOffset(start)), new DateTimeOffset(end, TimeZoneInfo.Local.GetUtcOffset(end)));
            unknown += snap.UnresolvedScheduleCount;
            // Conflicts are listed per member name with their count; members that are not in the
            // dictionary are left out of the list.
            if (!snap.IsAvailable && members.TryGetValue(id, out var member)) conflicts.Add($"{NameOf(member)}（{snap.Conflicts.Count} 件）");
        }
        // Any schedule with an unreadable time takes priority over listing conflicts.
        EmployeeAvailabilityText.Text = unknown > 0 ? "このプロジェクト内に時刻を確認できない予定があります。保存前に確認してください。"
            : conflicts.Count == 0 ? "選んだ参加メンバーは、このプロジェクト内の既知の予定と重複しません。"
            : "このプロジェクト内の既知の予定と重複します：" + string.Join("、", conflicts) + "。保存前に日程を調整してください。";
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync();
    public async Task SaveAsync()
    {
        // The flag and the disabled button block a second save until this one finishes; the
        // finally block restores both, also after each early return.
        if (saving) return;
        saving = true; SaveButton.IsEnabled = false;
        try
        {
            // Checks run in this order: task, members, start, end; each failure leaves the input
            // as it is and only sets ResultText.
            if (scope.Type == ProjectScheduleScopeType.SmallTask && selectedTask == null)
            { ResultText.Text = "Sタスクを選んでください。まだ保存していません。"; return; }
            var memberIds = SelectedMemberIds();
            // Every selected id must be a known member, and the list must not be empty.
            if (memberIds.Count == 0 || !memberIds.All(members.ContainsKey))
            { ResultText.Text = "参加メンバーを選んでください。まだ保存していません。"; return; }
            if (!TryReadDateTime(StartDateInput, StartTimeInput, out var start))
            { ResultText.Text = "開始・終了日時を確認してください。入力はそのままです。"; return; }
            // 終了の時刻は空でもよい。その時は 24:00 まで
            bool endImplied = EndTimeImplied;
            DateTime end;
            // With a blank end time the end comes from ResourceBooking.ImpliedEnd from the start
            // and the optional end date, so the end date picker may be empty.
            if (endImplied) end = ResourceBooking.ImpliedEnd(start, EndDateInput.SelectedDate);
            else if (!TryReadDateTime(EndDateInput, EndTimeInput, out end))
            { ResultText.Text = "開始・終了日時を確認してください。入力はそのままです。"; return; }
            // An end equal to or before the start is refused, whether it was typed or implied.
            if (end <= start) { ResultText.Text = "開始・終了日時を確認してください。入力はそのままです。"; return; }
            // Names follow the member list's item order, and memberIds[0] is passed to the command
            // separately.
            string display = string.Join("、", memberIds.Select(id => NameOf(members[id])));
            var taskId = selectedTask?.SmallTaskId ?? Guid.Empty;
            var chosen = SelectedResources();
            var chosenOutsource = SelectedOutsource();
            // Empty resource and outsource selections are sent as null, not as empty lists; a new
            // Guid is generated on each attempt.
            var command = new ProjectScheduleSaveCommand(scope, taskId, TitleInput.Text, start, end,
                display, memberIds[0], NoteInput.Text, TimeZoneInfo.Local.Id, Guid.NewGuid(), entityVersion,
                memberIds, chosen.Count > 0 ? chosen : null,
                endImplied,
                applicantId, applicantName,
                chosenOutsource.Count > 0 ? chosenOutsource : null);
            var result = await save(command);
            // 表示する終了は画面と同じもの。毎回組み立てる
            string shownEnd = endImplied ? $"{end.AddDays(-1):M/d} 24:00" : end.ToString("M/d HH:mm");
            string resNote = chosen.Count == 0 ? ""
                : "・" + string.Join("、", chosen.Select(r => r.Name));
            string outNote = chosenOutsource.Count == 0 ? "" : $"・外注 {chosenOutsource.Count} 人";
            // On failure, the message from the save delegate is shown when it has text, and
            // otherwise a generic failure message.
            ResultText.Text = result.Success
                ? $"保存しました：{TitleInput.Text.Trim()}（{start:M/d HH:mm}〜{shownEnd}・{display}{resNote}{outNote}）。戻ると工程に出ます。"
                : string.IsNullOrWhiteSpace(result.Message) ? "保存に失敗しました。入力はそのままです。" : result.Message;
            if (result.Success)
            {
                // Each successful save replaces the id, so the mail dialog always targets the
                // latest saved schedule.
                lastSavedScheduleId = result.ScheduleId;
                // The mail button is shown only when the last successful save included outsourced
                // people.
                OutsourceMailButton.Visibility = chosenOutsource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            // 保存後も同じ画面のまま次の予定を始められるように、版を進める
            if (result.Success) entityVersion = project.UpdatedAt ?? entityVersion;
        }
        finally { saving = false; SaveButton.IsEnabled = true; }
    }

    /// <summary>
    /// The result of the edit dialog is not checked; the change notice is raised and the project
    /// name refreshed after any return.
    /// </summary>
    private async void EditBasicInfo_Click(object sender, RoutedEventArgs e)
    {
        if (editBasicInfo == null) return;
        await editBasicInfo();
        ProjectChangeNotice.Raise(project.ProjectId, this);
        ProjectText.Text = project.Name;
    }
    private void OpenScreenHelp_Click(object sender, RoutedEventArgs e) => ScreenHelp.Open(this, "SCR-012");

    /// <summary>選んだ外注の人。候補の表示順を崩さない</summary>
    private List<ScheduleOutsourcePerson> SelectedOutsource() =>
        OutsourceInput.Items.OfType<ListBoxItem>()
            .Where(i => i.IsSelected && i.Tag is OutsourceRegistration)
            .Select(i => (OutsourceRegistration)i.Tag)
            .GroupBy(r => r.PartnerId + "/" + r.PersonId).Select(g => g.First())
            .Select(r => new ScheduleOutsourcePerson
            {
                RegistrationId = r.RegistrationId,
                PartnerId = r.PartnerId, PersonId = r.PersonId,
                PartnerName = r.PartnerName, PersonName = r.PersonName,
                Mail = r.Mail
            }).ToList();

    /// <summary>保存した予定を対象に、外注へのメールの画面を開く</summary>
    private void OutsourceMail_Click(object sender, RoutedEventArgs e)
    {
        // The mail dialog needs a saved schedule id; before the first successful save it only
        // shows a prompt.
        if (lastSavedScheduleId == Guid.Empty)
        {
            ResultText.Text = "先に予定を保存してください。";
            return;
        }
        // The id is copied to a local, so the reload lambda keeps using this schedule even if a
        // later save replaces the field.
        var scheduleId = lastSavedScheduleId;
        // The dialog is modal and owned by this window; the reload delegates are wrapped only when
        // the caller supplied them, otherwise null is passed.
        new Views.Outsourcing.OutsourceMailWindow(project, steps, scheduleId,
            applicantId, Permission.IsAdminNow(), senderMail,
            persistProject, null,
            reloadSchedule == null ? null : () => reloadSchedule(scheduleId),
            null,
            reloadUsers == null ? null : () => reloadUsers()?.Users
                .FirstOrDefault(u => u.CommonUserId == applicantId)?.UserName)
        { Owner = this }.ShowDialog();
    }

    // 自動テスト用
    public bool OutsourceBlockVisible => OutsourceBlock.Visibility == Visibility.Visible;
    /// <summary>
    /// Counts only real candidates, so the disabled placeholder item is not counted.
    /// </summary>
    public int OutsourceCandidateCount => OutsourceInput.Items.OfType<ListBoxItem>()
        .Count(i => i.Tag is OutsourceRegistration);
    /// <summary>
    /// Selection matches on PersonId only and does not refresh any note; SaveAsync reads the
    /// selection through SelectedOutsource when it runs.
    /// </summary>
    public void SelectOutsource(params string[] personIds)
    {
        foreach (var item in OutsourceInput.Items.OfType<ListBoxItem>())
            item.IsSelected = item.Tag is OutsourceRegistration r && personIds.Contains(r.PersonId);
    }
    public bool MailButtonVisible => OutsourceMailButton.Visibility == Visibility.Visible;
    /// <summary>
    /// Exposes the id from the last successful save, or Guid.Empty before any.
    /// </summary>
    public Guid LastSavedScheduleId => lastSavedScheduleId;
}
