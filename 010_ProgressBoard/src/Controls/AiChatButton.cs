/*
 * A header button that opens its own AiChatBox in a separate non-modal window. Setting ScreenId
 * passes the id to the box and sets the button's automation id. The popup field allows only one
 * window at a time; closing the window detaches the box, so the same box with its conversation and
 * input can be hosted again on the next open.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ProgressBoard.Controls;

/// <summary>
/// 見出しの近くに置く AI ボタン。押すと本当の子ウィンドウで AI の箱が開く。
/// ScreenId だけを設定すればよい。
/// </summary>
public sealed class AiChatButton : Button
{
	public static readonly DependencyProperty ScreenIdProperty =
		DependencyProperty.Register(nameof(ScreenId), typeof(string), typeof(AiChatButton), new PropertyMetadata("", (d, e) => ((AiChatButton)d).UseScreenId((string?)e.NewValue)));

	public string ScreenId { get => (string)GetValue(ScreenIdProperty); set => SetValue(ScreenIdProperty, value); }
	/// <summary>
	/// One box instance is reused for every opening.
	/// </summary>
	public AiChatBox Box { get; } = new();
	public AiChatButton()
	{
		Content = "AIチャット";
		Padding = new Thickness(10, 3, 10, 3);
		ToolTip = "AIチャットの箱を開きます（入力中の文は閉じても残ります）";
		SetResourceReference(StyleProperty, "NwsButton");
		SetResourceReference(BorderBrushProperty, "AiChatFrame");
		Click += (_, _) => OpenBox();
	}
	private void UseScreenId(string screenId)
	{
		if (string.IsNullOrWhiteSpace(screenId)) return;
		Box.ScreenId = screenId;
		// "P01" gives "AI-CHAT-P01-OPEN".
		AutomationProperties.SetAutomationId(this, "AI-CHAT-" + screenId + "-OPEN");
	}

	private Window? popup;
	public bool IsBoxOpen => popup is not null;
	public void OpenBox()
	{
		// A second click brings the existing window forward instead of opening another.
		if (popup is not null)
		{
			popup.Activate();
			return;
		}
		// 子ウィンドウは親窓タイトルを接頭に出し、親窓の右下に寄せて開く。
		var owner = Window.GetWindow(this);
		var host = new Grid { Margin = new Thickness(10) };
		host.RowDefinitions.Add(new RowDefinition());
		Box.VerticalAlignment = VerticalAlignment.Stretch;
		host.Children.Add(Box);
		popup = new Window
		{
			Title = string.IsNullOrWhiteSpace(owner?.Title) ? "AIチャット" : "AIチャット｜" + owner!.Title,
			Width = 460, Height = 420,
			MinWidth = 360, MinHeight = 320,
			Content = host,
			ShowInTaskbar = false,
			WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.Manual,
		};
		popup.SetResourceReference(BackgroundProperty, "PageBg");
		// If the owner is not visible, no owner or position is set.
		if (owner is not null && owner.IsVisible)
		{
			popup.Owner = owner;
			// With owner Left 100 and ActualWidth 1200, Left is 100 + (1200 − 460 − 24) = 816;
			// Max(0) keeps the popup from starting left of a narrow owner.
			popup.Left = owner.Left + System.Math.Max(0, owner.ActualWidth - popup.Width - 24);
			popup.Top = owner.Top + System.Math.Max(0, owner.ActualHeight - popup.Height - 24);
		}
		popup.Closed += (_, _) =>
		{
			// The box is removed from the old grid because an element can have only one parent;
			// popup is reset so the next OpenBox builds a new window.
			host.Children.Remove(Box); popup = null;
		};
		popup.Show();
		Box.Input.Focus();
	}

	public void CloseBox() => popup?.Close();
}
