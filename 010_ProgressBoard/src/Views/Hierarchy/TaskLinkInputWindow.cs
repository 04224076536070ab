using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>タスクに URL を足すときの、名前と URL の入力。OK で DialogResult が true。</summary>
public sealed class TaskLinkInputWindow : Window
{
    private readonly TextBox nameBox = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly TextBox urlBox = new() { Margin = new Thickness(0, 2, 0, 8) };

    /// <summary>
    /// Both values are trimmed, so text that is only spaces counts as empty.
    /// </summary>
    public string LinkName => nameBox.Text.Trim();
    public string LinkUrl => urlBox.Text.Trim();

    public TaskLinkInputWindow()
    {
        Title = "URL登録";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 3, 10, 3) };
        ok.Click += (_, _) =>
        {
            // Only the URL is required, and its form is not checked. Returning early keeps the
            // dialog open.
            if (LinkUrl.Length == 0) { MessageBox.Show(this, "URLを入れてください。", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Setting DialogResult closes the window, which works only when it was opened with
            // ShowDialog.
            DialogResult = true;
        };
        // IsCancel makes Esc or this button close it with DialogResult false.
        var cancel = new Button { Content = "やめる", IsCancel = true, MinWidth = 80, Padding = new Thickness(10, 3, 10, 3) };
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = "名前" }, nameBox,
                new TextBlock { Text = "URL" }, urlBox,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
            },
        };
        Loaded += (_, _) => nameBox.Focus();
    }
}
