/*
 * Immutable record for a published package, nesting a PackageApprovalReceipt with hashes,
 * timestamps, signing-key details and a PackageTarget.
 */
namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// All thirteen members take part in record value equality.
/// </summary>
public sealed record PackagePublishedEnvelope(
    PackageApprovalReceipt ApprovalReceipt,
    string ApprovalReceiptHash,
    string ApprovalRequestHash,
    string ContentManifestHash,
    DateTimeOffset ExpiresAtUtc,
    ulong KeysetVersion,
    DateTimeOffset PublishedAtUtc,
    ulong PublishedSequence,
    string PublisherUserId,
    string SignatureAlgorithmId,
    string SigningKeyId,
    ulong SigningKeyVersion,
    PackageTarget Target
);
