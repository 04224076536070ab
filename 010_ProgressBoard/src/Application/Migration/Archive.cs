/*
 * Defines the inputs and outputs of a legacy-migration protection conformance check: a context
 * record identifying tenant, project, schema version, data version and operation, an evidence
 * class holding observed outcomes, and four result records. The evidence covers denial flags, AAD
 * values, nonce ids, key versions, recovery checks and leak indicators. It copies its collections
 * when built and again on each read, so callers cannot alter the recorded values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationProtectionProbeContext(
    Core.Identity.TenantId TenantId,
    Core.Identity.ResourceId ProjectId,
    string SchemaVersion,
    string DataVersion,
    Domain.Common.OperationId OperationId);

public sealed class LegacyMigrationProtectionEvidence
{
    private readonly IReadOnlyDictionary<LegacyMigrationProtectedSurface, int> markerCounts;
    private readonly string[] nonces;
    public LegacyMigrationProtectionEvidence(
        IReadOnlyDictionary<LegacyMigrationProtectedSurface, int> plaintextMarkerCounts, bool wrongKeyDenied, bool missingKeyDenied,
        bool tagTamperDenied, bool hmacTamperDenied, string aadTenant, string aadProject, string aadSchema, string aadVersion,
        IEnumerable<string> nonceIds, bool nonceReuseDenied, string originalKeyVersion, string rotatedKeyVersion, bool rekeyPassed,
        bool restartPassed, bool crashRecoveryPassed, bool backupRestorePassed, bool secretObserved, bool keyMaterialObserved,
        int sensitiveLogMatchCount, bool plaintextFallbackUsed)
    {
        // Copying detaches the stored counts from the caller's dictionary, so later edits to that
        // dictionary do not change the evidence; a null argument throws ArgumentNullException
        // here.
        markerCounts = new Dictionary<LegacyMigrationProtectedSurface, int>(plaintextMarkerCounts);
        // ToArray enumerates nonceIds exactly once, fixing a lazy sequence's values at
        // construction, and keeps duplicates in order, e.g. ["a","b","a"] stays three entries.
        nonces = nonceIds.ToArray();
        WrongKeyDenied = wrongKeyDenied; MissingKeyDenied = missingKeyDenied; TagTamperDenied = tagTamperDenied; HmacTamperDenied = hmacTamperDenied;
        AadTenant = aadTenant; AadProject = aadProject; AadSchema = aadSchema; AadVersion = aadVersion; NonceReuseDenied = nonceReuseDenied;
        OriginalKeyVersion = originalKeyVersion; RotatedKeyVersion = rotatedKeyVersion; RekeyPassed = rekeyPassed; RestartPassed = restartPassed;
        CrashRecoveryPassed = crashRecoveryPassed; BackupRestorePassed = backupRestorePassed; SecretObserved = secretObserved;
        KeyMaterialObserved = keyMaterialObserved; SensitiveLogMatchCount = sensitiveLogMatchCount; PlaintextFallbackUsed = plaintextFallbackUsed;
    }
    /// <summary>
    /// Each read builds a new dictionary, so a caller that casts the result back and mutates it
    /// changes only its own copy.
    /// </summary>
    public IReadOnlyDictionary<LegacyMigrationProtectedSurface, int> PlaintextMarkerCounts => new Dictionary<LegacyMigrationProtectedSurface, int>(markerCounts);
    /// <summary>
    /// The array is cloned before wrapping, because AsReadOnly alone would still expose the live
    /// stored array to changes through it.
    /// </summary>
    public IReadOnlyList<string> NonceIds => Array.AsReadOnly((string[])nonces.Clone());
    public bool WrongKeyDenied { get; } public bool MissingKeyDenied { get; } public bool TagTamperDenied { get; } public bool HmacTamperDenied { get; }
    public string AadTenant { get; } public string AadProject { get; } public string AadSchema { get; } public string AadVersion { get; }
    public bool NonceReuseDenied { get; } public string OriginalKeyVersion { get; } public string RotatedKeyVersion { get; }
    public bool RekeyPassed { get; } public bool RestartPassed { get; } public bool CrashRecoveryPassed { get; } public bool BackupRestorePassed { get; }
    public bool SecretObserved { get; } public bool KeyMaterialObserved { get; } public int SensitiveLogMatchCount { get; } public bool PlaintextFallbackUsed { get; }
}

/// <summary>
/// Consumers distinguish outcomes by subtype: only Ready carries a receipt, while Failed, Cancelled
/// and Unavailable each carry a code and a safe message.
/// </summary>
public abstract record LegacyMigrationProtectionConformanceResult;
public sealed record LegacyMigrationProtectionConformanceReady(LegacyMigrationProtectionConformanceReceipt Receipt) : LegacyMigrationProtectionConformanceResult;
public sealed record LegacyMigrationProtectionConformanceFailed(string Code, string SafeMessage) : LegacyMigrationProtectionConformanceResult;
public sealed record LegacyMigrationProtectionConformanceCancelled(string Code, string SafeMessage) : LegacyMigrationProtectionConformanceResult;
public sealed record LegacyMigrationProtectionConformanceUnavailable(string Code, string SafeMessage) : LegacyMigrationProtectionConformanceResult;
