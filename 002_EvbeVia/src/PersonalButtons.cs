using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using LandeRia;
using LandeRia.Storage;

namespace EvbeVia;

/// <summary>本人のボタンの小窓をつくる部品。</summary>
static class SmallWindow
{
    public static (Window Window, StackPanel Panel) Make(Window owner, string title)
    {
        var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 380 };
        var window = new Window { Title = title, Content = panel, Owner = owner, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        return (window, panel);
    }

    public static Button Button(StackPanel panel, string text)
    {
        var b = new Button { Content = text, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        panel.Children.Add(b);
        return b;
    }

    public static void Label(StackPanel panel, string text) =>
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });

    public static string? Handle => SessionGate.Handle?.Invoke();
}

/// <summary>
/// 自分のパスワードを変えます。今のパスワードは共通ログインの確かめ（DatabaseLogin：サインインと同じ名簿・同じ止め方）で確かめ、
/// 新しいものはパスワードのきまり（PasswordRule）に合う時だけ landeria.db に残します（UserRepository.ChangePassword）。
/// </summary>
public static class ChangeOwnPassword
{
    /// <summary>サインインした人と、その名簿（玄関がサインインの後に決めます）。</summary>
    public static (AuthDatabase Database, StoredUser User)? SignedIn { get; set; }

