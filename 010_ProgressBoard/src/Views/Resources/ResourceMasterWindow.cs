/*
 * Builds the vehicle and equipment master window: two tabbed panes, one per resource kind, each
 * pairing a list of active resources with an edit form. There is also a trash list of deleted
 * resources that only admins can see or restore. Every change follows the same path. The form is
 * turned into a draft, and the caller's role is reloaded. The change is applied to a copy of the
 * loaded catalog and saved against the version that was loaded. Only after a successful save is
 * the catalog re-read from the folder and the lists refilled. On any failure the catalog field
 * stays as loaded, the form keeps its input and the status line explains why.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Collections.Generic;

namespace ProgressBoard.Views.Resources;

/// <summary>車両・機材設備マスター管理（A03-RESOURCE-126）。
/// 削除は一覧から外す印を付けるだけで、予約と履歴は残す。削除できるのは登録した本人か管理者だけ。
/// 保存は開いた版に対して行い、ほかの人が先に更新していたら保存せず、入力は残す。
/// 入力の不備は、欄の赤い印と欄の下の理由行で、どの欄を直すかを伝える。</summary>
public sealed class ResourceMasterWindow : Window
{
    /// <summary>
    /// Prefix for every automation id in the window and its panes; with the trailing hyphen trimmed
    /// it also becomes the window's own automation id.
    /// </summary>
    public const string IdPrefix = "A03-RESOURCE-126-";

    /// <summary>ログイン中のユーザーから役を作る（未ログインなら何の権限もない役）。</summary>
    public static ProgressBoard.Resources.ResourceActor CurrentActor()
    {
        var u = App.User;
        // With no logged-in user the role has id 0 and no rights. A user counts as admin only
        // while enabled, and only if the role is Admin or the permission check reports admin right
        // now.
        return u == null
            ? new ProgressBoard.Resources.ResourceActor(0, IsAdmin: false, Enabled: false)
            : new ProgressBoard.Resources.ResourceActor(u.Id,
                IsAdmin: u.IsEnabled && (u.Role == LandeRia.UserRole.Admin || Permission.IsAdminNow()),
                Enabled: u.IsEnabled);
    }

    /// <summary>保存の直前に役を読み直す。既定は共通ログインを読む（テストは役を差し替える）。</summary>
    public Func<ProgressBoard.Resources.ResourceActor, ProgressBoard.Resources.ResourceActor?> ReloadActor { get; set; } = self =>
        ProgressBoard.Resources.ResourceActorReload.Reload(self);

    /// <summary>削除の確認（テストは差し替える）。</summary>
    public Func<Window, string, bool> ConfirmDelete { get; set; } = (owner, name) => Common.MessageDialogWindow.AskChoice(
        owner, "削除", $"「{name}」を削除します。\n予約と過去の履歴は残り、新しい予定では選べなくなります。よろしいですか？", "削除する", "やめる");

    /// <summary>
    /// Replaced by a new object on each Reload, so a reference taken earlier keeps the older state;
    /// it stays null until the window's Loaded event first reads the folder.
    /// </summary>
    public ProgressBoard.Resources.ResourceCatalog Catalog => catalog;
    public string StatusText => status.Text;

    readonly string folder;
    /// <summary>
    /// Fixed at construction and used for what the window shows: the delete button, the trash list
    /// and the restore button. Saves instead pass a role reloaded through ReloadActor.
    /// </summary>
    readonly ProgressBoard.Resources.ResourceActor actor;
    /// <summary>
    /// Not readonly because Reload swaps it; its Version is the base that every save checks
    /// against.
    /// </summary>
    ProgressBoard.Resources.ResourceCatalog catalog;
    readonly TabControl tabs;
    readonly Pane vehicle, equipment;
    readonly ListBox trashList;
    readonly Button restoreButton;
    readonly TextBlock status;

    /// <summary>一時保存から戻す確認（テストは差し替える）。</summary>
    public Func<Window, string, bool> ConfirmRestore { get; set; } = (owner, name) => Common.MessageDialogWindow.AskChoice(
        owner, "一時保存から戻す", $"「{name}」を元の車両・機材設備マスターへ戻します。予約と履歴はそのまま残ります。よろしいですか？", "戻す", "やめる");

    /// <summary>管理者が選んだ削除済み資源を、元のマスター一覧へ旧 resource_id のまま戻す。</summary>
    public void RestoreSelected()
    {
        // Checks run cheapest first: role, then a real selection, then the user's confirmation,
        // and only then the reload of the role and the write.
        if (!actor.IsAdmin) { SetStatus("一時保存から戻せるのは管理者だけです。", bad: true); return; }
        // The placeholder row has no Guid tag, so selecting it fails here the same way as
        // selecting nothing; an id no longer in the catalog also fails.
        if (!(trashList.SelectedItem is ListBoxItem { Tag: Guid id }) || catalog.Find(id) is not { } target)
        { SetStatus("一時保存から戻す物を選んでください。", bad: true); return; }
        if (!ConfirmRestore(this, target.DisplayName)) { SetStatus("戻すのをやめました。", bad: false); return; }
        // The role is read again after confirmation, so TryRestore judges rights as they stand at
        // save time rather than when the window opened.
        var fresh = ReloadActor(actor);
        if (fresh is null) { SetStatus("共通ログインの台帳を読めないため、保存しません（入力は残しています）。しばらくして、もう一度お試しください。", bad: true); return; }
        // Only the copy is changed; every early return below leaves the catalog field untouched.
        var draft = catalog.CloneForEdit();
        // Local time to the minute, for example 2026-10-15 09:30, is handed to the catalog as the
        // change time.
        if (!draft.TryRestore(id, fresh, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), out var retryMessage))
        { SetStatus(retryMessage, bad: true); return; }
        // The base version is the one last loaded into this window; the catch below treats
        // InvalidOperationException as another user having saved first.
        try { draft.Save(folder, catalog.Version); }
        catch (InvalidOperationException) { SetStatus("ほかの人がマスターを更新しました。入力は残しています。最新の台帳を確認してから保存してください。", bad: true); return; }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
        { SetStatus("戻した結果を確認できません。再操作せず管理者に確認してください。", bad: true); return; }
        // The folder is read again rather than trusting the copy, and the restored id is passed so
        // the pane of its kind can select it now that it is active.
        Reload(id);
        SetStatus("戻しました：" + target.DisplayName, bad: false);
    }

    /// <summary>
    /// Layout order matters in the DockPanel: the intro text docks at the top, the trash block is
    /// docked to the bottom first so it sits lowest, the status line sits above it, and the tabs,
    /// added last, fill what is left.
    /// </summary>
    public ResourceMasterWindow(string folder, ProgressBoard.Resources.ResourceActor actor)
    {
        this.folder = folder;
        this.actor = actor;
        Title = "車両・機材設備マスター管理";
        Width = 860; Height = 600; MinWidth = 760; MinHeight = 500;

        tabs = new TabControl();
        vehicle = new Pane(this, ProgressBoard.Resources.ResourceKind.Vehicle);
        equipment = new Pane(this, ProgressBoard.Resources.ResourceKind.Equipment);
        tabs.Items.Add(new TabItem { Header = "車両", Content = vehicle.Root });
        tabs.Items.Add(new TabItem { Header = "機材設備", Content = equipment.Root });
        trashList = new ListBox { Height = 92, Margin = new Thickness(0, 4, 0, 6) };
        AutomationProperties.SetAutomationId(trashList, IdPrefix + "TRASH-LIST");
        status = new TextBlock { Margin = new Thickness(14, 4, 0, 6), FontSize = 11 };
        // The status line starts in the OK color; SetStatus switches the resource key on each
        // message.
        status.SetResourceReference(TextBlock.ForegroundProperty, "OkInk");
        var root = new DockPanel { Margin = new Thickness(0) };
        var q = new TextBlock { Text = "登録してある車両・機材設備はこちらで管理します。保存すると、次の遷移から予約の候補に反映されます。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 10, 14, 6) };
        q.SetResourceReference(TextBlock.ForegroundProperty, "InkMediumBrush");
        DockPanel.SetDock(q, Dock.Top);
        root.Children.Add(q);
        trashList.SelectionChanged += (_, _) =>
        {
            // Restore is offered only to an admin with a real, Guid-tagged row selected, so the
            // placeholder row never enables it.
            var on = actor.IsAdmin && trashList.SelectedItem is ListBoxItem { Tag: Guid };
            restoreButton.IsEnabled = on;
        };
        var trash = new DockPanel { Margin = new Thickness(14, 0, 14, 0) };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var th = new TextBlock { Text = "一時保存（一覧には出ない。戻せば元のマスターへ復元）", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(th, 0); head.Children.Add(th);
        // The button starts disabled and is enabled only through the trash list's selection
        // handler.
        restoreButton = ProgressHelpView.MakeButton("元のマスターへ戻す", IdPrefix + "TRASH-RESTORE", false, new RoutedEventHandler((_, _) => RestoreSelected()), () => "車両・機材設備（選んだ行を戻す）"); restoreButton.IsEnabled = false;
        Grid.SetColumn(restoreButton, 1); head.Children.Add(restoreButton);
        DockPanel.SetDock(head, Dock.Top); trash.Children.Add(head);
        trash.Children.Add(trashList);
        DockPanel.SetDock(trash, Dock.Bottom);
        root.Children.Add(trash);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(tabs);

        Content = ProgressBoard.Styles.PageShellWindow.Wrap(root);
        AutomationProperties.SetAutomationId(this, IdPrefix.TrimEnd('-'));
        // Loading waits until the window is loaded, so no catalog exists while the constructor
        // runs.
        Loaded += (_, _) => Reload(null);
    }

    void SetStatus(string text, bool bad)
    {
        status.Text = text;
        // Setting a resource reference instead of a fixed brush keeps the color tied to the
        // current theme's OkInk or NgInk entry.
        status.SetResourceReference(TextBlock.ForegroundProperty, bad ? "NgInk" : "OkInk");
    }

    /// <summary>
    /// Any kind other than Vehicle maps to the second tab, and PaneOf below follows the same rule.
    /// </summary>
    public void SelectTab(ProgressBoard.Resources.ResourceKind kind) => tabs.SelectedIndex = kind == ProgressBoard.Resources.ResourceKind.Vehicle ? 0 : 1;
    public Pane PaneOf(ProgressBoard.Resources.ResourceKind kind) => kind == ProgressBoard.Resources.ResourceKind.Vehicle ? vehicle : equipment;

    /// <summary>保存のあと、台帳を読み直してから表へ返す。</summary>
    void Reload(Guid? select)
    {
        // Both panes are refilled from the freshly loaded catalog with the same selection id; only
        // the pane whose kind matches the id selects it.
        catalog = ProgressBoard.Resources.ResourceCatalog.Load(folder);
        vehicle.FillList(catalog, select);
        equipment.FillList(catalog, select);
        trashList.Items.Clear();
        if (actor.IsAdmin)
        {
            // Deleted items are listed grouped by kind and then by ordinal name order; non-admins
            // get no rows at all, only the placeholder below.
            foreach (var item in catalog.Items.Where(x => !x.IsActive).OrderBy(x => x.Kind).ThenBy(x => x.DisplayName, StringComparer.Ordinal))
            {
                var row = new ListBoxItem { Content = $"{(item.Kind == ProgressBoard.Resources.ResourceKind.Vehicle ? "車両" : "機材設備")}｜{item.DisplayName}｜削除済み {item.DeletedAt}", Tag = item.ResourceId };
                AutomationProperties.SetAutomationId(row, IdPrefix + "TRASH-" + item.ResourceId.ToString("N"));
                trashList.Items.Add(row);
            }
        }
        // The placeholder is disabled and untagged, so it cannot be selected for restore and is
        // not counted by TrashedCount.
        if (trashList.Items.Count == 0) trashList.Items.Add(new ListBoxItem { Content = actor.IsAdmin ? "（一時保存に何もありません）" : "（一時保存の一覧は管理者だけが確認できます）", IsEnabled = false });
    }

    /// <summary>テストから見る。</summary>
    public int TrashedCount => trashList.Items.OfType<ListBoxItem>().Count(x => x.Tag is Guid);

    /// <summary>
    /// An id that is not listed sets the selection to null, which through the selection handler
    /// disables the restore button.
    /// </summary>
    public void SelectTrashedForTest(Guid id) => trashList.SelectedItem =
        trashList.Items.OfType<ListBoxItem>().FirstOrDefault(x => x.Tag is Guid target && target == id);

    /// <summary>テストが状態を見る。</summary>
    public bool HasTrashTab => tabs.Items.OfType<TabItem>().Any(x => string.Equals(x.Header?.ToString(), "一時保存から戻す", StringComparison.Ordinal));
    public bool RestoreActionEnabled => restoreButton.IsEnabled;

    /// <summary>
    /// One pane per resource kind; it reads the owner's catalog, role and folder, and reports
    /// through the owner's status line.
    /// </summary>
    public sealed class Pane
    {
        public DockPanel Root { get; }
        public ListBox List { get; }
        /// <summary>
        /// Keyed by field name such as Maker; Draft, ShowItem and the error markings all look
        /// fields up by these keys, so error keys from the catalog must use the same names to be
        /// shown.
        /// </summary>
        public Dictionary<string, Control> Inputs { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, TextBlock> Reasons { get; } = new(StringComparer.Ordinal);
        public Button SaveButton { get; }
        public Button NewButton { get; }
        public Button DeleteButton { get; }
        public Guid? EditingId => editing;

        readonly ResourceMasterWindow owner;
        readonly ProgressBoard.Resources.ResourceKind kind;
        /// <summary>
        /// Null means the form holds a new entry; otherwise it is the id of the resource being
        /// edited, and Draft reuses it so a save updates that record.
        /// </summary>
        Guid? editing;

        public Pane(ResourceMasterWindow owner, ProgressBoard.Resources.ResourceKind kind)
        {
            this.owner = owner;
            this.kind = kind;
            Root = new DockPanel();
            List = new ListBox { MinWidth = 260, Margin = new Thickness(0, 0, 12, 0) };
            var k = kind == ProgressBoard.Resources.ResourceKind.Vehicle ? "VEHICLE" : "EQUIP";
            AutomationProperties.SetAutomationId(List, IdPrefix + k + "-LIST");
            // Only selecting a tagged row loads the form; clearing the selection leaves the form
            // as it is.
            List.SelectionChanged += (_, _) => { if (List.SelectedItem is ListBoxItem { Tag: Guid id }) ShowItem(id); };

            var form = new Grid { Margin = new Thickness(0) };
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Vehicle panes get five own fields and equipment panes four; both kinds then add
            // maintenance date and note, giving seven and six fields.
            if (kind == ProgressBoard.Resources.ResourceKind.Vehicle)
            {
                Row("VehicleType", "車種（必須）", new TextBox(), "TYPE");
                Row("Maker", "メーカー（必須）", new TextBox(), "MAKER");
                Row("Number", "ナンバー", new TextBox(), "NUMBER");
                Row("UseStartDate", "利用開始日（例 2026-10-15）", new TextBox(), "USE-START");
                Row("InspectionDate", "車検日程（例 2026-10-15）", new TextBox(), "INSPECTION");
            }
            else
            {
                // The category box starts empty and is filled from the active categories in
                // FillList.
                Row("CategoryId", "機材設備の種類（必須）", new ComboBox(), "CATEGORY");
                Row("Name", "名称（必須）", new TextBox(), "NAME");
                Row("Maker", "メーカー", new TextBox(), "MAKER");
                Row("PurchaseDate", "購入日（例 2026-10-15）", new TextBox(), "PURCHASE");
            }
            Row("LastMaintenanceDate", "最終メンテ日（例 2026-10-15）", new TextBox(), "MAINT");
            Row("Note", "備考", new TextBox { AcceptsReturn = true, MinHeight = 56, TextWrapping = TextWrapping.Wrap }, "NOTE");

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            // New clears the form and selection by showing a null id, so the next save creates a
            // record.
            NewButton = MakeButton("新しく登録", k + "-NEW", false, () => ShowItem(null));
            SaveButton = MakeButton("保存する", k + "-SAVE", true, Save);
            DeleteButton = MakeButton("削除する", k + "-DELETE", false, Delete);
            // Delete stays disabled until ShowItem loads a row the current role may delete.
            DeleteButton.IsEnabled = false;
            DeleteButton.ToolTip = "削除できるのは登録した本人か管理者だけです。";
            buttons.Children.Add(NewButton);
            buttons.Children.Add(SaveButton);
            buttons.Children.Add(DeleteButton);

            var inner = new StackPanel();
            inner.Children.Add(form);
            inner.Children.Add(buttons);

            var list = new TextBlock { Text = kind == ProgressBoard.Resources.ResourceKind.Vehicle ? "登録してある車両" : "登録してある機材設備", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            var dock = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };
            DockPanel.SetDock(list, Dock.Top);
            dock.Children.Add(list);
            dock.Children.Add(List);
            Root.Children.Add(dock);
            Root.Children.Add(new ScrollViewer { Content = inner, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Root.Margin = new Thickness(0, 8, 0, 0);

            void Row(string field, string label, Control input, string id)
            {
                // Each field takes two grid rows: label and input share the first, the reason line
                // sits below the input. The first field uses rows 0 and 1, the second rows 2 and
                // 3, and so on.
                var r1 = form.RowDefinitions.Count;
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { Text = label, Margin = new Thickness(0, 6, 10, 2), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(l, r1); Grid.SetColumn(l, 0);
                form.Children.Add(l);
                input.Margin = new Thickness(0, 4, 0, 0);
                input.MinWidth = 320;
                AutomationProperties.SetAutomationId(input, IdPrefix + k + "-" + id);
                AutomationProperties.SetName(input, label);
                Grid.SetRow(input, r1); Grid.SetColumn(input, 1);
                form.Children.Add(input);

                // 欄の下に出す理由行
                var reason = new TextBlock { FontSize = 11, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap };
                reason.SetResourceReference(TextBlock.ForegroundProperty, "NgInk");
                AutomationProperties.SetAutomationId(reason, IdPrefix + k + "-" + id + "-REASON");
                Grid.SetRow(reason, r1 + 1); Grid.SetColumn(reason, 1);
                form.Children.Add(reason);
                // Inputs and Reasons are filled with the same key, so each reason line always has
                // its input.
                Inputs[field] = input;
                Reasons[field] = reason;
            }
        }

        /// <summary>
        /// Ids passed in already carry the kind, for example VEHICLE-SAVE, and get the window
        /// prefix added here.
        /// </summary>
        static Button MakeButton(string text, string id, bool primary, Action click)
        {
            var b = new Button { Content = text, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
            b.SetResourceReference(StyleProperty, primary ? "BrilevioButtonPrimary" : "BrilevioButton");
            AutomationProperties.SetAutomationId(b, IdPrefix + id);
            b.Click += (_, _) => click();
            return b;
        }

        public void FillList(ProgressBoard.Resources.ResourceCatalog catalog, Guid? select)
        {
            List.Items.Clear();
            // Only active items of this pane's kind are listed; deleted ones appear in the owner's
            // trash list instead.
            foreach (var item in catalog.Active(kind))
            {
                var row = new ListBoxItem { Content = item.DisplayName, Tag = item.ResourceId };
                AutomationProperties.SetName(row, item.DisplayName);
                List.Items.Add(row);
            }
            if (kind == ProgressBoard.Resources.ResourceKind.Equipment && Inputs.TryGetValue("CategoryId", out var cat) && cat is ComboBox combo)
            {
                // The chosen category is kept by Guid across the refill. If it is no longer among
                // the active categories, FirstOrDefault yields null and the box ends up empty.
                var keep = (combo.SelectedItem as ComboBoxItem)?.Tag as Guid?;
                combo.Items.Clear();
                foreach (var c in catalog.ActiveCategories()) combo.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
                if (keep is { } g) combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (Guid)i.Tag! == g);
            }
            // Selection only happens when the id exists and is of this pane's kind. Setting
            // SelectedItem fires the selection handler, which loads the form through ShowItem.
            if (select is { } id && catalog.Find(id) is { } hit && hit.Kind == kind)
                List.SelectedItem = List.Items.OfType<ListBoxItem>().FirstOrDefault(i => (Guid)i.Tag! == id);
        }

        /// <summary>
        /// Fields that are not text boxes, such as the category box, read as an empty string.
        /// </summary>
        string Text(string field) => (Inputs[field] as TextBox)?.Text ?? "";
        void SetText(string field, string value) { if (Inputs[field] is TextBox t) t.Text = value; }

        public void ShowItem(Guid? id)
        {
            ClearReasons();
            // An id not found in the catalog behaves like null: the form is blanked and treated as
            // a new entry.
            var row = id is { } g ? owner.catalog.Find(g) : null;
            editing = row?.ResourceId;
            if (kind == ProgressBoard.Resources.ResourceKind.Vehicle)
            {
                SetText("VehicleType", row?.VehicleType ?? "");
                SetText("Maker", row?.Maker ?? "");
                SetText("Number", row?.Number ?? "");
                SetText("UseStartDate", row?.UseStartDate ?? "");
                SetText("InspectionDate", row?.InspectionDate ?? "");
            }
            else
            {
                // A category not present in the box, or a blank form, leaves no item selected.
                if (Inputs["CategoryId"] is ComboBox combo)
                    combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => ((Guid?)i.Tag) == row?.CategoryId);
                SetText("Name", row?.Name ?? "");
                SetText("Maker", row?.Maker ?? "");
                SetText("PurchaseDate", row?.PurchaseDate ?? "");
            }
            SetText("LastMaintenanceDate", row?.LastMaintenanceDate ?? "");
            SetText("Note", row?.Note ?? "");
            // Clearing the list selection for a new entry keeps the list from showing a row the
            // form is not editing.
            if (row == null) List.SelectedItem = null;
            // Rights are checked with the window's fixed role; Delete checks the same rule again
            // before asking.
            DeleteButton.IsEnabled = row != null && ProgressBoard.Resources.ResourceCatalog.CanDelete(row, owner.actor);
        }

        public ProgressBoard.Resources.ResourceItem Draft()
        {
            // A new entry gets a fresh Guid on every call; Save then stores it in editing so
            // further saves update that record instead of adding another.
            var item = new ProgressBoard.Resources.ResourceItem
            {
                ResourceId = editing ?? Guid.NewGuid(),
                Kind = kind,
            };
            if (kind == ProgressBoard.Resources.ResourceKind.Vehicle)
            {
                item.VehicleType = Text("VehicleType");
                item.Maker = Text("Maker");
                item.Number = Text("Number");
                item.UseStartDate = Text("UseStartDate");
                item.InspectionDate = Text("InspectionDate");
            }
            else
            {
                // With no category chosen, CategoryId is null, leaving the catalog's validation to
                // report the field.
                item.CategoryId = (Inputs["CategoryId"] as ComboBox)?.SelectedItem is ComboBoxItem c ? (Guid?)c.Tag : null;
                item.Name = Text("Name");
                item.Maker = Text("Maker");
                item.PurchaseDate = Text("PurchaseDate");
            }
            item.LastMaintenanceDate = Text("LastMaintenanceDate");
            item.Note = Text("Note");
            return item;
        }

        void ClearReasons()
        {
            // Resets every reason line and clears the local border values so the style's own
            // border shows again.
            foreach (var (field, label) in Reasons)
            {
                label.Text = "";
                label.Visibility = Visibility.Collapsed;
                Inputs[field].ClearValue(BorderBrushProperty);
                Inputs[field].ClearValue(BorderThicknessProperty);
            }
        }

        void ShowReasons(IReadOnlyDictionary<string, string> errors)
        {
            ClearReasons();
            Control? first = null;
            // Errors for keys this pane has no field for are skipped. The first marked field in
            // the dictionary's enumeration order gets focus.
            foreach (var (field, message) in errors)
            {
                if (!Reasons.TryGetValue(field, out var label)) continue;
                label.Text = message;
                label.Visibility = Visibility.Visible;
                Inputs[field].BorderBrush = Brushes.Firebrick;
                Inputs[field].BorderThickness = new Thickness(2);
                first ??= Inputs[field];
            }
            first?.Focus();
        }

        /// <summary>欄ごとの理由（出ていなければ空）。</summary>
        public string ReasonOf(string field) => Reasons.TryGetValue(field, out var label) && label.Visibility == Visibility.Visible ? label.Text : "";

        /// <summary>保存の直前に役を読み直す。読めなければ理由を出して null を返す。</summary>
        ProgressBoard.Resources.ResourceActor FreshActor()
        {
            // On a failed read the status is set here, so callers only need to stop when null
            // comes back.
            var a = owner.ReloadActor(owner.actor);
            if (a is null) owner.SetStatus("共通ログインの台帳を読めないため、保存しません（入力は残しています）。しばらくして、もう一度お試しください。", bad: true);
            return a;
        }

        public void Save()
        {
            var draft = Draft();
            // The base version is taken before anything else so the save compares against the
            // ledger this form was shown from.
            var baseVersion = owner.catalog.Version;
            if (FreshActor() is not { } fresh) return;     // 共通ログインを読めない間は触らない／入力はそのまま
            var next = owner.catalog.CloneForEdit();       // 手元の台帳の写しに積む
            // Validation errors go to the fields. The message goes to the status line, or a
            // general hint when the catalog returns an empty message.
            if (!next.TryUpsert(draft, fresh, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), out var reasons, out var message))
            { ShowReasons(reasons); owner.SetStatus(message.Length > 0 ? message : "入れていない欄があります。欄の理由を見て直してください（入力は残しています）。", bad: true); return; }
            try { next.Save(owner.folder, baseVersion); }
            catch (InvalidOperationException)              // 遅刻した版は積まない：自分の入力はこの窓に残し、最新の台帳を確認してから保存し直してもらう
            { owner.SetStatus("ほかの人がマスターを更新しました。入力は残しています。最新の台帳を確認してから保存してください。", bad: true); return; }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
            { owner.SetStatus("保存先に書けませんでした。入力は残しています。もう一度お試しください。", bad: true); return; }
            // Only after a successful write: editing is set to the saved id, the folder is read
            // again, and the form is reloaded from the re-read record.
            editing = draft.ResourceId;
            owner.Reload(draft.ResourceId);
            ShowItem(draft.ResourceId);
            // The name shown comes from the re-read catalog, so it is whatever was actually
            // stored.
            owner.SetStatus("保存しました：" + owner.catalog.Find(draft.ResourceId)?.DisplayName, bad: false);
        }

        public void Delete()
        {
            // Needs a record loaded in the form that still exists in the current catalog.
            if (editing is not { } id || owner.catalog.Find(id) is not { } target)
            {
                owner.SetStatus("一覧から削除する物を選んでください。", bad: true);
                return;
            }
            // This check uses the window's role; TryDelete below gets the reloaded role, so rights
            // lost since opening are caught there.
            if (!ProgressBoard.Resources.ResourceCatalog.CanDelete(target, owner.actor))
            {
                owner.SetStatus("削除できるのは登録した本人か管理者だけです。", bad: true);
                return;
            }
            if (!owner.ConfirmDelete(owner, target.DisplayName))
            {
                owner.SetStatus("削除をやめました。", bad: false);
                return;
            }
            // As in Save, the base version is read before the role reload and the copy.
            var baseVersion = owner.catalog.Version;
            if (FreshActor() is not { } fresh) return;
            var next = owner.catalog.CloneForEdit();
            if (!next.TryDelete(id, fresh, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), out var message))
            { owner.SetStatus(message, bad: true); return; }
            try { next.Save(owner.folder, baseVersion); }
            catch (InvalidOperationException)
            { owner.SetStatus("ほかの人がマスターを更新しました。入力は残しています。最新の台帳を確認してから保存してください。", bad: true); return; }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
            { owner.SetStatus("保存先に書けませんでした。削除していません。もう一度お試しください。", bad: true); return; }
            // After a delete, nothing is selected and the form is blanked, since the item has left
            // this pane's list.
            owner.Reload(null);
            ShowItem(null);
            owner.SetStatus("削除しました：" + target.DisplayName + "（予約と履歴は残ります）", bad: false);
        }

        /// <summary>テストが入力する。</summary>
        public void SetVehicle(string type, string maker, string number = "", string useStart = "", string inspection = "", string maint = "", string note = "")
        {
            // Fills the vehicle fields directly without validation; on an equipment pane these
            // keys are missing from Inputs and the lookup throws.
            SetText("VehicleType", type); SetText("Maker", maker); SetText("Number", number);
            SetText("UseStartDate", useStart); SetText("InspectionDate", inspection);
            SetText("LastMaintenanceDate", maint); SetText("Note", note);
        }

        public void SetEquipment(string categoryName, string name, string maker = "", string purchase = "", string maint = "", string note = "")
        {
            // The category is matched by its displayed name; with no match the box ends up with no
            // selection.
            if (Inputs["CategoryId"] is ComboBox combo)
                combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Content, categoryName));
            SetText("Name", name); SetText("Maker", maker); SetText("PurchaseDate", purchase);
            SetText("LastMaintenanceDate", maint); SetText("Note", note);
        }

        /// <summary>テストが入力欄を読む。</summary>
        public string TextOf(string field) => Text(field);
        /// <summary>
        /// Marked means the field's border is the exact brush ShowReasons sets; ClearReasons
        /// removes it.
        /// </summary>
        public bool IsMarked(string field) => Inputs[field].BorderBrush == Brushes.Firebrick;
    }
}
