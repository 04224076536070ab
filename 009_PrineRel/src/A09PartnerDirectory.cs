/*
 * Reads a partner ledger JSON file from a folder and turns it into a tree of partners, branches
 * and contacts, dropping entries marked unused or lacking an ID. Read treats a missing or blank
 * file as an empty, available result. Otherwise it parses the file and hands the root object to
 * Shape. I/O, access or parse failures are retried, and after the last attempt an unavailable
 * result carrying a message is returned. Contact details are gathered only when requested, and
 * every result records whether they were left out. Contains answers partner-ID lookups against an
 * available result only.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrineRel;

/// <summary>会社ルートの「取引先管理/取引先.json」を読み、取引先・支店・担当者の木を作ります。</summary>
public static class A09PartnerDirectory
{
    /// <summary>読み取りに失敗したとき、少し待って試す回数。</summary>
    public const int ReadAttempts = 3;

    /// <summary>
    /// Message placed in the Result once every read attempt has failed.
    /// </summary>
    public const string NotReadable = "取引先の一覧を今は読めません。少し待ってから、もう一度開いてください。";
    public const string ContactsHiddenText = "担当者の連絡先を見る権限がないため、連絡先は出していません。";

    /// <summary>台帳の入っている実体フォルダ（フォルダ名の別名も拾う）。</summary>
    public static string FolderFor(string companyRoot) => Path.Combine(
        companyRoot, AltaRo.NwsPaths.FolderNameOf("取引先管理"));

    /// <summary>
    /// Only IOException, UnauthorizedAccessException and JsonException are caught and retried; any
    /// other exception reaches the caller.
    /// </summary>
    public static Result Read(string folder, bool includeContacts, Action<int>? wait = null)
    {
        var path = Path.Combine(folder, "取引先.json");
        wait ??= ms => Thread.Sleep(ms);
        // The loop exits only by return: with ReadAttempts at 3, failures on attempts 1 and 2 each
        // wait 200 ms, and a third failure returns NotReadable.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // まだ一度も保存されていない会社には、台帳そのものがありません。
                if (!File.Exists(path)) return new(true, null, Array.Empty<Partner>(), 0, !includeContacts);
                // 他で書き込み中でも読めるよう、共有を広くして読みます。
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                var text = reader.ReadToEnd();
                if (string.IsNullOrWhiteSpace(text)) return new(true, null, Array.Empty<Partner>(), 0, !includeContacts);
                // A top-level array or scalar is not a JsonObject, so it becomes a JsonException
                // and is retried like any other parse error.
                var root = JsonNode.Parse(text) as JsonObject
                           ?? throw new JsonException("台帳の形が違います。");
                return Shape(root, includeContacts);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                if (attempt >= ReadAttempts)
                    return new(false, NotReadable, Array.Empty<Partner>(), 0, !includeContacts);
                wait(200);
            }
        }
    }

    private static Result Shape(JsonObject root, bool includeContacts)
    {
        var partners = new List<Partner>();
        var missing = 0;
        foreach (var p in Items(root, "取引先"))
        {
            // Unused partners are skipped without being counted; only used partners with an empty
            // ID add to WithoutIdCount.
            if (!Uses(p)) continue;
            var id = Str(p["取引先ID"]);
            if (id.Length == 0) { missing++; continue; }
            var branches = new List<Branch>();
            foreach (var b in Items(p, "支店"))
            {
                var bid = Str(b["事業所ID"]);
                // Branches lacking an ID or marked unused are dropped without any count.
                if (bid.Length == 0 || !Uses(b)) continue;
                var contacts = new List<Contact>();
                // Without contacts, each branch still appears but with an empty contact list.
                if (includeContacts)
                    foreach (var c in Items(b, "担当者"))
                    {
                        var cid = Str(c["担当者ID"]);
                        if (cid.Length == 0 || !Uses(c)) continue;
                        contacts.Add(new(cid, Str(c["名前"]), Str(c["部署"]), Str(c["メール"])));
                    }
                branches.Add(new(bid, Str(b["支店名"]), contacts));
            }
            partners.Add(new(id, Str(p["社名"]), Flag(p["顧客"]), Flag(p["外注"]), branches));
        }
        return new(true, null, partners, missing, !includeContacts);
    }

    /// <summary>取引先 ID が、今の台帳に残っているか。</summary>
    public static bool Contains(Result directory, string partnerId)
        => directory.Available && directory.Partners.Any(x => x.PartnerId == partnerId);

    /// <summary>
    /// A missing key or a non-array value yields nothing, and non-object array elements are
    /// ignored.
    /// </summary>
    private static IEnumerable<JsonObject> Items(JsonObject o, string key)
        => o[key] is JsonArray a ? a.OfType<JsonObject>() : Array.Empty<JsonObject>();

    /// <summary>「使う」枠のない古い台帳は使えるものとして扱います。</summary>
    private static bool Uses(JsonObject o)
        => o["使う"] is not JsonValue v || !v.TryGetValue<bool>(out var u) || u;

    /// <summary>
    /// Only a JSON boolean true gives true; a missing or non-boolean value gives false.
    /// </summary>
    private static bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Non-string values such as numbers give "", and whitespace is trimmed, so an ID of "  " or
    /// 123 counts as missing.
    /// </summary>
    private static string Str(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) ? (s ?? "").Trim() : "";

    public sealed record Result(
        bool Available,
        string? Message,
        IReadOnlyList<Partner> Partners,
        int WithoutIdCount,
        bool ContactsHidden);

    public sealed record Partner(string PartnerId, string Name, bool Customer, bool Supplier,
        IReadOnlyList<Branch> Branches);

    public sealed record Branch(string BranchId, string Name, IReadOnlyList<Contact> Contacts);

    public sealed record Contact(string ContactId, string Name, string Department, string Email);
}