    public static void Open(Window owner)
    {
        if (SignedIn is not { } signedIn) return;
        // 窓を開いている間は一つの確かめを使うので、続けて間違えるとサインインと同じきまりで止まる。
        var login = new DatabaseLogin(signedIn.Database);
        var (window, panel) = SmallWindow.Make(owner, "パスワードを変える");
        SmallWindow.Label(panel, "今のパスワード");
        var current = new PasswordBox(); panel.Children.Add(current);
        SmallWindow.Label(panel, "新しいパスワード（" + PasswordRule.案内(signedIn.User.Role) + "）");
        var next = new PasswordBox(); panel.Children.Add(next);
        SmallWindow.Label(panel, "新しいパスワード（もう一度）");
        var again = new PasswordBox(); panel.Children.Add(again);
        var save = SmallWindow.Button(panel, "変える");
        save.Click += (_, _) =>
        {
            if (next.Password != again.Password)
            {
                MessageBox.Show(window, "新しいパスワードが二つで違います。", window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var problems = Change(login, signedIn.Database, signedIn.User, current.Password, next.Password);
            if (problems.Count == 0)
            {
                AppLog.Write("パスワード：変えた");
                MessageBox.Show(window, "パスワードを変えました。", window.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                window.Close();
                return;
            }
            MessageBox.Show(window, string.Join("\n", problems), window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        window.ShowDialog();
    }

    /// <summary>変えられなかった理由。変えた時は空。</summary>
    public static IReadOnlyList<string> Change(DatabaseLogin login, AuthDatabase database, StoredUser user, string current, string next)
    {
        var checkedIn = login.Login(user.UserName, current, out _);
        if (checkedIn.Result != LoginResult.Success)
            return [checkedIn.PublicResult == LoginResult.Locked
                ? "続けて間違えたため、しばらく変えられません。時間をおいてからお試しください。"
                : "今のパスワードが違います。"];
        var problems = PasswordRule.調べる(next, user.UserName, user.Role);
        if (problems.Count == 0) new UserRepository(database).ChangePassword(user.Id, next);
        return problems;
    }
}

/// <summary>自分の AI への頼み方（POST api/v3/ai-prompts/own/read で読み、PUT api/v3/ai-prompts/own で残す）。</summary>
public static class MyAiPrompt
{
    public const string Path = "api/v3/ai-prompts/own";

    public static async void Open(Window owner)
    {
        var (window, panel) = SmallWindow.Make(owner, "AI への頼み方");
        SmallWindow.Label(panel, "AI に毎回伝えておきたいこと（言葉づかい、呼び方など）");
        var text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140, MaxWidth = 480 };
        panel.Children.Add(text);
        var save = SmallWindow.Button(panel, "残す");
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            using var r = await http.PostAsJsonAsync(Path + "/read", new { handle = SmallWindow.Handle });
            if (r.IsSuccessStatusCode) text.Text = (await r.Content.ReadFromJsonAsync<Prompt>())?.Text ?? "";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException) { AppLog.Error("AI への頼み方", e); }
        save.Click += async (_, _) =>
        {
            try
            {
                using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
                using var r = await http.PutAsJsonAsync(Path, new { handle = SmallWindow.Handle, text = text.Text });
                if (!r.IsSuccessStatusCode) throw new HttpRequestException(r.StatusCode.ToString());
                window.Close();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                AppLog.Error("AI への頼み方", e);
                MessageBox.Show(window, "残せませんでした。", window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        window.ShowDialog();
    }

    sealed record Prompt(string? Text);
}

/// <summary>自分が出した AI へのお願い（改善の依頼）の一覧（POST api/v3/improvements/own/search、送る形は QuestionButton と同じ）。</summary>
public static class AiRequestsUi
{
    public const string Path = "api/v3/improvements/own/search";

    /// <summary>玄関から出した自分の依頼。中央の会期が無い・読めない時は null。</summary>
    public static async Task<List<Item>?> ReadAsync(HttpClient http, LandeRia.Wpf.CentralSessionContext? central)
    {
        if (central is null) return null;
        using var r = await http.PostAsJsonAsync(Path, new
        {
            central.SessionHandle, central.TenantId, central.UserId, central.DeviceId, QuestionButton.ProductId
        });
        return r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<List<Item>>() : null;
    }

    public static async void OpenStaff(Window owner)
    {
        var (window, panel) = SmallWindow.Make(owner, "AI へのお願い");
        var list = new ListBox { MinHeight = 160, MaxHeight = 360, MaxWidth = 520 };
        panel.Children.Add(list);
        window.Show();
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(10));
            var items = await ReadAsync(http, LandeRia.Wpf.BrilevioLoginWindow.LastCentralSession);
            foreach (var i in items ?? [])
                list.Items.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = (i.Body ?? i.ImprovementId) + "：" + i.Status + (string.IsNullOrEmpty(i.AdminReply) ? "" : "\n" + i.AdminReply) });
            if (list.Items.Count == 0) list.Items.Add(items is null ? "読めませんでした。" : "まだありません。");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            AppLog.Error("AI へのお願い", e);
            list.Items.Add("サーバーにつながりません。");
        }
    }

    public sealed record Item(string ImprovementId, string? Body, string? Status, string? AdminReply);
}

/// <summary>更新で困った時の AI の手伝い（POST api/v1/auth/token → POST api/v1/ai/ask）。</summary>
public static class RescueEntry
{
    public const string Instruction = "IXVOFEN の更新や起動で困っている人に、やさしく、順に手順を示してください。";

    /// <summary>AI の窓を開きます。<paramref name="ask"/> があれば、それを入れて聞きます。</summary>
    public static Task OpenAsync(Window owner, string? ask = null)
    {
        var (window, panel) = SmallWindow.Make(owner, "AIレスキュー");
        SmallWindow.Label(panel, "困っていることを書いてください（出た知らせの文など）。");
        var question = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100, MaxWidth = 480 };
        panel.Children.Add(question);
        var askButton = SmallWindow.Button(panel, "聞く");
        var reply = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxWidth = 480, Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(reply);
        async Task Ask()
        {
            askButton.IsEnabled = false;
            reply.Text = "聞いています…";
            reply.Text = await AskAsync(question.Text + "\n（版：" + (SharedUpdate.InstalledVersion(Environment.ProcessPath ?? "") ?? "不明") + "）");
            askButton.IsEnabled = true;
        }
        askButton.Click += async (_, _) => await Ask();
        window.Show();
        if (string.IsNullOrWhiteSpace(ask)) return Task.CompletedTask;
        question.Text = ask;
        return Ask();
    }

    /// <summary>中央の会期で通行証をもらい、AI に聞きます。答え、または聞けなかった訳を返します。</summary>
    public static async Task<string> AskAsync(string body)
    {
        try
        {
            using var http = ServerHttp.Create(TimeSpan.FromSeconds(60));
            using var t = await http.PostAsJsonAsync("api/v1/auth/token", new { sessionHandle = SmallWindow.Handle });
            var token = t.IsSuccessStatusCode ? await t.Content.ReadFromJsonAsync<TokenAnswer>() : null;
            if (token is not { Ok: true, Token.Length: > 0 }) return "サインインを確かめられませんでした。IXVOFEN を開き直してください。";
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/ai/ask")
            { Content = JsonContent.Create(new { instruction = Instruction, body, appCode = "desktop" }) };
            request.Headers.Add("X-NWS-Token", token.Token);
            using var r = await http.SendAsync(request);
            var answer = await r.Content.ReadFromJsonAsync<Answer>();
            return answer is { Ok: true, Text: { } text } ? text : "答えをもらえませんでした（" + (answer?.Reason ?? r.StatusCode.ToString()) + "）。";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            AppLog.Error("AIレスキュー", e);
            return "サーバーにつながりません。少し待ってから、もう一度。";
        }
    }

    sealed record TokenAnswer(bool Ok, string? Token);
    sealed record Answer(bool Ok, string? Text, string? Reason);
}
