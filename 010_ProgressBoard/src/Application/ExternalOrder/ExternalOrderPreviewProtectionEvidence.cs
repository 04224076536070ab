/*
 * Defines the inputs and outputs of the protection conformance check. The probe context names the
 * tenant, project, scope, operation and expected versions. The evidence class holds a candidate's
 * probe outcomes and copies its marker map and nonce list on construction and again on every read,
 * so callers cannot change the stored values. The abstract result has four sealed cases: Ready
 * with a receipt, or Blocked, Unavailable and Cancelled, each with a code and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Nothing is checked here; the conformance check's context rules reject blank or padded versions
/// and a scope whose tenant or project differs from the ids.
/// </summary>
public sealed record ExternalOrderPreviewProtectionProbeContext(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceKey Scope,
    OperationId OperationId,
    string SchemaVersion,
    string ProtectionVersion,
    string KeyVersion,
    string PolicyVersion);

/// <summary>
/// The constructor accepts any values; all pass or fail rules are applied later by the conformance
/// check.
/// </summary>
public sealed class ExternalOrderPreviewProtectionEvidence
{
    private readonly IReadOnlyDictionary<ExternalOrderPreviewProtectedSurface, int> markers;
    private readonly string[] nonces;

    public ExternalOrderPreviewProtectionEvidence(
        IReadOnlyDictionary<ExternalOrderPreviewProtectedSurface, int> markerCounts,
        bool wrongKeyDenied,
        bool missingKeyDenied,
        bool tagTamperDenied,
        bool ciphertextTamperDenied,
        string aadTenant,
        string aadProject,
        string aadResource,
        string aadSchema,
        string aadProtectionVersion,
        string aadPolicyVersion,
        string aadOperationId,
        string aadKeyVersion,
        IEnumerable<string> nonceIds,
        bool nonceReuseDenied,
        string originalKeyVersion,
        string rotatedKeyVersion,
        bool rotationPassed,
        bool restartPassed,
        bool crashRecoveryPassed,
        bool backupRestorePassed,
        bool orphanRetained,
        bool orphanExpiryPassed,
        bool secretObserved,
        bool keyMaterialObserved,
        int sensitiveLogMatchCount,
        bool plaintextFallbackUsed)
    {
        // Copying both inputs detaches the evidence from the caller's dictionary and sequence, so
        // later changes to those are not seen. A null map or sequence throws here.
        markers = new Dictionary<ExternalOrderPreviewProtectedSurface, int>(markerCounts);
        nonces = nonceIds.ToArray();
        WrongKeyDenied = wrongKeyDenied;
        MissingKeyDenied = missingKeyDenied;
        TagTamperDenied = tagTamperDenied;
        CiphertextTamperDenied = ciphertextTamperDenied;
        AadTenant = aadTenant;
        AadProject = aadProject;
        AadResource = aadResource;
        AadSchema = aadSchema;
        AadProtectionVersion = aadProtectionVersion;
        AadPolicyVersion = aadPolicyVersion;
        AadOperationId = aadOperationId;
        AadKeyVersion = aadKeyVersion;
        NonceReuseDenied = nonceReuseDenied;
        OriginalKeyVersion = originalKeyVersion;
        RotatedKeyVersion = rotatedKeyVersion;
        RotationPassed = rotationPassed;
        RestartPassed = restartPassed;
        CrashRecoveryPassed = crashRecoveryPassed;
        BackupRestorePassed = backupRestorePassed;
        OrphanRetained = orphanRetained;
        OrphanExpiryPassed = orphanExpiryPassed;
        SecretObserved = secretObserved;
        KeyMaterialObserved = keyMaterialObserved;
        SensitiveLogMatchCount = sensitiveLogMatchCount;
        PlaintextFallbackUsed = plaintextFallbackUsed;
    }

    /// <summary>
    /// Each read returns a fresh copy, so changing the returned dictionary never alters the stored
    /// markers.
    /// </summary>
    public IReadOnlyDictionary<ExternalOrderPreviewProtectedSurface, int> MarkerCounts =>
        new Dictionary<ExternalOrderPreviewProtectedSurface, int>(markers);

    /// <summary>
    /// Each read copies the array and wraps it read-only, so repeated reads allocate each time.
    /// </summary>
    public IReadOnlyList<string> NonceIds => Array.AsReadOnly(nonces.ToArray());

    public bool WrongKeyDenied { get; }

    public bool MissingKeyDenied { get; }

    public bool TagTamperDenied { get; }

    public bool CiphertextTamperDenied { get; }

    /// <summary>
    /// The AAD strings must equal the context's tenant, project, resource, schema, versions and
    /// operation id.
    /// </summary>
    public string AadTenant { get; }

    public string AadProject { get; }

    public string AadResource { get; }

    public string AadSchema { get; }

    public string AadProtectionVersion { get; }

    public string AadPolicyVersion { get; }

    public string AadOperationId { get; }

    public string AadKeyVersion { get; }

    public bool NonceReuseDenied { get; }

    /// <summary>
    /// The original version must equal the context key version, and the rotated version must differ
    /// from it.
    /// </summary>
    public string OriginalKeyVersion { get; }

    public string RotatedKeyVersion { get; }

    public bool RotationPassed { get; }

    public bool RestartPassed { get; }

    public bool CrashRecoveryPassed { get; }

    public bool BackupRestorePassed { get; }

    public bool OrphanRetained { get; }

    public bool OrphanExpiryPassed { get; }

    public bool SecretObserved { get; }

    public bool KeyMaterialObserved { get; }

    /// <summary>
    /// Any value other than zero blocks the check.
    /// </summary>
    public int SensitiveLogMatchCount { get; }

    public bool PlaintextFallbackUsed { get; }
}

/// <summary>
/// The result is abstract, so callers switch over the four sealed cases below.
/// </summary>
public abstract record ExternalOrderPreviewProtectionConformanceResult;

public sealed record ExternalOrderPreviewProtectionConformanceReady(
    ExternalOrderPreviewProtectionConformanceReceipt Receipt)
    : ExternalOrderPreviewProtectionConformanceResult;

/// <summary>
/// The code names the stage that failed, for example EXT_PREVIEW_PROTECTION_EVIDENCE_BLOCKED.
/// </summary>
public sealed record ExternalOrderPreviewProtectionConformanceBlocked(
    string Code,
    string SafeMessage)
    : ExternalOrderPreviewProtectionConformanceResult;

/// <summary>
/// Unavailable carries one fixed code for any unexpected exception.
/// </summary>
public sealed record ExternalOrderPreviewProtectionConformanceUnavailable(
    string Code,
    string SafeMessage)
    : ExternalOrderPreviewProtectionConformanceResult;

/// <summary>
/// Cancelled is returned both before evidence is collected and after it.
/// </summary>
public sealed record ExternalOrderPreviewProtectionConformanceCancelled(
    string Code,
    string SafeMessage)
    : ExternalOrderPreviewProtectionConformanceResult;
