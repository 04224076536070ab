/*
 * Defines one master item of a given kind, with the kind serialized as a string, SpecialKind
 * omitted when null, and ParentId pointing at another item's Id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

public sealed class BusinessMasterItem
{
    /// <summary>
    /// Random per new instance; a value read from JSON replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BusinessMasterKind Kind { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public Guid? ParentId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SpecialKind { get; set; }
    public int SortOrder { get; set; }
}
