/*
 * Checks that each reported source change is backed by exactly one active task of the same product
 * and owner, where the task lists the changed path and shares at least one requirement id with the
 * change. CheckAsync validates the input header, then passes every change not listed as excluded
 * to ValidateChange, and both add to one shared failure list. An empty list yields a success
 * result; otherwise a validation-failed result carries every collected failure. The work runs
 * synchronously and the returned task is already completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressBoard.Application.Consistency
{
    /// <summary>ソース変更の種別です。</summary>
    public enum SourceChangeKind { Add, Overwrite, Rename, Move, Append, Delete }

    /// <summary>Taskの状態です。</summary>
    public enum TaskWorkState { Draft, Claimed, Active, Submitted, Blocked, Closed, Canceled }

    /// <summary>ソース変更の証拠です。</summary>
    public sealed record SourceChangeEvidence(
        string AbsolutePath,
        SourceChangeKind ChangeKind,
        string? PreviousAbsolutePath,
        string? BeforeSha256,
        string AfterSha256,
        DateTimeOffset ChangedAtUtc,
        string Owner,
        IReadOnlySet<string> RequirementIds);

    /// <summary>Task権限の証拠です。</summary>
    public sealed record TaskAuthorityEvidence(
        string ProductId,
        string ProjectId,
        string TaskId,
        string Owner,
        TaskWorkState State,
        DateTimeOffset UpdatedAtUtc,
        IReadOnlySet<string> RequirementIds,
        IReadOnlySet<string> AllowedAbsolutePaths);

    /// <summary>緊急バイパスの受領です。</summary>
    public sealed record BreakGlassReceipt(
        string ReceiptId,
        string ApprovedByBoss,
        string Scope,
        string Reason,
        string BuildIdentity,
        DateTimeOffset ExpiresAtUtc,
        bool IsOneTime);

    /// <summary>タスク整合性検査の実装です。</summary>
    public sealed class NwsTaskConsistencyCheck : IBrilevioTaskConsistencyCheck
    {
        /// <summary>検査本体です。</summary>
        public Task<TaskConsistencyResult> CheckAsync(TaskConsistencyInput input, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(input);
            // Cancellation is looked at only once, before any checks run; a token cancelled later
            // has no effect on this call.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromResult<TaskConsistencyResult>(new TaskConsistencyCancelled(
                    input.OperationId,
                    input.EntityVersion,
                    [new TaskConsistencyFailure(TaskConsistencyFailureCode.Cancelled, null, null, "検査は取り消されました")]));
            }

            var failures = new List<TaskConsistencyFailure>();
            ValidateHeader(input, failures);
            // A null change list counts as empty, so a valid header with no changes ends in
            // success.
            foreach (var change in input.SourceChanges ?? [])
            {
                // An excluded change is skipped entirely, including its format checks; matching is
                // exact and uses the exclusion set's own comparer.
                if ((input.SignedGeneratedFileExclusions ?? new HashSet<string>()).Contains(change.AbsolutePath)) { continue; }
                ValidateChange(input, change, failures);
            }

            // The result carries the same operation id and entity version as the input whatever
            // the outcome.
            TaskConsistencyResult result = failures.Count == 0
                ? new TaskConsistencySucceeded(input.OperationId, input.EntityVersion)
                : new TaskConsistencyValidationFailed(input.OperationId, input.EntityVersion, failures);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Adds at most one InvalidInput failure, however many header fields are bad, and does not
        /// stop the per-change checks.
        /// </summary>
        private static void ValidateHeader(TaskConsistencyInput input, ICollection<TaskConsistencyFailure> failures)
        {
            if (string.IsNullOrWhiteSpace(input.ProductId) || string.IsNullOrWhiteSpace(input.BuildIdentity) || !IsSha256(input.BaselineManifestSha256) || !input.OperationId.IsValid || !input.EntityVersion.IsValid || input.AllowedClockSkew < TimeSpan.Zero)
            {
                failures.Add(new TaskConsistencyFailure(TaskConsistencyFailureCode.InvalidInput, null, null, "検査入力が不正です"));
            }
        }

        /// <summary>
        /// Format errors stop the check for that change before any task lookup, so one change adds
        /// at most one failure here.
        /// </summary>
        private static void ValidateChange(TaskConsistencyInput input, SourceChangeEvidence change, ICollection<TaskConsistencyFailure> failures)
        {
            var requirements = change.RequirementIds ?? new HashSet<string>();
            bool moveOrRename = change.ChangeKind is SourceChangeKind.Move or SourceChangeKind.Rename;
            // A before-hash is required for every kind except Add, and Move or Rename must also
            // name the previous path.
            if (string.IsNullOrWhiteSpace(change.AbsolutePath) || !Path.IsPathFullyQualified(change.AbsolutePath) || string.IsNullOrWhiteSpace(change.Owner) || !IsSha256(change.AfterSha256) || (change.ChangeKind != SourceChangeKind.Add && !IsSha256(change.BeforeSha256)) || requirements.Count == 0 || (moveOrRename && string.IsNullOrWhiteSpace(change.PreviousAbsolutePath)))
            {
                failures.Add(new TaskConsistencyFailure(TaskConsistencyFailureCode.InvalidInput, change.AbsolutePath, null, "変更証拠が不正です"));
                return;
            }

            // Product and owner are compared ordinally, so case matters; a task with null path or
            // requirement sets never matches.
            var owners = (input.TaskEvidence ?? [])
                .Where(x => string.Equals(x.ProductId, input.ProductId, StringComparison.Ordinal)
                    && string.Equals(x.Owner, change.Owner, StringComparison.Ordinal)
                    && x.State == TaskWorkState.Active
                    && x.AllowedAbsolutePaths is { } allowed
                    && allowed.Contains(change.AbsolutePath)
                    && x.RequirementIds is { } taskRequirements
                    && taskRequirements.Overlaps(requirements))
                .ToArray();
            if (owners.Length == 0) { failures.Add(new TaskConsistencyFailure(TaskConsistencyFailureCode.MissingTask, change.AbsolutePath, null, "対応する有効Taskがありません")); return; }
            // Ambiguity is a failure in its own right: two active tasks covering the same path and
            // requirement are rejected rather than one being picked.
            if (owners.Length > 1) { failures.Add(new TaskConsistencyFailure(TaskConsistencyFailureCode.MultipleOwners, change.AbsolutePath, null, "変更に複数のTask証拠があります")); return; }

            var owner = owners[0];
            // With a check time of 12:00 and a skew of 5 minutes, a task updated at 12:04 passes
            // and one updated at 12:06 is flagged.
            if (owner.UpdatedAtUtc > input.CheckedAtUtc + input.AllowedClockSkew)
            {
                failures.Add(new TaskConsistencyFailure(TaskConsistencyFailureCode.FutureTimestamp, change.AbsolutePath, owner.TaskId, "Task更新時刻が未来です"));
            }
        }

        /// <summary>
        /// Null or any length other than 64 fails; hex digits are accepted in either case.
        /// </summary>
        private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

        /// <summary>
        /// The class has no fields, so one instance can be shared across calls.
        /// </summary>
        public NwsTaskConsistencyCheck()
        {
        }
    }
}
