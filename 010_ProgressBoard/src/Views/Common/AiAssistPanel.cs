/*
 * Builds a 320-wide side panel that holds a chat box tied to one screen ID, and Wrap places that
 * panel to the right of a screen's content in a two-column grid. A question typed in the box first
 * raises ChatSendRequested and is then passed to ScreenAiSender, whose task the box receives.
 */
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.Controls;
namespace ProgressBoard.Views.Common;
/// <summary>
/// 各画面右端のAI支援 再利用コンポーネント。
/// </summary>
public sealed class AiAssistPanel : Border
{
    public Controls.AiChatBox Box { get; }
    public event EventHandler<string>? WorkspaceOpenRequested;
    public event EventHandler<string>? ChatSendRequested;
    /// <summary>
    /// Lets other code in the assembly fire WorkspaceOpenRequested; nothing in this class calls it
    /// itself.
    /// </summary>
    internal void RaiseWorkspace(string text) => WorkspaceOpenRequested?.Invoke(this, text);
    public AiAssistPanel(string screenId)
    {
        Width = 320;
        Margin = new Thickness(14, 72, 0, 0);
        Box = new Controls.AiChatBox { ScreenId = screenId, VerticalAlignment = VerticalAlignment.Stretch };
        Box.ShowMessage("AI：この画面について質問できます。");
        // Subscribers are notified before the send starts, and the returned task is the send
        // itself, keyed by the box's NotesScreenId.
        Box.SendRequested = question =>
        {
            ChatSendRequested?.Invoke(this, question);
            return ScreenAiSender.SendAsync(Box.NotesScreenId, question);
        };
        Child = Box;
    }
    /// <summary>画面内容の右にAI支援パネルを並べた組み合わせを返す。</summary>
    public static UIElement Wrap(UIElement main, string screenId)
    {
        var grid = new Grid();
        // Column 0 takes all remaining width for main, which stays in the default column, while
        // column 1 sizes to the panel's 320 width plus its 14 left margin.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(main);
        var panel = new AiAssistPanel(screenId);
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        return grid;
    }
}
