/*
 * Flattens two legacy JSON documents, board data and progress step settings, into one entry per
 * scalar or empty container, then summarises the entries as one hash. Create validates the UTF-8,
 * ReadRoot parses each document, and Walk recurses through it, building escaped slash paths that
 * Classify checks against the fixed field sets at the end of the class. The entries are sorted,
 * checked for repeats and serialised into a SHA-256 manifest. Bad input returns a rejection code
 * rather than throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ProgressBoard.Application.Migration;

public sealed class LegacySourceTokenInventory
{
    /// <summary>
    /// This value is stamped on every entry and written into every manifest line, so changing it
    /// changes every manifest hash.
    /// </summary>
    private const string Registry = "LegacySourceFieldRegistry/v1";
    public LegacySourceTokenInventoryResult Create(byte[] boardDataJson, byte[] progressStepSettingsJson)
    {
        if (boardDataJson is null || progressStepSettingsJson is null)
            return Reject("MIGRATION_INVENTORY_INPUT_REQUIRED");
        try
        {
            // The decoded text is only used for validation: the strict encoding throws
            // DecoderFallbackException on malformed bytes, which is caught below and reported
            // apart from bad JSON.
            StrictUtf8.GetString(boardDataJson);
            StrictUtf8.GetString(progressStepSettingsJson);
            var entries = new List<LegacySourceTokenEntry>();
            ReadRoot(boardDataJson, LegacySourceRootKind.BoardData, entries);
            ReadRoot(progressStepSettingsJson, LegacySourceRootKind.ProgressStepSettings, entries);
            // Board entries sort before settings entries by the enum's underlying values, then by
            // ordinal pointer, so the manifest does not depend on parse order.
            var ordered = entries.OrderBy(x => x.RootKind).ThenBy(x => x.Pointer, StringComparer.Ordinal).ToArray();
            if (ordered.GroupBy(x => (x.RootKind, x.Pointer)).Any(g => g.Count() != 1))
                return Reject("MIGRATION_INVENTORY_DUPLICATE_POINTER");
            // Each entry becomes one line of six fields separated by U+001F, and the lines are
            // joined by newlines. The enums are written as integers, so renumbering an enum member
            // changes the manifest.
            var raw = string.Join('\n', ordered.Select(x => $"{(int)x.RootKind}\u001F{x.Pointer}\u001F{(int)x.ValueKind}\u001F{x.CanonicalValueHash}\u001F{(int)x.Classification}\u001F{x.RegistryVersion}"));
            var manifest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
            var hasAuthority = HasBoardAuthority(entries);
            // Settings only count as present when the board data also holds all three required
            // top-level fields.
            var hasSettings = hasAuthority && entries.Any(x => x.RootKind == LegacySourceRootKind.ProgressStepSettings);
            return new LegacySourceTokenInventoryReady(Array.AsReadOnly(ordered), manifest, hasSettings, ordered.Count(x => x.Classification == LegacyTokenClassification.Unknown));
        }
        catch (DecoderFallbackException) { return Reject("MIGRATION_INVENTORY_INVALID_UTF8"); }
        catch (JsonException) { return Reject("MIGRATION_INVENTORY_INVALID_JSON"); }
    }
    private static void ReadRoot(byte[] json, LegacySourceRootKind root, List<LegacySourceTokenEntry> output)
    {
        using var document = JsonDocument.Parse(json);
        // The root starts with an empty pointer, so a scalar root document yields one entry with
        // pointer "", which Classify marks Unknown.
        Walk(document.RootElement, root, string.Empty, output);
    }
    private static void Walk(JsonElement value, LegacySourceRootKind root, string pointer, List<LegacySourceTokenEntry> output)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var properties = value.EnumerateObject().ToArray();
            // Empty objects and arrays are recorded as leaves, so they still appear in the
            // inventory and the manifest.
            if (properties.Length == 0) { Add(value, root, pointer, output); return; }
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in properties)
            {
                // A repeated property name throws JsonException, which Create reports as invalid
                // JSON. The ordinal set treats names that differ only in case as distinct.
                if (!names.Add(property.Name)) throw new JsonException("duplicate property");
                Walk(property.Value, root, pointer + "/" + Escape(property.Name), output);
            }
            return;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            var items = value.EnumerateArray().ToArray();
            if (items.Length == 0) { Add(value, root, pointer, output); return; }
            for (var i = 0; i < items.Length; i++) Walk(items[i], root, pointer + "/" + i, output);
            return;
        }
        Add(value, root, pointer, output);
    }
    private static void Add(JsonElement value, LegacySourceRootKind root, string pointer, List<LegacySourceTokenEntry> output) => output.Add(new LegacySourceTokenEntry(root, pointer,
        value.ValueKind, LegacyJsonCanonicalValue.Hash(value), Classify(root, pointer), Registry));
    /// <summary>
    /// Walks the path segments through nested field sets. For board data, /プロジェクト/3/残件/0/件名 passes
    /// BoardFields, an integer index, ProjectFields, another index and TaskFields, so it is
    /// Registered. /プロジェクト/x/名前 fails the index check and is Unknown.
    /// </summary>
    private static LegacyTokenClassification Classify(LegacySourceRootKind root, string pointer)
    {
        // Empty segments are dropped, so the root pointer gives no parts. Segments keep their ~0
        // and ~1 escapes when compared.
        var parts = pointer.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return LegacyTokenClassification.Unknown;
        if (root == LegacySourceRootKind.ProgressStepSettings)
        {
            if (!SettingsFields.Contains(parts[0])) return LegacyTokenClassification.Unknown;
            if (parts[0] != "進捗項目" || parts.Length < 3) return LegacyTokenClassification.Registered;
            return int.TryParse(parts[1], out _) && StepFields.Contains(parts[2]) ? LegacyTokenClassification.Registered : LegacyTokenClassification.Unknown;
        }
        if (!BoardFields.Contains(parts[0])) return LegacyTokenClassification.Unknown;
        if (parts[0] != "プロジェクト" || parts.Length < 3) return LegacyTokenClassification.Registered;
        if (!int.TryParse(parts[1], out _) || !ProjectFields.Contains(parts[2])) return LegacyTokenClassification.Unknown;
        if (parts[2] != "残件" || parts.Length < 5) return LegacyTokenClassification.Registered;
        return int.TryParse(parts[3], out _) && TaskFields.Contains(parts[4]) ? LegacyTokenClassification.Registered : LegacyTokenClassification.Unknown;
    }
    /// <summary>
    /// Returns true only when each of the three board fields has at least one entry at or below it.
    /// The trailing slash in the prefix test keeps /版 from matching a sibling such as /版2.
    /// </summary>
    private static bool HasBoardAuthority(IEnumerable<LegacySourceTokenEntry> entries) => new[] { "/版", "/これより古いアプリは使えない", "/プロジェクト" }
        .All(root => entries.Any(x => x.RootKind == LegacySourceRootKind.BoardData && (x.Pointer == root || x.Pointer.StartsWith(root + "/", StringComparison.Ordinal))));
    /// <summary>
    /// Escapes ~ before /, as JSON Pointer requires; the reverse order would turn a slash's ~1 into
    /// ~01. For example, a/b~ becomes a~1b~0.
    /// </summary>
    private static string Escape(string value) => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    private static LegacySourceTokenInventoryRejected Reject(string code) => new(code, "旧データの全項目棚卸しを作成できません。");
    /// <summary>
    /// Writes no byte order mark and throws on invalid byte sequences instead of replacing them.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly HashSet<string> BoardFields = ["版", "これより古いアプリは使えない", "プロジェクト"];
    private static readonly HashSet<string> ProjectFields = ["プロジェクトID", "基本情報", "プロジェクト番号", "名前", "フォルダ", "状態", "顧客名", "取引先コード", "支店", "窓口の担当者", "外注", "属性", "優先度", "重要度", "作った人", "メンバー", "終了予定日", "最終終了日", "作成日時", "更新日時", "優先度の理由", "仕様", "残件", "進捗", "進捗項目", "進捗メモ", "項目の区分", "項目の担当", "項目の開始日", "項目の期限"];
    private static readonly HashSet<string> TaskFields = ["ID", "件名", "状態", "内容", "担当", "頼んだ人", "見る人", "上限超えの緊急", "区分", "期限", "対応日", "対応日の一覧", "作業予定", "開始日", "項目", "作成日時", "更新日時", "チャット"];
    private static readonly HashSet<string> SettingsFields = ["進捗項目", "ペンディング件数を出す", "ペンディングの色", "全体進捗の色"];
    private static readonly HashSet<string> StepFields = ["ID", "名前", "色", "文字色", "並び順", "説明", "使う", "進捗に数える", "外せない"];
}
