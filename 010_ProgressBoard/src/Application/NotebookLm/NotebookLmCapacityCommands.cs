/*
 * Defines two concrete capacity commands on the shared base contract. Each repeats the base
 * parameters unchanged, so they differ only by record type, and two instances of different types
 * never compare equal.
 */
using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

/// <summary>용량 사건 본문 명령의 최소 계약이다.</summary>
public abstract record NotebookLmCapacityCommand(
    TenantId TenantId, ResourceId ProjectId, Guid NotebookLinkId, Guid CaseId,
    UserId ActorUserId, EntityVersion ExpectedCaseVersion, OperationId OperationId);

/// <summary>
/// Asks to open the cleanup guide for the case; every value passes straight to the base record.
/// </summary>
public sealed record OpenNotebookLmCleanupGuideCommand(
    TenantId TenantId, ResourceId ProjectId, Guid NotebookLinkId, Guid CaseId,
    UserId ActorUserId, EntityVersion ExpectedCaseVersion, OperationId OperationId)
    : NotebookLmCapacityCommand(TenantId, ProjectId, NotebookLinkId, CaseId, ActorUserId,
        ExpectedCaseVersion, OperationId);

/// <summary>
/// Asks to open NotebookLM itself for cleanup, apart from the guide, and carries the same values as
/// the guide command.
/// </summary>
public sealed record OpenNotebookLmForCleanupCommand(
    TenantId TenantId, ResourceId ProjectId, Guid NotebookLinkId, Guid CaseId,
    UserId ActorUserId, EntityVersion ExpectedCaseVersion, OperationId OperationId)
    : NotebookLmCapacityCommand(TenantId, ProjectId, NotebookLinkId, CaseId, ActorUserId,
        ExpectedCaseVersion, OperationId);
