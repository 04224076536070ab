/*
 * Plans a seeding run by matching each seed record to existing identities by reserved seed code.
 * Each record is sorted into missing, disabled or conflicting, and the preview says whether
 * applying is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Master;

public sealed record PmMasterSeedPreview(IReadOnlyList<PmMasterSeedRecordV2> Missing, IReadOnlyList<ExistingPmMasterSeedIdentity> Disabled, IReadOnlyList<PmMasterSeedValidationIssue> Conflicts, bool CanApply);
public sealed record EnsurePmMasterSeedRequest(Guid TenantId, string SeedSetVersion, string ExpectedContentHash, EntityVersion ExpectedSeedAuthorityVersion, OperationId OperationId);
public sealed record EnsurePmMasterSeedResult(bool IsSuccess, PmMasterSeedFailureCode FailureCode, int AddedCount, EntityVersion? ResultVersion);
public static class PmMasterSeedPlanner
{
    public static PmMasterSeedPreview Preview(PmMasterSeedSetV2 seedSet, IEnumerable<ExistingPmMasterSeedIdentity> existing)
    {
        // The lookup uses case-sensitive ordinal keys, and ToDictionary throws if two existing
        // identities share a reserved seed code.
        var existingByCode = existing.ToDictionary(x => x.ReservedSeedCode, StringComparer.Ordinal);
        var missing = new List<PmMasterSeedRecordV2>();
        var disabled = new List<ExistingPmMasterSeedIdentity>();
        var conflicts = new List<PmMasterSeedValidationIssue>();
        foreach (var record in seedSet.Records)
        {
            if (!existingByCode.TryGetValue(record.ReservedSeedCode, out var current))
            {
                missing.Add(record);
            }
            else if (current.StableMasterId != record.StableMasterId)
            {
                // A known code with a different stable ID is a conflict and is never treated as
                // missing.
                conflicts.Add(new PmMasterSeedValidationIssue("ReservedIdentityConflict", $"ReservedSeedCode {record.ReservedSeedCode} のstable IDが一致しません。"));
            }
            else if (!current.IsActive)
            {
                // Active records with a matching ID reach no branch and appear in no list.
                disabled.Add(current);
            }
        }
        // Example: three records with two active matches and one absent gives CanApply true.
        // Disabled records alone leave it false.
        return new PmMasterSeedPreview(missing, disabled, conflicts, conflicts.Count == 0 && missing.Count > 0);
    }
}
