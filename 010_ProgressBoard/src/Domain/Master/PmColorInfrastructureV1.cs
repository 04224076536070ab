/*
 * Derives a canonical byte form and an uppercase SHA-256 hex hash for one palette token's resolved
 * light and dark colors, and checks a stored project color snapshot against the current palette by
 * recomputing that hash. Canonicalize first rejects a palette whose version text is not a
 * canonical non-zero UInt32 or whose forced-colors contract differs from the fixed system roles.
 * Hash digests those bytes, and Validate compares the snapshot's recorded version and content hash
 * before recomputing. The JSON converter reads and writes snapshots with exactly six properties,
 * accepting either the current or the legacy property set.
 */
namespace ProgressBoard.Domain.Master;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProgressBoard.Domain.Common;

/// <summary>色コンテンツ仕様 v2 の plain 正規形。</summary>
public static class PmResolvedVisualStyleV1
{
    /// <summary>
    /// Embedded in every canonical payload, so changing this string changes every resolved style
    /// hash.
    /// </summary>
    public const string Schema = "pm-resolved-visual-style/v1";

    public static byte[] Canonicalize(PmPaletteToken token, PmColorPalette palette, ProjectColorSource source)
    {
        // NumberStyles.None plus the round-trip comparison accept only plain digits without
        // leading zeros: "7" passes, while "07", "+7", " 7" and "0" all throw InvalidSchema.
        if (!uint.TryParse(palette.PaletteVersion, NumberStyles.None, CultureInfo.InvariantCulture, out var version) || version == 0 || version.ToString(CultureInfo.InvariantCulture) != palette.PaletteVersion) throw new PmColorException(PmMasterColorFailureCode.InvalidSchema);
        var f = palette.ForcedColors;
        // Only Behavior, the four role names and PaletteIsInformationAuthority are compared;
        // RequiresTextLabel and RequiresStructureIcon do not affect acceptance.
        if (f.Behavior != ForcedColorsBehavior.SystemRolesOnly || f.BackgroundRole != "Canvas" || f.ForegroundRole != "CanvasText" || f.BorderRole != "ButtonBorder" || f.FocusRole != "Highlight" || f.PaletteIsInformationAuthority) throw new PmColorException(PmMasterColorFailureCode.InvalidSchema);
        // The version goes in as a number rather than the palette's text, and enums go in as their
        // names via ToString, so the hash depends on names, not enum integers.
        return PmMasterJcsCanonicalizerV2.Canonicalize(JsonSerializer.SerializeToElement(new
        {
            ColorSource = source.ToString(),
            DarkBackground = token.Dark.Background,
            DarkBorder = token.Dark.Border,
            DarkFocus = token.Dark.Focus,
            DarkForeground = token.Dark.Foreground,
            f.BackgroundRole,
            Behavior = f.Behavior.ToString(),
            f.BorderRole,
            f.FocusRole,
            f.ForegroundRole,
            LightBackground = token.Light.Background,
            LightBorder = token.Light.Border,
            LightFocus = token.Light.Focus,
            LightForeground = token.Light.Foreground,
            PaletteContentHash = palette.ContentHash,
            PaletteToken = token.Token,
            PaletteVersion = version,
            Schema,
        }));
    }

    /// <summary>
    /// Convert.ToHexString yields 64 uppercase hex characters, the exact shape UpperSha demands.
    /// </summary>
    public static string Hash(PmPaletteToken token, PmColorPalette palette, ProjectColorSource source) => Convert.ToHexString(SHA256.HashData(Canonicalize(token, palette, source)));

    public static bool Validate(ProjectColorSnapshot snapshot, PmColorPalette palette)
    {
        // Legacy snapshots always fail here; the cheap field comparisons run before any token
        // lookup or hashing.
        if (snapshot.IsLegacy || snapshot.PaletteVersionSnapshot != palette.PaletteVersion || snapshot.PaletteContentHashSnapshot != palette.ContentHash || !snapshot.SourceMasterVersion.IsValid || !UpperSha(snapshot.ResolvedVisualStyleHash)) return false;
        // SingleOrDefault throws if the palette holds two tokens with the same name, rather than
        // returning false.
        var token = palette.Tokens.SingleOrDefault(x => x.Token == snapshot.PaletteTokenSnapshot);
        // A missing or inactive token yields false; otherwise the hash is recomputed with the
        // snapshot's own ColorSource.
        return token is { IsActive: true } && Hash(token, palette, snapshot.ColorSource) == snapshot.ResolvedVisualStyleHash;
    }

    /// <summary>
    /// Lowercase hex is rejected, so a hash stored as "ab12…" never validates even if the digest
    /// matches.
    /// </summary>
    public static bool UpperSha(string value) => value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
}

public sealed record PmVisualStyle(VisualStyleMode Mode, string PaletteToken, int StyleVersion);

/// <summary>
/// Serialization goes through the converter below, which never writes IsLegacy or the inventory
/// hash; IsLegacy only chooses the palette hash property name.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(ProjectColorSnapshotJsonConverter))]
public sealed record ProjectColorSnapshot(string PaletteTokenSnapshot, string PaletteVersionSnapshot, string PaletteContentHashSnapshot, string ResolvedVisualStyleHash, ProjectColorSource ColorSource, EntityVersion SourceMasterVersion, [property: System.Text.Json.Serialization.JsonIgnore] bool IsLegacy = false, [property: System.Text.Json.Serialization.JsonIgnore] string? LegacySnapshotInventoryHash = null);

