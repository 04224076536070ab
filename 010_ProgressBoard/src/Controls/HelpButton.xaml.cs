/*
 * A user control whose click opens the help for ScreenId through ScreenHelp.Open, or a modal
 * HelpWindow otherwise. ScreenId defaults to an empty string, and a whitespace-only value counts
 * as empty. Outside any window the owner is null, so the fallback dialog has no owner even when
 * ScreenId is set.
 */
namespace ProgressBoard.Controls;

/// <summary>
/// 各画面に「利用方法」ボタンを置く共通部品。
///
/// <para>
/// ScreenId があれば、その画面の利用方法を開く。
/// 窓が見つからないか ScreenId が空なら、共通のヘルプ窓を出す。
/// </para>
/// </summary>
public partial class HelpButton : System.Windows.Controls.UserControl
{
    public static readonly System.Windows.DependencyProperty ScreenIdProperty =
        System.Windows.DependencyProperty.Register(nameof(ScreenId), typeof(string), typeof(HelpButton),
            new System.Windows.PropertyMetadata(""));

    public string ScreenId
    {
        get => (string)GetValue(ScreenIdProperty);
        set => SetValue(ScreenIdProperty, value);
    }

    public HelpButton()
    {
        InitializeComponent();
    }

    private void Open_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var owner = System.Windows.Window.GetWindow(this);
        if (owner != null && !string.IsNullOrWhiteSpace(ScreenId))
            ScreenHelp.Open(owner, ScreenId);
        else new HelpWindow(null) { Owner = owner }.ShowDialog();
    }
}
