/*
 * Shows and edits one employee's AI usage policy at a time, loaded from and saved to an
 * AiUserPolicyCatalog built on the given folder. The employee list comes from the authentication
 * database when it can be read. Picking an employee copies their stored policy into the form
 * through Apply, which also records the version that was read. Saving rebuilds a policy from the
 * form and hands it to the catalog together with that version, then redraws the form from what the
 * catalog returns. Errors from parsing or saving are shown in the status line rather than thrown.
 */
using System; using System.Collections.Generic; using System.Linq;
using System.IO; using System.Windows; using System.Windows.Controls;
using ProgressBoard.Views.Common;
namespace ProgressBoard;
public sealed class AiUserPolicyWindow : Window
{
    /// <summary>
    /// The catalog is shared by loading, saving and the history button; actor is passed to every
    /// save as the author of the change.
    /// </summary>
    private readonly string folder; private readonly string actor; private readonly AiUserPolicyCatalog catalog;
    private readonly List<UserChoice> users; private readonly ComboBox user=new(); private readonly TextBox search=new(); private readonly CheckBox enabled=new(){Content="AIを利用できる"};
    /// <summary>
    /// Maps each support label to its checkbox, so the label text is what gets stored in, and
    /// matched against, a policy's Supports set.
    /// </summary>
    private readonly Dictionary<string,CheckBox> supports=new(); private readonly ComboBox scope=new(); private readonly CheckBox attach=new(){Content="権限内資料の添付を許可"}; private readonly CheckBox provider=new(){Content="外部AIへの送信を許可"}; private readonly TextBox limit=new(){Width=120};
    /// <summary>
    /// expectedVersion holds the Version of the policy most recently applied to the form and is
    /// what Save passes back to the catalog for its version check.
    /// </summary>
    private readonly TextBox hours=new(){Width=160}; private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap}; private readonly TextBox aiChat=new(){MinWidth=260}; private readonly TextBox aiWorkspace=new(){MinWidth=260}; private int expectedVersion;
    /// <summary>
    /// Build runs before the combo gets its items because it creates the panel the combo sits in.
    /// The first user is selected before the SelectionChanged handler is attached, so the explicit
    /// LoadSelected call afterwards is what fills the form the first time.
    /// </summary>
    public AiUserPolicyWindow(string folder,string actor){this.folder=folder;this.actor=actor;catalog=new(folder,null);users=LoadUsers(actor);Title="ユーザー別AI利用設定";Width=1120;Height=760;MinWidth=900;MinHeight=620;WindowStartupLocation=WindowStartupLocation.CenterOwner;Content=Build();user.ItemsSource=users;user.SelectedIndex=users.Count>0?0:-1;user.SelectionChanged+=(_,_)=>LoadSelected();LoadSelected();JalvoVo.ImproveButtons.AttachTo(this,"プロジェクト管理","ユーザー別AI利用設定",()=>MainWindow.CurrentPerson);}
    /// <summary>
    /// The stop button clears the enabled box and then runs the normal save, so it goes through the
    /// same version check. If that save fails, the box stays cleared on screen even though nothing
    /// was stored. The company-default button only fills the form with a new policy for the
    /// selected user, keeping the loaded version. Nothing is written until the user saves.
    /// </summary>
    private UIElement Build(){var root=new DockPanel{Margin=new Thickness(20)};var tools=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,12,0,0)};var save=B("確認して保存","AIP-SAVE");save.Click+=Save_Click;var close=B("変更せず戻る","AIP-CANCEL");close.Click+=(_,_)=>Close();var stop=B("今すぐ利用停止","AIP-REVOKE");stop.Click+=(_,_)=>{enabled.IsChecked=false;Save_Click(stop,new());};var def=B("会社の既定値へ戻す","AIP-DEFAULT");def.Click+=(_,_)=>{Apply(new AiUserPolicy{UserId=SelectedId,Version=expectedVersion});status.Text="会社の既定値を下書きへ戻しました。保存すると反映します。";};var audit=B("変更履歴","AIP-AUDIT");audit.Click+=(_,_)=>status.Text=catalog.Load().Where(x=>x.UserId==SelectedId).Select(x=>$"v{x.Version} {x.UpdatedAt:yyyy-MM-dd HH:mm} {x.UpdatedBy}").FirstOrDefault()??"変更履歴はありません。";var wish=B("会社共通の回答方針","S026-COMPANY-POLICY");wish.Click+=(_,_)=>new AdminAiWishWindow(folder,actor){Owner=this}.ShowDialog();var ai=B("AI相談","AI-SCR-026");ai.Click+=(_,_)=>status.Text="この画面の設定について相談内容を入力してください。業務データは変更しません。";var closeBottom=B("閉じる","CTRL-CURRENT-AdminAiWishWindow-011");closeBottom.Click+=(_,_)=>Close();foreach(var b in new[]{save,close,stop,def,audit,wish,ai,closeBottom})tools.Children.Add(b);DockPanel.SetDock(tools,Dock.Bottom);root.Children.Add(tools);var help=B("この画面の利用方法","CTRL-SCR-026-022");help.Click+=(_,_)=>ScreenHelp.Open(this,"SCR-026");var header=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,0,0,8)};header.Children.Add(help);DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto};var panel=new StackPanel();scroll.Content=panel;root.Children.Add(scroll);
        // The search box only narrows the employee combo when the search button is pressed, not
        // while typing.
        panel.Children.Add(CompactHeading.Line("ユーザー別AI利用設定（ユーザー管理者）","社員ごとのAI利用範囲を設定します。会社共通の回答方針とは別に管理します。",new Thickness(0,0,0,8)));var search_line=new StackPanel{ Orientation=Orientation.Horizontal }; search.Width=360;search.ToolTip="社員名・メールで検索"; ProgressBoard.Application.Shell.ScreenControlBinder.Set(search,"AIP-SEARCH"); search_line.Children.Add(search); var sbtn=B("検索","AIP-SEARCH-BTN"); sbtn.Click+=(_,_)=>Filter(); search_line.Children.Add(sbtn); search_line.Children.Add(B("選択した社員へ一括設定","AIP-BATCH")); panel.Children.Add(search_line); user.Margin=new Thickness(0,12,0,12); ProgressBoard.Application.Shell.ScreenControlBinder.Set(user,"AIP-USER"); panel.Children.Add(user);ProgressBoard.Application.Shell.ScreenControlBinder.Set(enabled,"AIP-ENABLED");panel.Children.Add(enabled);panel.Children.Add(new TextBlock{Text="利用可能な支援",FontWeight=FontWeights.Bold,Margin=new Thickness(0,12,0,4)});
        // names and helpIds are paired by index, so both arrays must keep the same length and
        // order.
        string[] names=["説明","次操作","エラー説明","検索支援","入力下書き","要約"];string[] helpIds=["CTRL-SCR-026-006","CTRL-SCR-026-007","CTRL-SCR-026-008","CTRL-SCR-026-009","CTRL-SCR-026-010","CTRL-SCR-026-011"];var support_list=new WrapPanel();for(int i=0;i<names.Length;i++){var c=new CheckBox{Content=names[i],Margin=new Thickness(0,0,18,8)};var screenId=helpIds[i]; ProgressBoard.Application.Shell.ScreenControlBinder.Set(c,screenId); supports[names[i]]=c; support_list.Children.Add(c);}panel.Children.Add(support_list);scope.ItemsSource=new[]{"担当・参加プロジェクトのみ","本人が閲覧できるすべて"};ProgressBoard.Application.Shell.ScreenControlBinder.Set(scope,"AIP-SCOPE");panel.Children.Add(Labeled("参照できる範囲",scope));ProgressBoard.Application.Shell.ScreenControlBinder.Set(attach,"AIP-ATTACH");ProgressBoard.Application.Shell.ScreenControlBinder.Set(provider,"AIP-PROVIDER");panel.Children.Add(attach);panel.Children.Add(provider);ProgressBoard.Application.Shell.ScreenControlBinder.Set(limit,"AIP-LIMIT");ProgressBoard.Application.Shell.ScreenControlBinder.Set(hours,"AIP-TIME");panel.Children.Add(Labeled("1日の上限回数",limit));panel.Children.Add(Labeled("利用時間帯",hours));var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)}; ProgressBoard.Application.Shell.ScreenControlBinder.Set(aiChat,"AI-CHAT-SCR-026-INPUT");actions.Children.Add(aiChat);var aiSend=B("AIへ送信","AI-CHAT-SCR-026-SEND");aiSend.Click+=(_,_)=>OpenAi(aiChat);actions.Children.Add(aiSend); ProgressBoard.Application.Shell.ScreenControlBinder.Set(aiWorkspace,"AI-WORKSPACE-SCR-026-INPUT");actions.Children.Add(aiWorkspace);var openAi=B("AIワークスペースを開く","AI-WORKSPACE-SCR-026-OPEN");openAi.Click+=(_,_)=>OpenAi(aiWorkspace);actions.Children.Add(openAi); aiWorkspace.Visibility=Visibility.Collapsed;openAi.Visibility=Visibility.Collapsed; panel.Children.Add(actions);status.Margin=new Thickness(0,14,0,0);panel.Children.Add(status);return root;}
    /// <summary>
    /// Each button gets a screen control id registered through ScreenControlBinder, alongside its
    /// caption and standard padding.
    /// </summary>
    private static Button B(string text,string id){var button=new Button{Content=text,Padding=new Thickness(12,7,12,7),Margin=new Thickness(0,0,8,0)}; ProgressBoard.Application.Shell.ScreenControlBinder.Set(button,id); return button;}
    /// <summary>
    /// The fixed 180-pixel label width lines up the inputs of every labelled row in one column.
    /// </summary>
    private static UIElement Labeled(string text,Control input)=>new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,8,0,0),Children={new TextBlock{Text=text,Width=180,VerticalAlignment=VerticalAlignment.Center},input}};
    /// <summary>
    /// Returns 0 when nothing is selected, for example after a search with no matches.
    /// </summary>
    private int SelectedId=>user.SelectedItem is UserChoice u?u.Id:0;
    /// <summary>
    /// An empty query restores the full list. Matching uses the whole label, including the role
    /// suffix, so searching "一般利用者" lists every general user.
    /// </summary>
    private void Filter(){var q=search.Text.Trim();user.ItemsSource=users.Where(x=>q.Length==0||x.Label.Contains(q,StringComparison.OrdinalIgnoreCase)).ToList();user.SelectedIndex=user.Items.Count>0?0:-1;}
    /// <summary>
    /// With no selection the form keeps whatever it last showed.
    /// </summary>
    private void LoadSelected(){if(SelectedId<=0)return; Apply(catalog.Get(SelectedId));}
    /// <summary>
    /// Because this sets expectedVersion, a successful save or a new selection both move the form
    /// to the version just read. The status line shows that version until another message replaces
    /// it.
    /// </summary>
    private void Apply(AiUserPolicy x){expectedVersion=x.Version;enabled.IsChecked=x.Enabled;foreach(var kvp in supports)kvp.Value.IsChecked=x.Supports.Contains(kvp.Key);scope.SelectedItem=x.Scope;attach.IsChecked=x.AllowAuthorizedAttachments;provider.IsChecked=x.AllowExternalProvider;limit.Text=x.DailyLimit.ToString();hours.Text=x.AvailableHours;status.Text=$"PolicyVersion: {x.Version}";}
    /// <summary>
    /// A non-numeric daily limit stops the save before anything reaches the catalog. When no scope
    /// is chosen, the narrower project-only scope is stored. On success the status shows a saved
    /// message instead of the version. OpenAi refuses blank input and otherwise shows whatever
    /// ScreenAiSender returns for this screen.
    /// </summary>
    private void Save_Click(object sender,RoutedEventArgs e){try{if(!int.TryParse(limit.Text,out var daily))throw new InvalidOperationException("1日の上限回数を数字で入力してください。");var next=new AiUserPolicy{UserId=SelectedId,Version=expectedVersion,Enabled=enabled.IsChecked==true,Supports=supports.Where(y=>y.Value.IsChecked==true).Select(y=>y.Key).ToHashSet(),Scope=scope.SelectedItem?.ToString()??"担当・参加プロジェクトのみ",AllowAuthorizedAttachments=attach.IsChecked==true,AllowExternalProvider=provider.IsChecked==true,DailyLimit=daily,AvailableHours=hours.Text};Apply(catalog.Save(next,expectedVersion,actor));status.Text="保存しました。同じ版で読み直せます。";}catch(Exception ex){status.Text=ex.Message;}}private async void OpenAi(TextBox input){if(string.IsNullOrWhiteSpace(input.Text)){status.Text="AIへ送る内容を入力してください。";return;}status.Text=await ScreenAiSender.SendAsync("SCR-026",input.Text);}
    /// <summary>
    /// ToString returns the label so the combo box shows it as the item text.
    /// </summary>
    private sealed record UserChoice(int Id,string Label){public override string ToString()=>Label;}
    /// <summary>
    /// Lists only enabled users. If reading the database throws for any reason, a single choice
    /// with Id 1 is returned instead, labelled with the actor or a generic name.
    /// </summary>
    private static List<UserChoice> LoadUsers(string actor)
    {
        try
        {
            // The database is initialized before the repository reads from it.
            var db=new LandeRia.Storage.AuthDatabase(AltaRo.NwsPaths.AuthFolder,"landeria.db");db.Initialize();
            // A user with an empty display name, user name "user01" and the Admin role becomes
            // "user01（ユーザー管理者）". Every other role is labelled as a general user.
            return new LandeRia.Storage.UserRepository(db).GetAll().Where(x=>x.IsEnabled).Select(x=>new UserChoice(x.Id,(string.IsNullOrWhiteSpace(x.DisplayName)?x.UserName:x.DisplayName)+"（"+(x.Role==LandeRia.UserRole.Admin?"ユーザー管理者":"一般利用者")+"）")).ToList();
        }
        catch { return [new UserChoice(1,string.IsNullOrWhiteSpace(actor)?"現在の利用者":actor)]; }
    }
}
