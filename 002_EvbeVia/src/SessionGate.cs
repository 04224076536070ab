/*
 * Tracks the server-side state of the current sign-in session. A JSON reply is parsed into a
 * SessionState in which anything missing or malformed counts as not stated. AskAsync posts the
 * handle, parses the reply and raises Deleted the first time a reply says the session is gone.
 * DeletedEmailHashesAsync fetches hashes of users deleted on other PCs, which
 * LocalUserArchive.CleanUp compares against local users. Handle is set from outside after sign-in,
 * and every caller reads it before a request.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace EvbeVia;

/// <summary>中央サーバーから見た、この会期のありさま（POST api/v3/desktop/session-state の返答）。</summary>
public sealed record SessionState(DateTimeOffset? ReloginAt, string? ReloginReason, bool? UpdateHold, bool Deleted);

/// <summary>サーバー側の会期の門。会期が消されたら Deleted で知らせます。</summary>
public static class SessionGate
{
    public const string StatePath = "api/v3/desktop/session-state";
    public const string DeletedUsersPath = "api/v3/desktop/deleted-users";
    public const string DeletedText = "このアカウントは会社の管理者によって消されました。IXVOFEN を閉じます。";

    /// <summary>会期が消された時に一度だけ、見せる文と共に呼ばれます。</summary>
    public static event Action<string>? Deleted;
    /// <summary>
    /// Flag that is 0 until Deleted fires and 1 after. It is never reset, so Deleted fires at most
    /// once per process even if concurrent calls both see a deleted session.
    /// </summary>
    static int 知らせた;

    /// <summary>いまの会期の合言葉を返すもの（サインインで会期を受け取った時に決まる）。</summary>
    public static Func<string?>? Handle { get; set; }

    /// <summary>返答を読みます。読めない所は「言っていない」（null／false）。</summary>
    public static SessionState Read(string json)
    {
        // Any JSON syntax error yields the all-unknown state, so a corrupt reply never reads as a
        // deletion.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An array, string or null root is treated like an empty reply.
            if (root.ValueKind != JsonValueKind.Object) return new SessionState(null, null, null, false);
            // A timestamp without an offset is taken as UTC, and culture does not change how it is
            // parsed.
            DateTimeOffset? at = root.TryGetProperty("reloginAtUtc", out var a) && a.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(a.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;
            var reason = root.TryGetProperty("reloginReason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            // Only real JSON booleans count. A string such as "true" leaves the hold unknown.
            bool? hold = root.TryGetProperty("updateHold", out var h) && h.ValueKind is JsonValueKind.True or JsonValueKind.False ? h.GetBoolean() : null;
            // Only a literal true marks the session deleted. A missing value, false or any other
            // kind means not deleted.
            var deleted = root.TryGetProperty("sessionDeleted", out var d) && d.ValueKind == JsonValueKind.True;
            return new SessionState(at, reason, hold, deleted);
        }
        catch (JsonException) { return new SessionState(null, null, null, false); }
    }

    /// <summary>会期のありさまを聞きます。消されていたら Deleted を起こします。届かない時は null。</summary>
    public static async Task<SessionState?> AskAsync(HttpClient http, string? handle, CancellationToken cancel)
    {
        // A blank handle makes no request, so callers with no session get null at no cost.
        if (string.IsNullOrWhiteSpace(handle)) return null;
        try
        {
            using var response = await http.PostAsJsonAsync(StatePath, new { handle }, cancel);
            // A non-success status is treated as unreachable and never fires Deleted.
            if (!response.IsSuccessStatusCode) return null;
            var state = Read(await response.Content.ReadAsStringAsync(cancel));
            // Exchange returns the old value, so only the first deleted reply sees 0 and raises
            // the event. Handlers run on the thread that resumed after the await.
            if (state.Deleted && Interlocked.Exchange(ref 知らせた, 1) == 0) Deleted?.Invoke(DeletedText);
            // The state is returned even when deleted, so the caller can still read the other
            // fields.
            return state;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>ほかの PC で消された社員のメールの控え（ハッシュ）。届かない・読めない時は null。</summary>
    public static async Task<IReadOnlyList<string>?> DeletedEmailHashesAsync(HttpClient http, string? handle, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(handle)) return null;
        try
        {
            using var response = await http.PostAsJsonAsync(DeletedUsersPath, new { handle }, cancel);
            if (!response.IsSuccessStatusCode) return null;
            var answer = await response.Content.ReadFromJsonAsync<DeletedUsers>(cancel);
            // Blank entries are dropped. A reply with no list at all gives null, not an empty
            // list.
            return answer?.EmailHashes?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Bound by ReadFromJsonAsync's web defaults, so an emailHashes property in the reply fills
    /// EmailHashes.
    /// </summary>
    sealed record DeletedUsers(List<string>? EmailHashes);
}
