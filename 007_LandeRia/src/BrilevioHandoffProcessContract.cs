/*
 * Defines plain data shapes for a handoff between processes. One holds a request ID with the
 * parent process ID. The other is a session record serialized through data-contract member names.
 */
using System.Runtime.Serialization;

namespace LandeRia;

/// <summary>
/// RequestId starts as an empty string, not null, and ParentPid is zero until set.
/// </summary>
public sealed class BrilevioHandoffArgs
{
    public string RequestId { get; set; } = "";
    public int ParentPid { get; set; }
}

/// <summary>
/// Explicit member names keep the serialized names fixed even if properties are renamed. Dates such
/// as ExpiresAtUtc and ContractEndDate travel as strings, and absent members keep their default
/// values.
/// </summary>
[DataContract]
public sealed class BrilevioCentralSessionDto
{
    [DataMember(Name = "SessionHandle")] public string? SessionHandle { get; set; }
    [DataMember(Name = "TenantId")] public string? TenantId { get; set; }
    [DataMember(Name = "UserId")] public string? UserId { get; set; }
    [DataMember(Name = "DeviceId")] public string? DeviceId { get; set; }
    [DataMember(Name = "SessionGeneration")] public long SessionGeneration { get; set; }
    [DataMember(Name = "DeviceGeneration")] public long DeviceGeneration { get; set; }
    [DataMember(Name = "ExpiresAtUtc")] public string? ExpiresAtUtc { get; set; }
    [DataMember(Name = "Revoked")] public bool Revoked { get; set; }
    [DataMember(Name = "OrganizationCode")] public string? OrganizationCode { get; set; }
    [DataMember(Name = "CompanyName")] public string? CompanyName { get; set; }
    [DataMember(Name = "AuthorizedAppCodes")] public string[]? AuthorizedAppCodes { get; set; }
    [DataMember(Name = "DataFolder")] public string? DataFolder { get; set; }
    [DataMember(Name = "ContractNotice")] public string? ContractNotice { get; set; }
    [DataMember(Name = "ContractKind")] public string? ContractKind { get; set; }
    [DataMember(Name = "ContractEndDate")] public string? ContractEndDate { get; set; }
    /// <summary>
    /// Nullable, so a missing count stays distinct from zero days left.
    /// </summary>
    [DataMember(Name = "ContractDaysLeft")] public int? ContractDaysLeft { get; set; }
    [DataMember(Name = "ProjectManagementSetupSha256")] public string? ProjectManagementSetupSha256 { get; set; }
}
