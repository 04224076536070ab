/*
 * Immutable records describing the outcome of creating a project with its basic info: a store
 * receipt, and a result type with one success case and four failure cases.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Project;

public sealed record ProjectBasicInfoCreateStoreReceipt(
    ProjectBasicInfoCreateStoreOutcome Outcome,
    ResourceId ProjectId,
    ResourceId BasicInfoId,
    string AggregateFingerprint,
    EntityVersion ProjectVersion,
    EntityVersion BasicInfoVersion);

/// <summary>
/// Has no members, so callers tell outcomes apart by matching on the subtype.
/// </summary>
public abstract record CreateProjectBasicInfoResult;

/// <summary>
/// The parameter order differs from the receipt's, with the fingerprint last, so copying fields
/// across must go by name.
/// </summary>
public sealed record CreateProjectBasicInfoReady(
    ResourceId ProjectId,
    ResourceId BasicInfoId,
    EntityVersion ProjectVersion,
    EntityVersion BasicInfoVersion,
    string AggregateFingerprint) : CreateProjectBasicInfoResult;

public sealed record CreateProjectBasicInfoDenied(
    string Code,
    string SafeMessage) : CreateProjectBasicInfoResult;

public sealed record CreateProjectBasicInfoInvalid(
    string Code,
    string SafeMessage) : CreateProjectBasicInfoResult;

public sealed record CreateProjectBasicInfoConflict(
    string Code,
    string SafeMessage) : CreateProjectBasicInfoResult;

public sealed record CreateProjectBasicInfoUnavailable(
    string Code,
    string SafeMessage) : CreateProjectBasicInfoResult;
