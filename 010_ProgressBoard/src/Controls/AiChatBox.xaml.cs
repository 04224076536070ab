/*
 * A chat panel that sits under a screen. A chat session drives the conversation and a chat view
 * built on that session shows it. The session calls SendThroughScreenAsync for each question. That
 * method routes the question to SendRequested, or to ScreenAiSender with the screen id, and turns
 * the answer or any exception into a reply. The view's send action is chosen by OverrideOrNull:
 * when a screen sets SendClicked, the user's text is recorded and the screen takes over; otherwise
 * DefaultSendAsync asks the session. Setting ScreenId also assigns the automation ids, and
 * NotesScreenId can read the screen id back from them.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AltaRo.Wpf.Controls;

namespace ProgressBoard.Controls;

/// <summary>
/// 各画面の下に置く AI 相談箱。ユーザーは ScreenId を設定するだけでよい。
/// </summary>
public sealed class AiChatBox : UserControl
{
	/// <summary>
	/// The change callback runs UseScreenIds on every new value, and blank values are ignored
	/// there, so clearing ScreenId keeps the earlier automation ids.
	/// </summary>
	public static readonly DependencyProperty ScreenIdProperty =
		DependencyProperty.Register(nameof(ScreenId), typeof(string), typeof(AiChatBox), new PropertyMetadata("", (d, e) => ((AiChatBox)d).UseScreenIds((string?)e.NewValue)));

	public string ScreenId
	{
		get => (string)GetValue(ScreenIdProperty);
		set => SetValue(ScreenIdProperty, value);
	}

	public TextBox Input => view.Input;
	public TextBlock Log { get; } = new() { TextWrapping = TextWrapping.Wrap };
	public Button ExpandButton => view.SizeButton;
	public Button ClearButton { get; } = new() { Content = "取消", Visibility = Visibility.Collapsed };
	public Button WorkspaceButton { get; }
	public Button SendButton => view.SendButton;
	/// <summary>画面から依頼を送るときは、ここを指定する。</summary>
	public System.Func<string, Task<string>>? SendRequested { get; set; }
	public System.Action<string>? WorkspaceRequested
	{
		get => workspaceRequested;
		set
		{
			workspaceRequested = value;
			// Visibility is decided only when the handler is assigned, and the company option is
			// read at that moment; the click handler checks the option again before invoking.
			WorkspaceButton.Visibility = value is null || !ProgressBoard.Application.Options.CompanyOptions.AiWorkspaceAllowed ? Visibility.Collapsed : Visibility.Visible;
		}
	}
	private System.Action<string>? workspaceRequested;
	public bool IsExpanded => view.IsBig;

	private readonly BrilevioChatSession session;
	private readonly NwsChatView view;
	private bool canSend = true;
	private System.Action? sendClicked;

	public AiChatBox()
	{
		// The session must exist first because the view is built from it.
		session = new BrilevioChatSession(SendThroughScreenAsync, "AIチャット");
		view = new NwsChatView(session);
		ExpandButton.ToolTip = "大きな窓で開きます。［元に戻す］で閉じても、やりとりは残ります";
		WorkspaceButton = MakeButton("AIワークスペース", false);
		WorkspaceButton.Margin = new Thickness(0, 0, 6, 0);
		WorkspaceButton.Visibility = Visibility.Collapsed;
		WorkspaceButton.Click += (_, _) =>
		{
			if (ProgressBoard.Application.Options.CompanyOptions.AiWorkspaceAllowed)
			{
				workspaceRequested?.Invoke(Input.Text);
			}
		};
		view.HeaderExtras.Children.Add(WorkspaceButton);
		// sendClicked is still null here, so the default send path is selected until SendClicked
		// is assigned.
		view.SendOverride = OverrideOrNull;

		Content = view;
		Height = 340;
		VerticalAlignment = VerticalAlignment.Bottom;
		// ShowMessage compares incoming text against this same greeting.
		Log.Text = "この画面について質問できます。";
	}

	/// <summary>画面 ID の正本は <c>ScreenId</c> のプロパティ。未設定なら入力欄の AutomationId から取り出す。</summary>
	public string NotesScreenId => !string.IsNullOrWhiteSpace(ScreenId)
		? ScreenId.Trim()
		: System.Text.RegularExpressions.Regex.Match(AutomationProperties.GetAutomationId(Input) ?? "", "^AI-CHAT-(.+)-INPUT$") is { Success: true } match ? match.Groups[1].Value : "";

	/// <summary>古い互換口。<paramref name="inputAlias"/> は旧 UIA 名を ControlContract へ渡す。</summary>
	public void SetIds(string expand, string input, string inputAlias, string send, string workspaceOpen)
	{
		SetId(ExpandButton, expand);
		SetId(Input, input);
		// The alias is appended to any existing comma-joined aliases and blanks are dropped; every
		// call appends again, so an alias can appear more than once.
		if (!string.IsNullOrWhiteSpace(inputAlias))
		{
			var existing = ProgressBoard.Application.Shell.ControlContract.GetAliasIds(Input);
			ProgressBoard.Application.Shell.ControlContract.SetAliasIds(Input, string.Join(",", new[] { existing, inputAlias }.Where(x => !string.IsNullOrWhiteSpace(x))));
		}
		SetId(SendButton, send);
		SetId(WorkspaceButton, workspaceOpen);
	}

	/// <summary>ScreenId からだけ UIA identifier を作る。</summary>
	public void UseScreenIds(string screenId)
	{
		if (string.IsNullOrWhiteSpace(screenId)) return;
		// For screenId "P01" this gives "AI-P01", "AI-CHAT-P01-INPUT" (the pattern NotesScreenId
		// parses back to "P01"), alias "AI-WORKSPACE-P01-INPUT", "AI-CHAT-P01-SEND" and
		// "AI-WORKSPACE-P01-OPEN".
		SetIds("AI-" + screenId, "AI-CHAT-" + screenId + "-INPUT", "AI-WORKSPACE-" + screenId + "-INPUT", "AI-CHAT-" + screenId + "-SEND", "AI-WORKSPACE-" + screenId + "-OPEN");
	}

	/// <summary>簡易相談窓の結果を AI の枠へ渡す。<see cref="Log"/> にも残す。AI の句は本文につけない。</summary>
	public void ShowMessage(string text)
	{
		var body = (text ?? "").Trim();
		// Both the full-width and ASCII prefixes are three characters long, so Substring(3) fits
		// either.
		if (body.StartsWith("AI：", System.StringComparison.Ordinal) || body.StartsWith("AI:", System.StringComparison.Ordinal)) body = body.Substring(3).TrimStart();
		if (body.Length == 0) return;
		Log.Text = body;
		// When the session holds a single message and the text is the initial greeting, nothing is
		// added to it.
		if (body == "この画面について質問できます。" && session.Messages.Count == 1) return;
		// If the session accepts the text as its greeting, it is not added again as an answer.
		if (session.ReplaceGreeting(body)) return;
		// Text containing these negative phrases is marked as a problem answer.
		var problem = body.Contains("できません", System.StringComparison.Ordinal) || body.Contains("ませんでした", System.StringComparison.Ordinal);
		session.AddAnswer(body, problem);
	}

	/// <summary>見出しのボタン列の先頭に並べる。</summary>
	public void AddHeaderButton(Button button)
	{
		button.Margin = new Thickness(0, 0, 6, 0);
		// Inserting at index 0 puts each new button before earlier ones, so the workspace button
		// added in the constructor stays last.
		view.HeaderExtras.Children.Insert(0, button);
	}

	/// <summary>設定不良の画面では送信ボタンを止める。</summary>
	public bool CanSend
	{
		get => canSend;
		// Disabling sending also disables the workspace button.
		set { canSend = value; view.CanSend = value; WorkspaceButton.IsEnabled = value; }
	}

	/// <summary>画面の文脈つき送信はこちらへ渡す。</summary>
	public System.Action? SendClicked
	{
		get => sendClicked;
		// The view's send action is reassigned so that it picks up the new path.
		set { sendClicked = value; view.SendOverride = OverrideOrNull; }
	}

	/// <summary>画面専用の送信処理があればそれを、なければ既定の送信経路を使う。</summary>
	private System.Func<Task> OverrideOrNull
		=> sendClicked is not null ? ScreenSendsAsync : DefaultSendAsync;

	/// <summary>自分の発言を記録してから画面の送信処理へ渡す。</summary>
	private Task ScreenSendsAsync()
	{
		if (NotesScreenId.Length > 0) AiChatNotes.CurrentScreen = NotesScreenId;
		// The input text is left as it is for the screen's handler to read or clear.
		session.AddMine(Input.Text);
		sendClicked?.Invoke();
		return Task.CompletedTask;
	}

	/// <summary>画面ごとの送信がなければ、共通実行機への依頼として送る。</summary>
	private async Task DefaultSendAsync()
	{
		var question = Input.Text.Trim();
		if (question.Length == 0 || session.Waiting) return;
		// The input is cleared only if the ask succeeded and the text is unchanged; if the user
		// typed something new while waiting, that text stays.
		if (await session.AskAsync(question) && Input.Text.Trim() == question) Input.Text = "";
	}

	/// <summary>画面の送信処理（未指定なら <see cref="ScreenAiSender"/>）で問いを送り、返事を枠へ返す。</summary>
	private async Task<BrilevioChatReply> SendThroughScreenAsync(string question, CancellationToken ct)
	{
		if (NotesScreenId.Length > 0) AiChatNotes.CurrentScreen = NotesScreenId;
		// A null SendRequested falls back to the shared sender, keyed by the resolved screen id.
		System.Func<string, Task<string>> send = SendRequested ?? (q => ScreenAiSender.SendAsync(NotesScreenId, q));
		try
		{
			var raw = (await send(question) ?? "").Trim();
			// Only the full-width prefix is stripped here, unlike in ShowMessage.
			if (raw.StartsWith("AI：", System.StringComparison.Ordinal)) raw = raw.Substring(3).TrimStart();
			Log.Text = raw;
			// An empty answer counts as a failure and shows a retry message instead.
			return new BrilevioChatReply(raw.Length > 0, raw.Length > 0 ? raw : "AI から答えをもらえませんでした。時間をおいて、もう一度お試しください。");
		}
		catch (System.Exception)
		{
			// Any exception becomes a failed reply rather than propagating to the session.
			return new BrilevioChatReply(false, "AIを利用できません。入力は残しています。");
		}
	}

	/// <summary>画面下部に置くときは高さ固定を外す。</summary>
	public void FillArea()
	{
		// A NaN height lets the layout size the control.
		Height = double.NaN;
		VerticalAlignment = VerticalAlignment.Stretch;
	}

	/// <summary>大きな窓で開く。</summary>
	public void ToggleExpanded() => view.OpenBig();

	/// <summary>見出しに並べるボタン。スタイルはテーマの資源を参照する。</summary>
	private static Button MakeButton(string text, bool primary)
	{
		var button = new Button
		{
			Content = text,
			Padding = new Thickness(10, 3, 10, 3),
			MinWidth = 0,
		};
		// A resource reference keeps the style in step with theme changes.
		button.SetResourceReference(StyleProperty, primary ? "NwsButtonPrimary" : "NwsButton");
		return button;
	}

	/// <summary>"|" 区切りの先頭を AutomationId にし、残りを併称として ControlContract へ渡す。</summary>
	private static void SetId(DependencyObject element, string id)
	{
		if (string.IsNullOrWhiteSpace(id)) return;
		// For "AI-P01|OldName", the automation id becomes "AI-P01" and "OldName" is appended to
		// the existing aliases.
		var parts = id.Split('|', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
		AutomationProperties.SetAutomationId(element, parts[0]);
		if (parts.Length > 1)
		{
			var existing = ProgressBoard.Application.Shell.ControlContract.GetAliasIds(element);
			ProgressBoard.Application.Shell.ControlContract.SetAliasIds(element, string.Join(",", new[] { existing }.Concat(parts.Skip(1)).Where(x => !string.IsNullOrWhiteSpace(x))));
		}
	}
}
