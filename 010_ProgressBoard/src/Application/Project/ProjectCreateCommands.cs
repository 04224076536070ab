/*
 * Defines immutable records that carry the inputs and identifying keys for creating a project's
 * basic info. The request bundles the caller's session, creation scope, operation id, project
 * name, planned dates and two selection receipts. Two key shapes share tenant, actor, command code
 * and operation id, and only the reservation key adds an intent fingerprint.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Project;

/// <summary>
/// The hand-written constructor and Deconstruct keep one parameter order, so positional
/// construction and deconstruction line up. Record equality compares all eight properties.
/// </summary>
public sealed record CreateProjectBasicInfoRequest
{
    public CreateProjectBasicInfoRequest(
        ActiveSession Session,
        ResourceKey CreationScope,
        OperationId OperationId,
        string ProjectName,
        DateOnly PlannedStartDate,
        DateOnly PlannedEndDate,
        ProjectMasterSelectionReceipt MasterReceipt,
        CustomerAuthoritySelectionReceipt CustomerReceipt)
    {
        // Values are assigned with no checks, so a null name or an end date before the start date
        // is stored as given.
        this.Session = Session;
        this.CreationScope = CreationScope;
        this.OperationId = OperationId;
        this.ProjectName = ProjectName;
        this.PlannedStartDate = PlannedStartDate;
        this.PlannedEndDate = PlannedEndDate;
        this.MasterReceipt = MasterReceipt;
        this.CustomerReceipt = CustomerReceipt;
    }

    public ActiveSession Session { get; init; }

    public ResourceKey CreationScope { get; init; }

    public OperationId OperationId { get; init; }

    public string ProjectName { get; init; }

    public DateOnly PlannedStartDate { get; init; }

    public DateOnly PlannedEndDate { get; init; }

    public ProjectMasterSelectionReceipt MasterReceipt { get; init; }

    public CustomerAuthoritySelectionReceipt CustomerReceipt { get; init; }

    /// <summary>
    /// The out order matches the constructor, so `var (session, scope, op, ...) = request` yields
    /// values in constructor order.
    /// </summary>
    public void Deconstruct(
        out ActiveSession Session,
        out ResourceKey CreationScope,
        out OperationId OperationId,
        out string ProjectName,
        out DateOnly PlannedStartDate,
        out DateOnly PlannedEndDate,
        out ProjectMasterSelectionReceipt MasterReceipt,
        out CustomerAuthoritySelectionReceipt CustomerReceipt)
    {
        Session = this.Session;
        CreationScope = this.CreationScope;
        OperationId = this.OperationId;
        ProjectName = this.ProjectName;
        PlannedStartDate = this.PlannedStartDate;
        PlannedEndDate = this.PlannedEndDate;
        MasterReceipt = this.MasterReceipt;
        CustomerReceipt = this.CustomerReceipt;
    }
}

/// <summary>
/// Value equality covers all five members, so keys differing only in IntentFingerprint are unequal.
/// </summary>
public sealed record ProjectBasicInfoReservationKey(
    TenantId TenantId,
    UserId ActorUserId,
    string CommandCode,
    OperationId OperationId,
    string IntentFingerprint);

public sealed record ProjectBasicInfoReservation(
    ProjectBasicInfoReservationOutcome Outcome,
    ResourceId ProjectId,
    ResourceId BasicInfoId,
    DateTimeOffset CreatedAtUtc,
    string IntentFingerprint,
    ProjectBasicInfoCreateStoreReceipt CompletionReceipt);

/// <summary>
/// Equal for the same tenant, actor, command code and operation id whatever the fingerprint.
/// </summary>
public sealed record ProjectBasicInfoCreateKey(
    TenantId TenantId,
    UserId ActorUserId,
    string CommandCode,
    OperationId OperationId);
