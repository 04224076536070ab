/*
 * Builds a fixed set of project-management master seed records and fingerprints it. CreateRecords
 * lists each record through Add, which derives a deterministic ID from the reserved code and
 * serializes the payload to a JsonElement. CreateCanonical then orders the records and hashes
 * them. ComputeContentHash wraps the records with the schema and set versions and serializes them.
 * RestrictedJcsCanonicalizer rewrites that JSON with ordinal-sorted keys and integer-only numbers
 * before SHA-256 hashing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ProgressBoard.Domain.Master;

public static class PmMasterSeedManifest
{
    public const string SchemaVersion = "pm-master-seed/v1";
    /// <summary>
    /// Mixed into every stable ID and into the content hash, so changing it changes all 54 IDs and
    /// the hash.
    /// </summary>
    public const string SeedSetVersion = "PM-MASTER-SEED-2026-08-22.1";
    /// <summary>
    /// Matches what CreateRecords produces: 8 attribute, type, importance and priority records, 9
    /// majors, 31 middles, 1 template, 1 progress rule, 3 warning colors and 1 notification rule.
    /// </summary>
    public const int CanonicalRecordCount = 54;
    /// <summary>
    /// Used as the 48-bit timestamp in DeriveStableMasterId, so every derived ID shares the same
    /// first 12 hex digits.
    /// </summary>
    private const long SeedEpochUnixMilliseconds = 1_787_356_800_000L; // 2026-08-22T00:00:00Z

    public static PmMasterSeedSet CreateCanonical()
    {
        // Orders by type, then top-level records before children, then by parent code, SortOrder
        // and code using ordinal comparison. The array and its hash therefore depend neither on
        // culture nor on the order of the Add calls in CreateRecords.
        var records = CreateRecords()
            .OrderBy(x => x.MasterType)
            .ThenBy(x => x.ParentReservedSeedCode is null ? 0 : 1)
            .ThenBy(x => x.ParentReservedSeedCode, StringComparer.Ordinal)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.ReservedSeedCode, StringComparer.Ordinal)
            .ToArray();
        var hash = ComputeContentHash(records);
        return new PmMasterSeedSet(SchemaVersion, SeedSetVersion, records, hash);
    }

    /// <summary>
    /// Produces a version-7-shaped Guid whose time field is the fixed seed epoch and whose other 74
    /// bits come from SHA-256 of the prefixed, versioned code. The same code and SeedSetVersion
    /// always give the same Guid.
    /// </summary>
    public static Guid DeriveStableMasterId(string reservedSeedCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reservedSeedCode);
        // NFC normalization makes canonically equivalent spellings of a code hash to the same ID.
        var normalized = reservedSeedCode.Normalize(NormalizationForm.FormC);
        var input = $"NWS-PM-MASTER-SEED|{SeedSetVersion}|{normalized}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        Span<byte> bytes = stackalloc byte[16];
        var timestamp = SeedEpochUnixMilliseconds;
        // Writes the 48-bit timestamp big-endian into bytes 0 to 5, taking the lowest byte first
        // and placing it last.
        for (var i = 5; i >= 0; i--)
        {
            bytes[i] = (byte)(timestamp & 0xFF);
            timestamp >>= 8;
        }
        // The high nibble 7 marks version 7; the low nibble and byte 7 carry 12 digest bits.
        bytes[6] = (byte)(0x70 | (digest[0] & 0x0F));
        bytes[7] = digest[1];
        // The top bits 10 set the RFC variant, and the remaining 6 bits come from the digest.
        bytes[8] = (byte)(0x80 | (digest[2] & 0x3F));
        // Digest bytes 3 to 9 fill bytes 9 to 15, completing the 16 bytes.
        digest.AsSpan(3, 7).CopyTo(bytes[9..]);
        // Building the Guid from hex text keeps its string form in the same byte order as bytes.
        // Constructing a Guid directly from the span would reverse the byte order within the first
        // three groups.
        var hex = Convert.ToHexString(bytes).ToLowerInvariant();
        return Guid.ParseExact($"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}", "D");
    }

    public static string ComputeContentHash(IReadOnlyList<PmMasterSeedRecord> records)
    {
        // The versions are hashed alongside the records, so bumping either one changes the hash
        // even when the records are identical.
        var hashable = new { schemaVersion = SchemaVersion, seedSetVersion = SeedSetVersion, records };
        var element = JsonSerializer.SerializeToElement(hashable);
        var canonicalBytes = RestrictedJcsCanonicalizer.Canonicalize(element);
        // Returns uppercase hex, unlike the lowercase text form of the IDs.
        return Convert.ToHexString(SHA256.HashData(canonicalBytes));
    }

    private static IReadOnlyList<PmMasterSeedRecord> CreateRecords()
    {
        var list = new List<PmMasterSeedRecord>();
        // Passing true for isDefault is only allowed for types that Add maps to a scope; any other
        // type throws.
        Add(list, PmMasterType.ProjectAttribute, "PATTR-ORDER-PLANNED", "受注予定", null, 10, true, new { EffectCode = "OrderPlanned" });
        Add(list, PmMasterType.BusinessType, "BTYPE-NEW-PROJECT", "新規プロジェクト", null, 10, true, new { EffectCode = "NewProject" });
        Add(list, PmMasterType.Importance, "IMPORTANCE-A", "A", null, 10, false, new { Rank = "A", DisplayOrder = 3, ColorToken = "Theme.Importance.High", IsDefault = false });
        Add(list, PmMasterType.Importance, "IMPORTANCE-B", "B", null, 20, true, new { Rank = "B", DisplayOrder = 2, ColorToken = "Theme.Importance.Normal", IsDefault = true });
        Add(list, PmMasterType.Importance, "IMPORTANCE-C", "C", null, 30, false, new { Rank = "C", DisplayOrder = 1, ColorToken = "Theme.Importance.Low", IsDefault = false });
        Add(list, PmMasterType.Priority, "PRIORITY-1", "1", null, 10, false, new { Rank = "1", DisplayOrder = 3, ColorToken = "Theme.Priority.High", IsDefault = false });
        Add(list, PmMasterType.Priority, "PRIORITY-2", "2", null, 20, true, new { Rank = "2", DisplayOrder = 2, ColorToken = "Theme.Priority.Normal", IsDefault = true });
        Add(list, PmMasterType.Priority, "PRIORITY-3", "3", null, 30, false, new { Rank = "3", DisplayOrder = 1, ColorToken = "Theme.Priority.Low", IsDefault = false });

        // Each middle entry packs its code and display name as "code|name". The split takes only
        // the first '|', so a name may itself contain '|'.
        var majorDefinitions = new (string Code, string Name, string[] Middles)[]
        {
            ("MAJOR-ASIS", "現状調査・課題整理", new[] { "MIDDLE-ASIS-DOCUMENTS|既存資料確認", "MIDDLE-ASIS-FUNCTIONS|現行機能調査", "MIDDLE-ASIS-ISSUES|問題点整理" }),
            ("MAJOR-REQUIREMENTS", "要件定義", new[] { "MIDDLE-REQ-BUSINESS|利用者・業務要件", "MIDDLE-REQ-FUNCTIONAL|機能要件", "MIDDLE-REQ-NONFUNCTIONAL|非機能要件", "MIDDLE-REQ-UNKNOWN|未決事項整理" }),
            ("MAJOR-SPECIFICATION", "システム・開発仕様", new[] { "MIDDLE-SPEC-SYSTEM|システム仕様", "MIDDLE-SPEC-DEVELOPMENT|開発仕様", "MIDDLE-SPEC-TRACE|実装差分・依存順" }),
            ("MAJOR-UI", "画面・操作設計", new[] { "MIDDLE-UI-LAYOUT|画面構成", "MIDDLE-UI-CONTROLS|操作・ボタン", "MIDDLE-UI-NAV-A11Y|導線・アクセシビリティ" }),
            ("MAJOR-DATA-SECURITY", "DB・権限・セキュリティ設計", new[] { "MIDDLE-DATA-DATABASE|DB・移行", "MIDDLE-DATA-AUTH|権限", "MIDDLE-DATA-SECURITY|セキュリティ・監査" }),
            ("MAJOR-IMPLEMENTATION", "実装", new[] { "MIDDLE-IMPL-CORE|Core・Domain", "MIDDLE-IMPL-UI|UI・ViewModel", "MIDDLE-IMPL-INTEGRATION|外部連携", "MIDDLE-IMPL-MIGRATION|データ移行" }),
            ("MAJOR-QUALITY", "TEST・品質確認", new[] { "MIDDLE-QA-UNIT-INTEGRATION|単体・結合確認", "MIDDLE-QA-STATIC|静的検査", "MIDDLE-QA-GUI|GUI受入", "MIDDLE-QA-FIX|不具合修正" }),
            ("MAJOR-DEPLOYMENT", "導入・移行", new[] { "MIDDLE-DEPLOY-SEED|初期データ", "MIDDLE-DEPLOY-REHEARSAL|移行リハーサル", "MIDDLE-DEPLOY-ROLLOUT|展開・切戻し" }),
            ("MAJOR-OPERATIONS", "運用・改善", new[] { "MIDDLE-OPS-MONITOR|監視・障害対応", "MIDDLE-OPS-FEEDBACK|利用者Feedback", "MIDDLE-OPS-SKILL-DOCS|Skill・文書更新", "MIDDLE-OPS-KNOWLEDGE|振返り・知識化" })
        };
        // Majors get sort orders 10, 20, … 90. Middle numbering restarts at 10 under each major
        // and links to it through the parent code.
        var majorSort = 10;
        foreach (var major in majorDefinitions)
        {
            Add(list, PmMasterType.MajorDefinition, major.Code, major.Name, null, majorSort, false, new { });
            var middleSort = 10;
            foreach (var code in major.Middles)
            {
                var parts = code.Split('|', 2);
                Add(list, PmMasterType.MiddleDefinition, parts[0], parts[1], major.Code, middleSort, false, new { });
                middleSort += 10;
            }
            majorSort += 10;
        }

        // The template payload repeats the major and middle codes in definition order, without
        // their names.
        var templateMajors = majorDefinitions.Select(x => new { major = x.Code, middles = x.Middles.Select(m => m.Split('|', 2)[0]).ToArray() }).ToArray();
        Add(list, PmMasterType.ProjectTemplate, "TEMPLATE-NWS-STANDARD", "NWS標準プロジェクト工程", null, 10, true,
            new { majors = templateMajors });

        Add(list, PmMasterType.ProgressRule, "PROGRESS-TASK-COMPLETION", "Task完了数による進捗", null, 10, false,
            new { MethodCode = "EqualWeightTaskCompletion", Version = 1, RoundingMode = "IntegerHalfUp", ManualPercentagePolicy = "CreatorReasonAndAuditRequired" });
        Add(list, PmMasterType.WarningColor, "WARNING-NORMAL", "通常", null, 10, false,
            new { RankOrder = 0, EffectCode = 0, BackgroundResource = "Theme.Warning.Normal.Background", ForegroundResource = "Theme.Warning.Normal.Foreground" });
        Add(list, PmMasterType.WarningColor, "WARNING-CAUTION", "注意", null, 20, false,
            new { RankOrder = 1, EffectCode = 1, BackgroundResource = "Theme.Warning.Caution.Background", ForegroundResource = "Theme.Warning.Caution.Foreground" });
        Add(list, PmMasterType.WarningColor, "WARNING-CRITICAL", "重大", null, 30, false,
            new { RankOrder = 2, EffectCode = 2, BackgroundResource = "Theme.Warning.Critical.Background", ForegroundResource = "Theme.Warning.Critical.Foreground" });
        Add(list, PmMasterType.NotificationRule, "NOTIFY-DUE-SOON-OFF", "期限接近（初期通知OFF）", null, 10, false,
            new { EventKind = "DueApproaching", LeadDays = 3, TargetMode = "TaskAssignees", Channel = "InApp", IsEnabledDefault = false });
        return list;
    }

    private static void Add<T>(List<PmMasterSeedRecord> target, PmMasterType type, string code, string displayName, string? parent, int sortOrder, bool isDefault, T payload)
    {
        // Maps the default flag to a scope: PMGlobal for the four basic types, Template for
        // templates, and None when the record is not a default.
        var defaultScope = isDefault
            ? type switch
            {
                PmMasterType.ProjectAttribute or PmMasterType.BusinessType or PmMasterType.Importance or PmMasterType.Priority => "PMGlobal",
                PmMasterType.ProjectTemplate => "Template",
                _ => throw new InvalidDataException($"default対象外のMasterTypeです: {type}")
            }
            : "None";

        // Every seed record is created active and with payload version 1.
        target.Add(new PmMasterSeedRecord(
            type,
            code,
            DeriveStableMasterId(code),
            displayName,
            parent,
            sortOrder,
            true,
            isDefault,
            defaultScope,
            PayloadVersion: 1,
            TypedPayload: JsonSerializer.SerializeToElement(payload)));
    }
}

internal static class RestrictedJcsCanonicalizer
{
    public static byte[] Canonicalize(JsonElement element)
    {
        using var stream = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes its buffer before ToArray
        // reads the stream; without that, the bytes could be incomplete.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
            Write(writer, element);

        return stream.ToArray();
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal sorting of property names makes the output independent of the order in
                // which the serializer emitted them.
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) Write(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                writer.WriteBooleanValue(element.GetBoolean());
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            case JsonValueKind.Number:
                // Only values that fit Int64 are accepted, so 1.5 throws while 3 is written back
                // as 3.
                if (!element.TryGetInt64(out var value))
                    throw new InvalidDataException("seed payloadの数値は整数だけ許可されます。");
                writer.WriteNumberValue(value);
                break;
            // Undefined is the only remaining kind that can reach this case.
            default:
                throw new InvalidDataException($"seed payloadに未対応のJSON種別です: {element.ValueKind}");
        }
    }
}
