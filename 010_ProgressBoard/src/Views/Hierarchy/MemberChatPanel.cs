/*
 * Builds a chat panel in code: a scrolling message list, recipient check boxes, a row of pending
 * attachments and an input line. Show redraws the messages and recipients while keeping earlier
 * ticks. The send button passes the trimmed text and the ticked names to SendRequested. Files
 * chosen in the dialog collect in the pending list until they are removed one by one or
 * ClearAfterSend empties it. Opening, saving and thumbnails are delegated to the owner through the
 * delegate properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ProgressBoard.Application.Chat;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// メンバーチャットの欄：やりとり、宛先、添えかけの写真・PDF、送信。保存や開く処理は持ち主が受け持つ。
/// </summary>
public sealed class MemberChatPanel : UserControl
{
    private readonly StackPanel messages = new();
    private readonly WrapPanel recipients = new() { Margin = new Thickness(0, 4, 0, 0) };
    private readonly WrapPanel pendingList = new();
    private readonly TextBox input = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 40 };
    private readonly Button sendButton = new() { Content = "送信", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
    /// <summary>
    /// Backing list for Pending. PickAttachments, the remove buttons and ClearAfterSend change it.
    /// </summary>
    private readonly List<PendingChatAttachment> pending = new();

    public Action<string, IReadOnlyList<string>>? SendRequested { get; set; }
    public Action<ProjectChatMessage, ProjectChatAttachment>? OpenRequested { get; set; }
    public Action<ProjectChatMessage, ProjectChatAttachment>? SaveRequested { get; set; }
    /// <summary>写真の縮小表示の中身。読めなければ null。</summary>
    public Func<ProjectChatMessage, ProjectChatAttachment, byte[]?>? ThumbnailRequested { get; set; }
    /// <summary>
    /// Clock used for the attachment expiry check; it can be replaced and defaults to UTC now.
    /// </summary>
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
    /// <summary>送信前に添えた物。</summary>
    public IReadOnlyList<PendingChatAttachment> Pending => pending;

    public MemberChatPanel()
    {
        var attach = new Button { Content = "写真・PDF", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 0) };
        attach.Click += (_, _) => PickAttachments();
        sendButton.Click += (_, _) =>
        {
            // Recipients are the content text of the ticked check boxes.
            var to = recipients.Children.OfType<CheckBox>().Where(x => x.IsChecked == true).Select(x => (string)x.Content).ToList();
            // Sends when there is text or at least one pending file. The files are not passed
            // here, so the owner reads Pending, and the panel clears nothing until ClearAfterSend
            // is called.
            if (!string.IsNullOrWhiteSpace(input.Text) || pending.Count > 0) SendRequested?.Invoke(input.Text.Trim(), to);
        };
        var entry = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        DockPanel.SetDock(sendButton, Dock.Right);
        DockPanel.SetDock(attach, Dock.Left);
        entry.Children.Add(sendButton);
        entry.Children.Add(attach);
        entry.Children.Add(input);
        // The message list scrolls once it reaches 320 pixels in height.
        Content = new StackPanel { Children = { new ScrollViewer { Content = messages, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, recipients, pendingList, entry } };
    }

    /// <summary>やりとりを描き直す。書けない人には入力欄を出さない。</summary>
    public void Show(IReadOnlyList<ProjectChatMessage> chat, IReadOnlyList<string> who, bool canPost, string person)
    {
        messages.Children.Clear();
        // A null chat list, or a null attachment list on a message, is treated as empty.
        foreach (var message in chat ?? Array.Empty<ProjectChatMessage>())
        {
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Recipients appear after an arrow only when the message has any.
            var to = message.To is { Count: > 0 } ? " → " + string.Join("、", message.To) : "";
            block.Children.Add(new TextBlock { Text = $"{message.By}{to}　{message.At}", FontSize = 11 });
            block.Children.Add(new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap });
            foreach (var attachment in message.Attachments ?? new List<ProjectChatAttachment>())
                block.Children.Add(AttachmentRow(message, attachment));
            messages.Children.Add(block);
        }
        // Ticks are captured before the boxes are rebuilt so a redraw keeps the same names ticked;
        // names no longer in who are dropped.
        var checkedBefore = recipients.Children.OfType<CheckBox>().Where(x => x.IsChecked == true).Select(x => (string)x.Content).ToHashSet();
        recipients.Children.Clear();
        // The current person is left out of the recipients, matched by exact ordinal comparison.
        foreach (var name in (who ?? Array.Empty<string>()).Where(x => !string.Equals(x, person, StringComparison.Ordinal)))
            recipients.Children.Add(new CheckBox { Content = name, IsChecked = checkedBefore.Contains(name), Margin = new Thickness(0, 0, 8, 0) });
        // When posting is not allowed, the input and send button are disabled rather than removed.
        input.IsEnabled = sendButton.IsEnabled = canPost;
    }

    private FrameworkElement AttachmentRow(ProjectChatMessage message, ProjectChatAttachment attachment)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        // An expired attachment shows only a notice, with no thumbnail or buttons; an expiry equal
        // to Now already counts as expired.
        if (attachment.ExpiresAtUtc <= Now())
        {
            row.Children.Add(new TextBlock { Text = $"{attachment.Kind} {attachment.Name}（保存期限が過ぎました）" });
            return row;
        }
        // A thumbnail is tried only for image content types, and only when ThumbnailRequested
        // returns a non-empty byte array.
        if (attachment.ContentType.StartsWith("image/", StringComparison.Ordinal) && ThumbnailRequested?.Invoke(message, attachment) is { Length: > 0 } body)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the stream fully inside EndInit, and Freeze makes the image usable
                // from other threads. Decoding at 96 pixels wide keeps memory small.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 96;
                image.StreamSource = new System.IO.MemoryStream(body);
                image.EndInit();
                image.Freeze();
                row.Children.Add(new Image { Source = image, Width = 96, Margin = new Thickness(0, 0, 6, 0) });
            }
            catch (Exception ex) when (ex is NotSupportedException or System.IO.IOException or InvalidOperationException) { }
        }
        row.Children.Add(new TextBlock { Text = $"{attachment.Kind} {attachment.Name}", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        var open = new Button { Content = "開く", Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 4, 0) };
        open.Click += (_, _) => OpenRequested?.Invoke(message, attachment);
        var save = new Button { Content = "保存", Padding = new Thickness(6, 1, 6, 1) };
        save.Click += (_, _) => SaveRequested?.Invoke(message, attachment);
        row.Children.Add(open);
        row.Children.Add(save);
        return row;
    }

    private void PickAttachments()
    {
        var dialog = new OpenFileDialog { Multiselect = true, Filter = "写真・PDF|*.jpg;*.jpeg;*.png;*.pdf" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var refused = new List<string>();
        foreach (var path in dialog.FileNames)
        {
            // A file is a PDF if its extension is .pdf, ignoring case; every other file from the
            // dialog is treated as a photo.
            var kind = string.Equals(System.IO.Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase) ? ChatAttachmentKind.Pdf : ChatAttachmentKind.Photo;
            // FromFile returns null with a reason for a file it refuses. The reasons are gathered
            // and shown together in one message.
            if (PendingChatAttachment.FromFile(path, kind, out var reason) is { } file) pending.Add(file);
            else refused.Add(reason);
        }
        ShowPending();
        if (refused.Count > 0) MessageBox.Show(Window.GetWindow(this)!, string.Join("\n", refused), "メンバーチャット", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ShowPending()
    {
        pendingList.Children.Clear();
        foreach (var file in pending.ToList())
        {
            var remove = new Button { Content = "× " + file.Name, Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 2, 4, 0), ToolTip = "添えるのをやめます" };
            // Each remove button drops its own file and redraws the row.
            remove.Click += (_, _) => { pending.Remove(file); ShowPending(); };
            pendingList.Children.Add(remove);
        }
    }

    /// <summary>送れた後に、入力と添えかけの物を空にする。</summary>
    public void ClearAfterSend()
    {
        input.Clear();
        pending.Clear();
        ShowPending();
    }
}
