/*
 * Sends improvement reports to a server as JSON POSTs and reads back the user's own reports.
 * Failures become user-facing Japanese messages or empty results instead of exceptions.
 * SubmitAsync checks the response in a fixed order: 5xx status, unreadable body, refusal flag,
 * other non-success status, then success. Both methods send the shared session fields and build
 * their address with Url.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace JalvoVo;

/// <summary>改善記録を送るための接続先とログイン情報。</summary>
public sealed record A00ImproveSession(
    string ServerUrl, string SessionHandle, Guid TenantId, Guid UserId, Guid DeviceId);

/// <summary>改善記録をサーバーへ送り、自分の記録を取り出す経路。
/// 送れなかった応答は利用者向けの文言にして返す。</summary>
public sealed class A00ImprovePort : IReleaseImprovePort
{
  private static readonly System.Text.Json.JsonSerializerOptions Json =
    new(JsonSerializerDefaults.Web);

  public const string NetworkFailure =
    "NWSサーバーにつながらないため送れませんでした。つながってから、もう一度送ってください。";

  public const string ServerFailure =
    "送れませんでした。少し待ってからもう一度［送る］を押してください。入力は残っています";

  private readonly A00ImproveSession session;
  private readonly string appName;
  private readonly string appVersion;
  private readonly HttpClient client;

  public A00ImprovePort(
    A00ImproveSession session, string appName, string appVersion, HttpClient? client = null)
  {
    this.session = session;
    this.appName = appName;
    this.appVersion = appVersion;
    // Without an injected client, a new one with a 30-second timeout is created. When that timeout
    // fires, HttpClient throws TaskCanceledException, which both methods below catch.
    this.client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
  }

  /// <summary>新しい受付印を作る。</summary>
  public Guid GetOrCreateImprovementId(ReleaseImproveIdentity identity)
  {
    // The identity is ignored, so every call returns a fresh random Guid, even for the same
    // identity.
    return Guid.NewGuid();
  }

  /// <summary>種別に「不具合」を含めば不具合、それ以外は質問として振り分ける。</summary>
  public static string CategoryFor(string kind)
  {
    // For example, 画面の不具合 becomes 不具合, while 要望 becomes 質問.
    return kind.Contains("不具合") ? "不具合" : "質問";
  }

  /// <summary>断りの理由コードは短い日本語へ。画面はコードを出さない。</summary>
  public static string ReasonFor(string code)
  {
    // Unknown or empty codes fall back to the generic ServerFailure text.
    return code switch
    {
      "SESSION_DENIED" =>
        "ログインを確かめられないため送れませんでした。共通ログインからアプリを開き直してください。",
      "INVALID_REQUEST" =>
        "送る内容を確かめられませんでした（長すぎる・空など）。内容を見直してください。",
      _ => ServerFailure
    };
  }

  public async Task<ReleaseImproveResult> SubmitAsync(
    ReleaseImproveRequest request, CancellationToken cancellationToken)
  {
    var body = new
    {
      sessionToken = session.SessionHandle,
      tenantId = session.TenantId,
      userId = session.UserId,
      deviceId = session.DeviceId,
      improvementId = request.ImprovementId.ToString("N"),
      productId = request.Identity.ProductId,
      screenId = request.Identity.ScreenId,
      occurredAtUtc = request.OccurredAtUtc.UtcDateTime,
      inquiryCategory = CategoryFor(request.Category),
      message = $"【{request.Category}】\n{request.Body}",
      appName,
      appScreen = request.Identity.ScreenId,
      appVersion,
      evidenceJson = request.EvidenceJson
    };
    try
    {
      using var response = await client.PostAsJsonAsync(
        Url("/api/v3/improvements"), body, Json, cancellationToken);
      // A 5xx status is reported as a server failure before the body is read, so no refusal code
      // is parsed from it.
      if ((int)response.StatusCode >= 500)
        return new ReleaseImproveResult(request.ImprovementId, false, ServerFailure, "");
      // 断りの応答は本文に理由コードが入る。受け取れなかったら送信失敗として扱う。
      Answer? answer = null;
      try { answer = await response.Content.ReadFromJsonAsync<Answer>(Json, cancellationToken); }
      catch (JsonException) { }
      if (answer == null)
        return new ReleaseImproveResult(request.ImprovementId, false, ServerFailure, "");
      // Refusal is checked before the status code, so a 4xx reply with Allowed false gets its
      // specific reason text rather than ServerFailure.
      if (!answer.Allowed)
        return new ReleaseImproveResult(
          request.ImprovementId, false, ReasonFor(answer.Code ?? ""), "");
      if (!response.IsSuccessStatusCode)
        return new ReleaseImproveResult(request.ImprovementId, false, ServerFailure, "");
      return new ReleaseImproveResult(
        request.ImprovementId, true, answer.Item?.Status ?? "Open", answer.Item?.AdminReply ?? "")
      { Message = answer.Message ?? "" };
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
    {
      // 主に出す文言（利用者向け）
      return new ReleaseImproveResult(request.ImprovementId, false, NetworkFailure, "");
    }
  }

  /// <summary>自分の記録だけを取り出す。返信と状態もここから出す。</summary>
  public async Task<IReadOnlyList<ReleaseImproveResult>> SearchOwnAsync(
    ReleaseImproveIdentity identity, CancellationToken cancellationToken)
  {
    try
    {
      var body = new
      {
        sessionToken = session.SessionHandle,
        tenantId = session.TenantId,
        userId = session.UserId,
        deviceId = session.DeviceId,
        productId = identity.ProductId
      };
      using var response = await client.PostAsJsonAsync(
        Url("/api/v3/improvements/own/search"), body, Json, cancellationToken);
      // A non-success status, network error, timeout or malformed JSON all return the same empty
      // list as having no reports.
      if (!response.IsSuccessStatusCode) return Array.Empty<ReleaseImproveResult>();
      var items = await response.Content.ReadFromJsonAsync<List<Item>>(
        Json, cancellationToken);
      return items?.Select(x => new ReleaseImproveResult(
        x.ImprovementId, true, x.Status ?? "", x.AdminReply ?? "")).ToList()
             ?? new List<ReleaseImproveResult>();
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
    {
      return Array.Empty<ReleaseImproveResult>();
    }
  }

  private string Url(string path)
  {
    // Trailing slashes are trimmed, so a server address ending in / still gives a single slash
    // before the path.
    return session.ServerUrl.TrimEnd('/') + path;
  }

  private sealed class Answer
  {
    public bool Allowed { get; set; }
    public string? Code { get; set; }
    public Item? Item { get; set; }
    public string? Message { get; set; }
  }

  private sealed class Item
  {
    public Guid ImprovementId { get; set; }
    public string? Status { get; set; }
    public string? AdminReply { get; set; }
  }
}
