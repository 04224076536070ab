using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace ProgressBoard.Outsourcing;

/// <summary>
/// 外注へのメールを Microsoft Graph の REST（/me/sendMail）で送る送り口。
/// トークンは送り元の Windows サインイン（<see cref="WindowsSecureAuthFactory"/>）から受け取る。
/// 送れたら空文字、送れなかったら理由を返す。
/// </summary>
public sealed class GraphRestOutsourceMailTransport : IOutsourceMailTransport
{
    public const string NotSignedInText = "送り元のメールにサインインできていないため送れません（まだ送っていません）。";
    private const string SendMailUrl = "https://graph.microsoft.com/v1.0/me/sendMail";
    private static readonly HttpClient Http = new();

    public async Task<string> SendAsync(string from, string to, string subject, string body, IReadOnlyList<string> attachments, CancellationToken ct)
    {
        var token = await WindowsSecureAuthFactory.AccessTokenAsync(from, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
        {
            return NotSignedInText;
        }

        var files = new List<Dictionary<string, string>>();
        foreach (var path in attachments)
        {
            files.Add(new()
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = Path.GetFileName(path),
                ["contentBytes"] = Convert.ToBase64String(await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false)),
            });
        }

        var mail = new
        {
            message = new
            {
                subject,
                body = new { contentType = "Text", content = body },
                from = new { emailAddress = new { address = from } },
                toRecipients = new[] { new { emailAddress = new { address = to } } },
                attachments = files,
            },
            saveToSentItems = true,
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, SendMailUrl) { Content = JsonContent.Create(mail) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode ? "" : $"送れませんでした（{(int)response.StatusCode} {response.ReasonPhrase}）";
    }
}
