/*
 * Builds the built-in PM master seed records, gives each a deterministic GUID, and fingerprints
 * the set with SHA-256 hashes over canonical JSON. CreateCanonical drives the flow: CreateRecords
 * fills the list through Add, which derives IDs with DeriveStableMasterId. The list is then
 * sorted. ComputeSeedManifestHash canonicalizes each record and hashes them with the version
 * strings. ComputeSeedBundleHash then combines that result with the palette's content hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProgressBoard.Core.Identity;
namespace ProgressBoard.Domain.Master;

public static class PmMasterSeedManifestV2
{
    /// <summary>
    /// DeriveStableMasterId carries its own literal copy of this text, so changing the constant
    /// changes the manifest and bundle hashes but not the record IDs.
    /// </summary>
    public const string SeedSetVersion = "PM-MASTER-SEED-2026-08-22.2";
    public const string SchemaVersion = "pm-master-seed/v2";
    /// <summary>
    /// CreateRecords yields 54 records: 8 attribute, business type, importance and priority rows, 9
    /// majors, 31 middles and 6 remaining rows.
    /// </summary>
    public const int CanonicalRecordCount = 54;
    /// <summary>
    /// Fills the leading six bytes of every stable ID, so all seeded IDs share that prefix.
    /// </summary>
    private const long SeedEpochUnixMilliseconds = 1787356800000;
    /// <summary>
    /// Every major code in Hierarchy must have a key here, because the indexer used while building
    /// majors throws KeyNotFoundException for a missing code.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MajorTokens = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["MAJOR-ASIS"] = "pm.structure.slate",
        ["MAJOR-REQUIREMENTS"] = "pm.structure.blue",
        ["MAJOR-SPECIFICATION"] = "pm.structure.indigo",
        ["MAJOR-UI"] = "pm.structure.violet",
        ["MAJOR-DATA-SECURITY"] = "pm.structure.teal",
        ["MAJOR-IMPLEMENTATION"] = "pm.structure.green",
        ["MAJOR-QUALITY"] = "pm.structure.amber",
        ["MAJOR-DEPLOYMENT"] = "pm.structure.orange",
        ["MAJOR-OPERATIONS"] = "pm.structure.rose"
    };
    /// <summary>
    /// The tenant reaches the result only through the palette, so the manifest hash is the same for
    /// every tenant and only the bundle hash can differ.
    /// </summary>
    public static PmMasterSeedSetV2 CreateCanonical(TenantId tenantId)
    {
        // The sort fixes the array order that the manifest hash covers. Records sort by enum
        // value, then parentless before parented, then parent code, SortOrder and code. For
        // example, middles are grouped by parent code alphabetically. MAJOR-DATA-SECURITY children
        // precede MAJOR-DEPLOYMENT children, which precede MAJOR-IMPLEMENTATION children,
        // regardless of the majors' own sort order.
        var records = CreateRecords().OrderBy(x => x.MasterType).ThenBy(x => x.ParentReservedSeedCode is null ? 0 : 1).ThenBy(x => x.ParentReservedSeedCode, StringComparer.Ordinal).ThenBy(x => x.SortOrder).ThenBy(x => x.ReservedSeedCode, StringComparer.Ordinal).ToArray();
        var palette = PmColorPaletteV1.CreateCanonical(tenantId);
        var manifest = ComputeSeedManifestHash(records);
        var bundle = ComputeSeedBundleHash(manifest, palette.ContentHash);
        return new(SchemaVersion, SeedSetVersion, records, palette, manifest, palette.ContentHash, bundle);
    }
    /// <summary>
    /// Produces a version-7-shaped GUID from a SHA-256 of a fixed prefix plus the code. The same
    /// code always yields the same ID, and a null, empty or whitespace code throws.
    /// </summary>
    public static Guid DeriveStableMasterId(string code)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        // Normalizing to form C makes composed and decomposed spellings of the same characters
        // hash identically.
        var seed = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("BRILEVIO-PM-MASTER-SEED|PM-MASTER-SEED-2026-08-22.2|" + code.Normalize(NormalizationForm.FormC)));
        Span<byte> b = stackalloc byte[16];
        // Writes the 48-bit epoch big-endian: i = 5 receives the lowest byte, then each shift
        // moves the next byte down.
        var ms = SeedEpochUnixMilliseconds; for (var i = 5; i >= 0; i--) { b[i] = (byte)(ms & 0xff); ms >>= 8; }
        // Sets the version nibble to 7 and the variant bits to binary 10 while keeping hash bits.
        // For example, seed[0] = 0xAB gives b[6] = 0x7B, and seed[2] = 0xFF gives b[8] = 0xBF.
        b[6] = (byte)(0x70 | (seed[0] & 0x0f)); b[7] = seed[1]; b[8] = (byte)(0x80 | (seed[2] & 0x3f));
        seed.AsSpan(3, 7).CopyTo(b[9..]);
        var h = Convert.ToHexString(b).ToLowerInvariant();
        // Parsing hex text keeps the bytes in written order. The Guid(byte[]) constructor would
        // instead read the first three fields little-endian.
        return Guid.ParseExact(h[..8] + "-" + h[8..12] + "-" + h[12..16] + "-" + h[16..20] + "-" + h[20..], "D");
    }
    public static byte[] CanonicalizeRecord(PmMasterSeedRecordV2 record)
    {
        // Anonymous property names become the JSON keys, and the canonicalizer re-sorts them, so
        // declaration order is irrelevant. MasterType is written by name, so renaming an enum
        // member changes the hash. Any non-integer number in TypedPayload makes canonicalization
        // throw.
        var value = JsonSerializer.SerializeToElement(new { record.DefaultScope, record.DisplayName, record.IsActive, record.IsDefault, MasterType = record.MasterType.ToString(), record.ParentReservedSeedCode, record.PayloadSchema, record.PayloadVersion, record.ReservedSeedCode, record.SortOrder, StableMasterId = record.StableMasterId.ToString("D").ToLowerInvariant(), record.TypedPayload });
        return PmMasterJcsCanonicalizerV2.Canonicalize(value);
    }
    public static string ComputeSeedManifestHash(IReadOnlyList<PmMasterSeedRecordV2> records)
    {
        // Each record is canonicalized and parsed back, and Clone detaches the element from its
        // JsonDocument. The outer object is then canonicalized again, and its records array keeps
        // the caller's order.
        var value = JsonSerializer.SerializeToElement(new
        {
            records = records.Select(r => JsonDocument.Parse(CanonicalizeRecord(r)).RootElement.Clone()).ToArray(),
            schemaVersion = SchemaVersion,
            seedSetVersion = SeedSetVersion
        });
        return Sha(PmMasterJcsCanonicalizerV2.Canonicalize(value));
    }
    /// <summary>
    /// Hashes a small canonical object of the manifest hash, the palette hash, the seed-set version
    /// and a fixed bundle schema number.
    /// </summary>
    public static string ComputeSeedBundleHash(string seedManifestHash, string paletteContentHash) => Sha(PmMasterJcsCanonicalizerV2.Canonicalize(JsonSerializer.SerializeToElement(new { bundleSchemaVersion = 1, paletteContentHash = paletteContentHash, seedManifestHash = seedManifestHash, seedSetVersion = SeedSetVersion })));
    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// The order of Add calls does not affect hashes, because CreateCanonical re-sorts by SortOrder
    /// and code.
    /// </summary>
    private static IReadOnlyList<PmMasterSeedRecordV2> CreateRecords()
    {
        var r = new List<PmMasterSeedRecordV2>();
        Add(r, PmMasterType.ProjectAttribute, "PATTR-ORDER-PLANNED", "受注予定", null, 10, true, "pm-master/project-attribute/v1", 1, new { target = "OrderPlanned" });
        Add(r, PmMasterType.BusinessType, "BTYPE-NEW-PROJECT", "新規プロジェクト", null, 10, true, "pm-master/business-type/v1", 1, new { target = "NewProject" });
        Add(r, PmMasterType.Importance, "IMPORTANCE-A", "A", null, 10, false, "pm-master/importance/v1", 1, new { meaning = "A", rank = 3, displayTokenReference = "Theme.Importance.High", defaultFilterVisible = false });
        Add(r, PmMasterType.Importance, "IMPORTANCE-B", "B", null, 20, true, "pm-master/importance/v1", 1, new { meaning = "B", rank = 2, displayTokenReference = "Theme.Importance.Normal", defaultFilterVisible = true });
        Add(r, PmMasterType.Importance, "IMPORTANCE-C", "C", null, 30, false, "pm-master/importance/v1", 1, new { meaning = "C", rank = 1, displayTokenReference = "Theme.Importance.Low", defaultFilterVisible = false });
        Add(r, PmMasterType.Priority, "PRIORITY-1", "1", null, 10, false, "pm-master/priority/v1", 1, new { meaning = "1", rank = 3, displayTokenReference = "Theme.Priority.High", defaultFilterVisible = false });
        Add(r, PmMasterType.Priority, "PRIORITY-2", "2", null, 20, true, "pm-master/priority/v1", 1, new { meaning = "2", rank = 2, displayTokenReference = "Theme.Priority.Normal", defaultFilterVisible = true });
        Add(r, PmMasterType.Priority, "PRIORITY-3", "3", null, 30, false, "pm-master/priority/v1", 1, new { meaning = "3", rank = 1, displayTokenReference = "Theme.Priority.Low", defaultFilterVisible = false });
        // Majors get sort orders 10, 20 through 90 in Hierarchy order.
        var hierarchy = Hierarchy(); int majorOrder = 10;
        foreach (var m in hierarchy)
        {
            Add(r, PmMasterType.MajorDefinition, m.code, m.name, null, majorOrder, false, "pm-master/major-definition/v2", 2, new { display = new { colorSource = "Explicit", colorToken = MajorTokens[m.code], displayIndex = 1 } });
            // Each entry is split at its first '|' only, so a display name may contain '|', but an
            // entry with no '|' makes parts[1] throw. The middle order restarts at 10 under each
            // major. The null cast gives the anonymous type a string member so the token
            // serializes as null.
            var middleOrder = 10; foreach (var middle in m.middles) { var parts = middle.Split('|', 2); Add(r, PmMasterType.MiddleDefinition, parts[0], parts[1], m.code, middleOrder, false, "pm-master/middle-definition/v2", 2, new { display = new { colorSource = "InheritParent", colorToken = (string?)null, displayIndex = 1 } }); middleOrder += 10; }
            majorOrder += 10;
        }
        // The template payload lists majors in Hierarchy order with only the code part of each
        // middle entry.
        var payloadTemplate = hierarchy.Select(x => new { majorCode = x.code, middleCodes = x.middles.Select(m => m.Split('|', 2)[0]).ToArray() }).ToArray();
        Add(r, PmMasterType.ProjectTemplate, "TEMPLATE-BRILEVIO-STANDARD", "NWS標準プロジェクト工程", null, 10, true, "pm-master/project-template/v1", 1, new { majors = payloadTemplate });
        Add(r, PmMasterType.ProgressRule, "PROGRESS-TASK-COMPLETION", "Task完了数による進捗", null, 10, false, "pm-master/progress-rule/v1", 1, new { calculationAlgorithm = "EqualWeightTaskCompletion", percentScale = 1, rounding = "IntegerHalfUp", modificationRequires = "CreatorReasonAndAuditRequired" });
        Add(r, PmMasterType.WarningColor, "WARNING-NORMAL", "通常", null, 10, false, "pm-master/warning-color/v1", 1, new { displayRank = 0, iconRank = 0, backgroundToken = "Theme.Warning.Normal.Background", foregroundToken = "Theme.Warning.Normal.Foreground" });
        Add(r, PmMasterType.WarningColor, "WARNING-CAUTION", "注意", null, 20, false, "pm-master/warning-color/v1", 1, new { displayRank = 1, iconRank = 1, backgroundToken = "Theme.Warning.Caution.Background", foregroundToken = "Theme.Warning.Caution.Foreground" });
        Add(r, PmMasterType.WarningColor, "WARNING-CRITICAL", "重大", null, 30, false, "pm-master/warning-color/v1", 1, new { displayRank = 2, iconRank = 2, backgroundToken = "Theme.Warning.Critical.Background", foregroundToken = "Theme.Warning.Critical.Foreground" });
        Add(r, PmMasterType.NotificationRule, "NOTIFY-DUE-SOON-OFF", "期限接近（初期通知OFF）", null, 10, false, "pm-master/notification-rule/v1", 1, new { eventType = "DueApproaching", leadTimeDays = 3, recipientRule = "TaskAssignees", channel = "InApp", enabled = false });
        return r;
    }
    /// <summary>
    /// Each middle entry is written as "code|display name".
    /// </summary>
    private static (string code, string name, string[] middles)[] Hierarchy() => new[] { ("MAJOR-ASIS","現状調査・課題整理",new[]{"MIDDLE-ASIS-DOCUMENTS|既存資料確認","MIDDLE-ASIS-FUNCTIONS|現行機能調査","MIDDLE-ASIS-ISSUES|問題点整理"}), ("MAJOR-REQUIREMENTS","要件定義",new[]{"MIDDLE-REQ-BUSINESS|利用者・業務要件","MIDDLE-REQ-FUNCTIONAL|機能要件","MIDDLE-REQ-NONFUNCTIONAL|非機能要件","MIDDLE-REQ-UNKNOWN|未決事項整理"}), ("MAJOR-SPECIFICATION","システム・開発仕様",new[]{"MIDDLE-SPEC-SYSTEM|システム仕様","MIDDLE-SPEC-DEVELOPMENT|開発仕様","MIDDLE-SPEC-TRACE|実装差分・依存順"}), ("MAJOR-UI","画面・操作設計",new[]{"MIDDLE-UI-LAYOUT|画面構成","MIDDLE-UI-CONTROLS|操作・ボタン","MIDDLE-UI-NAV-A11Y|導線・アクセシビリティ"}), ("MAJOR-DATA-SECURITY","DB・権限・セキュリティ設計",new[]{"MIDDLE-DATA-DATABASE|DB・移行","MIDDLE-DATA-AUTH|権限","MIDDLE-DATA-SECURITY|セキュリティ・監査"}), ("MAJOR-IMPLEMENTATION","実装",new[]{"MIDDLE-IMPL-CORE|Core・Domain","MIDDLE-IMPL-UI|UI・ViewModel","MIDDLE-IMPL-INTEGRATION|外部連携","MIDDLE-IMPL-MIGRATION|データ移行"}), ("MAJOR-QUALITY","TEST・品質確認",new[]{"MIDDLE-QA-UNIT-INTEGRATION|単体・結合確認","MIDDLE-QA-STATIC|静的検査","MIDDLE-QA-GUI|GUI受入","MIDDLE-QA-FIX|不具合修正"}), ("MAJOR-DEPLOYMENT","導入・移行",new[]{"MIDDLE-DEPLOY-SEED|初期データ","MIDDLE-DEPLOY-REHEARSAL|移行リハーサル","MIDDLE-DEPLOY-ROLLOUT|展開・切戻し"}), ("MAJOR-OPERATIONS","運用・改善",new[]{"MIDDLE-OPS-MONITOR|監視・障害対応","MIDDLE-OPS-FEEDBACK|利用者Feedback","MIDDLE-OPS-SKILL-DOCS|Skill・文書更新","MIDDLE-OPS-KNOWLEDGE|振返り・知識化"}) };
    private static void Add(List<PmMasterSeedRecordV2> target, PmMasterType type, string code, string name, string? parent, int order, bool isDefault, string schema, int version, object payload)
    {
        // Only ProjectAttribute, BusinessType, Importance, Priority and ProjectTemplate may be
        // default; a default record of any other type throws. Non-default records get "None".
        var defaultScope = !isDefault ? "None" : type switch {
            PmMasterType.ProjectAttribute or PmMasterType.BusinessType or PmMasterType.Importance or PmMasterType.Priority => "PMGlobal",
            PmMasterType.ProjectTemplate => "Template",
            _ => throw new InvalidDataException($"default対象外のMasterTypeです: {type}")
        };
        // IsActive is always true, and the payload object becomes a JsonElement so it can be
        // canonicalized later.
        target.Add(new(type, code, DeriveStableMasterId(code), name, parent, order, true, isDefault, defaultScope, schema, version, JsonSerializer.SerializeToElement(payload)));
    }
}
