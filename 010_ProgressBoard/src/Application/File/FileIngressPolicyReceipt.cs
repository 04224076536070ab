/*
 * Immutable record of a tenant's versioned file ingress limits: maximum size and allowed media
 * types, magic types and classifications, plus a fingerprint and expiry time.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

public sealed record FileIngressPolicyReceipt(
    TenantId TenantId,
    long PolicyVersion,
    string Fingerprint,
    long MaximumSizeBytes,
    IReadOnlyList<string> AllowedMediaTypes,
    IReadOnlyList<string> AllowedMagicTypes,
    IReadOnlyList<FileContentClassification> AllowedClassifications,
    DateTimeOffset ExpiresAtUtc);
