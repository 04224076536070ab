/*
 * Checks a version-2 PM master seed set and collects every failed rule as a coded issue rather
 * than stopping at the first one. Validate checks each record's code format, uniqueness, derived
 * id, active state, payload contract, default flag and scope, and typed JSON payload. It then
 * checks middle-to-major parent links, the manifest, palette and bundle hashes, and finally the
 * project template through ValidateTemplate. ValidateTemplate can also run on its own against the
 * same record list. A result is valid only when its issue list is empty.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ProgressBoard.Domain.Master;

public sealed partial class PmMasterSeedValidator
{
    /// <summary>
    /// These codes, and only these, must have IsDefault set; a default record outside this set, or
    /// one of these codes without the flag, is reported.
    /// </summary>
    private static readonly HashSet<string> DefaultCodes = new(StringComparer.Ordinal) { "PATTR-ORDER-PLANNED", "BTYPE-NEW-PROJECT", "IMPORTANCE-B", "PRIORITY-2", "TEMPLATE-NWS-STANDARD" };
    /// <summary>
    /// Expected payload schema and version for each master type; a record whose type is missing
    /// here always fails the PayloadContract check.
    /// </summary>
    private static readonly IReadOnlyDictionary<PmMasterType, (string Schema, int Version)> PayloadContracts = new Dictionary<PmMasterType, (string, int)>
    {[PmMasterType.ProjectAttribute] = ("pm-master/project-attribute/v1", 1), [PmMasterType.BusinessType] = ("pm-master/business-type/v1", 1), [PmMasterType.Importance] = ("pm-master/importance/v1", 1), [PmMasterType.Priority] = ("pm-master/priority/v1", 1), [PmMasterType.MajorDefinition] = ("pm-master/major-definition/v2", 2), [PmMasterType.MiddleDefinition] = ("pm-master/middle-definition/v2", 2), [PmMasterType.ProjectTemplate] = ("pm-master/project-template/v1", 1), [PmMasterType.ProgressRule] = ("pm-master/progress-rule/v1", 1), [PmMasterType.WarningColor] = ("pm-master/warning-color/v1", 1), [PmMasterType.NotificationRule] = ("pm-master/notification-rule/v1", 1)
    };
    public PmMasterSeedValidationResult Validate(PmMasterSeedSetV2 seed)
    {
        var issues = new List<PmMasterSeedValidationIssue>();
        // Header checks compare against fixed expected values, and each mismatch adds an issue
        // without detail.
        if (seed.SchemaVersion != "pm-master-seed/v2") Add("SchemaVersion");
        if (seed.SeedSetVersion != "PM-MASTER-SEED-2026-08-22.2") Add("SeedSetVersion");
        if (seed.Records.Count != PmMasterSeedManifestV2.CanonicalRecordCount) Add("RecordCount");
        // These sets are shared across all records, so the second use of a code or id is the one
        // reported; ordinal comparison makes codes case-sensitive.
        var codes = new HashSet<string>(StringComparer.Ordinal); var ids = new HashSet<Guid>();
        foreach (var r in seed.Records)
        {
            if (!ReservedCodeRegex().IsMatch(r.ReservedSeedCode)) Add("ReservedSeedCode", r.ReservedSeedCode);
            if (!codes.Add(r.ReservedSeedCode)) Add("DuplicateCode", r.ReservedSeedCode);
            if (!ids.Add(r.StableMasterId)) Add("DuplicateId", r.ReservedSeedCode);
            // The id must equal the one derived from the record's own code, so ids cannot be
            // assigned freely.
            if (r.StableMasterId != PmMasterSeedManifestV2.DeriveStableMasterId(r.ReservedSeedCode)) Add("StableId", r.ReservedSeedCode);
            if (!r.IsActive) Add("RecordState", r.ReservedSeedCode);
            if (!PayloadContracts.TryGetValue(r.MasterType, out var contract) || r.PayloadSchema != contract.Schema || r.PayloadVersion != contract.Version) Add("PayloadContract", r.ReservedSeedCode);
            if (r.IsDefault != DefaultCodes.Contains(r.ReservedSeedCode)) Add("Default", r.ReservedSeedCode);
            // A default ProjectTemplate expects "Template", and a default Priority expects
            // "PMGlobal". A default of any type outside that enum range gets the "__INVALID__"
            // sentinel, so its scope check always fails. A non-default record expects "None".
            var expected = r.IsDefault ? (r.MasterType == PmMasterType.ProjectTemplate ? "Template" : r.MasterType is >= PmMasterType.ProjectAttribute and <= PmMasterType.Priority ? "PMGlobal" : "__INVALID__") : "None";
            if (r.DefaultScope != expected) Add("DefaultScope", r.ReservedSeedCode);
            ValidateTypedPayload(r, issues);
        }
        // Each middle definition's parent code must resolve to a major definition; a null or
        // unknown parent gives a Parent issue carrying the middle's code.
        foreach (var middle in seed.Records.Where(x => x.MasterType == PmMasterType.MiddleDefinition)) { var p = seed.Records.SingleOrDefault(x => x.ReservedSeedCode == middle.ParentReservedSeedCode); if (p is null || p.MasterType != PmMasterType.MajorDefinition) Add("Parent", middle.ReservedSeedCode); }
        // Only middle definitions may have a parent.
        if (seed.Records.Where(x => x.MasterType != PmMasterType.MiddleDefinition).Any(x => x.ParentReservedSeedCode is not null)) Add("Parent");
        if (seed.SeedManifestHash != PmMasterSeedManifestV2.ComputeSeedManifestHash(seed.Records)) Add("SeedManifestHash");
        // A palette is reported under one code, whether its hash differs from the seed's copy or
        // it fails its own validator.
        if (seed.PaletteContentHash != seed.Palette.ContentHash || new PmColorPaletteValidator().Validate(seed.Palette, seed.Palette.TenantId).Count > 0) Add("PaletteContentHash");
        // The bundle hash is recomputed from the stored manifest and palette hashes, which the two
        // checks above have already compared.
        if (seed.SeedBundleHash != PmMasterSeedManifestV2.ComputeSeedBundleHash(seed.SeedManifestHash, seed.PaletteContentHash)) Add("SeedBundleHash");
        // Template issues are appended so one result covers both passes.
        var template = ValidateTemplate(seed); issues.AddRange(template.Issues);
        return new PmMasterSeedValidationResult(issues.Count == 0, issues);
        // When a detail is given, usually the record code, it is appended to the message.
        void Add(string code, string? detail = null) => issues.Add(new(code, detail is null ? "PM master seedを検証できません。" : $"PM master seedを検証できません: {detail}"));
    }
    public PmMasterSeedValidationResult ValidateTemplate(PmMasterSeedSetV2 seed)
    {
        var issues = new List<PmMasterSeedValidationIssue>(); var t = seed.Records.SingleOrDefault(x => x.MasterType == PmMasterType.ProjectTemplate);
        // A missing template record or missing majors array ends the check with a single issue,
        // since no reference below could be resolved.
        if (t is null || !t.TypedPayload.TryGetProperty("majors", out var majors) || majors.ValueKind != JsonValueKind.Array) return new(false, new[] { new PmMasterSeedValidationIssue("TemplateMissing", "ProjectTemplateを検証できません。") });
        // Exceeding a HierarchyLimitPolicy limit only adds an issue, and every reference is still
        // checked.
        var refs = majors.EnumerateArray().ToArray(); if (refs.Length > HierarchyLimitPolicy.MajorLimitPerProject) Add("HierarchyLimitExceeded");
        var majorSet = new HashSet<string>(StringComparer.Ordinal);
        // Each major entry must name a distinct, active MajorDefinition. Its middle list must stay
        // within the per-major limit and have no repeats. Each middle must resolve to an active
        // MiddleDefinition whose parent is that same major code.
        foreach (var m in refs) { var code = m.GetProperty("majorReservedSeedCode").GetString() ?? ""; if (!majorSet.Add(code)) Add("DuplicateMajor"); var major = seed.Records.SingleOrDefault(x => x.ReservedSeedCode == code); if (major is null || major.MasterType != PmMasterType.MajorDefinition || !major.IsActive) Add("MajorReference"); var middles = m.GetProperty("middleReservedSeedCodes").EnumerateArray().Select(x => x.GetString() ?? "").ToArray(); if (middles.Length > HierarchyLimitPolicy.MiddleLimitPerMajor) Add("HierarchyLimitExceeded"); if (middles.Distinct(StringComparer.Ordinal).Count() != middles.Length) Add("DuplicateMiddle"); foreach (var middleCode in middles) { var middle = seed.Records.SingleOrDefault(x => x.ReservedSeedCode == middleCode); if (middle is null || middle.MasterType != PmMasterType.MiddleDefinition || !middle.IsActive || middle.ParentReservedSeedCode != code) Add("MiddleReference"); } }
        return new(issues.Count == 0, issues);
        // Template issues carry only a code and a shared message, with no record detail.
        void Add(string code) => issues.Add(new(code, "template参照を検証できません。"));
    }

    /// <summary>
    /// Checks a record's JSON payload against its header fields and a per-type property whitelist.
    /// Any exception is turned into one PayloadContract issue, including a missing property or a
    /// wrong value kind from a JsonElement accessor.
    /// </summary>
    private static void ValidateTypedPayload(PmMasterSeedRecordV2 r, List<PmMasterSeedValidationIssue> issues)
    {
        void Invalid() => issues.Add(new("PayloadContract", "TypedPayloadを検証できません: " + r.ReservedSeedCode));
        try
        {
            // The payload must repeat the record's schema, version and isDefault. Version is
            // compared as text, so version 2 must appear as the JSON string "2".
            var e = r.TypedPayload; if (e.ValueKind != JsonValueKind.Object) throw new InvalidDataException(); Require(e, "schema", r.PayloadSchema); Require(e, "version", r.PayloadVersion.ToString()); if (e.GetProperty("isDefault").GetBoolean() != r.IsDefault) throw new InvalidDataException();
            if (r.MasterType is >= PmMasterType.ProjectAttribute and <= PmMasterType.Priority)
            {
                // Unlisted property names are rejected; listed ones are not all required here.
                foreach (var p in e.EnumerateObject().Select(x => x.Name)) if (p is not ("schema" or "version" or "color" or "colorTokenReservedSeedCode" or "textColorTokenReservedSeedCode" or "isDefault" or "projectAttributeCode" or "businessTypeCode" or "importanceCode" or "priorityCode")) throw new InvalidDataException();
            }
            if (r.MasterType is PmMasterType.ProjectAttribute or PmMasterType.BusinessType or PmMasterType.Importance or PmMasterType.Priority)
            {
                // Only a ProjectAttribute with code ENABLED-DIRECT, or any record of the other
                // three types, takes the positive token pair. Every other ProjectAttribute needs
                // the neutral pair. The color must be seven characters starting with '#', such as
                // "#1A2B3C".
                var token = e.GetProperty("colorTokenReservedSeedCode").GetString(); var text = e.GetProperty("textColorTokenReservedSeedCode").GetString(); var code = e.GetProperty(r.MasterType switch { PmMasterType.ProjectAttribute => "projectAttributeCode", PmMasterType.BusinessType => "businessTypeCode", PmMasterType.Importance => "importanceCode", _ => "priorityCode" }).GetString(); var allowedToken = r.MasterType != PmMasterType.ProjectAttribute || code == "ENABLED-DIRECT" ? "COLOR-TOKEN-POSITIVE-LOW" : "COLOR-TOKEN-NEUTRAL-LOW"; var allowedText = r.MasterType != PmMasterType.ProjectAttribute || code == "ENABLED-DIRECT" ? "COLOR-TEXT-ON-POSITIVE-LOW" : "COLOR-TEXT-ON-NEUTRAL-LOW"; if (token != allowedToken || text != allowedText || e.GetProperty("color").GetString() is not { } c || c.Length != 7 || !c.StartsWith('#')) throw new InvalidDataException();
            }
            if (r.MasterType == PmMasterType.MajorDefinition)
            {
                if (e.EnumerateObject().Select(x => x.Name).Any(x => x is not ("schema" or "version" or "planningKind" or "shape" or "defaultImportanceCode" or "defaultPriorityCode" or "progressRuleReservedSeedCode" or "warningColorRuleReservedSeedCode" or "notificationRuleReservedSeedCode" or "isDefault"))) throw new InvalidDataException();
                // Shape must be one of three fixed values.
                if (e.GetProperty("shape").GetString() is not ("LADDER" or "FAST_TRACK" or "CUSTOM")) throw new InvalidDataException();
            }
            if (r.MasterType == PmMasterType.ProjectTemplate)
            {
                if (e.EnumerateObject().Select(x => x.Name).Any(x => x is not ("schema" or "version" or "templateKind" or "majors" or "isDefault"))) throw new InvalidDataException();
                foreach (var m in e.GetProperty("majors").EnumerateArray())
                {
                    if (m.EnumerateObject().Select(x => x.Name).Any(x => x is not ("majorReservedSeedCode" or "sourceMajorReservedSeedCode" or "overrideScopeCode" or "middleReservedSeedCodes"))) throw new InvalidDataException();
                    // The source code is read without being used, so that a missing property
                    // throws and fails the payload.
                    var scope = m.GetProperty("overrideScopeCode").GetString(); m.GetProperty("sourceMajorReservedSeedCode").GetString();
                    // A STANDARD_MAJOR entry must name itself as its source, while a
                    // TEMPLATE_LOCAL_MAJOR entry may differ.
                    if (scope == "STANDARD_MAJOR" && m.GetProperty("majorReservedSeedCode").GetString() != m.GetProperty("sourceMajorReservedSeedCode").GetString()) throw new InvalidDataException();
                    if (scope is not ("STANDARD_MAJOR" or "TEMPLATE_LOCAL_MAJOR")) throw new InvalidDataException();
                    // Each middle reference must be a JSON string.
                    foreach (var middle in m.GetProperty("middleReservedSeedCodes").EnumerateArray()) if (middle.ValueKind != JsonValueKind.String || middle.GetString() is null) throw new InvalidDataException();
                }
            }
        }
        catch { Invalid(); }
    }
    /// <summary>
    /// GetString throws on a non-string value, and the caller's catch reports that as an invalid
    /// payload.
    /// </summary>
    internal static void Require(JsonElement e, string p, string v) { if (e.GetProperty(p).GetString() != v) throw new InvalidDataException(); }
    /// <summary>
    /// A code must be one or more uppercase ASCII letters, digits or hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9-]+$", RegexOptions.CultureInvariant)] private static partial Regex ReservedCodeRegex();
}
