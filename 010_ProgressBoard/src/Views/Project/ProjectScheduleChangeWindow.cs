/*
 * Edits one existing project schedule entry in a dialog. The constructor copies the entry into the
 * title, date-picker, HH:mm, note and resource-list controls, and enables saving only when
 * ProjectScheduleChange.CanModify allows the actor. SaveAsync reads the controls back through
 * BuildRequest, which checks the period and gathers the ticked resources, then passes the request
 * to the injected apply delegate and shows the outcome in the status line. Exceptions during
 * saving go to a daily error log through RecordSaveFailure and are replaced on screen by
 * SaveFailedText. The public seams let callers set and read the inputs without clicking through
 * the UI.
 */
namespace ProgressBoard.Views.Project;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ProgressBoard.Resources;

/// The "予定の変更" window. Pre-fills title/time/resources/note from the
/// selected entry; the only editable period controls are the date pickers and HH:mm boxes — no free
/// seconds. Leaving the end time empty uses implied 24:00. Saving shows 保存しました only on success.
public sealed class ProjectScheduleChangeWindow : Window
{
    /// Prefix of every automation id in this window.
    public const string IdPrefix = "S016-PS-CHANGE-";
    /// <summary>
    /// Shown for any exception during saving; nothing clears the inputs, so the user can press save
    /// again.
    /// </summary>
    public const string SaveFailedText = "保存できませんでした。入力は残っています。もう一度［保存する］を押すか、画面を閉じて予定を読み直してください。";

    private readonly ProjectData project;
    private readonly ProjectScheduleEntry entry;
    private readonly int actorId;
    private readonly string actorName;
    private readonly bool isAdmin;
    /// <summary>
    /// Performs the actual save and returns whether the change was stored, plus a message that
    /// SaveAsync shows instead of its own failure sentence when the message is not blank.
    /// </summary>
    private readonly Func<ProjectScheduleChangeRequest, Task<(bool Saved, string Message)>> apply;
    private readonly TextBox title = new TextBox();
    private readonly DatePicker startDate = new DatePicker();
    private readonly TextBox startTime = new TextBox { Width = 80 };
    private readonly DatePicker endDate = new DatePicker();
    private readonly TextBox endTime = new TextBox { Width = 80 };
    private readonly TextBox note = new TextBox { AcceptsReturn = true, MinHeight = 56, TextWrapping = TextWrapping.Wrap };
    private readonly ListBox vehicles = new ListBox { SelectionMode = SelectionMode.Multiple, MaxHeight = 100 };
    private readonly ListBox equipment = new ListBox { SelectionMode = SelectionMode.Multiple, MaxHeight = 100 };
    private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button saveButton;
    /// <summary>
    /// True while an apply call is awaited; SaveAsync checks it first, so a second click during the
    /// await does nothing.
    /// </summary>
    private bool saving;

    /// <summary>
    /// Set only after apply reports success, so the caller can tell a real save from closing with
    /// やめる.
    /// </summary>
    public bool Saved { get; private set; }
    /// The save failure is a coded entry in the error log, not a silent swallow.
    public const string SaveFailureCode = "A03-SCHEDULE-CHANGE-SAVE";

    public string StatusText => status.Text;          // a tiny read seam
    public string TitleText { get => title.Text; set => title.Text = value; }
    /// <summary>
    /// Dates go to the pickers and times to the boxes as HH:mm, so seconds are dropped: 10:05:30
    /// becomes 10:05.
    /// </summary>
    public void SetPeriod(DateTime s, DateTime e)
    {
        startDate.SelectedDate = s.Date; startTime.Text = s.ToString("HH:mm");
        endDate.SelectedDate = e.Date; endTime.Text = e.ToString("HH:mm");
    }
    public void ClearEndTime() => endTime.Text = "";    // leave blank → implied 24:00

    /// Marks the resources with those ids (cars/equipment tick boxes pre-filled like the create window).
    public void SelectResources(params Guid[] ids)
    {
        // Every item in both lists is reassigned, so any item whose Tag is not among ids ends up
        // unselected, including the disabled placeholder.
        foreach (var it in vehicles.Items.OfType<ListBoxItem>().Concat(equipment.Items.OfType<ListBoxItem>()))
            it.IsSelected = it.Tag is System.Guid g && ids.Contains(g);
    }
    public bool CanSaveNow => saveButton.IsEnabled;    // permission: who may even press it

