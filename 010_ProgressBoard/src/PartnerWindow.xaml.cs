/*
 * Shows the partner ledger (customers and suppliers in one list) and lets an admin edit it, then
 * writes the whole ledger back in one save. The constructor loads `PartnerMaster` and records a
 * JSON snapshot of it. The left list is rebuilt by `RefreshList` from `view` and the search box.
 * Picking an entry sets `selected`, and `ShowPartner` fills the right side. Edit handlers write
 * straight into `selected` or its branches and contacts, guarded by `filling`. `Save_Click`
 * resolves conflicts with other people's saves and then resets the snapshot; deletes, restores and
 * closing all compare against that snapshot to know whether a save really happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AltaRo;
using AltaRo.Wpf;
using ProgressBoard.Application.Shell;
using ProgressBoard.Application.Ai;
using JalvoVo;

namespace ProgressBoard;

/// <summary>画面24　取引先を見る　または　直す（まとめて直せる）。
/// 案件を開かずに、その取引先を見に来た人に見せる画面。
/// 顧客も外注も同じ画面で扱い、左で選んだ区分に絞って出す。</summary>
public partial class PartnerWindow : Window
{
    /// <summary>保存できたか。</summary>
    public bool Saved { get; private set; }
    /// <summary>
    /// Ledger location after `PartnerMaster.台帳の場所` has resolved it. Every `master.Save` call writes
    /// here.
    /// </summary>
    private readonly string folder;
    /// <summary>
    /// Decided once when the window opens. It gates the editable body, the save buttons, the delete
    /// and restore buttons, contact visibility and the unsaved-changes check.
    /// </summary>
    private readonly bool canEdit;
    /// <summary>
    /// The in-memory ledger. Every edit on this screen changes objects inside it directly, so
    /// unsaved edits live here until `Save_Click` writes them.
    /// </summary>
    private PartnerMaster master;
    /// <summary>
    /// The partner shown on the right, taken from the selected list item's `Tag`. It is null when
    /// the filtered list is empty or after a failed add, and every handler returns early in that
    /// case.
    /// </summary>
    private Partner selected;
    /// <summary>
    /// Set only by a failed `AddPartner_Click` and cleared on the next selection change. While
    /// true, `SaveAllowed` refuses to save so the previously shown partner is not saved by mistake.
    /// </summary>
    private bool addPartnerFailed;
    /// <summary>
    /// Which kind filter the list uses: "customer", "supplier" or "both". `ListFor` treats any
    /// value other than the last two like "customer".
    /// </summary>
    private string view = "customer";
    /// <summary>
    /// True while `ShowPartner` or a handler is putting values into controls. Change handlers see
    /// it and return, so programmatic filling is not mistaken for user edits.
    /// </summary>
    private bool filling;
    /// <summary>
    /// JSON of `master` as of the last successful load or save. Comparing it with a fresh snapshot
    /// is how unsaved changes and save success are detected.
    /// </summary>
    private string savedSnapshot = "";

    /// <summary>
    /// Builds the screen for `person`: binds control ids, loads the ledger, applies read-only mode
    /// for non-admins, fills the list, adds admin-only delete buttons and finally wraps the content
    /// in the assist panel.
    /// </summary>
    public PartnerWindow(string folder, string person)
    {
        InitializeComponent();
        ScreenControlBinder.Set(CustomerButton, "CTRL-CURRENT-PartnerWindow-001");
        ScreenControlBinder.Set(SupplierButton, "CTRL-CURRENT-PartnerWindow-002");
        ScreenControlBinder.Set(BothButton, "CTRL-CURRENT-PartnerWindow-003");
        ScreenControlBinder.Set(AddPartnerButton, "CTRL-CURRENT-PartnerWindow-004");
        ScreenControlBinder.Set(PartnerList, "F-SCR-024-0");
        ScreenControlBinder.Set(SaveButton, "CTRL-CURRENT-PartnerWindow-023");
        ScreenControlBinder.Set(LinkSaveButton, "CTRL-SCR-024-002");
        ScreenControlBinder.Set(ProjectBasicsButton, "CTRL-SCR-024-003");
        ScreenControlBinder.Set(HelpButton, "CTRL-SCR-024-HELP");
        ScreenControlBinder.Bind(this, new Dictionary<string, string>
        {
            ["＋ 支店を足す"] = "CTRL-CURRENT-PartnerWindow-017",
            ["閉じる"] = "CTRL-SCR-024-004"
        });
        // 置き場所は PartnerMaster.台帳の場所 が決める
        this.folder = folder = PartnerMaster.台帳の場所(folder);
        // Taken once, so a permission change while the window is open has no effect until it is
        // reopened.
        canEdit = Permission.IsAdminNow(person);
        master = PartnerMaster.Load(folder);
        savedSnapshot = SnapshotOf(master);              // 開いた直後を「保存している状態」にする
        // The closing handler asks about unsaved changes. It relies on `savedSnapshot` already
        // being set on the line above.
        Closing += PartnerWindow_Closing;
        SubText.Text = person + $" として開いています。\u3000置き場所：{folder}";

        // Non-admins get a read-only screen: the detail body is disabled and both add and save are
        // switched off.
        if (!canEdit)
        {
            DeniedBox.Visibility = Visibility.Visible;
            Body.IsEnabled = false;
            AddPartnerButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
        }
        // The first fill selects the first partner (no earlier selection exists), which also fills
        // the right side through `PartnerList_SelectionChanged`.
        RefreshList();

        // 権限のある人だけに　削除と削除済みの一覧のボタンを　保存ボタンの隣に出す
        if (canEdit &&
            SaveButton.Parent is DockPanel actionsAll)
        {
            // These buttons are added only when the save button sits directly in a `DockPanel`.
            // With any other parent, admins get no delete or deleted-list buttons.
            var deleteAll = new Button
            {
                Content = "この取引先を削除",
                Style = (Style)FindResource("NwsButton"),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(deleteAll, "PARTNER-DELETE");
            deleteAll.Click += (_, _) => DeletePartner();

            var deletedAll = new Button
            {
                Content = "削除済みを見る",
                Style = (Style)FindResource("NwsButton"),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(deletedAll, "PARTNER-DELETED-LIST");
            deletedAll.Click += (_, _) => ShowDeletedPartners();
            DockPanel.SetDock(deleteAll, Dock.Right);
            DockPanel.SetDock(deletedAll, Dock.Right);
            // Inserting just after the save button with `Dock.Right` places them next to it. Each
            // docked child takes its space in order from the right edge.
            int saveIndex = actionsAll.Children.IndexOf(SaveButton);
            actionsAll.Children.Insert(saveIndex + 1, deleteAll);
            actionsAll.Children.Insert(saveIndex + 2, deletedAll);
        }
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "取引先",
            () => MainWindow.CurrentPerson);

        // WPF allows an element only one logical parent, so the original content is detached from
        // the window before the assist panel takes it as a child.
        var original = Content;
        Content = null;
        Content = ProgressBoard.Views.Common.AiAssistPanel.Wrap((UIElement)original, "SCR-024");
    }

    /// <summary>
    /// The three kind buttons only switch `view` and rebuild. The current partner stays selected if
    /// it still passes the new filter.
    /// </summary>
    private void Customer_Click(object sender, RoutedEventArgs e)
    {
        view = "customer"; RefreshList();
    }

    private void Supplier_Click(object sender, RoutedEventArgs e)
    {
        view = "supplier"; RefreshList();
    }

    private void Both_Click(object sender, RoutedEventArgs e)
    {
        view = "both"; RefreshList();
    }

    private void PartnerSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // The text box can report changes before `master` is loaded in the constructor. Skipping
        // those calls avoids refreshing with no ledger.
        if (master != null)
            RefreshList();
    }

    /// <summary>紐付けボタン。選んでいる取引先を保存する（SCR-024）。</summary>
    private void LinkSave_Click(object sender, RoutedEventArgs e)
    {
        // Linking is the same action as saving, but it first insists that a partner is selected
        // and shows its own message when none is.
        if (selected == null)
        {
            MessageBox.Show(this, "関連付ける取引先を選んでください。",
                "取引先", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Save_Click(sender, e);
    }

    /// <summary>この取引先の案件を　案件番号、名前の順に並べて返す。</summary>
    internal static IReadOnlyList<ProjectData> LinkedProjects(
        PartnerMaster master, BoardData data, Partner partner) =>
        master.ProjectsOf(data, partner)
            .OrderBy(project => project.ProjectNumber, StringComparer.CurrentCulture)
            .ThenBy(project => project.Name, StringComparer.CurrentCulture)
            .ToArray();

    /// <summary>クライアント基本情報ボタン。
    /// この取引先が入っている案件を台帳から集め、一覧で選んでから
    /// その案件の画面（MainWindow）を開く。開いている間は、この窓を隠す。</summary>
    private void ProjectBasics_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected partner. The projects shown are those `master.ProjectsOf` links to it,
        // sorted by number then name by `LinkedProjects`; for example, numbers "A-10" and "A-2"
        // keep current-culture string order, not numeric order.
        if (selected == null)
        {
            MessageBox.Show(this, "取引先を選んでください。",
                "プロジェクト基本情報", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        BoardData data;
        try
        {
            // A missing data file is thrown as `FileNotFoundException`, so it reaches the same
            // warning as a load failure, with the file's own message text.
            string path = MainWindow.FindDataPath();
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("案件データがまだありません。", path);
            }
            data = new ProgressDataService().Load(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "案件一覧を読めませんでした。" + ex.Message,
                "プロジェクト基本情報", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Loading can succeed yet find nothing linked. That case gets an informational message
        // instead of an empty picker.
        var linked = LinkedProjects(master, data, selected);
        if (linked.Count == 0)
        {
            MessageBox.Show(this, "この取引先の案件はまだありません",
                "プロジェクト基本情報", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A throwaway modal picker. Each item's `Tag` holds its `ProjectData`, so the chosen item
        // leads straight back to the project.
        var picker = new Window
        {
            Owner = this,
            Title = "この取引先の案件を選ぶ",
            Width = 520,
            Height = 380,
            MinWidth = 400,
            MinHeight = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var grid = new DockPanel { Margin = new Thickness(16) };
        var openButton = new Button
        {
            Content = "基本情報を開く",
            Height = 36,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 150
        };
        DockPanel.SetDock(openButton, Dock.Bottom);
        grid.Children.Add(openButton);
        var list = new ListBox { Margin = new Thickness(0, 0, 0, 12) };
        foreach (var project in linked)
        {
            list.Items.Add(new ListBoxItem
            {
                Content = $"{project.ProjectNumber}\u3000{project.Name}",
                Tag = project
            });
        }
        grid.Children.Add(list);
        picker.Content = grid;
        // `DialogResult` is set only when an item is selected. Setting it closes the modal and
        // makes `ShowDialog` return true.
        openButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not ListBoxItem)
            {
                MessageBox.Show(picker, "案件を1つ選んでください。", "案件選択");
                return;
            }
            picker.DialogResult = true;
        };
        // Closing the picker any other way returns false or null, so nothing opens.
        if (picker.ShowDialog() != true ||
            list.SelectedItem is not ListBoxItem item)
        {
            return;
        }

        Hide();                                          // 開いた案件の画面が出る前に隠す
        try
        {
            // Reuses the main window if one exists, otherwise creates and shows a new one, then
            // asks it to open the chosen project.
            var main = MainWindow.Instance;
            if (main == null)
            {
                main = new MainWindow();
                main.Show();
            }
            main.OpenProjectFromPartner((ProjectData)item.Tag);
        }
        finally
        {
            Show();                                      // 戻るときは見せる
        }
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        ScreenHelp.Open(this, "SCR-024");
    }

    /// <summary>社名か担当者の名で　取引先の一覧を探して選ぶ。
    /// 社名が食い違っていたときは　担当者の名で拾い、それでも当たらなければ何もしない。</summary>
    public void ShowPartnerFor(string company, string contact)
    {
        // Both inputs are trimmed and null becomes empty. An empty value never matches, because of
        // the `Length > 0` checks below.
        company = (company ?? "").Trim();
        contact = (contact ?? "").Trim();
        (string view, System.Collections.Generic.IReadOnlyList<Partner> list)[] places =
        {
            ("customer", master.Customers), ("both", master.Both), ("supplier", master.Suppliers)
        };

        // Search order is customers, then both, then suppliers. The first list with a hit wins,
        // and the window switches to that view.
        foreach (var (view, list) in places)
        {
            // A company match needs exact equality with `Name` or `DisplayName`. Only when no
            // partner in that list matches does the contact name get checked, against every
            // contact in `AllContacts`.
            var hit = list.FirstOrDefault(x => company.Length > 0 && (x.Name == company || x.DisplayName == company))
                      ?? list.FirstOrDefault(x => contact.Length > 0 && x.AllContacts().Any(c => c.Item2.Name == contact));
            if (hit != null)
            {
                // The search text is cleared so the filter cannot hide the hit. The clear may also
                // trigger a refresh, and the explicit refresh after it selects `hit.Code`.
                PartnerSearchBox.Clear();
                this.view = view;
                RefreshList(hit.Code);
                return;
            }
        }
    }

    private void RefreshList(string keepCode = null)
    {
        // With no code given, the current selection is kept across the rebuild if it still passes
        // the filters.
        if (keepCode == null) keepCode = selected?.Code;

        // Button counts come from the master's own kind lists, not from `ListFor`. They ignore the
        // search text and so can differ from the number of visible items.
        CustomerButton.Content = $"顧客({master.Customers.Count})";
        SupplierButton.Content = $"外注({master.Suppliers.Count})";
        BothButton.Content = $"両方({master.Both.Count})";

        // `ListFor` drops deleted partners. "supplier" keeps suppliers, "both" keeps partners that
        // are customer and supplier, and any other view keeps customers plus partners that are
        // neither. Unused partners sort last, then by kana in ordinal order; for example, a
        // partner with both flags off shows only in the customer view.
        var list = ListFor(view, master);
        PartnerList.Items.Clear();
        ListBoxItem keep = null;
        string query = PartnerSearchBox.Text.Trim();
        // The search matches `Name` or `Kana` as a current-culture, case-insensitive substring. An
        // empty query keeps every partner.
        foreach (var partner in list.Where(p => query.Length == 0
            || p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || p.Kana.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            var listItem = new ListBoxItem
            {
                Content = Card(partner),
                Tag = partner,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            PartnerList.Items.Add(listItem);
            if (partner.Code == keepCode)
            {
                keep = listItem;
            }
        }
        // Falls back to the first item when the kept code is filtered out. Setting `SelectedItem`
        // normally raises `SelectionChanged`, which sets `selected` and refills the right side.
        PartnerList.SelectedItem = keep ?? PartnerList.Items.Cast<object>().FirstOrDefault();
        // 今の覧に　もういない人の中身を右に出しっぱなしにしない
        if (PartnerList.SelectedItem == null) { selected = null; ShowPartner(); }
    }

    /// <summary>使わない（InUse=false）取引先は　一覧に残すが末尾へ寄せる。削除済みは出さない。</summary>
    internal static IReadOnlyList<Partner> ListFor(string view, PartnerMaster master) =>
        ((master.Items ?? new List<Partner>())
            .Where(p => !p.Deleted)
            .Where(p => view == "supplier"
                ? p.IsSupplier
                : view == "both"
                    ? p.IsCustomer && p.IsSupplier
                    : p.IsCustomer || !p.IsSupplier)
            .OrderBy(p => p.InUse ? 0 : 1)
            .ThenBy(p => p.Kana, StringComparer.Ordinal)).ToList();

    /// <summary>顧客・外注の区分を　一覧の小札に出す文字にする。</summary>
    internal static string KindLabel(Partner p) =>
        p.IsCustomer && p.IsSupplier ? "顧客・外注"
        : p.IsCustomer ? "顧客"
        : p.IsSupplier ? "外注" : "区分なし";

    /// <summary>
    /// Builds one list card: a kind badge on the right, a trimmed title, a line with address, code
    /// and in-use contact count, and a coloured bar on the left.
    /// </summary>
    private static Border Card(Partner partner)
    {
        // An unused partner keeps its card but every colour switches to grey shades and the title
        // gets a suffix, so it reads as inactive.
        var unused = !partner.InUse;
        // Counts only in-use contacts across every entry in `AllContacts`.
        int staffInUse = partner.AllContacts().Count(x => x.Item2.InUse);
        string badge = KindLabel(partner);
        // The colour follows `KindLabel`'s text, so renaming a label there would change which
        // colour is picked here.
        string badgeColor = badge == "区分なし" ? "#C0392B"
            : badge == "外注" ? "#8A6A13" : badge == "顧客" ? "#2563EB" : "#1D7A4D";

        var top = new DockPanel();
        var badgeBorder = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 1),
            BorderThickness = new Thickness(1),
            BorderBrush = Paint(unused ? "#B0B7C0" : badgeColor),
            Margin = new Thickness(6, 0, 0, 0),
            Child = new TextBlock
            {
                Text = badge,
                FontSize = 11, Foreground = Paint(unused ? "#8A929C" : badgeColor)
            }
        };
        DockPanel.SetDock(badgeBorder, Dock.Right);
        top.Children.Add(badgeBorder);
        var title = new TextBlock
        {
            Text = partner.DisplayName + (unused ? "（使わない）" : ""),
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Paint(unused ? "#8A929C" : "#1B2430"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        top.Children.Add(title);
        // Blank or whitespace addresses show the fixed "not registered" text instead of an empty
        // field.
        string addressText = string.IsNullOrWhiteSpace(partner.Address)
            ? "住所は未登録" : partner.Address.Trim();
        var sub = new TextBlock
        {
            Text = $"{addressText}　・　{partner.Code}　・　担当者 {staffInUse}人",
            FontSize = 12, Foreground = Paint(unused ? "#A0A7B0" : "#69727E"),
            Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var stack = new StackPanel();
        stack.Children.Add(top);
        stack.Children.Add(sub);

        var marker = new Border
        {
            Width = 4, CornerRadius = new CornerRadius(2),
            Background = Paint(unused ? "#C9CED4" : badgeColor),
            Margin = new Thickness(0, 0, 9, 0)
        };
        var layout = new DockPanel();
        DockPanel.SetDock(marker, Dock.Left);
        layout.Children.Add(marker);
        layout.Children.Add(stack);

        return new Border
        {
            Child = layout,
            Padding = new Thickness(8, 7, 10, 7),
            Margin = new Thickness(2, 3, 2, 3),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Paint("#E5E7EB"),
            Background = Paint(unused ? "#F4F5F7" : "#FFFFFF")
        };
    }

    /// <summary>
    /// Text label placed in a grid column. It is ellipsis-trimmed so long text never widens the
    /// column.
    /// </summary>
    private static TextBlock Label(string text, int column, Brush color, double size)
    {
        var label = new TextBlock
        {
            Text = text, Foreground = color, FontSize = size,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, column);
        return label;
    }

    /// <summary>
    /// Every selection change, including programmatic ones from `RefreshList`, lands here and is
    /// the only place besides `AddPartner_Click` that sets `selected`.
    /// </summary>
    private void PartnerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        selected = (PartnerList.SelectedItem as ListBoxItem)?.Tag as Partner;
        // Choosing any entry clears a failed-add state, which makes saving possible again.
        addPartnerFailed = false;
        SaveButton.IsEnabled = canEdit && selected != null;
        LinkSaveButton.IsEnabled = canEdit && selected != null;
        ShowPartner();
    }

    /// <summary>選んだ取引先の中身を右に出す。コードは打たせない。</summary>
    private void ShowPartner()
    {
        // `filling` stays true for the whole fill so each control's change event returns early and
        // does not write back.
        filling = true;
        EmptyText.Visibility = selected == null ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;
        if (selected == null)
        {
            filling = false;
            return;
        }

        PartnerHeading.Text = $"{selected.Code}　{selected.DisplayName}　{selected.KindText}";
        NameBox.Text = selected.Name;
        KanaBox.Text = selected.Kana;
        ShortNameBox.Text = selected.ShortName;
        CustomerCheck.IsChecked = selected.IsCustomer;
        SupplierCheck.IsChecked = selected.IsSupplier;
        AddressBox.Text = selected.Address;
        PhoneBox.Text = selected.Phone;
        MailBox.Text = selected.Mail;
        PaymentBox.Text = selected.PaymentTerms;
        NoteBox.Text = selected.Note;
        PartnerUseCheck.IsChecked = selected.InUse; // 使う / 使わない を　ここで切り替える
        // Skills are joined with the same separator `Supplier_Changed` splits on. A null list
        // shows as empty.
        SkillsBox.Text = string.Join("、", selected.Skills ?? new List<string>());
        // Numbers show in the default `ToString` format with no thousands separators.
        // `Supplier_Changed` also strips commas, so typed separators parse the same way.
        UnitPriceBox.Text = selected.UnitPrice.ToString();
        AvailableBox.Text = selected.Available.ToString();
        RatingBox.Text = selected.Rating.ToString();
        RatingNoteBox.Text = selected.RatingNote;
        // The supplier-only fields appear only when the partner is marked as a supplier.
        SupplierOnlyPanel.Visibility = selected.IsSupplier ? Visibility.Visible : Visibility.Collapsed;
        // Records and branches are rebuilt while `filling` is still true, so their boxes are
        // filled without firing edits.
        FillRecords();
        FillBranches();
        filling = false;
        DetailScroll.ScrollToTop();
    }

    /// <summary>ひとつ直しただけで「次のやることは保存ボタン」と約束する。</summary>
    private void General_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores events raised while filling or with nothing selected, which keeps partner data
        // from being overwritten by half-filled controls.
        if (filling || selected == null)
        {
            return; 
        }
        // Any edit points the guide at the save button. The values below go into `selected` at
        // once, but nothing is written to disk until the save.
        MarkSaveAsNextHere();
        selected.Name = NameBox.Text;
        selected.Kana = KanaBox.Text;
        selected.ShortName = ShortNameBox.Text;
        selected.IsCustomer = CustomerCheck.IsChecked == true;
        selected.IsSupplier = SupplierCheck.IsChecked == true;
        selected.Address = AddressBox.Text;
        selected.Phone = PhoneBox.Text;
        selected.Mail = MailBox.Text;
        selected.PaymentTerms = PaymentBox.Text;
        selected.Note = NoteBox.Text;
        // 使う取引先を使わないにするときは　確かめてから変える
        bool stillInUse = PartnerUseCheck.IsChecked == true;
        // Asks only when the box goes from in use to not in use. Turning it back on, or leaving it
        // on, needs no confirmation.
        if (selected.InUse && !stillInUse)
        {
            var keepScroll = DetailScroll.VerticalOffset;    // 確認のあとでずれた分を戻す
            bool? answer = ConfirmStopUsing(selected);
            // Restoring the scroll offset and focus is queued on the dispatcher so it runs after
            // the dialog has closed and the layout has settled.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DetailScroll.ScrollToVerticalOffset(keepScroll);
                PartnerUseCheck.Focus();
            }));
            if (answer != true)
            {
                // Re-checking the box raises `Checked` again. `filling` makes that nested call
                // return at once, so the dialog is not shown a second time.
                filling = true;
                PartnerUseCheck.IsChecked = true;
                filling = false;
                stillInUse = true;
            }
        }
        // After the check above, `InUse` is false only when the user confirmed.
        selected.InUse = stillInUse;
        SupplierOnlyPanel.Visibility = selected.IsSupplier ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Yes returns true. No, the default button, and closing the box both give false, which keeps
    /// the partner in use. The property is settable, so the prompt can be replaced without touching
    /// `General_Changed`.
    /// </summary>
    internal static Func<Partner, bool?> ConfirmStopUsing { get; set; } = partner =>
        MessageBox.Show(
            $"「{partner.DisplayName}」を使わない取引先にしますか？\n" +
            $"消えずに、一覧に灰色で残ります。あとで「使う」に印を付ければ戻せます。",
            "取引先を使わない", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// Handles the supplier-only fields. Skills are always rewritten; number fields are written
    /// only when they parse.
    /// </summary>
    private void Supplier_Changed(object sender, TextChangedEventArgs e)
    {
        if (filling || selected == null)
        {
            return;
        }
        MarkSaveAsNextHere();
        // Splits on the same separator `ShowPartner` joins with, trimming items and dropping empty
        // ones; for example, "設計、 、施工" gives two skills.
        selected.Skills = SkillsBox.Text.Split('、',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Commas are removed first, so "1,200,000" becomes 1200000. An unparsable value leaves the
        // previous stored value as it was.
        if (long.TryParse(UnitPriceBox.Text.Replace(",", ""), out long unitPrice))
        {
            selected.UnitPrice = unitPrice;
        }
        if (int.TryParse(AvailableBox.Text, out int available))
        {
            selected.Available = available;
        }
        if (int.TryParse(RatingBox.Text, out int rating))
        {
            selected.Rating = rating;
        }
        selected.RatingNote = RatingNoteBox.Text;
    }

    /// <summary>直したあと、次にすることは保存だと教える。
    /// 入力と保存は別の操作（打つ ＝ 保存するのではない）。</summary>
    private void MarkSaveAsNextHere() =>
        NextHereGuide.Mark(SaveButton, "SCR-024", "保存する");

    /// <summary>年別の表（直近3年）。一致しなければ赤で知らせる。</summary>
    private void FillRecords()
    {
        // The year blocks are always rebuilt from scratch, for the three years `LastThreeYears`
        // returns from today's year.
        RecordPanel.Children.Clear();
        if (selected == null)
        {
            return;
        }
        // Each block has a sales row and an orders row, followed by a red line for each side that
        // `Mismatch` reports.
        foreach (var record in selected.LastThreeYears(DateTime.Today.Year))
        {
            var block = new Border
            {
                BorderBrush = FindBrush("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 10), Margin = new Thickness(0, 0, 0, 5)
            };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = $"{record.Year}年", FontWeight = FontWeights.Bold,
                Foreground = FindBrush("InkSub"), Margin = new Thickness(0, 0, 0, 5)
            });
            panel.Children.Add(RecordRow(record, sales: true));
            panel.Children.Add(RecordRow(record, sales: false));
            // 食い違いは　その場の赤い一行で指す（値はどちらも見えている）
            foreach (var message in new[] { record.Mismatch(sales: true), record.Mismatch(sales: false) })
            {
                if (message != null)
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = message, Foreground = Paint("#B42323"),
                        Margin = new Thickness(72, 3, 0, 0), TextWrapping = TextWrapping.Wrap
                    });
                }
            }
            block.Child = panel;
            RecordPanel.Children.Add(block);
        }
    }

    /// <summary>
    /// One row: a linked amount shown read-only, an editable typed amount, and the amount actually
    /// used with its source. Column widths add up to 496.
    /// </summary>
    private UIElement RecordRow(YearRecord record, bool sales)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var width in new[] { 72, 110, 42, 110, 42, 120 })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        }
        grid.Children.Add(Label(sales ? "売上" : "発注", 0, FindBrush("InkSub"), 13));
        // A null linked amount shows as an empty box. `Box(…, false)` makes it read-only.
        var linkedBox = Box((sales ? record.SalesLinked : record.OrdersLinked)?.ToString() ?? "", false);
        Put(grid, linkedBox, 1);
        Put(grid, Label("連動", 2, FindBrush("InkFaint"), 11), 2);
        var typedBox = Box((sales ? record.SalesTyped : record.OrdersTyped)?.ToString() ?? "", true);
        Put(grid, typedBox, 3);
        Put(grid, Label("手入力", 4, FindBrush("InkFaint"), 11), 4);
        Put(grid, Label(
            $"使用: {YearRecord.Money(sales ? record.Sales : record.Orders)} ({record.SourceOf(sales)})",
            5, FindBrush("InkSub"), 11), 5);
        // Typing writes at once and bypasses `General_Changed`, so the save guide is not marked by
        // these edits.
        typedBox.TextChanged += (_, _) =>
        {
            if (filling || selected == null)
            {
                return;
            }
            // Writes go to the record stored on the partner for that year, created if missing. The
            // `record` used for display may not be in `Records`.
            var target = EnsureRecord(record.Year);
            // An empty or unparsable entry stores null, which clears the typed amount; commas are
            // removed first, so "3,000" becomes 3000.
            long? value = long.TryParse(typedBox.Text.Replace(",", ""), out long parsed) ? parsed : null;
            if (sales)
            {
                target.SalesTyped = value;
            }
            else
            {
                target.OrdersTyped = value;
            }
        };
        return grid;
    }

    /// <summary>
    /// Returns the stored record for `year`, or appends a new one. `Records` is created if it is
    /// null so the append always works.
    /// </summary>
    private YearRecord EnsureRecord(int year)
    {
        var existing = selected.RecordOf(year);
        if (existing != null)
        {
            return existing;
        }
        var added = new YearRecord { Year = year };
        selected.Records ??= new List<YearRecord>();
        selected.Records.Add(added);
        return added;
    }

    private void FillBranches()
    {
        BranchPanel.Children.Clear();
        if (selected == null)
        {
            return;
        }
        // A null branch list is replaced by an empty one here, so later code can add to it without
        // null checks.
        selected.Branches ??= new List<Branch>();
        // The hint depends on the raw count, so a partner whose only branches are deleted shows
        // neither the hint nor any card.
        if (selected.Branches.Count == 0)
        {
            BranchPanel.Children.Add(new TextBlock
            {
                Text = "支店はまだありません。下のボタンから足せます。",
                Foreground = FindBrush("InkSub"), Margin = new Thickness(0, 0, 0, 8)
            });
        }
        // Deleted branches stay in the list, so a restore can bring them back, but they get no
        // card.
        foreach (var branch in selected.Branches.Where(b => !b.Deleted))
        {
            BranchPanel.Children.Add(BranchCard(branch));
        }
    }

    /// <summary>
    /// Builds a branch card whose boxes and checkboxes write straight into `branch` on every
    /// change, with no `filling` check, followed by its contact rows.
    /// </summary>
    private UIElement BranchCard(Branch branch)
    {
        var card = new Border { Style = (Style)FindResource("NwsCard") };
        var stack = new StackPanel();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        // Name, address and phone take a 1:2:1 share of the width, and the phone column is capped
        // at 180.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 180 });
        var (namePanel, nameBox) = Field("支店名", branch.Name);
        Put(grid, namePanel, 0);
        var (addressPanel, addressBox) = Field("住所", branch.Address);
        Put(grid, addressPanel, 1);
        var (phonePanel, phoneBox) = Field("電話", branch.Phone);
        Put(grid, phonePanel, 2);
        stack.Children.Add(grid);
        var flags = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        var mainCheck = new CheckBox { Content = "主たる窓口", IsChecked = branch.IsMain, Margin = new Thickness(0, 0, 18, 0) };
        var useCheck = new CheckBox { Content = "使う", IsChecked = branch.InUse };
        flags.Children.Add(mainCheck);
        flags.Children.Add(useCheck);
        stack.Children.Add(flags);
        // The text boxes are filled at construction, before these handlers are attached, so the
        // initial text does not write back.
        nameBox.TextChanged += (_, _) => branch.Name = nameBox.Text;
        addressBox.TextChanged += (_, _) => branch.Address = addressBox.Text;
        phoneBox.TextChanged += (_, _) => branch.Phone = phoneBox.Text;
        mainCheck.Checked += (_, _) => branch.IsMain = true;
        mainCheck.Unchecked += (_, _) => branch.IsMain = false;
        useCheck.Checked += (_, _) => branch.InUse = true;
        useCheck.Unchecked += (_, _) => branch.InUse = false;

        stack.Children.Add(new TextBlock
        {
            Text = "担当者", FontWeight = FontWeights.Bold, Foreground = FindBrush("InkSub"),
            Margin = new Thickness(0, 4, 0, 5)
        });
        // Created here so the add-contact handler can always append.
        branch.Contacts ??= new List<Contact>();
        var addContact = new Button
        {
            Content = "＋ 担当者を足す", Style = (Style)FindResource("NwsButton"),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 7, 0, 0)
        };
        // Adding a contact rebuilds every branch card. The scroll offset is saved first and
        // restored after, so the view does not jump.
        addContact.Click += (_, _) =>
        {
            var keepScroll = DetailScroll.VerticalOffset;
            branch.Contacts.Add(new Contact());
            FillBranches();
            DetailScroll.ScrollToVerticalOffset(keepScroll);
        };
        stack.Children.Add(addContact);
        // Admins get a delete button in the flags row. It routes through `DeleteBranch`, which
        // checks usage and confirms first.
        if (canEdit)
        {
            var deleteBranch = new Button
            {
                Content = "この支店を削除", Style = (Style)FindResource("NwsButton"),
                Margin = new Thickness(18, 0, 0, 0)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(deleteBranch, "PARTNER-BRANCH-DELETE");
            deleteBranch.Click += (_, _) => DeleteBranch(branch);
            flags.Children.Add(deleteBranch);
        }
        // Deleted contacts get no row but stay in the list.
        foreach (var contact in branch.Contacts)
        {
            if (!contact.Deleted)
            {
                stack.Children.Add(ContactRowWithDelete(contact, branch));
            }
        }
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Adds an admin-only delete button to the end of the contact row, when the row is a
    /// `WrapPanel`.
    /// </summary>
    private UIElement ContactRowWithDelete(Contact contact, Branch branch)
    {
        var row = ContactRow(contact);
        if (canEdit && row is WrapPanel wrap)
        {
            var deleteContact = new Button
            {
                Content = "削除", Style = (Style)FindResource("NwsButton"),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(8, 0, 0, 12)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(deleteContact, "PARTNER-CONTACT-DELETE");
            deleteContact.Click += (_, _) => DeleteContact(branch, contact);
            wrap.Children.Add(deleteContact);
        }
        return row;
    }

    /// <summary>担当者の欄の幅。メールだけ広く取る。</summary>
    internal static readonly double[] ContactFieldWidths =
        { 150, 150, 150, 150, 230, 150, 150 };

    /// <summary>
    /// Builds seven labelled boxes for one contact plus an in-use checkbox. Widths come from
    /// `ContactFieldWidths` by the same index, so both arrays must stay in the same order.
    /// </summary>
    private UIElement ContactRow(Contact contact)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        AutomationProperties.SetName(row, "担当者");
        var labels = new[] { "名前", "フリガナ", "部署", "役職", "メール", "電話", "携帯" };
        var values = new[] { contact.Name, contact.Kana, contact.Department, contact.Title,
            contact.Mail, contact.Phone, contact.Mobile };
        // 名前・メール・携帯は　権限のない人には　伏字で見せる（保存するときは　守っている欄を上書きしない）
        var boxes = new List<TextBox>();
        for (int i = 0; i < labels.Length; i++)
        {
            bool hidden = i is 0 or 4 or 6; // 名前・メール・携帯は 権限のある人にしか 見せない
            // Non-admins see the placeholder text in place of name, mail and mobile. The others
            // show real values.
            string shown = hidden ? ContactDisplayValue(canEdit, values[i]) : values[i];
            var (panel, box) = Field(labels[i], shown);
            panel.Width = ContactFieldWidths[i];
            panel.Margin = new Thickness(0, 0, 8, 6);
            AutomationProperties.SetName(box, labels[i]);
            boxes.Add(box);
            row.Children.Add(panel);
        }
        var inUseCheck = new CheckBox
        {
            Content = "使う", IsChecked = contact.InUse,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4, 0, 0, 14)
        };
        row.Children.Add(inUseCheck);

        // Writes all seven boxes back on any change. For non-admins it does nothing, so
        // placeholder text never replaces real values.
        void Write()
        {
            if (!canEdit)
            {
                return; // 見せていないだけの欄で　書き戻さない（伏字の文で上書きしない）
            }
            contact.Name = boxes[0].Text;
            contact.Kana = boxes[1].Text;
            contact.Department = boxes[2].Text;
            contact.Title = boxes[3].Text;
            contact.Mail = boxes[4].Text;
            contact.Phone = boxes[5].Text;
            contact.Mobile = boxes[6].Text;
        }
        foreach (var box in boxes)
        {
            box.TextChanged += (_, _) => Write();
        }
        // The in-use flag changes only for admins. For others the checkbox can show a different
        // state than the stored one.
        inUseCheck.Checked += (_, _) =>
        {
            if (canEdit)
            {
                contact.InUse = true;
            }
        };
        inUseCheck.Unchecked += (_, _) =>
        {
            if (canEdit)
            {
                contact.InUse = false;
            }
        };
        return row;
    }

    /// <summary>
    /// Current person trimmed, or empty if there is none. Used as the deleting person's name.
    /// </summary>
    private string Me() => (MainWindow.CurrentPerson ?? "").Trim();

    /// <summary>保存まで通ったかを返す。保存できなかったときは　戻したあとで false を返す。</summary>
    private bool SaveAfter(Action undo, string done)
    {
        Save_Click(this, new RoutedEventArgs());       // 保存できたかは Tell の文字で分けない（変更点があるのに失敗を成功と言わないため）
        // `Save_Click` resets `savedSnapshot` only on success. A match therefore means the ledger
        // as it is now was written.
        if (savedSnapshot == SnapshotOf(master))
        {
            Tell(done, false);
            return true;
        }
        undo();                                          // 保存できていないのに消えた顔をしない
        // After the undo, branch cards and the list are rebuilt so the screen shows the restored
        // state again.
        FillBranches();
        RefreshList(selected?.Code);
        Tell("保存できなかったので、消していません。もう一度試してください。", true);
        return false;
    }

    /// <summary>
    /// Deletes the selected partner with its branches and contacts, marking them deleted rather
    /// than removing them. The steps are: load projects, usage check, confirmation, mark, save. A
    /// failed save reverses the mark.
    /// </summary>
    private void DeletePartner()
    {
        if (selected == null)
        {
            return;
        }
        // The partner is captured first so later list rebuilds cannot change which partner the
        // steps act on.
        var target = selected;
        // A null result means projects could not be read. Deletion is refused because usage cannot
        // be checked.
        var projects = LoadProjects();
        if (projects == null)
        {
            Tell("案件の台帳を読めないので、消していません（使っているか確かめられません）。", true);
            return;
        }
        // A non-null message means the partner is still in use by projects, and deletion stops
        // with that message.
        string blocked = PartnerDeletion.UsageOf(target, projects, DateTime.Now, null);
        if (blocked != null)
        {
            Tell(blocked, true);
            return;
        }
        if (!AskDelete(this, "「" + target.Name + "」を削除しますか？" +
            "\n支店と担当者も一緒に削除済みになります。過去の案件の記録は残ります。" +
            "\n管理者が［削除済みを見る］から戻せます。"))
        {
            return;
        }
        // Permission and usage are checked again inside `TryDeletePartner`. Its reason text is
        // shown when it refuses.
        if (!PartnerDeletion.TryDeletePartner(target, canEdit, Me(), DateTime.Now, projects, out string reason))
        {
            Tell(reason, true);
            return;
        }
        // The undo restores with permission forced true, so rolling back after a failed save
        // cannot be refused on permission.
        SaveAfter(() => PartnerDeletion.TryRestorePartner(master, target, true, out _),
            "「" + target.Name + "」を削除しました（消してはいません。管理者が戻せます）。");
    }

    /// <summary>
    /// Same steps as `DeletePartner` for one branch, without the separate usage call:
    /// `TryDeleteBranch` is given the projects itself.
    /// </summary>
    private void DeleteBranch(Branch branch)
    {
        if (selected == null)
        {
            return;
        }
        var target = selected;

        var projects = LoadProjects();
        if (projects == null)
        {
            Tell("案件の台帳を読めないので、消していません（使っているか確かめられません）。", true);
            return;
        }
        if (!AskDelete(this, $"支店「{branch.Name}」を削除しますか？" +
            "\nこの支店の担当者も一緒に削除済みになります。管理者が戻せます。"))
        {
            return;
        }
        if (!PartnerDeletion.TryDeleteBranch(target, branch, canEdit, Me(), DateTime.Now, projects, out string reason))
        {
            Tell(reason, true);
            return;
        }
        SaveAfter(() => PartnerDeletion.TryRestoreBranch(target, branch, true, out _),
            $"支店「{branch.Name}」を削除しました（管理者が戻せます）。");
        // The cards are rebuilt so the deleted branch disappears. `SaveAfter` also rebuilds them
        // when it undoes.
        FillBranches();
    }

    /// <summary>
    /// Same steps for one contact. The `branch` argument is needed only to restore the contact if
    /// the save fails.
    /// </summary>
    private void DeleteContact(Branch branch, Contact contact)
    {
        if (selected == null)
        {
            return;
        }
        var target = selected;
        var projects = LoadProjects();
        if (projects == null)
        {
            Tell("案件の台帳を読めないので、消していません（使っているか確かめられません）。", true);
            return;
        }
        if (!AskDelete(this, $"担当者「{contact.Name}」を削除しますか？" +
            "\n管理者が戻せます。"))
        {
            return;
        }
        if (!PartnerDeletion.TryDeleteContact(target, contact, canEdit, Me(), DateTime.Now, projects, out string reason))
        {
            Tell(reason, true);
            return;
        }
        SaveAfter(() => PartnerDeletion.TryRestoreContact(target, branch, contact, true, out _),
            $"担当者「{contact.Name}」を削除しました（管理者が戻せます）。");
        FillBranches();
    }

    /// <summary>管理者だけの 削除済みの戻し画面（取引先・支店・担当者）。</summary>
    private void ShowDeletedPartners()
    {
        // Admin dialog listing deleted items. Each item's `Tag` holds the restore action for that
        // item.
        var list = new ListBox { MinHeight = 260 };
        AutomationProperties.SetAutomationId(list, "PARTNER-DELETED-ITEMS");
        // Rebuilds the list from `master`. Branches and contacts deleted together with their
        // parent are left out, because restoring the parent brings them back.
        void Refresh()
        {
            list.Items.Clear();
            foreach (var p in master.Items ?? new List<Partner>())
            {
                var thisPartner = p;
                // Loop values are copied into locals so each restore action captures its own
                // partner, branch and contact.
                if (p.Deleted)
                {
                    list.Items.Add(new ListBoxItem { Content = $"取引先　{p.Name}（{p.DeletedAt}・{p.DeletedBy}）", Tag = (Action)(() => RestorePartner(thisPartner)) });
                }
                foreach (var b in p.Branches ?? new List<Branch>())
                {
                    var branch = b;
                    if (b.Deleted && !b.DeletedWithParent)
                    {
                        list.Items.Add(new ListBoxItem { Content = $"支店　{p.Name}／{b.Name}（{b.DeletedAt}）", Tag = (Action)(() => RestoreBranch(thisPartner, branch)) });
                    }
                    foreach (var c in (b.Contacts ?? new List<Contact>()).Where(c => c.Deleted && !c.DeletedWithParent))
                    {
                        var contact = c;
                        list.Items.Add(new ListBoxItem { Content = $"担当者　{p.Name}／{b.Name}／{c.Name}（{c.DeletedAt}）", Tag = (Action)(() => RestoreContact(thisPartner, branch, contact)) });
                    }
                }
            }
            if (list.Items.Count == 0)
            {
                // With nothing to show, a disabled placeholder item appears. It has no `Tag`, so
                // Restore does nothing with it.
                list.Items.Add(new ListBoxItem { Content = "削除済みの物はありません。", IsEnabled = false });
            }
        }
        Refresh();
        var restore = new Button { Content = "戻す", Style = (Style)FindResource("NwsButtonPrimary"), Margin = new Thickness(0, 8, 8, 0) };
        AutomationProperties.SetAutomationId(restore, "PARTNER-RESTORE");
        var close = new Button { Content = "閉じる", Style = (Style)FindResource("NwsButton"), Margin = new Thickness(0, 8, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(restore);
        actions.Children.Add(close);
        var wrap = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(actions, Dock.Bottom);
        wrap.Children.Add(actions);
        wrap.Children.Add(list);
        var dialog = new Window
        {
            Title = "削除済みの取引先", Width = 640, Height = 440,
            Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = wrap
        };
        dialog.SetResourceReference(Control.BackgroundProperty, "PageBg"); // 本体と同じ背景（素の背景にしない）
        restore.Click += (_, _) =>
        {
            // Runs the selected item's restore action, then rebuilds, so restored entries leave
            // the list even if the user cancelled the confirmation.
            if (list.SelectedItem is ListBoxItem { Tag: Action act })
            {
                act();
                Refresh();
            }
        };
        close.Click += (_, _) => dialog.Close();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Restores a partner with the branches and contacts deleted with it. After confirming, it
    /// marks the partner and saves. A failed save deletes it again.
    /// </summary>
    private void RestorePartner(Partner p)
    {
        if (!AskRestore(this, $"「{p.Name}」を戻しますか？（一緒に削除した支店・担当者も戻ります）"))
        {
            return;
        }
        if (!PartnerDeletion.TryRestorePartner(master, p, canEdit, out string reason))
        {
            Tell(reason, true);
            return;
        }
        // The undo passes an empty project list so the usage check cannot block the re-delete, and
        // it keeps the original deleter's name.
        SaveAfter(() => PartnerDeletion.TryDeletePartner(p, true, p.DeletedBy, DateTime.Now, Array.Empty<ProjectData>(), out _),
            $"「{p.Name}」を戻しました。");
        // Selects the restored partner, if it passes the current view and search.
        RefreshList(p.Code);
    }

    /// <summary>
    /// Restores one branch. A failed save deletes it again with an empty person and no project
    /// check.
    /// </summary>
    private void RestoreBranch(Partner p, Branch b)
    {
        if (!AskRestore(this, $"支店「{b.Name}」を戻しますか？"))
        {
            return;
        }
        if (!PartnerDeletion.TryRestoreBranch(p, b, canEdit, out string reason))
        {
            Tell(reason, true);
            return;
        }
        SaveAfter(() => PartnerDeletion.TryDeleteBranch(p, b, true, "", DateTime.Now, Array.Empty<ProjectData>(), out _),
            $"支店「{b.Name}」を戻しました。");
        FillBranches();
    }

    /// <summary>
    /// Restores one contact, undone the same way as a branch restore if the save fails.
    /// </summary>
    private void RestoreContact(Partner p, Branch b, Contact c)
    {
        if (!AskRestore(this, $"担当者「{c.Name}」を戻しますか？"))
        {
            return;
        }
        if (!PartnerDeletion.TryRestoreContact(p, b, c, canEdit, out string reason))
        {
            Tell(reason, true);
            return;
        }
        SaveAfter(() => PartnerDeletion.TryDeleteContact(p, c, true, "", DateTime.Now, Array.Empty<ProjectData>(), out _),
            $"担当者「{c.Name}」を戻しました。");
        FillBranches();
    }
    /// <summary>
    /// Admins see the real value. Everyone else gets the fixed placeholder, whatever the value is.
    /// </summary>
    internal static string ContactDisplayValue(bool isAdmin, string value) =>
        !isAdmin ? "管理者だけが見られます" : value;

    /// <summary>
    /// Label above an editable box. Returns both so callers can size the panel and attach handlers
    /// to the box.
    /// </summary>
    private (StackPanel panel, TextBox box) Field(string label, string value)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 7, 0) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = FindBrush("InkSub") });
        var box = Box(value, true);
        panel.Children.Add(box);
        return (panel, box);
    }

    /// <summary>
    /// `enabled` false gives a read-only box, not a disabled one, so its text can still be
    /// selected.
    /// </summary>
    private TextBox Box(string text, bool enabled) => new()
    {
        Text = text, IsReadOnly = !enabled, Style = (Style)FindResource("NwsTextBox"), MinWidth = 55
    };

    /// <summary>
    /// Sets the column and adds the element. The grid must already have enough column definitions,
    /// or the element falls into the last column.
    /// </summary>
    private static void Put(Grid grid, UIElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Looks up a theme brush by key. The cast fails if the resource is not a `SolidColorBrush`.
    /// </summary>
    private SolidColorBrush FindBrush(string name) => (SolidColorBrush)FindResource(name);

    /// <summary>
    /// Asks for a company name, adds a partner of the current view's kind, and selects it. The new
    /// partner is in memory only until saved.
    /// </summary>
    private void AddPartner_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var input = new TextInputWindow("足す取引先の社名を入れてください", "") { Owner = this };
            if (input.ShowDialog() != true || string.IsNullOrWhiteSpace(input.Value))
            {
                return;
            }
            // "customer" gives customer only, "supplier" gives supplier only, and "both" gives
            // both flags.
            bool customer = view != "supplier";
            bool supplier = view != "customer";
            // The search is cleared so the new partner cannot be hidden by the filter.
            PartnerSearchBox.Clear();
            var added = master.Add(input.Value.Trim(), customer, supplier);
            RefreshList(added.Code);
            // Selection is checked because the view filter or sort might keep the new partner out
            // of the selection.
            if (selected?.Code != added.Code)
            {
                throw new InvalidOperationException("追加した取引先を選択できませんでした。");
            }
            HintText.Text = selected.Code + $" を足しました。保存するまで、まだ効きません。";
        }
        catch (Exception)
        {
            // Clearing the selection raises `SelectionChanged`, which resets `addPartnerFailed` to
            // false. That is why the flag is set after this line and not before.
            PartnerList.SelectedItem = null;
            selected = null;
            ShowPartner();
            addPartnerFailed = true;
            SaveButton.IsEnabled = false;
            LinkSaveButton.IsEnabled = false;
            Tell("新しい取引先を開けませんでした。前に選んでいた取引先は保存できません。もう一度［＋ 新しい取引先］を押してください。", true);
        }
    }

    /// <summary>
    /// The first branch added to a partner becomes its main contact point. Later ones do not.
    /// </summary>
    private void AddBranch_Click(object sender, RoutedEventArgs e)
    {
        if (selected == null)
        {
            return;
        }
        selected.Branches ??= new List<Branch>();
        selected.Branches.Add(new Branch { Name = "新しい支店", IsMain = selected.Branches.Count == 0 });
        FillBranches();
    }

    /// <summary>
    /// Saves the whole ledger, not just the selected partner. The steps are: permission and state
    /// gate, `master.Check` validation, then a save that may stop on conflicts with other people's
    /// saves.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Blocks non-admins, a failed add, and no selection. Only the failed-add case gets a
        // message.
        if (!SaveAllowed(canEdit, addPartnerFailed, selected))
        {
            if (addPartnerFailed)
            {
                Tell("新しい取引先の追加に失敗しました。前の取引先は保存していません。", true);
            }
            return;
        }
        // Any problem stops the save, and all problems are shown together on one line.
        var problems = master.Check();
        if (problems.Count > 0)
        {
            Tell(string.Join("　", problems), true);
            return;
        }
        try
        {
            // 他の人が直した分と食い違ったときは　どちらを残すか選ばせてから保存し直す
            var outcome = master.Save(folder, null);
            // The first attempt passes no resolver. If others changed the same fields, it reports
            // the conflicts and writes nothing.
            if (!outcome.Saved)
            {
                if (!TryChooseConflictValues(outcome.Conflicts, out var choices))
                {
                    // 取りやめたときは書いていない。入力は画面に残す
                    Tell("保存を取りやめました。内容は画面に残っています。", true);
                    return;
                }
                // The resolver keeps my value only where the user answered Yes. Conflicts missing
                // from `choices` count as keeping theirs.
                outcome = master.Save(folder, conflict => choices.TryGetValue(conflict, out bool keepMine) && keepMine);
                if (!outcome.Saved)
                {
                    // まだ食い違いが残る — 正しい方を選び直させる
                    Tell("保存していません。もう一度やり直してください。", true);
                    return;
                }
            }

            Saved = true;
            // A new snapshot marks the current state as saved. `SaveAfter` and the closing check
            // rely on this.
            savedSnapshot = SnapshotOf(master);
            RefreshList(selected?.Code);
            // Notices after a successful save are shown in the warning colour.
            var notices = master.Notices();
            Tell(notices.Count > 0
                ? "保存しました。" + string.Join("　", notices)
                : "保存しました。", notices.Count > 0);
        }
        catch (Exception ex)
        {
            Tell("保存できませんでした：" + ex.Message, true);
        }
    }

    /// <summary>
    /// All three conditions must hold.
    /// </summary>
    internal static bool SaveAllowed(bool canEdit, bool addPartnerFailed, Partner selected) =>
        canEdit && !addPartnerFailed && selected != null;

    /// <summary>
    /// Asks about each conflict in order. Cancel stops at once and returns false, and the choices
    /// gathered so far are not used.
    /// </summary>
    private bool TryChooseConflictValues(IReadOnlyList<NwsPartnerLedger.Conflict> conflicts,
        out Dictionary<NwsPartnerLedger.Conflict, bool> choices)
    {
        choices = new Dictionary<NwsPartnerLedger.Conflict, bool>();
        foreach (var conflict in conflicts)
        {
            var answer = ChooseConflict(this, conflict);
            if (answer == MessageBoxResult.Cancel)
            {
                return false;
            }
            // Yes means keep my value. No means keep the value others saved.
            choices[conflict] = answer == MessageBoxResult.Yes;
        }
        return true;
    }

    /// <summary>
    /// The prompt shows both values for the field. Settable, so `TryChooseConflictValues` can use
    /// another prompt without changes.
    /// </summary>
    internal static Func<Window, NwsPartnerLedger.Conflict, MessageBoxResult> ChooseConflict { get; set; } =
        (owner, conflict) => MessageBox.Show(owner,
            $"「{conflict.Where}」の「{conflict.Field}」を、ほかの人も直しました。\n\n" +
            $"あなたが入力した内容：{conflict.Mine}\n" +
            $"ほかの人が保存した内容：{conflict.Theirs}\n\n" +
            "［はい］あなたの内容を残す\n［いいえ］ほかの人の内容を残す\n［キャンセル］保存しない",
            "保存内容の確認", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

    /// <summary>
    /// System.Text.Json writes public properties by default, so only state reachable through them
    /// counts as a change.
    /// </summary>
    internal static string SnapshotOf(PartnerMaster value) => System.Text.Json.JsonSerializer.Serialize(value);

    /// <summary>
    /// Non-admins never have unsaved changes by this test, so closing never prompts them.
    /// </summary>
    internal bool HasUnsavedChanges => canEdit && SnapshotOf(master) != savedSnapshot;
    /// <summary>
    /// Closing with unsaved changes asks first. Cancel keeps the window open, Yes saves and stays
    /// open if the save failed, and No closes without saving.
    /// </summary>
    private void PartnerWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!HasUnsavedChanges)
        {
            return;
        }
        var answer = AskSaveOnClose(this);
        if (answer == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            return;
        }
        if (answer == MessageBoxResult.Yes)
        {
            // Whether the save worked is read from the snapshot, not from the message `Save_Click`
            // shows.
            Save_Click(this, new RoutedEventArgs());
            if (HasUnsavedChanges)
            {
                e.Cancel = true;                         // 保存できなかったら閉じない
            }
        }
    }

    /// <summary>
    /// Confirmation used by the three delete flows. True means go ahead.
    /// </summary>
    internal static Func<Window, string, bool> AskDelete { get; set; } =
        (owner, text) => ProgressBoard.Views.Common.ConfirmChoiceWindow.Ask(owner, "削除の確認", text, "削除する", "PARTNER-DELETE-CONFIRM");

    /// <summary>
    /// Confirmation used by the three restore flows.
    /// </summary>
    internal static Func<Window, string, bool> AskRestore { get; set; } =
        (owner, text) => ProgressBoard.Views.Common.ConfirmChoiceWindow.Ask(owner, "戻す確認", text, "戻す", "PARTNER-RESTORE-CONFIRM");
    /// <summary>
    /// Loads every project for usage checks. Any failure, including a missing file, gives null,
    /// which the delete flows treat as "cannot check".
    /// </summary>
    internal static Func<IReadOnlyList<ProjectData>> LoadProjects { get; set; } = () =>
    {
        try
        {
            return new ProgressDataService().Load(MainWindow.FindDataPath()).Projects;
        }
        catch (Exception)
        {
            return null;
        }
    };
    /// <summary>
    /// Yes is the default button, so pressing Enter saves before closing.
    /// </summary>
    internal static Func<Window, MessageBoxResult> AskSaveOnClose { get; set; } = owner =>
        MessageBox.Show(owner,
            "保存していない変更があります。保存してから閉じますか？\n" +
            "「いいえ」を押すと、変更は保存されません。",
            "取引先", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);

    /// <summary>
    /// Single status line. `red` marks warnings and failures, and other messages use the theme's
    /// info colour.
    /// </summary>
    private void Tell(string text, bool red)
    {
        HintText.Foreground = red ? Paint("#B42323") : FindBrush("InfoInk");
        HintText.Text = text;
    }

    /// <summary>
    /// Parses a hex colour string into a new brush on each call.
    /// </summary>
    private static SolidColorBrush Paint(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
}
