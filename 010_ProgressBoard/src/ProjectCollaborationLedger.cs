/*
 * Keeps a board's project collaboration records, such as daily reports, issues and evaluations, as
 * one serialized extension on the board and applies checked changes to them. Callers load the
 * ledger with Read, pass it to TryCreate or TryResolveIssue, which change its list in place, and
 * persist it with Write; nothing is saved until Write runs. Each change first passes a tenant and
 * role check that yields a decision code, then input rules. TryCreate uses the operation id so a
 * repeated request returns the record it first made. ReadProject filters by project and tenant
 * into a new sorted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ProgressBoard
{
    /// <summary>Holds every collaboration record of the board, stored as one extension.</summary>
    public sealed class ProjectCollaborationLedger { public List<ProjectCollaborationRecord> Records { get; set; } = new(); }

    /// <summary>
    /// One stored entry; RecordId stays the same across versions, Version starts at 1 and rises by
    /// one on resolve, and OperationId holds the id of the operation that last wrote it.
    /// </summary>
    public sealed class ProjectCollaborationRecord
    {
        public Guid RecordId { get; init; }
        public string TenantId { get; init; } = "";
        public ProjectCollaborationKind Kind { get; init; }
        public Guid ProjectId { get; init; }
        public Guid TaskId { get; init; }
        public int AuthorUserId { get; init; }
        public string Title { get; init; } = "";
        public string Body { get; init; } = "";
        public string DueOn { get; init; } = "";
        public ProjectCollaborationStatus Status { get; init; }
        public Guid OperationId { get; init; }
        public int Version { get; init; }
    }

    public sealed record ProjectCollaborationCommand(
        ProjectCollaborationKind Kind, string TenantId, Guid ProjectId, Guid TaskId,
        int AuthorUserId, string Title, string Body, string DueOn,
        ProjectCollaborationStatus Status, Guid OperationId, int ExpectedVersion);

    /// <summary>
    /// Caller's tenant and roles; holding any one of the three flags counts as taking part in the
    /// project.
    /// </summary>
    public sealed record ProjectCollaborationAccess(
        string TenantId, int UserId, bool IsProjectMember, bool IsProjectManager, bool IsAdministrator);
    /// <summary>
    /// Allowed is true only for the Allowed code; every other code says why the request was
    /// refused.
    /// </summary>
    public sealed record ProjectCollaborationDecision(ProjectCollaborationCode Code)
    { public bool Allowed => Code == ProjectCollaborationCode.Allowed; }

    public static class ProjectCollaborationLedgerService
    {
        public const string ExtensionKey = "NWS_プロジェクト業務記録_v1";

        public static ProjectCollaborationLedger Read(BoardData board)
            => BoardExtensionState.ReadExtension<ProjectCollaborationLedger>(board, ExtensionKey);

        public static void Write(BoardData board, ProjectCollaborationLedger state)
            => BoardExtensionState.WriteExtension(board, ExtensionKey, state);

        /// <summary>
        /// Returns true with the stored record, or false with the refusal in decision and a blank
        /// placeholder in record.
        /// </summary>
        public static bool TryCreate(
            ProjectCollaborationLedger state, ProjectCollaborationCommand command,
            ProjectCollaborationAccess access,
            out ProjectCollaborationRecord record, out ProjectCollaborationDecision decision)
        {
            ArgumentNullException.ThrowIfNull(state); ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(access);
            record = new ProjectCollaborationRecord();
            // Authorization runs before the input checks, so a caller from the wrong tenant gets
            // TenantDenied even when the input is also invalid.
            decision = Authorize(command, access);
            if (!decision.Allowed) return false;
            // Null text counts as empty and surrounding spaces are dropped, so a title of "  Fix
            // " is stored and length-checked as "Fix".
            var title = (command.Title ?? "").Trim();
            var body = (command.Body ?? "").Trim();
            var due = (command.DueOn ?? "").Trim();
            // The author must be the caller, the body 1 to 4000 characters and the title at most
            // 200; daily reports and issues need a title, daily reports need a task, and a due
            // date must be empty or yyyy-MM-dd.
            if (command.OperationId == Guid.Empty || command.ProjectId == Guid.Empty ||
                command.AuthorUserId <= 0 || command.AuthorUserId != access.UserId ||
                body.Length is 0 or > 4000 ||
                title.Length > 200 || (command.Kind is ProjectCollaborationKind.DailyReport or
                ProjectCollaborationKind.Issue && title.Length == 0) ||
                (command.Kind == ProjectCollaborationKind.DailyReport && command.TaskId == Guid.Empty) ||
                !ValidDateOrEmpty(due))
            { decision = new(ProjectCollaborationCode.Invalid); return false; }
            // A retry with a known operation id returns the stored record and adds nothing, even
            // if other fields differ; SingleOrDefault throws if two records share the id.
            var existing = state.Records.SingleOrDefault(x => x.OperationId == command.OperationId);
            if (existing is not null) { record = existing; return true; }
            record = new ProjectCollaborationRecord
            {
                RecordId = Guid.NewGuid(), Kind = command.Kind, TenantId = command.TenantId.Trim(),
                ProjectId = command.ProjectId, TaskId = command.TaskId,
                AuthorUserId = command.AuthorUserId, Title = title, Body = body, DueOn = due,
                Status = command.Status, OperationId = command.OperationId, Version = 1
            };
            state.Records.Add(record); return true;
        }

        public static bool TryResolveIssue(
            ProjectCollaborationLedger state, Guid recordId, ProjectCollaborationAccess access,
            Guid operationId, int expectedVersion,
            out ProjectCollaborationRecord record, out ProjectCollaborationDecision decision)
        {
            ArgumentNullException.ThrowIfNull(state);
            record = new ProjectCollaborationRecord();
            // Only Issue records qualify; an unknown id or another kind gives Invalid.
            var current = state.Records.SingleOrDefault(x => x.RecordId == recordId && x.Kind == ProjectCollaborationKind.Issue);
            if (current is null) { decision = new(ProjectCollaborationCode.Invalid); return false; }
            // Resolving needs a project manager or administrator in the record's tenant;
            // membership alone is not enough.
            decision = Authorize(current, access);
            if (!decision.Allowed || operationId == Guid.Empty || expectedVersion != current.Version)
            {
                // A denial from Authorize is kept; only an allowed caller with an empty operation
                // id or stale version gets Conflict, e.g. expecting version 1 when the record is
                // at 2.
                if (decision.Allowed) decision = new(ProjectCollaborationCode.Conflict); return false;
            }
            // An issue that is already resolved comes back unchanged, with no new version.
            if (current.Status == ProjectCollaborationStatus.Resolved) { record = current; return true; }
            // Properties are init-only, so resolving builds a copy: a record at version 3 becomes
            // version 4 with Resolved status and the new operation id.
            record = new ProjectCollaborationRecord
            {
                RecordId = current.RecordId, Kind = current.Kind, TenantId = current.TenantId,
                ProjectId = current.ProjectId, TaskId = current.TaskId,
                AuthorUserId = current.AuthorUserId, Title = current.Title, Body = current.Body,
                DueOn = current.DueOn, Status = ProjectCollaborationStatus.Resolved,
                OperationId = operationId, Version = current.Version + 1
            };
            // The new version is appended at the end, so list order changes; ReadProject sorts, so
            // its output does not depend on it.
            state.Records.Remove(current); state.Records.Add(record); return true;
        }

        /// <summary>
        /// Empty when the project id is empty or the caller holds none of the three roles.
        /// </summary>
        public static IReadOnlyList<ProjectCollaborationRecord> ReadProject(
            ProjectCollaborationLedger state, Guid projectId, ProjectCollaborationAccess access)
        {
            ArgumentNullException.ThrowIfNull(state); ArgumentNullException.ThrowIfNull(access);
            if (projectId == Guid.Empty || (!access.IsProjectMember && !access.IsProjectManager && !access.IsAdministrator))
                return Array.Empty<ProjectCollaborationRecord>();
            // Sorted by Kind's underlying value, then title, then RecordId so equal titles keep a
            // fixed order.
            return state.Records.Where(x => x.ProjectId == projectId && x.TenantId == access.TenantId)
                .OrderBy(x => x.Kind).ThenBy(x => x.Title).ThenBy(x => x.RecordId).ToList();
        }

        /// <summary>
        /// Checks tenant, then any project role, then manager or administrator for Evaluation,
        /// returning the first failure.
        /// </summary>
        static ProjectCollaborationDecision Authorize(
            ProjectCollaborationCommand command, ProjectCollaborationAccess access)
        {
            // Both tenants are trimmed and compared ordinally, so a difference in letter case
            // denies; a blank command tenant is always denied.
            if (string.IsNullOrWhiteSpace(command.TenantId) ||
                !string.Equals(command.TenantId.Trim(), access.TenantId?.Trim(), StringComparison.Ordinal))
                return new(ProjectCollaborationCode.TenantDenied);
            if (!access.IsProjectMember && !access.IsProjectManager && !access.IsAdministrator)
                return new(ProjectCollaborationCode.MembershipDenied);
            if (command.Kind == ProjectCollaborationKind.Evaluation &&
                !access.IsProjectManager && !access.IsAdministrator)
                return new(ProjectCollaborationCode.ManagerDenied);
            return new(ProjectCollaborationCode.Allowed);
        }

        static ProjectCollaborationDecision Authorize(
            ProjectCollaborationRecord record, ProjectCollaborationAccess access)
        {
            if (!string.Equals(record.TenantId, access.TenantId?.Trim(), StringComparison.Ordinal))
                return new(ProjectCollaborationCode.TenantDenied);
            if (!access.IsProjectManager && !access.IsAdministrator)
                return new(ProjectCollaborationCode.ManagerDenied);
            return new(ProjectCollaborationCode.Allowed);
        }

        /// <summary>
        /// Empty means no due date; otherwise only the exact yyyy-MM-dd form naming a real calendar
        /// day passes.
        /// </summary>
        static bool ValidDateOrEmpty(string value) => value.Length == 0 ||
            DateOnly.TryParseExact(value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _);
    }
}
