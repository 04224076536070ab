/*
 * Turns raw board and settings JSON bytes into a Ready, Rejected or Cancelled result instead of
 * throwing. Create copies the inputs, requires a complete token inventory over both, and finds
 * exactly one project in the board's project array by ID. It then keeps that project's serialized
 * JSON with the inventory, the single registry version, a JSON pointer to the project and a
 * fingerprint hashed from the tenant and project IDs. LegacyProjectSnapshotFactory reads a Ready
 * result, and each MaterializeDetachedProject call returns a newly deserialized ProjectData.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Migration;

public abstract class LegacyProjectSourceEnvelopeResult;
public sealed class LegacyProjectSourceEnvelopeRejected : LegacyProjectSourceEnvelopeResult
{
    public LegacyProjectSourceEnvelopeRejected(string code, string safeMessage) { Code = code; SafeMessage = safeMessage; }
    public string Code { get; }
    public string SafeMessage { get; }
}
public sealed class LegacyProjectSourceEnvelopeCancelled : LegacyProjectSourceEnvelopeResult
{
    public LegacyProjectSourceEnvelopeCancelled(string code, string safeMessage) { Code = code; SafeMessage = safeMessage; }
    public string Code { get; }
    public string SafeMessage { get; }
}
public sealed class LegacyProjectSourceEnvelopeReady : LegacyProjectSourceEnvelopeResult
{
    private readonly byte[] _projectJson;
    /// <summary>
    /// Copies projectJson so later changes to the caller's array do not reach the stored bytes.
    /// </summary>
    internal LegacyProjectSourceEnvelopeReady(TenantId tenantId, ResourceId projectId, string fingerprint, LegacySourceTokenInventoryReady inventory, string registry, string projectPointer, byte[] projectJson)
    {
        TenantId = tenantId; ProjectId = projectId; SourceProjectFingerprint = fingerprint; Inventory = inventory; RegistryVersion = registry; ProjectPointer = projectPointer; InventoryManifestHash = inventory.ManifestHash; _projectJson = projectJson.ToArray();
    }
    public TenantId TenantId { get; } public ResourceId ProjectId { get; } public string SourceProjectFingerprint { get; } public LegacySourceTokenInventoryReady Inventory { get; } public string InventoryManifestHash { get; } public string RegistryVersion { get; } public string ProjectPointer { get; }
    /// <summary>
    /// Each call returns a new object, so callers can modify it without affecting the envelope or
    /// each other.
    /// </summary>
    public ProjectData MaterializeDetachedProject() => JsonSerializer.Deserialize<ProjectData>(_projectJson) ?? throw new InvalidOperationException("ProjectDataを復元できません。");
}
public sealed class LegacyProjectSourceEnvelope
{
    public LegacyProjectSourceEnvelopeResult Create(byte[] boardJson, byte[] settingsJson, TenantId tenantId, ResourceId projectId, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here and after the inventory is built, not during parsing.
        if (cancellationToken.IsCancellationRequested) return new LegacyProjectSourceEnvelopeCancelled("MIGRATION_ENVELOPE_CANCELLED", "移行元の取得を取り消しました。");
        if (boardJson is null || settingsJson is null || tenantId.IsNone || projectId.IsNone) return Reject("MIGRATION_ENVELOPE_INPUT_INVALID");
        // Defensive copies: the inventory and the parse below both work on these, not on the
        // caller's arrays.
        var board = boardJson.ToArray(); var settings = settingsJson.ToArray();
        // A non-Ready inventory result and an incomplete inventory get the same rejection code.
        if (new LegacySourceTokenInventory().Create(board, settings) is not LegacySourceTokenInventoryReady inventory || !inventory.IsCompleteInventory) return Reject("MIGRATION_ENVELOPE_INVENTORY_INVALID");
        if (cancellationToken.IsCancellationRequested) return new LegacyProjectSourceEnvelopeCancelled("MIGRATION_ENVELOPE_CANCELLED", "移行元の取得を取り消しました。");
        try
        {
            using var doc = JsonDocument.Parse(board);
            if (!doc.RootElement.TryGetProperty("プロジェクト", out var projects) || projects.ValueKind != JsonValueKind.Array) return Reject("MIGRATION_ENVELOPE_PROJECTS_INVALID");
            // The array index is kept because it becomes part of ProjectPointer.
            var matches = projects.EnumerateArray().Select((value,index)=>(value,index)).Where(x=>Matches(x.value,projectId)).ToArray();
            if (matches.Length != 1) return Reject(matches.Length == 0 ? "MIGRATION_ENVELOPE_PROJECT_MISSING" : "MIGRATION_ENVELOPE_PROJECT_DUPLICATE");
            var projectJson = JsonSerializer.SerializeToUtf8Bytes(matches[0].value);
            // A project that serializes but deserializes to null is routed through the catch below
            // as PROJECT_INVALID.
            if (JsonSerializer.Deserialize<ProjectData>(projectJson) is null) throw new JsonException();
            // All inventory entries, from board and settings alike, must share one registry
            // version.
            var registries = inventory.Entries.Select(x=>x.RegistryVersion).Distinct(StringComparer.Ordinal).ToArray();
            if (registries.Length != 1) return Reject("MIGRATION_ENVELOPE_REGISTRY_INVALID");
            // The fingerprint depends only on the schema tag and the tenant and project ID
            // strings, so re-reading changed board content yields the same fingerprint.
            var scope = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "brilevio/legacy-source-identity/v1",
                tenantId = tenantId.ToString(),
                sourceProjectIdentity = projectId.ToString()
            });
            return new LegacyProjectSourceEnvelopeReady(tenantId, projectId, Convert.ToHexString(SHA256.HashData(scope)), inventory, registries[0], $"/プロジェクト/{matches[0].index}", projectJson);
        }
        catch (JsonException) { return Reject("MIGRATION_ENVELOPE_PROJECT_INVALID"); }
    }
    /// <summary>
    /// IDs are compared as parsed Guids, so any format Guid.TryParse accepts matches; a non-object
    /// entry or a non-string ID never matches.
    /// </summary>
    private static bool Matches(JsonElement value, ResourceId projectId) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty("プロジェクトID", out var id) && id.ValueKind == JsonValueKind.String && Guid.TryParse(id.GetString(), out var parsed) && parsed == projectId.Value;
    /// <summary>
    /// Every rejection shares one message; only the code tells the causes apart.
    /// </summary>
    private static LegacyProjectSourceEnvelopeRejected Reject(string code) => new(code, "移行元Projectを一意に固定できません。");
}
