/*
 * After the XAML loads, sets the given view model as the data context, adds a fixed set of
 * controls to ContextStack inside an expander, and attaches JalvoVo.ImproveButtons with two labels
 * and a delegate that returns MainWindow.CurrentPerson. Each fixed control gets its automation id
 * from a table, and a chain of checks on that id decides whether it becomes a text box, a check
 * box, a radio button or a button. Among them, only the buttons act on anything: a click writes a
 * message to the view model's ResultText. The text boxes, check boxes and radio buttons are not
 * wired to any view model data here.
 */
namespace ProgressBoard.Views.Ai;

using System.Windows;
using ProgressBoard.ViewModels.Ai;

public partial class AiWorkspaceWindow : Window
{
    public AiWorkspaceWindow(AiWorkspaceViewModel viewModel)
    {
        // Throws for a null view model before any XAML is built.
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        // Runs after InitializeComponent, which builds the named ContextStack element that this
        // method adds to.
        AddFixedContractControls(viewModel);
        // The static lambda captures nothing, so MainWindow.CurrentPerson is read each time the
        // delegate is invoked rather than once here.
        JalvoVo.ImproveButtons.AttachTo(
            this,
            "プロジェクト管理",
            "AI ワークスペース",
            static () => MainWindow.CurrentPerson);
    }

