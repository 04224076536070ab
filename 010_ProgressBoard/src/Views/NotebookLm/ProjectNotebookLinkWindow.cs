/*
 * Modal dialog that shows a project's notebook address and returns the user's choice through
 * DialogResult and two properties. Save sets ProposedUrl and returns true, Open sets OpenRequested
 * and returns true, and Close returns false. Since both Save and Open end with a true result,
 * callers tell them apart by OpenRequested.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Application.NotebookLm;

namespace ProgressBoard.Views.NotebookLm;

/// <summary>プロジェクトの共有NotebookLMを1回のダイアログで確認、登録、オープンする。</summary>
public sealed class ProjectNotebookLinkWindow : Window
{
    private readonly TextBox urlBox;
    /// <summary>
    /// True only when the dialog ended through the Open button.
    /// </summary>
    public bool OpenRequested { get; private set; }
    /// <summary>
    /// Trimmed address entered at save; an empty string means the link should be removed, and it
    /// stays empty after Open or Close.
    /// </summary>
    public string ProposedUrl { get; private set; } = "";

    public ProjectNotebookLinkWindow(string projectName, string? currentUrl, bool canEdit)
    {
        Title = "NotebookLM｜" + projectName;
        Width = 620; MinWidth = 480; Height = 270; MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = "このプロジェクトのNotebookLM", FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = "ノートはNotebookLMで作成し、参加メンバーのGoogleメールへ共有してください。ここにはノートの住所だけを登録します。各自のGoogleログインはブラウザーで行います。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 14) });
        root.Children.Add(new TextBlock { Text = "ノートの住所" });
        // Without edit rights the address is read-only and no Save button is built.
        urlBox = new TextBox { Text = currentUrl ?? "", IsReadOnly = !canEdit, Margin = new Thickness(0, 4, 0, 6) };
        AutomationProperties.SetAutomationId(urlBox, "PM-NLM-PROJECT-URL");
        root.Children.Add(urlBox);
        if (canEdit)
            root.Children.Add(new TextBlock { Text = "登録を外す場合は住所を空にして保存してください。Google側のノートは削除されません。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        if (canEdit)
        {
            var save = Button("保存", "PM-NLM-PROJECT-SAVE");
            save.Click += (_, _) =>
            {
                var value = urlBox.Text.Trim();
                // Empty input skips validation so the registration can be cleared; TryNormalizeUrl
                // only gates acceptance and its normalized output is discarded, so ProposedUrl
                // holds the trimmed text as typed.
                if (value.Length > 0 && !ProjectNotebookLinkPolicy.TryNormalizeUrl(value, out _, out _))
                {
                    MessageBox.Show(this, "NotebookLMのノートの住所（https://notebooklm.google.com/notebook/...）を入れてください。", "NotebookLM", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                ProposedUrl = value;
                // Setting DialogResult closes a window shown with ShowDialog.
                DialogResult = true;
            };
            actions.Children.Add(save);
        }
        var open = Button("NotebookLMを開く", "PM-NLM-PROJECT-OPEN");
        // Enablement follows the address passed in, not later edits in the box, so an unsaved new
        // address cannot be opened from here.
        open.IsEnabled = !string.IsNullOrWhiteSpace(currentUrl);
        open.Click += (_, _) => { OpenRequested = true; DialogResult = true; };
        actions.Children.Add(open);
        var close = Button("閉じる", "PM-NLM-PROJECT-CLOSE");
        close.Click += (_, _) => DialogResult = false;
        actions.Children.Add(close);
        root.Children.Add(actions);
        Content = root;
    }

    /// <summary>
    /// Shared factory giving every action button the same size, spacing and automation id.
    /// </summary>
    private static Button Button(string text, string id)
    {
        var button = new Button { Content = text, MinWidth = 108, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 5, 10, 5) };
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }
}