    /// Records a failed save to the error log and returns the error reference.
    public static string RecordSaveFailure(Exception ex)
    {
        // The reference is the first eight hex digits of a fresh GUID, and it is returned even
        // when writing the log throws, because the catch below ignores that.
        string reference = Guid.NewGuid().ToString("N")[..8];
        try
        {
            // The folder is read on each call, so replacing ErrorLogFolder affects the next
            // failure.
            string folder = ErrorLogFolder();
            Directory.CreateDirectory(folder);
            // Appends one line to a file named after today's date, holding the time,
            // SaveFailureCode, the exception type name and the reference; the exception message is
            // not written.
            File.AppendAllText(
                Path.Combine(folder, $"{DateTime.Now:yyyyMMdd}.log"),
                $"{DateTime.Now:HH:mm:ss} {SaveFailureCode} {ex.GetType().Name} {reference}{Environment.NewLine}");
        }
        catch (Exception) { }
        return reference;
    }

    /// Where daily error logs go; settable so the folder can be replaced.
    public static Func<string> ErrorLogFolder { get; set; } =
        () => Path.Combine(A03LocalUserData.Root(), "IXVOFEN", "A03_エラー");

    /// <summary>
    /// Fields are assigned first because Fill reads entry. The layout is built next, and the
    /// controls are filled from the entry last.
    /// </summary>
    public ProjectScheduleChangeWindow(ProjectData project, ProjectScheduleEntry entry, ResourceCatalog catalog, int actorId, string actorName, bool isAdmin,
        Func<ProjectScheduleChangeRequest, Task<(bool Saved, string Message)>> apply)
    {
        this.project = project; this.entry = entry;
        this.actorId = actorId; this.actorName = actorName; this.isAdmin = isAdmin; this.apply = apply;
        Title = "予定の変更"; Width = 620; Height = 640; MinWidth = 520; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "PageBg");

        AutomationProperties.SetAutomationId(title, IdPrefix + "TITLE");
        AutomationProperties.SetAutomationId(startDate, IdPrefix + "START-DATE");
        AutomationProperties.SetAutomationId(startTime, IdPrefix + "START-TIME");
        AutomationProperties.SetAutomationId(endDate, IdPrefix + "END-DATE");
        AutomationProperties.SetAutomationId(endTime, IdPrefix + "END-TIME");
        AutomationProperties.SetAutomationId(note, IdPrefix + "NOTE");
        AutomationProperties.SetAutomationId(vehicles, IdPrefix + "VEHICLE");
        AutomationProperties.SetAutomationId(equipment, IdPrefix + "EQUIP");
        AutomationProperties.SetAutomationId(status, IdPrefix + "STATUS");

        var panel = new StackPanel();
        // When the entry has no creator name, （記録なし） is shown instead.
        panel.Children.Add(Caption(project.Name + "　登録した人：" + (string.IsNullOrWhiteSpace(entry.CreatedByName) ? "（記録なし）" : entry.CreatedByName)));
        panel.Children.Add(Caption("予定名")); panel.Children.Add(title);
        panel.Children.Add(Caption("開始日時")); panel.Children.Add(Row(startDate, startTime));
        panel.Children.Add(Caption("終了日時（時刻を空にすると当日 24:00 まで）")); panel.Children.Add(Row(endDate, endTime));
        panel.Children.Add(Caption("作業内容")); panel.Children.Add(note);
        panel.Children.Add(Caption("車両（押すと選ぶ／外す）")); panel.Children.Add(vehicles);
        panel.Children.Add(Caption("機材設備（押すと選ぶ／外す）")); panel.Children.Add(equipment);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // SaveAsync is wired through MakeButton, whose handler catches anything that escapes
        // SaveAsync.
        saveButton = MakeButton("保存する", "SAVE", SaveAsync, primary: true);
        bar.Children.Add(saveButton);
        // IsCancel lets Esc or this button close the dialog without saving, leaving Saved false.
        var cancel = new Button { Content = "やめる", MinWidth = 110, IsCancel = true, Padding = new Thickness(12, 4, 12, 4) };
        cancel.SetResourceReference(StyleProperty, "NwsButton");
        AutomationProperties.SetAutomationId(cancel, IdPrefix + "CANCEL");
        bar.Children.Add(cancel);
        panel.Children.Add(bar);
        panel.Children.Add(status);
        Content = ProgressBoard.Controls.BrandBand.WithSmall(new ScrollViewer { Content = panel, Margin = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Title);
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "予定の変更", () => MainWindow.CurrentPerson);

