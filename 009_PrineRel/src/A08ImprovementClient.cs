/*
 * Submits improvement requests to a server and keeps a local JSON outbox so that unsent requests
 * survive and can be sent again. SubmitAsync records the request in the outbox under its
 * OperationId and then flushes it. After that it reads the user's list back through OwnAsync.
 * OwnAsync first retries every pending outbox entry, then merges the server list with the outbox.
 * The merge restores fields that are never sent to the server: the capture image, the marks and
 * the priority. The outbox file is read and rewritten as a whole under one lock, so every change
 * is a read-modify-write.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PrineRel;

public sealed class A08ImprovementClient
{
    public const string ProductId = "PRINEREL";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly HttpClient http; private readonly CentralLoginAccessor login; private readonly string outboxPath; private readonly object gate = new();
    public A08ImprovementClient(IHttpClientFactory factory, CentralLoginAccessor login, string dataRoot)
    { http = factory.CreateClient("brilevio-server"); this.login = login; outboxPath = Path.Combine(dataRoot, "improvements-a08-outbox.json"); Directory.CreateDirectory(dataRoot);
      // On first construction, a copy of the older improvements file is kept as a backup. The copy
      // is made only when no backup exists yet, so an earlier backup is never overwritten.
      var legacy = Path.Combine(dataRoot, "improvements.json"); var readOnly = Path.Combine(dataRoot, "improvements.legacy-readonly-backup.json");
      if (File.Exists(legacy) && !File.Exists(readOnly)) File.Copy(legacy, readOnly, false); }
    public async Task<ImprovementEntry> SubmitAsync(SubmitImprovementRequest request, CancellationToken cancellationToken)
    {
        Validate(request); var c = RequireCentral(); A08OutboxEntry pending;
        lock (gate)
        {
            // The OperationId acts as an idempotency key. Resubmitting the same operation reuses
            // its outbox entry instead of adding a duplicate.
            var outbox = ReadOutbox(); var existing = outbox.SingleOrDefault(x => x.Request.OperationId == request.OperationId);
            pending = existing ?? new(request, DateTime.UtcNow.ToString("O"), null, "Pending", null);
            // Resending the same OperationId with a request that compares unequal throws, so one
            // operation cannot change content between attempts.
            if (pending.Request != request) throw new InvalidDataException("同じ受付操作で内容が変更されています。"); if (!outbox.Contains(pending)) { outbox.Add(pending); WriteOutbox(outbox); }
        }
        // The flush runs outside the lock because it awaits the network. The result is looked up
        // by OperationId, which OwnAsync fills only for entries linked through the outbox. Single
        // throws unless exactly one match exists.
        await FlushOneAsync(pending, c, cancellationToken); var own = await OwnAsync(cancellationToken); return own.Single(x => x.OperationId == request.OperationId);
    }
    public async Task<IReadOnlyList<ImprovementEntry>> OwnAsync(CancellationToken cancellationToken)
    {
        var central = RequireCentral();
        // Only HttpRequestException is swallowed, so an unreachable server still lets the list
        // load. An InvalidDataException from a rejected acknowledgement propagates.
        foreach (var pending in ReadOutbox().Where(x => x.State == "Pending").ToArray()) { try { await FlushOneAsync(pending, central, cancellationToken); } catch (HttpRequestException) { } }
        using var response = await http.PostAsJsonAsync("api/v3/improvements/own/search", new { central.SessionHandle, central.TenantId, central.UserId, central.DeviceId, ProductId }, cancellationToken); response.EnsureSuccessStatusCode();
        var items = await response.Content.ReadFromJsonAsync<A08ImprovementItem[]>(Json, cancellationToken) ?? [];
        var links = ReadOutbox().Where(x => x.ImprovementId is not null).ToDictionary(x => x.ImprovementId!);
        // A server item with no outbox link gets an empty OperationId, no capture and no marks,
        // and the fixed default priority.
        return items.Select(x => ToEntry(x, links.GetValueOrDefault(x.ImprovementId.ToString("D")))).ToArray();
    }
    public IReadOnlyList<ImprovementEntry> Pending()
    {
        // The user id comes from the current login, not from the stored entry.
        var central = RequireCentral(); return ReadOutbox().Where(x => x.State == "Pending").Select(x => new ImprovementEntry("pending-" + x.Request.OperationId, x.Request.OperationId, ProductId, x.Request.ScreenId, x.Request.Category, x.Request.Message, central.UserId.ToString("D"), x.OccurredAtUtc, "送信待ち", null, null, x.Request.CapturePngBase64, x.Request.Marks, x.Request.Priority)).ToArray();
    }
    private async Task FlushOneAsync(A08OutboxEntry pending, CentralLoginValues central, CancellationToken cancellationToken)
    {
        // The timestamp was stored as an "O" round-trip string. RoundtripKind keeps its UTC kind
        // when it is parsed back.
        using var response = await http.PostAsJsonAsync("api/v3/improvements", new { central.SessionHandle, central.TenantId, central.UserId, central.DeviceId, pending.Request.OperationId, ProductId, pending.Request.ScreenId, OccurredAtUtc = DateTime.Parse(pending.OccurredAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind), pending.Request.Category, pending.Request.Message }, cancellationToken);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("NWSサーバーが改善受付を拒否しました。", null, response.StatusCode);
        var ack = await response.Content.ReadFromJsonAsync<A08ImprovementResult>(Json, cancellationToken) ?? throw new InvalidDataException("改善受付の応答を確認できません。");
        if (!ack.Allowed || ack.Item is null) throw new InvalidDataException("改善受付が保存されませんでした。");
        lock (gate)
        {
            var outbox = ReadOutbox(); var index = outbox.FindIndex(x => x.Request.OperationId == pending.Request.OperationId);
            // The entry is re-read by OperationId inside the lock, so changes made since the flush
            // began are kept. A missing entry is left alone.
            if (index >= 0) { outbox[index] = pending with { ImprovementId = ack.Item.ImprovementId.ToString("D"), State = "Sent", LastError = null }; WriteOutbox(outbox); }
        }
    }
    private static ImprovementEntry ToEntry(A08ImprovementItem item, A08OutboxEntry? link) => new(item.ImprovementId.ToString("D"), link?.Request.OperationId ?? "", ProductId, item.ScreenId, item.Category, item.Body, item.UserId.ToString("D"), item.OccurredAtUtc.ToString("O"), item.Status, item.AdminReply, item.HandledAtUtc?.ToString("O"), link?.Request.CapturePngBase64, link?.Request.Marks, link?.Request.Priority ?? "重要");
    private CentralLoginValues RequireCentral() => login.Values ?? throw new InvalidOperationException("中央ログイン情報を確認できません。");
    private static void Validate(SubmitImprovementRequest r) => ImprovementStore.ValidateRequest(r);
    private List<A08OutboxEntry> ReadOutbox() => File.Exists(outboxPath) ? JsonSerializer.Deserialize<List<A08OutboxEntry>>(File.ReadAllText(outboxPath), Json) ?? [] : [];
    /// <summary>
    /// The content is written to a temp file and then moved over the target, so readers never see a
    /// half-written outbox. The encoding is UTF-8 without a byte order mark.
    /// </summary>
    private void WriteOutbox(List<A08OutboxEntry> value) { var temp = outboxPath + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(value, Json), new System.Text.UTF8Encoding(false)); File.Move(temp, outboxPath, true); }
}