    private void AddFixedContractControls(AiWorkspaceViewModel vm)
    {
        var contextBody = new System.Windows.Controls.WrapPanel();
        var contextExpander = new System.Windows.Controls.Expander
        {
            Header = "画面・資料・工程・権限の操作",
            IsExpanded = true,
            Margin = new System.Windows.Thickness(0, 16, 0, 0),
            Content = contextBody
        };
        ContextStack.Children.Add(contextExpander);
        // Controls are added in the order of this table. Controls are told apart only by their
        // ids, because several texts repeat, such as 週 and 実績に残す.
        var items = new (string id, string text)[]
        {
            ("AI2-HIER-PROJECT","新工場立上げ"),
            ("AI2-HIER-MAJOR","設備準備"),
            ("AI2-HIER-MIDDLE","電気工事"),
            ("AI2-HIER-TASK","配線確認"),
            ("AI2-HIER-MATERIALS","資料（2）"),
            ("AI2-PERMISSION-OPEN","資料の閲覧範囲"),
            ("AI2-PEEK-CALLER","元画面を確認"),
            ("S028-HELP","この画面の利用方法"),
            ("AI2-VIEW-CHAT","AI作業"),
            ("AI2-VIEW-SCHEDULE","工程"),
            ("AI2-VIEW-CALENDAR","自分のカレンダー"),
            ("AI2-TAB-INPUT","入力資料"),
            ("AI2-TAB-CHAT","会話"),
            ("AI2-ADD-FILE","ファイルを追加"),
            ("AI2-ADD-IMAGE","画像を追加"),
            ("AI2-ADD-DUP","同じ資料の確認例"),
            ("AI2-URL-NAME","表示名"),
            ("AI2-URL","https://..."),
            ("AI2-ADD-URL","URLを追加"),
            ("AI2-SELECT-IN-001","資料1を選択"),
            ("AI2-NOTE-IN-001","端子番号の抜けを確認"),
            ("AI2-STORAGE-IN-001","今回だけ使用／Taskへ保存"),
            ("AI2-SELECT-IN-002","資料2を選択"),
            ("AI2-NOTE-IN-002","危険箇所を説明"),
            ("AI2-STORAGE-IN-002","今回だけ使用／Taskへ保存"),
            ("AI2-ATTACH","選択資料を依頼へ添付"),
            ("AI2-COLLAPSE-LEFT","左を折りたたむ"),
            ("AI2-PROMOTE-OUT-001","実績に残す"),
            ("AI2-EXPIRY-OUT-001","期限確認"),
            ("AI2-REUSE-OUT-001","再利用"),
            ("AI2-COLLAPSE-RIGHT","右を折りたたむ"),
            ("AI2-SCH-WEEK","週"),
            ("AI2-SCH-MONTH","月"),
            ("AI2-SCH-TODAY","今日"),
            ("AI2-SCH-LATE","遅延だけ"),
            ("AI2-SCH-CONTEXT","この行をAIへ相談"),
            ("AI2-CAL-WEEK","週"),
            ("AI2-CAL-MONTH","月"),
            ("AI2-CAL-CONTEXT","この予定をAIへ相談"),
            ("AI2-PERMISSION-TEAM","チーム"),
            ("AI2-PERMISSION-SELECTED","選択した利用者"),
            ("AI2-PERMISSION-GROUP","グループ"),
            ("AI2-PERMISSION-MEMBER","メンバー"),
            ("AI2-PERMISSION-SAVE","影響を確認して保存"),
            ("AI2-PERMISSION-CANCEL","変更せず戻る"),
            ("AI2-PERMISSION-DENY-DEMO","一般利用者の拒否表示を確認"),
            ("AI2-PERMISSION-ADMIN-DEMO","利用者管理者として表示確認"),
            ("AI2-PEEK-BACK","AI作業へ戻る"),
            ("AI2-KEEP","実績に残す"),
            ("AI2-EXTEND","期限を7日延長"),
            ("AI2-DELETE","削除する"),
            ("AI2-MODAL-CANCEL","今は決めない"),
            ("AI-CHAT-SCR-028-INPUT","AIチャット入力"),
            ("AI-CHAT-SCR-028-SEND","AIチャット送信"),
            ("AI-WORKSPACE-SCR-028-INPUT","AIワークスペース入力"),
            ("AI-WORKSPACE-SCR-028-OPEN","AIワークスペースを開く")
        };
        foreach (var item in items)
        {
            System.Windows.FrameworkElement view;
            // The first matching check wins. Contains("INPUT") also matches AI2-TAB-INPUT and both
            // SCR-028 INPUT ids, so those become TextBoxes, and the text is shown only as a
            // tooltip.
            if (item.id.Contains("INPUT") || item.id is "AI2-URL-NAME" or "AI2-URL" or "AI2-NOTE-IN-001" or "AI2-NOTE-IN-002")
            {
                view = new System.Windows.Controls.TextBox { Width = 210, MinHeight = 34, Margin = new System.Windows.Thickness(0,0,8,8), ToolTip = item.text };
            }
            else if (item.id.Contains("SELECT-IN") || item.id.Contains("PERMISSION-GROUP") || item.id.Contains("PERMISSION-MEMBER"))
            {
                // Check boxes are independent of each other, so any mix of the two documents and
                // the group and member options can be ticked.
                view = new System.Windows.Controls.CheckBox { Content = item.text, Margin = new System.Windows.Thickness(0,8,12,8) };
            }
            else if (item.id.Contains("PERMISSION-TEAM") || item.id.Contains("PERMISSION-SELECTED"))
            {
                // The shared GroupName makes Team and Selected users exclusive: picking one clears
                // the other.
                view = new System.Windows.Controls.RadioButton { Content = item.text, GroupName = "AiPermission", Margin = new System.Windows.Thickness(0,8,12,8) };
            }
            else
            {
                var button = new System.Windows.Controls.Button { Content = item.text, Padding = new System.Windows.Thickness(10,6,10,6), Margin = new System.Windows.Thickness(0,0,8,8) };
                // Each click overwrites ResultText with that button's own text, because the
                // foreach variable is a fresh copy on each pass.
                button.Click += (_, _) => vm.ResultText = $"{item.text}を選択しました。確定操作までは本体データを変更しません。";
                view = button;
            }
            // The id is set on every kind of control, so UI automation can find each one whichever
            // branch built it.
            System.Windows.Automation.AutomationProperties.SetAutomationId(view, item.id);
            contextBody.Children.Add(view);
        }
    }
}