/// <summary>Current property set is closed. Legacy property set is separate and has no compatibility authority.</summary>
public sealed class ProjectColorSnapshotJsonConverter : System.Text.Json.Serialization.JsonConverter<ProjectColorSnapshot>
{
    private static readonly HashSet<string> CurrentProperties = new(StringComparer.Ordinal) { "PaletteTokenSnapshot", "PaletteVersionSnapshot", "PaletteContentHashSnapshot", "ResolvedVisualStyleHash", "ColorSource", "SourceMasterVersion" };
    /// <summary>
    /// Differs from the current set only by naming the palette hash PaletteHashSnapshot.
    /// </summary>
    private static readonly HashSet<string> LegacyProperties = new(StringComparer.Ordinal) { "PaletteTokenSnapshot", "PaletteVersionSnapshot", "PaletteHashSnapshot", "ResolvedVisualStyleHash", "ColorSource", "SourceMasterVersion" };
    public override ProjectColorSnapshot Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader); var r = doc.RootElement;
        if (r.ValueKind != JsonValueKind.Object) throw new JsonException("ProjectColorSnapshot must be an object.");
        var names = r.EnumerateObject().ToArray();
        // JsonDocument keeps repeated names, so an object with six entries but a duplicated name
        // is caught by the distinct count.
        if (names.Length != 6 || names.Select(x => x.Name).Distinct(StringComparer.Ordinal).Count() != 6) throw new JsonException("ProjectColorSnapshot property count/duplicate is invalid.");
        // An exact match against either set is required, so a mix of current and legacy names is
        // rejected as unknown.
        var set = names.Select(x => x.Name).ToHashSet(StringComparer.Ordinal); var legacy = set.SetEquals(LegacyProperties); if (!legacy && !set.SetEquals(CurrentProperties)) throw new JsonException("ProjectColorSnapshot schema is unknown.");
        // Same canonical UInt32 rule as Canonicalize, reported as a JsonException instead.
        var token = RequiredString(r, "PaletteTokenSnapshot"); var versionText = RequiredString(r, "PaletteVersionSnapshot"); if (!uint.TryParse(versionText, NumberStyles.None, CultureInfo.InvariantCulture, out var version) || version == 0 || version.ToString(CultureInfo.InvariantCulture) != versionText) throw new JsonException("PaletteVersionSnapshot is not canonical UInt32.");
        var hash = RequiredString(r, legacy ? "PaletteHashSnapshot" : "PaletteContentHashSnapshot"); var style = RequiredString(r, "ResolvedVisualStyleHash"); var src = ReadColorSource(r.GetProperty("ColorSource")); var sourceVersion = ReadEntityVersion(r.GetProperty("SourceMasterVersion"));
        // The inventory hash is computed only for legacy input, from the already validated fields.
        var inventory = legacy ? ProjectColorLegacyInventoryV1.Compute(src, hash, token, version, style, sourceVersion.Value) : null;
        // The version is kept as the original text, which the check above has proven canonical.
        return new(token, versionText, hash, style, src, sourceVersion, legacy, inventory);
    }
    public override void Write(Utf8JsonWriter writer, ProjectColorSnapshot value, JsonSerializerOptions options)
    {
        // ColorSource is written as its integer, and a legacy snapshot is written back under the
        // legacy hash name, so a legacy document keeps its shape on round trip.
        writer.WriteStartObject(); writer.WriteString("PaletteTokenSnapshot", value.PaletteTokenSnapshot); writer.WriteString("PaletteVersionSnapshot", value.PaletteVersionSnapshot); writer.WriteString(value.IsLegacy ? "PaletteHashSnapshot" : "PaletteContentHashSnapshot", value.PaletteContentHashSnapshot); writer.WriteString("ResolvedVisualStyleHash", value.ResolvedVisualStyleHash); writer.WriteNumber("ColorSource", (int)value.ColorSource); writer.WritePropertyName("SourceMasterVersion"); writer.WriteStartObject(); writer.WriteNumber("Value", value.SourceMasterVersion.Value); writer.WriteEndObject(); writer.WriteEndObject();
    }
    /// <summary>
    /// Whitespace-only strings are rejected as well as empty ones.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) { var v = root.GetProperty(name); if (v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString())) throw new JsonException($"{name} must be a non-empty string."); return v.GetString()!; }
    /// <summary>
    /// A fractional number such as 1.5 fails TryGetInt32, and an integer outside the enum's defined
    /// values also throws.
    /// </summary>
    private static ProjectColorSource ReadColorSource(JsonElement value) { if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var i) || !Enum.IsDefined(typeof(ProjectColorSource), i)) throw new JsonException("ColorSource is invalid."); return (ProjectColorSource)i; }
    /// <summary>
    /// The nested object must contain only "Value" holding a non-negative Int64.
    /// </summary>
    private static EntityVersion ReadEntityVersion(JsonElement value) { if (value.ValueKind != JsonValueKind.Object) throw new JsonException("SourceMasterVersion must be an object."); var p = value.EnumerateObject().ToArray(); if (p.Length != 1 || p[0].Name != "Value" || p[0].Value.ValueKind != JsonValueKind.Number || !p[0].Value.TryGetInt64(out var i) || i < 0) throw new JsonException("SourceMasterVersion is invalid."); return new(i); }
}

/// <summary>forced-colors 契約。背景役割は Canvas、前景 CanvasText、枠 ButtonBorder、Focus Highlight 固定。</summary>
public sealed record ForcedColorsContract(ForcedColorsBehavior Behavior, string BackgroundRole, string ForegroundRole, string BorderRole, string FocusRole, bool RequiresTextLabel, bool RequiresStructureIcon, bool PaletteIsInformationAuthority)
{
    /// <summary>
    /// These values pass the forced-colors check in Canonicalize.
    /// </summary>
    public static readonly ForcedColorsContract SafeDefault = new(ForcedColorsBehavior.SystemRolesOnly, "Canvas", "CanvasText", "ButtonBorder", "Highlight", true, true, false);
}
