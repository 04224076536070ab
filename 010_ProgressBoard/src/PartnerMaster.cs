/*
 * Partner ledger model and its JSON storage: partners hold branches, branches hold contacts, and
 * partners keep yearly sales and order records; extension data carries unknown keys through a
 * save. Load reads the ledger and keeps a JSON snapshot of its items. Save rereads the file and
 * passes that snapshot, the in-memory items and the file's items to NwsPartnerLedger.Merge, which
 * matches partners by code and fields by JSON name. If a field conflict has no keepMine callback
 * to settle it, nothing is written and the conflicts are returned; otherwise the merged list
 * replaces Items, is written and becomes the new snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>1つの取引先。顧客と外注を兼ねられる（どちらか一方でもいい）。</summary>
public sealed class Partner
{
    /// <summary>2026/08/11：第一巡追記（P6）。顧客フラグ。</summary>
    [JsonPropertyName("顧客")]
    public bool IsCustomer { get; set; }
    /// <summary>2026/08/11：第一巡追記（P6）。外注フラグ。</summary>
    [JsonPropertyName("外注")]
    public bool IsSupplier { get; set; }

    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善2：論理削除の印。過去データはすべてfalse=削除されていない。</summary>
    [JsonPropertyName("削除済み")]
    public bool Deleted { get; set; }
    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善2。上と一緒に削除されたかどうか。</summary>
    [JsonPropertyName("上と一緒に削除")]
    public bool DeletedWithParent { get; set; }

    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善4（P7）：保存時に未知キーを捨てない。旧版で読んで保存しても消えない。</summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; set; }

    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善1 等：単価の目安。</summary>
    [JsonPropertyName("単価の目安")]
    public long UnitPrice { get; set; }

    /// <summary>2026/09/16：第三巡追記（Eb-3 第1弾）。今この業者のところで動ける人数。</summary>
    [JsonPropertyName("動ける人")]
    public int Available { get; set; }
    /// <summary>2026/09/16：第三巡追記（Eb-3 第1弾）。評価。</summary>
    [JsonPropertyName("評価")]
    public int Rating { get; set; }

    /// <summary>表の読みやすい名前。略称を入れてあればそれ、無ければ正式名。</summary>
    [JsonIgnore]
    public string DisplayName => ShortName.Length <= 0 ? Name : ShortName;

    /// <summary>顧客・外注・両方の表示。どちらでもなければ「（未設定）」。</summary>
    [JsonIgnore] public string KindText => IsCustomer && IsSupplier ? "両方" : IsCustomer ? "顧客" : IsSupplier ? "外注" : "（未設定）";
    /// <summary>
    /// Any RegistrationKind other than exactly 自社 displays as その他, and IsOwnCompany follows from
    /// this text, so only an exact 自社 marks the own company.
    /// </summary>
    [JsonIgnore] public string RegistrationKindText => RegistrationKind == "自社" ? "自社" : "その他";
    [JsonIgnore] public bool IsOwnCompany => RegistrationKindText == "自社";

    /// <summary>
    /// AddNew sets this to a GUID in N format. UsageOf matches it against an outsourcing entry's
    /// PartnerId, and an empty Id matches nothing.
    /// </summary>
    [JsonPropertyName("取引先ID")] public string Id { get; set; } = "";
    /// <summary>
    /// This is the merge key in NwsPartnerLedger and the lookup key in Find and ProjectsOf,
    /// compared case-insensitively. AddNew overwrites it with the next P number.
    /// </summary>
    [JsonPropertyName("コード")] public string Code { get; set; } = "";
    /// <summary>
    /// UsageOf compares this with a project's Customer ordinally, so a difference in case or
    /// spacing does not match.
    /// </summary>
    [JsonPropertyName("社名")] public string Name { get; set; } = "";
    [JsonPropertyName("フリガナ")] public string Kana { get; set; } = "";
    [JsonPropertyName("略称")] public string ShortName { get; set; } = "";
    [JsonPropertyName("登録区分")] public string RegistrationKind { get; set; } = "その他";
    [JsonPropertyName("住所")] public string Address { get; set; } = "";
    [JsonPropertyName("電話")] public string Phone { get; set; } = "";
    [JsonPropertyName("メール")] public string Mail { get; set; } = "";
    [JsonPropertyName("支払い条件")] public string PaymentTerms { get; set; } = "";
    [JsonPropertyName("メモ")] public string Note { get; set; } = "";
    /// <summary>
    /// Defaults to true for entries without the key. Deletion saves the current value into
    /// InUseBeforeDelete and then sets this to false.
    /// </summary>
    [JsonPropertyName("使う")] public bool InUse { get; set; } = true;
    /// <summary>
    /// Written as yyyy-MM-dd HH:mm:ss, a fixed-width form, so the ordinal sort in DeletedPartners
    /// orders by time.
    /// </summary>
    [JsonPropertyName("削除日時")] public string DeletedAt { get; set; } = "";
    [JsonPropertyName("削除した人")] public string DeletedBy { get; set; } = "";
    [JsonPropertyName("削除前の使う")] public bool InUseBeforeDelete { get; set; } = true;

    [JsonPropertyName("支店")] public List<Branch> Branches { get; set; } = new();
    [JsonPropertyName("実績")] public List<YearRecord> Records { get; set; } = new();

    [JsonPropertyName("できる仕事")] public List<string> Skills { get; set; } = new();
    [JsonPropertyName("評価のメモ")] public string RatingNote { get; set; } = "";
    /// <summary>担当者を全部並べる。</summary>
    public IEnumerable<(Branch Branch, Contact Contact)> AllContacts()
    {
        foreach (var b in Branches ?? new List<Branch>())
            foreach (var c in b.Contacts ?? new List<Contact>())
                yield return (b, c);
    }

    /// <summary>主たる窓口の支店。印が付いた支店が無ければ先頭の1件。</summary>
    public Branch? MainBranch =>
        (Branches ?? new List<Branch>()).FirstOrDefault(b => b.IsMain)
        ?? (Branches ?? new List<Branch>()).FirstOrDefault();

    /// <summary>指定年の実績。無ければ null。</summary>
    public YearRecord? RecordOf(int year) =>
        (Records ?? new List<YearRecord>()).FirstOrDefault(r => r.Year == year);
    /// <summary>直近3年（今年を含む）。実績の無い年は空の記録で埋める。</summary>
    public IReadOnlyList<YearRecord> LastThreeYears(int thisYear)
    {
        var list = new List<YearRecord>();
        // thisYear = Y gives Y-2, Y-1 and Y in that order. A missing year gets a new empty record,
        // which is not added to Records.
        for (int y = thisYear - 2; y <= thisYear; y++)
            list.Add(RecordOf(y) ?? new YearRecord { Year = y });
        return list;
    }
}

/// <summary>支店。</summary>
public sealed class Branch
{
    [JsonPropertyName("事業所ID")] public string Id { get; set; } = "";
    [JsonPropertyName("支店名")] public string Name { get; set; } = "";
    [JsonPropertyName("住所")] public string Address { get; set; } = "";
    [JsonPropertyName("電話")] public string Phone { get; set; } = "";
    [JsonPropertyName("使う")] public bool InUse { get; set; } = true;
    [JsonPropertyName("削除日時")] public string DeletedAt { get; set; } = "";
    [JsonPropertyName("削除した人")] public string DeletedBy { get; set; } = "";
    [JsonPropertyName("削除前の使う")] public bool InUseBeforeDelete { get; set; } = true;
    /// <summary>2026/08/11：第一巡追記（P6）。主たる窓口フラグ。</summary>
    [JsonPropertyName("主たる窓口")]
    public bool IsMain { get; set; }
    [JsonPropertyName("担当者")] public List<Contact> Contacts { get; set; } = new();

    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善2：論理削除の印。</summary>
    [JsonPropertyName("削除済み")]
    public bool Deleted { get; set; }
    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善2。上と一緒に削除されたかどうか。</summary>
    [JsonPropertyName("上と一緒に削除")]
    public bool DeletedWithParent { get; set; }
    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善4（P7）：未知キーを捨てない。</summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; set; }
}

/// <summary>担当者。</summary>
public sealed class Contact
{
    /// <summary>
    /// Used as the PersonId in contact-mode usage checks; an empty Id skips the check when the
    /// contact is deleted.
    /// </summary>
    [JsonPropertyName("担当者ID")] public string Id { get; set; } = "";
    [JsonPropertyName("名前")] public string Name { get; set; } = "";
    [JsonPropertyName("フリガナ")] public string Kana { get; set; } = "";
    [JsonPropertyName("部署")] public string Department { get; set; } = "";
    [JsonPropertyName("役職")] public string Title { get; set; } = "";
    [JsonPropertyName("メール")] public string Mail { get; set; } = "";
    [JsonPropertyName("電話")] public string Phone { get; set; } = "";
    [JsonPropertyName("携帯")] public string Mobile { get; set; } = "";
    [JsonPropertyName("使う")] public bool InUse { get; set; } = true;
    [JsonPropertyName("削除日時")] public string DeletedAt { get; set; } = "";
    [JsonPropertyName("削除した人")] public string DeletedBy { get; set; } = "";
    [JsonPropertyName("削除前の使う")] public bool InUseBeforeDelete { get; set; } = true;

    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善2：論理削除の印。</summary>
    [JsonPropertyName("削除済み")]
    public bool Deleted { get; set; }
    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善2。上と一緒に削除されたかどうか。</summary>
    [JsonPropertyName("上と一緒に削除")]
    public bool DeletedWithParent { get; set; }
    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善4（P7）：未知キーを捨てない。</summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; set; }

    /// <summary>一覧で見せる名前。役職があれば後ろに付ける。</summary>
    [JsonIgnore]
    public string DisplayName => Title.Length <= 0 ? Name : Name + " " + Title;
}

/// <summary>1年分の実績。連動と手入力を別に持つ。</summary>
public sealed class YearRecord
{
    [JsonPropertyName("年")] public int Year { get; set; }
    [JsonPropertyName("売上_連動")] public long? SalesLinked { get; set; }
    [JsonPropertyName("売上_手入力")] public long? SalesTyped { get; set; }
    [JsonPropertyName("発注_連動")] public long? OrdersLinked { get; set; }
    [JsonPropertyName("発注_手入力")] public long? OrdersTyped { get; set; }
    [JsonPropertyName("連動した日時")] public string LinkedAt { get; set; } = "";
    [JsonPropertyName("連動元")] public string LinkedFrom { get; set; } = "";

    /// <summary>
    /// The linked value wins when both exist: linked 120000 and typed 100000 give Sales 120000, and
    /// the typed value then shows only through Mismatch.
    /// </summary>
    [JsonIgnore]
    public long? Sales => SalesLinked ?? SalesTyped;
    [JsonIgnore]
    public long? Orders => OrdersLinked ?? OrdersTyped;

    /// <summary>見た目の出所：連動か・手入力か・なしか。</summary>
    public string SourceOf(bool sales)
    {
        var linked = sales ? SalesLinked : OrdersLinked;
        var typed = sales ? SalesTyped : OrdersTyped;
        return linked != null ? "連動" : typed != null ? "手入力" : "―";
    }

    /// <summary>食い違いの報せ：両方ある年で数字が違えば報せの文、そうでなければnull。</summary>
    public string? Mismatch(bool sales)
    {
        var linked = sales ? SalesLinked : OrdersLinked;
        var typed = sales ? SalesTyped : OrdersTyped;
        // Both values must be present and differ; if either side is missing the result is null.
        if (linked is { } l && typed is { } tp && l != tp)
            return $"{Year}年の{(sales ? "売上" : "発注")}が食い違っています（連動 {Money(linked)}／手入力 {Money(typed)}）";
        return null;
    }

    /// <summary>円（絶対値が1万以上なら万円に縮める。表示だけ）。</summary>
    public static string Money(long? yen)
    {
        if (yen == null) return "―";
        // Amounts strictly between -10000 and 10000 are shown in plain yen with grouping, for
        // example 9999 as 9,999.
        if (yen.Value > -10000 && yen.Value < 10000) return $"{yen.Value:N0}";
        decimal man = yen.Value / 10000m;
        // 10000 becomes 1万, 15000 becomes 1.5万, and 12345 becomes 1.2万 with one decimal rounded;
        // the formatting follows the current culture.
        return man == decimal.Truncate(man) ? $"{man:N0}万" : $"{man:N1}万";
    }

    /// <summary>2026/09/16：第三巡追記（Eb-3 第1弾）。売上・発注ともに値が無いか。</summary>
    [JsonIgnore]
    public bool IsEmpty => Sales == null && Orders == null;

    /// <summary>2026/08/11：第一巡追記。取引先定義書 改善4（P7）：未知キーを捨てない。</summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; set; }
}

/// <summary>
/// 取引先の台帳（business.mpartner、中身は JSON）。読んだ時の中身を覚えておき、保存の時に
/// ほかの人が同じ取引先の同じ欄を直していれば <see cref="NwsPartnerLedger.Conflict"/> として返す。
/// </summary>
public sealed class PartnerMaster
{
    public const string FileName = "business.mpartner";

    /// <summary>
    /// Indented output and an encoder over all Unicode ranges write the Japanese names and text as
    /// they are instead of escaping them. The same options are used for reading, for writing and
    /// for the merge snapshots.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
    };

    /// <summary>
    /// Items JSON as of the last Load or successful Save, used as the base of the three-way merge.
    /// With the [] default, a master not created by Load has no base, so the merge takes whole
    /// partners instead of merging their fields.
    /// </summary>
    private string loaded = "[]";

    [JsonPropertyName("取引先")] public List<Partner> Items { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; set; }

    /// <summary>
    /// A partner flagged both ways appears only in Both, and one with neither flag is in none of
    /// the three lists. Deleted partners are left out of all of them.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<Partner> Customers => Live.Where(x => x.IsCustomer && !x.IsSupplier).ToList();
    [JsonIgnore] public IReadOnlyList<Partner> Suppliers => Live.Where(x => x.IsSupplier && !x.IsCustomer).ToList();
    [JsonIgnore] public IReadOnlyList<Partner> Both => Live.Where(x => x.IsCustomer && x.IsSupplier).ToList();
    private IEnumerable<Partner> Live => (Items ?? new()).Where(x => !x.Deleted);

    /// <summary>台帳を置くフォルダ。プロジェクト管理のデータと同じ所。</summary>
    public static string 台帳の場所(string folder) => System.IO.Path.GetFullPath(string.IsNullOrWhiteSpace(folder) ? "." : folder);

    /// <summary>
    /// A missing file, or a file that deserializes to null, gives an empty master. A null Items
    /// from the file becomes an empty list before the snapshot is taken.
    /// </summary>
    public static PartnerMaster Load(string folder)
    {
        var path = System.IO.Path.Combine(folder, FileName);
        var master = System.IO.File.Exists(path)
            ? System.Text.Json.JsonSerializer.Deserialize<PartnerMaster>(System.IO.File.ReadAllText(path), Json) ?? new PartnerMaster()
            : new PartnerMaster();
        master.Items ??= new();
        master.loaded = ItemsJson(master.Items);
        return master;
    }

    /// <summary>コード（大文字小文字を問わない）か社名で探す。削除済みは除く。</summary>
    public Partner? Find(string codeOrName)
    {
        var key = (codeOrName ?? "").Trim();
        if (key.Length == 0) return null;
        // A code match anywhere among live partners wins over a name match. Names are then
        // compared ordinally against both Name and DisplayName.
        return Live.FirstOrDefault(x => string.Equals(x.Code, key, StringComparison.OrdinalIgnoreCase))
            ?? Live.FirstOrDefault(x => x.Name == key || x.DisplayName == key);
    }

    /// <summary>この取引先を顧客か外注に持つプロジェクト。</summary>
    public IEnumerable<ProjectData> ProjectsOf(BoardData data, Partner partner) =>
        (data?.Projects ?? new()).Where(p => partner.Code.Length > 0
            && (string.Equals(p.PartnerCode, partner.Code, StringComparison.OrdinalIgnoreCase)
                || (p.SupplierCodes ?? new()).Contains(partner.Code, StringComparer.OrdinalIgnoreCase)));

    public Partner Add(string name, bool isCustomer, bool isSupplier) =>
        AddNew(new Partner { Name = (name ?? "").Trim(), IsCustomer = isCustomer, IsSupplier = isSupplier });

    /// <summary>
    /// isClosed stores InUse as false, and isOwnCompany overrides kind; a null kind falls back to
    /// その他.
    /// </summary>
    public Partner Add(string name, bool isOwnCompany, bool isClosed, string kind) =>
        AddNew(new Partner { Name = (name ?? "").Trim(), InUse = !isClosed, RegistrationKind = isOwnCompany ? "自社" : kind ?? "その他" });

    private Partner AddNew(Partner partner)
    {
        // The next code is one above the largest number found after a leading P across all items,
        // deleted ones included. Codes that do not start with P, or have no number after it, count
        // as 0. P0003, P0010 and X5 give P0011, and an empty list gives P0001.
        int next = (Items ?? new()).Select(x => x.Code.StartsWith('P') && int.TryParse(x.Code[1..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;
        // The number is padded to four digits, and numbers above 9999 simply print longer. Any
        // code already on the partner is replaced.
        partner.Code = $"P{next:0000}";
        partner.Id = Guid.NewGuid().ToString("N");
        (Items ??= new()).Add(partner);
        return partner;
    }

    /// <summary>自社（使っていて削除されていない最初の一件）のコード。無ければ空。</summary>
    public string DefaultOwnCompanyCode() => Live.FirstOrDefault(x => x.IsOwnCompany && x.InUse)?.Code ?? "";

    /// <summary>保存の前に直してもらうこと。</summary>
    public IReadOnlyList<string> Check()
    {
        var problems = new List<string>();
        if (Live.Any(x => string.IsNullOrWhiteSpace(x.Name))) problems.Add("社名の無い取引先があります。");
        // Codes are grouped case-insensitively among live partners only, so a deleted partner may
        // share a code. Empty codes are not checked.
        foreach (var code in Live.Where(x => x.Code.Length > 0).GroupBy(x => x.Code, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            problems.Add($"コード {code.Key} が重なっています。");
        return problems;
    }

    /// <summary>保存はできたが伝えておくこと（実績の連動と手入力の食い違い）。</summary>
    public IReadOnlyList<string> Notices() => Live
        .SelectMany(p => (p.Records ?? new()).SelectMany(r => new[] { r.Mismatch(true), r.Mismatch(false) })
            .Where(m => m != null).Select(m => $"{p.DisplayName}：{m}")).ToList();

    /// <summary>
    /// 保存する。読んだ後にほかの人が同じ欄を直していれば、<paramref name="keepMine"/> が無い時は
    /// 書かずに食い違いを返す。ある時はそれで一つずつ決めて書く。<paramref name="scopedMarkPath"/> があればそこへ保存した印を置く。
    /// </summary>
    public NwsPartnerLedger.SaveOutcome Save(string folder, Func<NwsPartnerLedger.Conflict, bool>? keepMine = null, string? scopedMarkPath = null)
    {
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, FileName);
        // The file is reread here, so theirs is the file as it stands at save time, not at load
        // time.
        var theirs = System.IO.File.Exists(path)
            ? (System.Text.Json.JsonSerializer.Deserialize<PartnerMaster>(System.IO.File.ReadAllText(path), Json)?.Items ?? new())
            : new List<Partner>();
        var merged = NwsPartnerLedger.Merge(loaded, ItemsJson(Items ?? new()), ItemsJson(theirs), keepMine, out var conflicts);
        // With unresolved conflicts nothing is written, and both Items and the base snapshot stay
        // as they were. A later Save with keepMine can then settle them.
        if (merged == null) return new(false, conflicts);
        // Items is replaced by freshly deserialized objects, so Partner instances held before Save
        // are no longer in the list.
        Items = System.Text.Json.JsonSerializer.Deserialize<List<Partner>>(merged, Json) ?? new();
        // The text is written to a uniquely named temp file first, and the ledger file is then
        // replaced by moving that file over it rather than being rewritten in place.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(this, Json));
        System.IO.File.Move(temp, path, true);
        // The merged result becomes the base for the next Save.
        loaded = ItemsJson(Items);
        if (scopedMarkPath != null) System.IO.File.WriteAllText(scopedMarkPath, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
        return new(true, Array.Empty<NwsPartnerLedger.Conflict>());
    }

    private static string ItemsJson(List<Partner> items) => System.Text.Json.JsonSerializer.Serialize(items, Json);
}

/// <summary>取引先台帳の三者の突き合わせ（読んだ時・自分・いまのファイル）。取引先はコードで、欄は JSON の名前で比べる。</summary>
public static class NwsPartnerLedger
{
    /// <summary>
    /// Where holds the partner name from mine, or the code if there is no name. Mine and Theirs are
    /// display text from Plain.
    /// </summary>
    public sealed record Conflict(string Code, string Where, string Field, string Mine, string Theirs);

    public sealed record SaveOutcome(bool Saved, IReadOnlyList<Conflict> Conflicts);

    /// <summary>突き合わせた台帳の JSON。決められない食い違いが残れば null。</summary>
    public static string? Merge(string baseJson, string mineJson, string theirsJson,
        Func<Conflict, bool>? keepMine, out IReadOnlyList<Conflict> conflicts)
    {
        var bases = ByCode(baseJson); var mine = ByCode(mineJson); var theirs = ByCode(theirsJson);
        var found = new List<Conflict>();
        var result = new System.Text.Json.Nodes.JsonArray();
        var undecided = false;
        // Mine's codes come first in their order, followed by codes found only in theirs. A code
        // present only in the base is dropped.
        var order = mine.Keys.Concat(theirs.Keys.Where(k => !mine.ContainsKey(k))).ToList();
        foreach (var code in order)
        {
            mine.TryGetValue(code, out var m); theirs.TryGetValue(code, out var t); bases.TryGetValue(code, out var b);
            // If any of the three versions lacks the code, the whole object is taken without
            // comparing fields, from mine when present. For example, a partner added on both sides
            // under the same code keeps only mine.
            if (m == null || t == null || b == null) { result.Add((m ?? t)!.DeepClone()); continue; }
            var row = new System.Text.Json.Nodes.JsonObject();
            // Fields are the union of mine and theirs; a field found only in the base is not
            // written.
            foreach (var field in m.Select(x => x.Key).Concat(t.Select(x => x.Key)).Distinct().ToList())
            {
                // Fields are compared as JSON text, and an absent field counts as null, so a
                // missing key and an explicit null are equal.
                var mv = m[field]?.ToJsonString() ?? "null"; var tv = t[field]?.ToJsonString() ?? "null"; var bv = b[field]?.ToJsonString() ?? "null";
                // With base 5: mine 5 and theirs 7 takes 7; mine 6 and theirs 5 takes 6; mine 6
                // and theirs 6 takes 6; mine 6 and theirs 7 is a conflict.
                var take = mv == bv ? t[field] : tv == bv || tv == mv ? m[field] : null;
                if (mv != bv && tv != bv && tv != mv)
                {
                    var conflict = new Conflict(code, m["社名"]?.ToString() ?? code, field, Plain(m[field]), Plain(t[field]));
                    found.Add(conflict);
                    // Without a callback the loop still runs to the end, so every conflict is
                    // collected before null is returned. With a callback, true keeps mine and
                    // false keeps theirs.
                    if (keepMine == null) undecided = true;
                    take = keepMine != null && keepMine(conflict) ? m[field] : t[field];
                }
                // Nodes are cloned because a JsonNode already attached to one parent cannot be
                // added to another.
                row[field] = take?.DeepClone();
            }
            result.Add(row);
        }
        conflicts = found;
        return undecided ? null : result.ToJsonString();
    }

    /// <summary>
    /// String values come back without quotes, other values as raw JSON, and a missing node as an
    /// empty string.
    /// </summary>
    private static string Plain(System.Text.Json.Nodes.JsonNode? node) =>
        node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString() ?? "";

    private static Dictionary<string, System.Text.Json.Nodes.JsonObject> ByCode(string json)
    {
        var map = new Dictionary<string, System.Text.Json.Nodes.JsonObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in System.Text.Json.Nodes.JsonNode.Parse(json)?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
            if (node is System.Text.Json.Nodes.JsonObject o) map.TryAdd(o["コード"]?.ToString() ?? "", o);
        return map;
    }
}
