/*
 * Holds a tenant's versioned restore policy, retention rules and the receipt's expiry as one
 * immutable value.
 */
namespace ProgressBoard.Application.File;

using System;
using ProgressBoard.Core.Identity;

public sealed record TrashRestorePolicyReceipt(TenantId TenantId, long PolicyVersion, string Fingerprint, TimeSpan RetentionPeriod, bool RestoreAfterRetentionAllowed, bool LegalHold, DateTimeOffset ExpiresAtUtc);
