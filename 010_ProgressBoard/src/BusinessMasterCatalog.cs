/*
 * Loads, validates and saves a JSON catalog of business master items (attributes, major and middle
 * tasks, task rules) kept in a fixed file inside a given folder. Load falls back to an in-memory
 * seed when the file is absent; otherwise it validates the file and then tops up the built-in
 * initial names and the outsource entry, in memory only. Save guards against concurrent writers
 * with a per-path mutex and an optimistic Version check, re-checks the outsource entry against the
 * copy on disk, then bumps Version and writes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

public sealed class BusinessMasterCatalog
{
    public string Schema { get; set; } = "nws/pm-business-master/v2";
    public const string FileName = "プロジェクト管理マスター_v2.json";
    public const string OutsourceKind = "outsource";
    public const string OutsourceName = "外注登録";
    public const string OutsourceCannotDeleteText = "外注登録はシステムで使用するため削除できません。";
    /// <summary>
    /// Unknown JSON properties land in Extra and are written back by Save, so fields this type
    /// doesn't model survive a round trip.
    /// </summary>
    public List<BusinessMasterItem> Items { get; set; } = [];
    /// <summary>
    /// Only a Middle item marked with OutsourceKind counts, and the first such item wins; Validate
    /// allows at most one item marked this way.
    /// </summary>
    public BusinessMasterItem OutsourceItem => Items.FirstOrDefault(x => x.Kind == BusinessMasterKind.Middle && x.SpecialKind == OutsourceKind);
    public long Version { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }

    public static BusinessMasterCatalog Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        // A missing file yields a seed with Version 0 and nothing is written, so a later Save must
        // pass expectedVersion 0.
        if (!File.Exists(path)) return Seed();
        var item = JsonSerializer.Deserialize<BusinessMasterCatalog>(File.ReadAllText(path)) ?? throw new InvalidDataException("プロジェクト管理マスターを読み取れません。");
        item.Validate();
        item.AddMissingBossInitialValues();
        return item;
    }

    public void Save(string folder, long expectedVersion)
    {
        if (Version != expectedVersion) throw new InvalidOperationException("マスターが更新されています。読み直してください。");
        var path = Path.Combine(folder, FileName);
        // The mutex name comes from the path, so only savers of the same file wait on each other;
        // a five-second timeout turns contention into an IOException.
        using var mutex = new Mutex(false, NonDestructiveFile.MutexNameFor(path));
        if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) throw new IOException("ほかのマスター更新が終わってから再試行してください。");
        try
        {
            var current = File.Exists(path) ? JsonSerializer.Deserialize<BusinessMasterCatalog>(File.ReadAllText(path)) ?? throw new InvalidDataException("プロジェクト管理マスターを読み取れません。") : null;
            // Version is checked twice, in memory and on disk, so a catalog loaded before another
            // process saved is rejected. A missing file counts as Version 0.
            if ((current?.Version ?? 0) != expectedVersion) throw new InvalidOperationException("マスターが更新されています。読み直してください。");
            var outsource = OutsourceItem;
            if (outsource is null || !outsource.IsActive) throw new InvalidOperationException(OutsourceCannotDeleteText);
            var oldOutsource = current?.OutsourceItem;
            // The outsource entry may be edited but not swapped for another item: its Id must
            // match the one already on disk.
            if (oldOutsource is not null && OutsourceItem.Id != oldOutsource.Id) throw new InvalidOperationException(OutsourceCannotDeleteText);
            Validate();
            Version++;
            var text = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // The callback re-reads the candidate file and runs Validate on it, so the text that
            // was written must parse back into a valid catalog.
            NonDestructiveFile.WriteText(path, text, "プロジェクト管理マスター更新前",
                candidate => (JsonSerializer.Deserialize<BusinessMasterCatalog>(File.ReadAllText(candidate)) ?? throw new InvalidDataException()).Validate());
        }
        finally { mutex.ReleaseMutex(); }
    }

    public void Validate()
    {
        if (Schema != "nws/pm-business-master/v2" || Version < 0) throw new InvalidDataException("マスターschema/versionが不正です。");
        if (Items.Any(x => x.Id == Guid.Empty || string.IsNullOrWhiteSpace(x.Name))) throw new InvalidDataException("マスターの必須値がありません。");
        if (Items.GroupBy(x => x.Id).Any(x => x.Count() > 1)) throw new InvalidDataException("マスターIDが重複しています。");
        // Names are unique per kind and parent after trimming, so the same middle name can appear
        // under different parents.
        if (Items.GroupBy(x => new { x.Kind, x.ParentId, Name = x.Name.Trim() }).Any(x => x.Count() > 1)) throw new InvalidDataException("同じマスター名が重複しています。");
        var majorIds = Items.Where(x => x.Kind == BusinessMasterKind.Major).Select(x => x.Id).ToArray();
        if (Items.Where(x => x.Kind == BusinessMasterKind.Middle).Any(x => x.ParentId.HasValue && !majorIds.Contains(x.ParentId.Value))) throw new InvalidDataException("Mタスクの親Lタスクが不正です。");
        if (Items.Where(x => x.Kind != BusinessMasterKind.Middle).Any(x => x.ParentId is not null)) throw new InvalidDataException("親を持てるのはMタスクだけです。");
        if (Items.Count(x => x.SpecialKind == OutsourceKind) > 1) throw new InvalidDataException("外注登録の定義が重複しています。");
    }

    /// <summary>
    /// Returns the number of changes made (0 or 1), so AddMissingBossInitialValues can add it to
    /// its count.
    /// </summary>
    public int EnsureOutsource()
    {
        var existing = OutsourceItem;
        if (existing is not null)
        {
            if (existing.IsActive) return 0;
            existing.IsActive = true;
            return 1;
        }
        // An unmarked top-level Middle item with the outsource name is adopted rather than
        // duplicated.
        var item = Items.FirstOrDefault(x => x.Kind == BusinessMasterKind.Middle && x.ParentId is null && string.Equals(x.Name.Trim(), OutsourceName, StringComparison.Ordinal));
        if (item is null)
        {
            // The new item goes after every Middle item; for example, if the highest Middle
            // SortOrder is 310, it gets 320.
            var number = Items.Where(x => x.Kind == BusinessMasterKind.Middle).Select(x => x.SortOrder).DefaultIfEmpty(0).Max() + 10;
            Items.Add(new BusinessMasterItem { Kind = BusinessMasterKind.Middle, Name = OutsourceName, SortOrder = number, SpecialKind = OutsourceKind });
            return 1;
        }
        item.SpecialKind = OutsourceKind;
        item.IsActive = true;
        return 1;
    }

    public static readonly string[] BossMajors = ["現地調査", "仕様調整", "仕様設計", "システム開発", "制御盤", "工事", "現地導入", "発注関連", "社内調整", "機器", "その他"];
    public static readonly string[] BossMiddles = ["現地調査", "関係者打ち合わせ", "機器選定", "見積依頼", "価格調査", "基本設計", "ハード設計", "PCプログラム設計", "PLCプログラム設計", "アドレス設計", "社内TEST", "最終TEST", "その他設計", "機器設置", "盤改造", "組み込み", "配線処理", "電気工事", "計装工事", "防爆工事", "通信工事", "その他工事", "発注処理", "外注依頼", "メンテナンス", "現地調整", "現地立合", "緊急対応", "PCプログラム構築", "PLCプログラム構築", "その他"];

    /// <summary>ボスから提示された初期値を既存の作業に影響しない追加項目として補い、件数を返す。</summary>
    public int AddMissingBossInitialValues()
    {
        var added = 0;
        void Merge(BusinessMasterKind kind, string[] names)
        {
            // Only top-level names count as present, so a name that exists only under a parent is
            // still added at top level.
            var existing = Items.Where(x => x.Kind == kind && x.ParentId is null).Select(x => x.Name.Trim()).ToHashSet(StringComparer.Ordinal);
            // Numbering continues from the highest SortOrder of that kind, including child items:
            // with a maximum of 50 and two missing names, they get 60 and 70.
            var order = Items.Where(x => x.Kind == kind).Select(x => x.SortOrder).DefaultIfEmpty(0).Max();
            foreach (var name in names)
            {
                if (existing.Contains(name)) continue;
                order += 10;
                Items.Add(new BusinessMasterItem { Kind = kind, Name = name, SortOrder = order });
                existing.Add(name);
                added++;
            }
        }
        Merge(BusinessMasterKind.Major, BossMajors);
        Merge(BusinessMasterKind.Middle, BossMiddles);
        added += EnsureOutsource();
        return added;
    }

    private static BusinessMasterCatalog Seed()
    {
        var result = new BusinessMasterCatalog();
        void Item(BusinessMasterKind kind, string name, int order, Guid? parent = null) => result.Items.Add(new BusinessMasterItem { Kind = kind, Name = name, SortOrder = order, ParentId = parent });
        Item(BusinessMasterKind.Attribute, "受注予定", 10); Item(BusinessMasterKind.Attribute, "受注", 20);
        for (var i = 0; i < BossMajors.Length; i++) Item(BusinessMasterKind.Major, BossMajors[i], (i + 1) * 10);
        // This gives majors 10 to 110 and middles 10 to 310, and EnsureOutsource then appends the
        // outsource entry at 320.
        for (var i = 0; i < BossMiddles.Length; i++) Item(BusinessMasterKind.Middle, BossMiddles[i], (i + 1) * 10);
        Item(BusinessMasterKind.TaskRule, "作業内容と完了条件を具体的に入力", 10);
        result.EnsureOutsource();
        return result;
    }
}
