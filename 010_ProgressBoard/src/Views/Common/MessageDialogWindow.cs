/*
 * Builds a modal message window from a view model: the message text sits above a right-aligned row
 * with one button for each label in ButtonSet. A click stores its label in Result, sets
 * DialogResult from that label and closes the window. Compact mode styles the first button as
 * primary and leaves out the AI panel and improvement buttons. Static helpers build a compact
 * two-button confirm and report whether the yes label was chosen. Ask is a settable delegate, so
 * it can be replaced.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using JalvoVo;
using ProgressBoard.Controls;
namespace ProgressBoard.Views.Common;
/// <summary>
/// 共通メッセージ画面(画面ID48)。短文と複数ボタン選択を提供する。
/// 実処理は呼出し元に置き、VM.Result で画面選択を返す。
/// </summary>
public sealed class MessageDialogWindow : Window
{
    public MessageDialogWindow() : this(new MessageDialogViewModel()) { }
    public MessageDialogWindow(MessageDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        Title = viewModel.Title; MinWidth = 440; MaxWidth = 900; MinHeight = 180;
        SizeToContent = SizeToContent.WidthAndHeight; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;  // 画面ID48 はサイズ変更不可
        DataContext = viewModel;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The flag is cleared after every pass, so only the first label gets the primary style.
        bool first = true;
        foreach (string label in viewModel.ButtonSet)
        {
            var button = new Button
            {
                Content = label,
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 88
            };
            // Compact では先頭ボタンを主要操作として強調する。
            if (viewModel.Compact)
            {
                // SetResourceReference resolves the style dynamically, so it applies once the
                // button is in the resource tree and follows later changes to the resource.
                button.SetResourceReference(FrameworkElement.StyleProperty, first ? "NwsButtonPrimary" : "NwsButton");
                button.MinWidth = 110; button.Padding = new Thickness(14, 5, 14, 5);
            }
            first = false;
            AutomationProperties.SetAutomationId(button, ControlId(label));
            button.Click += (_, _) =>
            {
                viewModel.Result = label;
                // This label counts as a negative result but also brings the application's main
                // window to the front.
                if (label == "プロジェクト一覧を開く")
                {
                    DialogResult = false;
                    System.Windows.Application.Current?.MainWindow?.Activate();
                }
                else
                    DialogResult = label is not ("キャンセル" or "閉じる" or "いいえ");
                Close();
            };
            actions.Children.Add(button);
        }
        DockPanel.SetDock(actions, Dock.Bottom); actions.Margin = new Thickness(0, 16, 0, 0);
        var body = new DockPanel
        {
            Margin = new Thickness(20), LastChildFill = true,
            Children = { actions, new TextBlock { Text = viewModel.Message, TextWrapping = TextWrapping.Wrap, FontSize = 15, MaxWidth = 560 } }
        };
        if (viewModel.Compact)
        {
            // AI支援パネルは置かず、bodyがそのまま中央の操作部品になる
            MaxWidth = 640;
            Content = BrandBand.WithSmall(body, viewModel.Title);
        }
        else
        {
            Content = BrandBand.WithSmall(AiAssistPanel.Wrap(body, "SCR-048"), viewModel.Title);
            // 通常のメッセージ画面には改善要望ボタンを付ける。
            ImproveButtons.AttachTo(this, "プロジェクト管理", "メッセージ", () => MainWindow.CurrentPerson);
        }
    }
    /// <summary>ボタン表示名から決まる自動化ID。</summary>
    private static string ControlId(string label) => label switch
    {
        "プロジェクト一覧を開く" => "CTRL-SCR-048-002",
        "キャンセル" or "閉じる" => "CTRL-SCR-048-003",
        "はい" or "設定する" => "CTRL-SCR-048-YES",
        "いいえ" or "やめる" => "CTRL-SCR-048-NO",
        _ => "CTRL-SCR-048-001"
    };
    public static bool AskYesNo(Window? owner,string title,string message)=>Ask(owner,title,message,"はい","いいえ");
    public static bool AskChoice(Window? owner,string title,string message,string yes,string no)=>Ask(owner,title,message,yes,no);
    /// <summary>
    /// The result is true only when Result equals yes. Closing from the title bar leaves Result
    /// null and gives false, and the window's DialogResult is not used.
    /// </summary>
    public static Func<Window?,string,string,string,string,bool> Ask { get; set; } = (owner,title,message,yes,no)=>
    { var window=BuildConfirm(title,message,yes,no);if(owner is not null&&owner.IsVisible)window.Owner=owner; window.ShowDialog();return ((MessageDialogViewModel)window.DataContext).Result==yes; };
    /// <summary>共通の2択確認画面部品。上部ブランド帯つきの簡易表示で作る。</summary>
    public static MessageDialogWindow BuildConfirm(string title,string message,string yes,string no)
        => new(new MessageDialogViewModel{Title=title,Message=message,ButtonSet=[yes,no],Compact=true});
}
/// <summary>表示内容と選択結果。表示操作は MessageDialogWindow が担当する。</summary>
public sealed class MessageDialogViewModel
{
    public string Title { get; init; } = "確認";
    public string Message { get; init; } = "内容を確認してください。";
    /// <summary>
    /// With these defaults, 確定 sets DialogResult to true and the other two labels set it to false.
    /// </summary>
    public IReadOnlyList<string> ButtonSet { get; init; } = ["確定","プロジェクト一覧を開く","閉じる"];
    /// <summary>
    /// Stays null until a button is clicked.
    /// </summary>
    public string? Result { get; set; }
    /// <summary>AI支援パネルと改善要望ボタンを付けない簡易表示にする。</summary>
    public bool Compact { get; init; }
}
