/*
 * Provides a WPF window for submitting an expense claim tied to a daily report and a task. The
 * constructor opens a SQLite claim store only when the view model carries a full scope. It then
 * builds the form and fills it from the view model. Submitting checks the amount and purpose, asks
 * for confirmation and sends a save request through ExpenseClaimCommandService with the last known
 * version. That version is advanced after each committed save, so later submissions carry it.
 * Other outcomes and the own-claims count are reported in one message line.
 */
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using ProgressBoard.Views.Common;
using ProgressBoard.Application.DailyReports; using ProgressBoard.Infrastructure.DailyReports;
namespace ProgressBoard.Views.Project;
public sealed class TaskExpenseEditorWindow:Window
{
    /// <summary>
    /// _store stays null without a stable scope, and the submit and count handlers check for that.
    /// _version starts at ExpectedVersion and is replaced only by a committed save's snapshot
    /// version.
    /// </summary>
    private readonly ExpenseEditorViewModel _viewModel; private readonly IExpenseClaimStore? _store; private readonly IExpenseClaimExactCapabilityAuthority _authority; private long _version;
    public event EventHandler<Guid>? OpenTaskProgressRequested;
    /// <summary>
    /// An empty view model has no scope, so no store is opened and the submit, own-count and 工程
    /// buttons are disabled.
    /// </summary>
    public TaskExpenseEditorWindow():this(new ExpenseEditorViewModel(),null)
    {
    }
    /// <summary>
    /// Field initializers run before the constructor body, so Build can place these controls. The
    /// payment choices are fixed, and the first one is selected by default.
    /// </summary>
    readonly ComboBox _payment=Select("F-SCR-051-0","立替","会社カード","請求書"); readonly TextBox _amount=Input("F-SCR-051-1"),_purpose=Input("F-SCR-051-2",true); readonly TextBlock _message=new(){Margin=new(0,10,0,0),TextWrapping=TextWrapping.Wrap};
    public TaskExpenseEditorWindow(ExpenseEditorViewModel viewModel,IExpenseClaimExactCapabilityAuthority? authority=null)
    {
        _viewModel=viewModel??throw new ArgumentNullException(nameof(viewModel));
        _authority=authority??ExpenseClaimAuthorizations.Current;
        if(viewModel.HasStableScope){var commonRoot=AltaRo.NwsPaths.SharedFile("プロジェクト管理","expense-claims.db");_store=new SqliteExpenseClaimStore("Data Source="+commonRoot);}
        _version=viewModel.ExpectedVersion;
        Title="精算入力";Width=840;Height=560;MinWidth=800;MinHeight=440;Content=AiAssistPanel.Wrap(Build(),"SCR-051");
        // A zero or negative amount shows an empty box. The invariant culture matches the parse in
        // SubmitAsync, so 1234.5 round-trips as "1234.5".
        _amount.Text=viewModel.Amount>0?viewModel.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture):string.Empty;
        // A payment method outside the three fixed choices is ignored, and the first choice stays
        // selected.
        _purpose.Text=viewModel.Purpose;if(_payment.Items.Contains(viewModel.PaymentMethod))_payment.SelectedItem=viewModel.PaymentMethod;
        JalvoVo.ImproveButtons.AttachTo(this,"プロジェクト管理","精算入力",()=>MainWindow.CurrentPerson);
        OpenTaskProgressRequested+=(_,taskId)=>TaskProgressScope.Open(this,_viewModel.ProjectId,taskId,text=>_message.Text=text);
    }
    UIElement Build(){var root=new DockPanel{Margin=new(20)};var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        // Enabled states are taken once here from the view model. They are not re-evaluated later,
        // which is why SubmitAsync checks CanWrite again.
        actions.Children.Add(Action("精算を申請","CTRL-SCR-051-004",SubmitAsync,_viewModel.CanWrite));
        actions.Children.Add(Action("自分の精算の件数","CTRL-SCR-051-005",OpenOwn,_viewModel.HasStableScope));
        actions.Children.Add(Action("閉じる","CTRL-SCR-051-006",Close));DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        var panel=new StackPanel();panel.Children.Add(new TextBlock{Text="精算入力",FontSize=16,FontWeight=FontWeights.SemiBold});panel.Children.Add(new TextBlock{Text="対象日報・Taskに紐づけて精算を提出します。日報本文とは別に保存されます。",Margin=new(0,4,0,14)});
        Add(panel,"支払方法",_payment);Add(panel,"金額",_amount);Add(panel,"用途",_purpose);
        panel.Children.Add(Action("工程","TASK-PROGRESS-SCR-051",()=>OpenTaskProgressRequested?.Invoke(this,_viewModel.TaskId),_viewModel.HasStableScope));panel.Children.Add(_message);root.Children.Add(panel);return root;
    }
    async void SubmitAsync()
    {
        if(_store is null||!_viewModel.CanWrite){_message.Text="精算の書込み権限を再確認できないため提出できません。";return;}
        // NumberStyles.Number with the invariant culture accepts thousands separators, a decimal
        // point and a sign. "1,500.50" parses to 1500.50, while "-5" parses but fails the >0 rule,
        // and a blank purpose is rejected.
        if(!decimal.TryParse(_amount.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var amount)||amount<=0||string.IsNullOrWhiteSpace(_purpose.Text)){_message.Text="0より大きい金額と用途を入力してください。";return;}
        // Any result other than true, whether cancelled or closed, aborts silently.
        var confirmation=new MessageDialogWindow(new(){Title="精算の申請確認",Message="この精算を申請します。よろしいですか。",ButtonSet=["申請","キャンセル"]}){Owner=this};if(confirmation.ShowDialog()!=true)return;
        // Each submission gets a fresh Guid and the current _version. No selection sends an empty
        // payment method, and the purpose is trimmed.
        var request=new ExpenseClaimSaveRequest(_viewModel.TenantId,_viewModel.ExpenseId,_viewModel.DailyReportId,_viewModel.ProjectId,_viewModel.TaskId,_viewModel.UserId,_version,Guid.NewGuid(),(_payment.SelectedItem?.ToString()??string.Empty),amount,_purpose.Text.Trim(),ExpenseClaimStatus.Submitted);
        var service=new ExpenseClaimCommandService(_store,_authority);var result=await service.SaveAsync(_viewModel.ActorSession,request,System.Threading.CancellationToken.None);
        // Only a committed save that returns a snapshot advances _version. After a conflict the
        // old version remains, so resubmitting from this window keeps sending it.
        if(result.Outcome==ExpenseClaimSaveOutcome.Committed&&result.Snapshot is not null){_version=result.Snapshot.Version;_message.Text=$"精算を申請しました（版 {_version}）。";}
        else _message.Text=result.Outcome==ExpenseClaimSaveOutcome.Conflict?"ほかの変更があります。再読込して確認してください。":result.Outcome==ExpenseClaimSaveOutcome.ValidationFailed?"入力内容を確認してください。":result.Outcome==ExpenseClaimSaveOutcome.AuthorizationDenied?"書込み権限またはログイン状態を確認できません。再送せず管理者へ確認してください。":"保存結果を確認できません。再送せず管理者へ確認してください。";
    }
    /// <summary>
    /// Shows only the count of the user's claims. Any exception from the store becomes a message
    /// instead of propagating from the async void handler.
    /// </summary>
    async void OpenOwn(){if(_store is null){_message.Text="本人の精算を確認するための情報がありません。";return;}try{var rows=await _store.ListByUserAsync(_viewModel.TenantId,_viewModel.UserId,System.Threading.CancellationToken.None);_message.Text=rows.Count==0?"自分の精算はありません。":$"自分の精算：{rows.Count}件。この画面では件数だけを表示します。";}catch(Exception){_message.Text="自分の精算の件数を読み込めませんでした。";}}
    static void Add(Panel panel,string label,Control control){panel.Children.Add(new TextBlock{Text=label,Margin=new(0,8,0,3),FontWeight=FontWeights.SemiBold});panel.Children.Add(control);}
    static TextBox Input(string id,bool multiline=false){var box=new TextBox{MinHeight=multiline?90:34,AcceptsReturn=multiline,TextWrapping=TextWrapping.Wrap};AutomationProperties.SetAutomationId(box,id);return box;}
    static ComboBox Select(string id,params string[] values){var box=new ComboBox{ItemsSource=values,SelectedIndex=0,MinHeight=34};AutomationProperties.SetAutomationId(box,id);return box;}
    /// <summary>
    /// The click handler calls the action and discards the event arguments. The async void methods
    /// are passed in as plain actions.
    /// </summary>
    static Button Action(string text,string id,System.Action action,bool enabled=true){var b=new Button{Content=text,MinWidth=110,Margin=new(0,10,8,0),Padding=new(12,7,12,7),IsEnabled=enabled};AutomationProperties.SetAutomationId(b,id);b.Click+=(_,_)=>action();return b;}
}
public sealed class ExpenseEditorViewModel
{
    public Guid TenantId{get;init;}
    public Guid ExpenseId{get;init;}
    public Guid DailyReportId{get;init;}
    public Guid ProjectId{get;init;}
    public Guid TaskId{get;init;}
    public int UserId{get;init;}
    public long ExpectedVersion{get;init;}
    public decimal Amount{get;init;}
    public ExpenseClaimActorSession? ActorSession{get;init;}
    public string PaymentMethod{get;init;}="立替";
    public string Purpose{get;init;}=string.Empty;
    public bool HasStableScope=>TenantId!=Guid.Empty&&ExpenseId!=Guid.Empty&&DailyReportId!=Guid.Empty&&ProjectId!=Guid.Empty&&TaskId!=Guid.Empty&&UserId>0;
    /// <summary>
    /// Writing also needs a complete actor session for the same tenant, so a null session or a
    /// session from another tenant gives false.
    /// </summary>
    public bool CanWrite=>HasStableScope&&ActorSession is {IsComplete:true} session&&session.TenantId==TenantId;
}
