/*
 * A panel for building a list of outsourced people, each registration pairing a partner company
 * with one of its people. The constructor supplies three delegates: one reads the company
 * candidates, one reads the saved registrations, and one saves a list. The user edits an in-memory
 * draft: pick a company, pick people, then use 追加, or select a row and use 外す. After every change,
 * FillPeople and FillRegistered redraw the lists from the draft. 保存する sends a copy of the draft,
 * やめる rebuilds the draft through Reload, and the public test members at the end drive the same Add
 * and Remove paths.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Outsourcing;

namespace ProgressBoard.Views.Outsourcing;

/// <summary>
/// A03-OUTSOURCE-125。部門名簿 → 外注一覧へ登録する
/// （取引先→人物の段階選択。メールは人物台帳の値を出すだけ・入力しない）。
/// ボタン名は［追加］［外す］［保存する］［やめる］。
/// </summary>
public sealed class OutsourcePanel : DockPanel
{
    /// <summary>
    /// Prefix for the automation IDs of the panel, its controls, its buttons and each person item.
    /// </summary>
    public const string IdPrefix = "A03-OUTSOURCE-125-";
    private readonly System.Func<IReadOnlyList<OutsourceCandidates.Company>> candidates;
    private readonly System.Func<IReadOnlyList<OutsourceRegistration>> current;
    /// <summary>
    /// The save delegate returns a message: an empty string counts as success, and any other text
    /// is shown as an error while the draft is kept.
    /// </summary>
    private readonly System.Func<IReadOnlyList<OutsourceRegistration>, Task<string>> save;
    private readonly ComboBox partner = new() { MinWidth = 220 };
    private readonly ListBox people = new() { SelectionMode = System.Windows.Controls.SelectionMode.Multiple, MinHeight = 70, MaxHeight = 130 };
    private readonly ListBox registered = new() { MinHeight = 90, MaxHeight = 200 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Working copy of the registrations; nothing reaches the save delegate until SaveAsync runs,
    /// and Reload replaces the whole list.
    /// </summary>
    private readonly List<OutsourceRegistration> draft = new();
    /// <summary>
    /// Set while a save is awaiting, so a second click on 保存する returns at once instead of saving
    /// twice.
    /// </summary>
    private bool saving;

    public OutsourcePanel(
        System.Func<IReadOnlyList<OutsourceCandidates.Company>> candidates,
        System.Func<IReadOnlyList<OutsourceRegistration>> current,
        System.Func<IReadOnlyList<OutsourceRegistration>, Task<string>> save)
    {
        this.candidates = candidates;
        this.current = current;
        this.save = save;
        AutomationProperties.SetAutomationId(partner, IdPrefix + "PARTNER");
        AutomationProperties.SetName(partner, "取引先");
        AutomationProperties.SetAutomationId(people, IdPrefix + "PERSON");
        AutomationProperties.SetName(people, "外注の人");
        AutomationProperties.SetAutomationId(registered, IdPrefix + "LIST");
        AutomationProperties.SetName(registered, "登録した外注");
        AutomationProperties.SetAutomationId(status, IdPrefix + "STATUS");
        status.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");

        var top = new StackPanel();
        top.Children.Add(Caption("取引先（「外注」の印が付いた会社）"));
        top.Children.Add(partner);
        top.Children.Add(Caption("外注の人（押すと選ぶ／外す・複数可）"));
        top.Children.Add(people);
        var addRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        addRow.Children.Add(MakeButton("追加", "ADD", Add, primary: true));
        top.Children.Add(addRow);
        top.Children.Add(Caption("登録した外注（会社／人）"));
        SetDock(top, Dock.Top);
        Children.Add(top);

        var bottom = new StackPanel();
        var actionRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        actionRow.Children.Add(MakeButton("外す", "REMOVE", Remove));
        actionRow.Children.Add(MakeButton("保存する", "SAVE", () => _ = SaveAsync(), primary: true));
        actionRow.Children.Add(MakeButton("やめる", "CANCEL", Cancel));
        bottom.Children.Add(actionRow);
        bottom.Children.Add(status);
        SetDock(bottom, Dock.Bottom);
        Children.Add(bottom);
        // Added last because DockPanel fills its remaining space with the last child by default,
        // so the registered list takes the middle area between the top and bottom stacks.
        Children.Add(registered);
        AutomationProperties.SetAutomationId(this, IdPrefix + "PANEL");
        // Setting SelectedItem inside Reload also raises this event, so people may be filled twice
        // in one reload; this is harmless because FillPeople clears the list first.
        partner.SelectionChanged += (_, _) => FillPeople();
        // Runs after all controls exist, so the draft and all three lists are filled before the
        // panel is shown.
        Reload();
    }

    private static TextBlock Caption(string text)
    {
        var c = new TextBlock { Text = text, FontSize = 11, Margin = new Thickness(0, 6, 0, 2) };
        c.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");
        return c;
    }

    private static Button MakeButton(string text, string id, System.Action click, bool primary = false)
    {
        var b = new Button { Content = text, MinWidth = 96, Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 4, 12, 4) };
        // The style is looked up by resource key, so the button takes the host's style whenever
        // the resource is found.
        b.SetResourceReference(FrameworkElement.StyleProperty, primary ? "NwsButtonPrimary" : "NwsButton");
        AutomationProperties.SetAutomationId(b, IdPrefix + id);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>現在の登録から下書きを作り直し、候補を並べる。</summary>
    public void Reload()
    {
        draft.Clear();
        // Copy makes new objects, so later edits to the draft leave the objects returned by
        // current() untouched.
        draft.AddRange(current().Select(Copy));
        // Captures the chosen partner id before Items.Clear discards the selection.
        var keep = (partner.SelectedItem as ComboBoxItem)?.Tag as string;
        partner.Items.Clear();
        var all = candidates();
        foreach (var c in all)
        {
            // Non-selectable companies stay in the list but are disabled, with their reason
            // appended to the text.
            var item = new ComboBoxItem
            {
                Content = c.Selectable ? c.Name : $"{c.Name}（{c.Reason}）",
                Tag = c.PartnerId,
                IsEnabled = c.Selectable,
            };
            // The automation name is the bare company name, without the reason text.
            AutomationProperties.SetName(item, c.Name);
            partner.Items.Add(item);
        }
        if (all.Count == 0) SetStatus("「外注」の印が付いた取引先がありません。取引先マスターで付けてください。", true);
        // Restores the earlier partner by Tag even if it is now disabled; otherwise it picks the
        // first enabled item, or null if there is none.
        partner.SelectedItem = partner.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == keep)
            ?? partner.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.IsEnabled);
        FillPeople();
        FillRegistered();
    }

    private static OutsourceRegistration Copy(OutsourceRegistration x) => new()
    {
        RegistrationId = x.RegistrationId, PartnerId = x.PartnerId, PersonId = x.PersonId,
        PartnerName = x.PartnerName, PersonName = x.PersonName, Mail = x.Mail,
        AddedBy = x.AddedBy, AddedAt = x.AddedAt,
    };

    /// <summary>
    /// Reads candidates() again on each call, so it returns null when nothing is chosen or the
    /// chosen id is no longer a candidate.
    /// </summary>
    private OutsourceCandidates.Company? SelectedCompany()
    {
        if (partner.SelectedItem is not ComboBoxItem { Tag: string id }) return null;
        return candidates().FirstOrDefault(c => c.PartnerId == id);
    }

    private void FillPeople()
    {
        people.Items.Clear();
        var c = SelectedCompany();
        if (c == null) return;
        foreach (var p in c.People)
        {
            var inDraft = draft.Any(d => d.PartnerId == c.PartnerId && d.PersonId == p.PersonId);
            var item = new ListBoxItem
            {
                Content = (p.Branch.Length == 0 ? p.Name : $"{p.Name}（{p.Branch}）")
                    + (p.Selectable ? (inDraft ? "\u3000登録済み" : "") : $"（{p.Reason}）"),
                Tag = p.PersonId,
                IsEnabled = p.Selectable && !inDraft,
            };
            AutomationProperties.SetName(item, p.Name);
            AutomationProperties.SetAutomationId(item, IdPrefix + "PERSON-" + p.PersonId);
            people.Items.Add(item);
        }
    }

    private void FillRegistered()
    {
        registered.Items.Clear();
        var all = candidates();
        // Ordinal ordering by company name, then person name, gives a stable order that does not
        // depend on culture.
        foreach (var r in draft.OrderBy(x => x.PartnerName, StringComparer.Ordinal).ThenBy(x => x.PersonName, StringComparer.Ordinal))
        {
            // A registration is marked as unconfirmed when its company or person is missing from
            // the candidates or no longer selectable; it stays in the draft either way.
            var active = all.Any(c => c.Selectable && c.PartnerId == r.PartnerId
                && c.People.Any(p => p.Selectable && p.PersonId == r.PersonId));
            var text = active ? r.Display : r.Display + "（取引先または人物を現在確認できません）";
            var item = new ListBoxItem { Content = text, Tag = r };
            AutomationProperties.SetName(item, text);
            registered.Items.Add(item);
        }
        // The placeholder has no Tag, so selecting it makes Remove report that nothing is chosen.
        if (registered.Items.Count == 0)
            registered.Items.Add(new ListBoxItem { Content = "まだ登録はありません。上で会社と人を選んで［追加］してください。", IsEnabled = false });
    }

    private void SetStatus(string text, bool bad)
    {
        status.Text = text;
        status.SetResourceReference(TextBlock.ForegroundProperty, bad ? "NgInk" : "OkInk");
    }

    private void Add()
    {
        var c = SelectedCompany();
        // Guards against a null or disabled company, for example one selected through
        // SelectPartner or restored by Reload.
        if (c == null || !c.Selectable) { SetStatus("取引先を選んでください。", true); return; }
        // Only items that are selected, enabled and tagged with a person id count; a disabled item
        // selected through SelectPeople is ignored here.
        var picked = people.Items.OfType<ListBoxItem>()
            .Where(i => i.IsSelected && i.IsEnabled && i.Tag is string)
            .Select(i => (string)i.Tag!).ToList();
        if (picked.Count == 0) { SetStatus("外注の人を 1 人以上選んでください。", true); return; }
        var added = 0;
        foreach (var pid in picked)
        {
            var p = c.People.FirstOrDefault(x => x.PersonId == pid);
            // Checks each id again against the fresh candidate data and the draft, skipping people
            // that are gone, not selectable or already registered.
            if (p == null || !p.Selectable) continue;
            if (draft.Any(d => d.PartnerId == c.PartnerId && d.PersonId == pid)) continue;
            draft.Add(new OutsourceRegistration
            {
                PartnerId = c.PartnerId, PersonId = pid,
                PartnerName = c.Name, PersonName = p.Name, Mail = p.Mail,
            });
            added++;
        }
        FillPeople();
        FillRegistered();
        // For example, if two people are picked and one is already in the draft, added is 1 and
        // the status reads "1 人を追加しました…"; if added is 0, the message is shown as an error.
        SetStatus(added == 0 ? "もう登録してある人です。" : $"{added} 人を追加しました。［保存する］で台帳に入ります。", added == 0);
    }

    private void Remove()
    {
        if (registered.SelectedItem is not ListBoxItem { Tag: OutsourceRegistration r })
        { SetStatus("外す人を一覧から選んでください。", true); return; }
        // Removes every draft entry with the same company and person key, not just the selected
        // object.
        draft.RemoveAll(d => d.PartnerId == r.PartnerId && d.PersonId == r.PersonId);
        FillPeople();
        FillRegistered();
        SetStatus($"{r.Display} を外しました。［保存する］で台帳に入ります。", false);
    }

    private void Cancel()
    {
        // Discards all unsaved adds and removes by rebuilding the draft from current().
        Reload();
        SetStatus("入力をやめて、台帳の今の登録に戻しました。", false);
    }

    /// <summary>［保存する］。戻した文は画面に出し、入力は消さない。</summary>
    public async Task SaveAsync()
    {
        if (saving) return;
        saving = true;
        try
        {
            string message;
            // The delegate receives copies, so nothing it does to the list changes the draft.
            try { message = await save(draft.Select(Copy).ToList()); }
            catch (System.Exception)
            {
                // When the save throws, the outcome is unknown: the draft is kept, and the message
                // asks the user not to save again.
                SetStatus("保存結果を確認できません。入力は残っています。再度保存せず管理者へ確認してください。", true);
                return;
            }
            if (message.Length > 0)
            {
                SetStatus(message, bad: true);
                return;
            }
            // After a successful save, the draft is rebuilt from current(), so the counts below
            // describe the reloaded registrations.
            try { Reload(); }
            catch (System.Exception)
            {
                SetStatus("保存は受け付けましたが、一覧を更新できません。再度保存せず画面を開き直してください。", true);
                return;
            }
            // For example, three registrations under partners P1, P1 and P2 give "保存しました：3 人（2
            // 社）。".
            SetStatus($"保存しました：{draft.Count} 人（{draft.Select(x => x.PartnerId).Distinct().Count()} 社）。", bad: false);
        }
        finally { saving = false; }
    }

    // ---------- 試験用：画面を動かしてからの姿を読む ----------

    public string StatusText => status.Text;
    /// <summary>
    /// Test members: they read state or drive the same private paths that the buttons use.
    /// </summary>
    public int DraftCount => draft.Count;
    public IReadOnlyList<OutsourceRegistration> Draft => draft;

    /// <summary>
    /// An unknown id sets the selection to null; a change raises SelectionChanged, which refills
    /// people.
    /// </summary>
    public void SelectPartner(string partnerId)
        => partner.SelectedItem = partner.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == partnerId);

    /// <summary>
    /// Makes the selection exactly the given ids and deselects every other person item.
    /// </summary>
    public void SelectPeople(params string[] personIds)
    {
        foreach (var i in people.Items.OfType<ListBoxItem>())
            i.IsSelected = i.Tag is string id && personIds.Contains(id);
    }

    public void ClickAdd() => Add();

    /// <summary>
    /// Matches on company and person ids; nothing matches when the row is missing or the list holds
    /// only the placeholder.
    /// </summary>
    public void SelectRegistered(string partnerId, string personId)
    {
        registered.SelectedItem = registered.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => i.Tag is OutsourceRegistration r && r.PartnerId == partnerId && r.PersonId == personId);
    }

    public void ClickRemove() => Remove();

    /// <summary>
    /// Both counts include enabled items only, so disabled candidates and already-registered people
    /// are left out.
    /// </summary>
    public int PartnerCandidateCount => partner.Items.OfType<ComboBoxItem>().Count(i => i.IsEnabled);
    public int PersonCandidateCount => people.Items.OfType<ListBoxItem>().Count(i => i.IsEnabled);
}