        title.Text = entry.Title;
        startDate.SelectedDate = entry.Start.Date; startTime.Text = entry.Start.ToString("HH:mm");
        // An implied end is stored as midnight after the last day, so the picker shows the
        // previous day and the time box stays empty: an end at 00:00 after day D appears as D with
        // no time.
        if (entry.EndImplied) { endDate.SelectedDate = entry.End.AddDays(-1).Date; endTime.Text = ""; }
        else { endDate.SelectedDate = entry.End.Date; endTime.Text = entry.End.ToString("HH:mm"); }
        note.Text = entry.Note;
        Fill(vehicles, ResourceKind.Vehicle, catalog);
        Fill(equipment, ResourceKind.Equipment, catalog);
        // The same CanModify check decides both the status sentence and whether the save button
        // starts enabled.
        status.Text = ProjectScheduleChange.CanModify(entry, actorId, isAdmin) ? "直して［保存する］を押してください。" : "この予定を変更・取消できるのは、予定を登録した人と管理者だけです。";
        saveButton.IsEnabled = ProjectScheduleChange.CanModify(entry, actorId, isAdmin);
    }

    private void Fill(ListBox box, ResourceKind kind, ResourceCatalog? catalog)
    {
        box.Items.Clear();
        // Only bookings of this list's kind count, and a null resource list is treated as none.
        var booked = (entry.Resources ?? new List<ScheduleResource>()).Where(r => r.Kind == kind).ToList();
        var shown = new HashSet<Guid>();
        if (catalog != null)
            foreach (var r in catalog.Active(kind))
            {
                // Active catalog items start ticked when this entry already books them; their ids
                // are remembered so bookings missing from the catalog can be found.
                var it = new ListBoxItem { Content = r.DisplayName, Tag = r.ResourceId, IsSelected = booked.Any(b => b.ResourceId == r.ResourceId) };
                AutomationProperties.SetName(it, r.DisplayName);
                box.Items.Add(it); shown.Add(r.ResourceId);
            }
        // These start ticked with the （削除済み） suffix, so saving without touching them keeps the
        // booking; Selected strips the suffix again.
        foreach (var r in booked.Where(b => !shown.Contains(b.ResourceId)))            // retired but booked → keep visible
            box.Items.Add(new ListBoxItem { Content = r.Name + "（削除済み）", Tag = r.ResourceId, IsSelected = true });
        // The placeholder has no Tag, so Selected never turns it into a resource.
        if (box.Items.Count == 0)
            box.Items.Add(new ListBoxItem { Content = kind == ResourceKind.Vehicle ? "（登録された車両はありません）" : "（登録された機材設備はありません）", IsEnabled = false });
    }

    private static TextBlock Caption(string t)
    {
        var tb = new TextBlock { Text = t, FontSize = 11, Margin = new Thickness(0, 8, 0, 2), TextWrapping = TextWrapping.Wrap };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");
        return tb;
    }
    private static StackPanel Row(DatePicker d, TextBox t)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        // Row also sets the picker width and the time-box margin, so each pair is styled where it
        // is placed.
        d.Width = 170; t.Margin = new Thickness(8, 0, 0, 0);
        p.Children.Add(d); p.Children.Add(t);
        return p;
    }
    private Button MakeButton(string text, string id, Func<Task> click, bool primary)
    {
        var b = new Button { Content = text, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
        b.SetResourceReference(StyleProperty, primary ? "NwsButtonPrimary" : "NwsButton");
        AutomationProperties.SetAutomationId(b, IdPrefix + id);
        b.Click += async (_, _) =>
        {
            try { await click(); }
            catch (Exception ex)
            {
                // Record the failure instead of silently swallowing it, and show the
                // fixed failure sentence rather than the raw exception text.
                RecordSaveFailure(ex);
                status.Text = SaveFailedText;
            }
        };
        return b;
    }

    /// Builds the change request, or returns why it can't be built (the caller shows that sentence).
    public ProjectScheduleChangeRequest? BuildRequest(out string error)
    {
        error = "";
        // The start is checked first; each failure returns a sentence saying the input is kept,
        // and no control is changed.
        if (!TryRead(startDate, startTime, out var s)) { error = "開始日時を確認してください。入力はそのままです。"; return null; }
        // A blank end time, whitespace included, selects the implied end, which
        // ResourceBooking.ImpliedEnd derives from the start and the picked end day instead of
        // parsing a time.
        bool implied = string.IsNullOrWhiteSpace(endTime.Text);
        DateTime e;
        if (implied) e = ResourceBooking.ImpliedEnd(s, endDate.SelectedDate);
        else if (!TryRead(endDate, endTime, out e)) { error = "終了日時を確認してください。入力はそのままです。"; return null; }
        // Zero-length and reversed periods are rejected: with a start of 10:00, an end of 10:00 or
        // 09:30 on the same day fails.
        if (e <= s) { error = "開始・終了日時を確認してください。入力はそのままです。"; return null; }
        // Vehicles come before equipment; an empty selection is sent as null rather than as an
        // empty list.
        var resources = Selected(vehicles, ResourceKind.Vehicle).Concat(Selected(equipment, ResourceKind.Equipment)).ToList();
        return new ProjectScheduleChangeRequest(
            project.ProjectId, entry.ScheduleId, false,
            title.Text, new DateTimeOffset(s), new DateTimeOffset(e),
            implied, note.Text, resources.Count == 0 ? null : resources,
            actorId, actorName, isAdmin, "");
    }

    public async Task SaveAsync()
    {
        if (saving) return;                    // re-entry guard: a fast second click is ignored
        var req = BuildRequest(out var error);
        if (req == null) { status.Text = error; return; }
        // The flag and the disabled button are set only after validation passes, so rejected input
        // never locks the button.
        saving = true; saveButton.IsEnabled = false;
        try
        {
            var (saved, message) = await apply(req);
            // A failed apply keeps the window open with the inputs intact, and the finally block
            // re-enables the button.
            if (!saved) { status.Text = string.IsNullOrWhiteSpace(message) ? "保存に失敗しました。入力はそのままです。" : message; return; }
            Saved = true; status.Text = "保存しました。";
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog, so the window is closed directly instead.
            try { DialogResult = true; }
            catch (InvalidOperationException) { Close(); }
        }
        catch (Exception ex)
        {
            RecordSaveFailure(ex);
            status.Text = SaveFailedText;
        }
        finally { saving = false; saveButton.IsEnabled = true; }
    }

    /// <summary>
    /// Items without a Guid tag, such as the placeholder, are skipped, and the （削除済み） suffix is
    /// removed so the stored name is the resource's own name.
    /// </summary>
    private List<ScheduleResource> Selected(ListBox box, ResourceKind kind) =>
        box.Items.OfType<ListBoxItem>().Where(i => i.IsSelected && i.Tag is Guid)
           .Select(i => new ScheduleResource { Kind = kind, ResourceId = (Guid)i.Tag!, Name = (i.Content?.ToString() ?? "").Replace("（削除済み）", "") }).ToList();

    private static bool TryRead(DatePicker d, TextBox t, out DateTime value)
    {
        value = default;
        if (d.SelectedDate is not DateTime day) return false;
        // After trimming, the time must parse as hh:mm in the invariant culture. An empty box
        // fails here, which is why BuildRequest checks for a blank end time before calling this.
        if (!TimeSpan.TryParseExact(t.Text?.Trim(), @"hh\:mm", System.Globalization.CultureInfo.InvariantCulture, out var tod)) return false;
        // Any value of a whole day or more is refused, so 24:00 is never accepted here and is
        // expressed by leaving the end time blank.
        if (tod < TimeSpan.Zero || tod >= TimeSpan.FromDays(1)) return false;
        // Only the date part of the picker value is used, so any time it carries is replaced by
        // the typed one.
        value = day.Date.Add(tod);
        return value != default;
    }
}
