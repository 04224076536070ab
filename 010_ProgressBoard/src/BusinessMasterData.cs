using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>
/// 工程管理Excelから独立した会社単位マスタ。管理画面と承認申請の選択肢で共用する。
/// </summary>
public enum BusinessMasterKind : byte
{
    Category,
    Phase,
    Calendar,
    ParticipatingMember,
    MeetingRecipient,
    BusinessCode
}

public sealed class BusinessMasterItem
{
    /// <summary>
    /// Each new item gets a random Id. A deserialized item keeps its stored Id when one is present.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The kind is stored by name, so reordering enum members does not change saved values.
    /// Renaming one does.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BusinessMasterKind Kind { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public Guid? ParentId { get; set; }
    /// <summary>
    /// A null SpecialKind is left out of the JSON entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SpecialKind { get; set; }
    public int SortOrder { get; set; }
}
