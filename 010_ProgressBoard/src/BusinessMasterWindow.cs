/*
 * Shows the business master catalog as four tabs and keeps all additions and active-state toggles
 * in memory until Save writes them back. The constructor loads the catalog and its version, builds
 * the footer, tabs and AI box, and then calls Render. Each tab change sets selectedKind and calls
 * Render again, which rebuilds that tab's list and calls ApplyPermission. CanEditSelected decides
 * editing rights for each kind and is checked when buttons are built, on every Render, and again
 * in Save. A separate dialog manages vehicles and equipment; this window shows only their active
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Controls;
using ProgressBoard.Resources;
using ProgressBoard.Views.Common;
using ProgressBoard.Views.Resources;
namespace ProgressBoard;
public sealed class BusinessMasterWindow : Window
{
    /// <summary>
    /// Footer buttons with a non-empty id, so ApplyPermission can re-enable them on each tab
    /// change; the AI and close ids are always left enabled.
    /// </summary>
    private readonly List<( Button Button, string Id)> actionButtons=new();
    private readonly string folder;
    private readonly string person;
    private readonly bool isAdmin;
    private BusinessMasterCatalog catalog;
    private readonly TabControl tabs=new();
    private readonly TextBox draft=new();
    private readonly ComboBox parent=new();
    private readonly TextBlock status=new();
    private readonly AiChatBox aiBox=new();
    private readonly TextBlock resourceCount=new();
    private BusinessMasterKind selectedKind;
    /// <summary>
    /// Catalog version as last loaded or saved; it is passed to catalog.Save and is replaced only
    /// after a save succeeds.
    /// </summary>
    private long sourceVersion;
    private bool CanEditSelected()
    {
        // Members may edit only the Major and Middle kinds; every other kind needs isAdmin. This
        // one check gates the footer buttons, the draft and parent inputs, and Save itself.
        return isAdmin||selectedKind is BusinessMasterKind.Major or BusinessMasterKind.Middle;
    }

    public bool Saved{get;private set;}
    public Action OpenResources{get;set;}

    /// <summary>
    /// Any failure while loading the resource ledger is shown as a one-line message instead of
    /// stopping the window from opening.
    /// </summary>
    private void ShowResourceCount()
    {
        try
        {
            var resources=ResourceCatalog.Load(folder);
            resourceCount.Text=$"車両 {resources.Active(ResourceKind.Vehicle).Count} 件・機材設備 {resources.Active(ResourceKind.Equipment).Count} 件（登録・変更は誰でも・削除は管理者だけ）";
        }
        catch(Exception){resourceCount.Text="車両・機材設備の台帳を読めません";}
    }

    public BusinessMasterWindow(string folder,string person)
    {
        this.folder=folder;
        this.person=person;
        // Admin rights are read once here, so a permission change while the window is open has no
        // effect until it is reopened.
        isAdmin=Permission.IsAdminNow(person)||Permission.Has("PM.Master.Manage");
        OpenResources=()=>new ResourceMasterWindow(folder,ResourceMasterWindow.CurrentActor()){Owner=this}.ShowDialog();
        catalog=BusinessMasterCatalog.Load(folder);
        sourceVersion=catalog.Version;
        Title="プロジェクト管理マスター";Width=1040;Height=720;MinWidth=820;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var root=new DockPanel();
        var header=new CommonHeaderBar(){ScreenId="SCR-023"};DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        var outer=new DockPanel{Margin=new Thickness(20,12,20,16)};root.Children.Add(outer);
        var top=new StackPanel();
        top.Children.Add(Views.Common.CompactHeading.Line("プロジェクト管理マスター設定","利用者・番号・取引先・AIはここでは管理しません。"));
        var resourceRow=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,8,0,4)};
        var openResources=new Button{Content="車両・機材設備マスターを開く",MinWidth=220,Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,12,0)};
        openResources.SetResourceReference(FrameworkElement.StyleProperty,"NwsButtonPrimary");AutomationProperties.SetAutomationId(openResources,"A03-RESOURCE-126-OPEN");
        // ShowDialog blocks, so the counts are refreshed only after the resource dialog closes.
        openResources.Click+=(_,__)=>{OpenResources();ShowResourceCount();};resourceRow.Children.Add(openResources);
        resourceCount.VerticalAlignment=VerticalAlignment.Center;resourceCount.FontSize=12;resourceCount.SetResourceReference(TextBlock.ForegroundProperty,"InkSub");AutomationProperties.SetAutomationId(resourceCount,"A03-RESOURCE-126-COUNT");
        resourceRow.Children.Add(resourceCount);top.Children.Add(resourceRow);ShowResourceCount();
        DockPanel.SetDock(top,Dock.Top);outer.Children.Add(top);
        var footer=BuildFooter();DockPanel.SetDock(footer,Dock.Bottom);outer.Children.Add(footer);
        // The tab index is cast straight to BusinessMasterKind, so the tab order below must match
        // the enum values. Math.Max maps index -1 (no selection) to the first kind.
        tabs.SelectionChanged+=(_,__)=>{selectedKind=(BusinessMasterKind)Math.Max(0,tabs.SelectedIndex);Render();};
        foreach(var name in new[]{"属性","Lタスク名","Mタスク名","Sタスク入力ルール"})tabs.Items.Add(new TabItem{Header=name});
        var workbench=new Grid();
        workbench.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        workbench.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(10)});
        workbench.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(340)});
        workbench.Children.Add(tabs);
        aiBox.UseScreenIds("SCR-023");
        aiBox.ShowMessage("AI：マスターのことを聞けます。例：『L タスクの名前を足すには？』");
        Grid.SetColumn(aiBox,2);workbench.Children.Add(aiBox);
        outer.Children.Add(workbench);
        // selectedKind still holds its default here, so the first Render fills tab 0 and resets
        // the permission state.
        Content=root;Render();ApplyPermission();
        JalvoVo.ImproveButtons.AttachTo(this,"プロジェクト管理","プロジェクト管理マスター",()=>MainWindow.CurrentPerson);
    }
    /// <summary>
    /// This runs before selectedKind is set, so the IsEnabled values given to the buttons here are
    /// provisional until ApplyPermission runs.
    /// </summary>
    private FrameworkElement BuildFooter()
    {
        var panel=new StackPanel();
        parent.MinWidth=220;parent.DisplayMemberPath=nameof(BusinessMasterItem.Name);parent.SelectedValuePath=nameof(BusinessMasterItem.Id);AutomationProperties.SetAutomationId(parent,"MASTER-PARENT");
        draft.MinWidth=420;draft.Margin=new Thickness(0,8,0,8);AutomationProperties.SetAutomationId(draft,"MASTER-NEW");
        panel.Children.Add(parent);panel.Children.Add(draft);
        var row=new WrapPanel();
        row.Children.Add(Button("追加案へ","S023-ADD",AddDraft));row.Children.Add(Button("確認して保存","S023-SAVE",Save,true));
        // The hidden save and help buttons are still registered in actionButtons. They are kept
        // enabled or disabled like the visible ones.
        var commit=Button("保存（同じ動き）","CTRL-CURRENT-MasterWindow-004",Save);commit.Visibility=Visibility.Collapsed;row.Children.Add(commit);
        var help=Button("AI相談","AI-SCR-023",()=>ScreenHelp.Open(this,"SCR-023"));help.Visibility=Visibility.Collapsed;
        row.Children.Add(help);
        row.Children.Add(Button("閉じる","CTRL-SCR-023-005",Close));panel.Children.Add(row);panel.Children.Add(status);
        return panel;
    }
    /// <summary>
    /// An empty id keeps the button out of actionButtons, so its IsEnabled stays as set here when
    /// it is built. The per-item toggles in Render rely on this.
    /// </summary>
    private Button Button(string text,string id,Action action,bool primary=false)
    {
        var b=new Button{Content=text,MinWidth=120,Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,8,8),IsEnabled=CanEditSelected()||id is "AI-SCR-023" or "CTRL-SCR-023-005"};
        b.SetResourceReference(FrameworkElement.StyleProperty,primary?"NwsButtonPrimary":"NwsButton");
        if(id.Length>0)actionButtons.Add((b,id));
        AutomationProperties.SetAutomationId(b,id);
        b.Click+=(_,__)=>action();
        return b;
    }
    private void Render()
    {
        // Only active Major items can be chosen as a parent, in sort order. The list is refreshed
        // on every Render, so a Major item that is switched off stops being offered at once.
        parent.ItemsSource=catalog.Items.Where(x=>x.Kind==BusinessMasterKind.Major&&x.IsActive).OrderBy(x=>x.SortOrder).ToArray();
        parent.Visibility=selectedKind==BusinessMasterKind.Middle?Visibility.Visible:Visibility.Collapsed;
        var stack=new StackPanel{Margin=new Thickness(12)};
        // The tab's content is rebuilt from scratch on every Render. There is no per-row update,
        // so each toggle redraws the whole list.
        foreach(var item in catalog.Items.Where(x=>x.Kind==selectedKind).OrderBy(x=>x.SortOrder))
        {
            var row=new DockPanel{Margin=new Thickness(0,5,0,5)};
            // Items marked outsource get a disabled placeholder instead of a toggle, so their
            // active state cannot be changed from here.
            if(item.SpecialKind=="outsource")
            {
                var protectedLabel=new Button{Content="利用停止できません",MinWidth=120,Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,8,8),IsEnabled=false,ToolTip="外注登録はシステムで使用するため削除できません。"};
                protectedLabel.SetResourceReference(FrameworkElement.StyleProperty,"NwsButton");
                AutomationProperties.SetAutomationId(protectedLabel,"MASTER-OUTSOURCE-LOCKED");DockPanel.SetDock(protectedLabel,Dock.Right);row.Children.Add(protectedLabel);
                row.Children.Add(new TextBlock{Text=item.Name+"（システムで使用・削除できません）",FontSize=15,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center});
                stack.Children.Add(row);
            }
            else
            {
                // The toggle changes the in-memory item only; nothing is written until Save.
                var toggle=Button(item.IsActive?"利用停止":"利用再開","",()=>{item.IsActive=!item.IsActive;Render();});
                DockPanel.SetDock(toggle,Dock.Right);row.Children.Add(toggle);
                row.Children.Add(new TextBlock{Text=item.Name+(item.IsActive?"":"（利用停止）"),FontSize=15,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center});
                stack.Children.Add(row);
            }
        }
        ((TabItem)tabs.Items[(int)selectedKind]).Content=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        // For non-admins, ApplyPermission replaces this text with the permission notice straight
        // away.
        status.Text=$"{person}　{catalog.Items.Count} 件";
        ApplyPermission();
    }
    private void ApplyPermission()
    {
        var writable=CanEditSelected();
        parent.IsEnabled=draft.IsEnabled=writable;
        foreach(var button in actionButtons)button.Button.IsEnabled=writable||button.Id is "AI-SCR-023" or "CTRL-SCR-023-005";
        if(!isAdmin)status.Text=writable
            ?"Lタスク名・Mタスク名は、メンバー全員が足す・利用停止・保存できます。"
            :"属性・Sタスク入力ルールは管理者だけが直せます（見るだけ）。合う属性が無いときは、新規登録の「属性マスターを登録」で足せます。";
    }

    private void AddDraft()
    {
        var name=draft.Text.Trim();
        if(name.Length==0){status.Text="追加する表示名を入力してください。";return;}
        // A parent is used only for the Middle kind. If nothing is selected, SelectedValue is null
        // and the item is added with no parent.
        var parent=selectedKind==BusinessMasterKind.Middle?this.parent.SelectedValue as Guid?:null;
        AddDraftItem(catalog,selectedKind,parent,name);
        draft.Clear();Render();
        status.Text=selectedKind==BusinessMasterKind.Middle&&parent is null
            ?"どのLタスクの下でも選べるMタスクとして、追加案に入れました。保存するまで台帳は変わりません。":"追加案に入れました。保存するまで台帳は変わりません。";
    }

    /// <summary>
    /// New items go to the end of their sibling group, meaning same kind and same parent.
    /// DefaultIfEmpty makes an empty group start at 0+10=10; siblings at 10 and 30 give 40. The
    /// name is trimmed again because callers other than AddDraft may pass untrimmed text.
    /// </summary>
    internal static BusinessMasterItem AddDraftItem(BusinessMasterCatalog catalog,BusinessMasterKind kind,Guid? parentId,string name)
    {
        // Kinds other than Middle are always stored with no parent, whatever parentId is passed.
        var parent=kind==BusinessMasterKind.Middle?parentId:null;
        var order=catalog.Items.Where(x=>x.Kind==kind&&x.ParentId==parent).Select(x=>x.SortOrder).DefaultIfEmpty().Max()+10;
        var item=new BusinessMasterItem{Kind=kind,ParentId=parent,Name=name.Trim(),SortOrder=order};
        catalog.Items.Add(item);
        return item;
    }

    private void Save()
    {
        // This repeats the check because the hidden commit button and any keyboard path reach this
        // method as well.
        if(!CanEditSelected()) return;
        var confirmation=new MessageDialogViewModel{Title="プロジェクト管理マスター",Message="表示中の追加・利用状態変更をまとめて保存します。",ButtonSet=["確定","閉じる"]};
        if(new MessageDialogWindow(confirmation){Owner=this}.ShowDialog()!=true)return;
        // sourceVersion and Saved change only on success. After a failed save the in-memory edits
        // stay and the old version is kept for the next attempt.
        try{catalog.Save(folder,sourceVersion);sourceVersion=catalog.Version;Saved=true;status.Text="保存しました。";}
        catch(Exception ex){status.Text="保存できませんでした："+ex.Message;}
    }
}
