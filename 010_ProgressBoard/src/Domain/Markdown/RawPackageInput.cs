/*
 * Raw package input as byte blobs, a signature string and path-tagged payloads.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record RawPackagePayloadInput(
    string CanonicalPath,
    ReadOnlyMemory<byte> Bytes
);

/// <summary>
/// Record equality compares ReadOnlyMemory views and the list reference, not byte contents.
/// </summary>
public sealed record RawPackageInput(
    ReadOnlyMemory<byte> ContentManifestJcsUtf8,
    ReadOnlyMemory<byte> ApprovalRequestJcsUtf8,
    ReadOnlyMemory<byte> ApprovalReceiptJcsUtf8,
    ReadOnlyMemory<byte> PublishedEnvelopeJcsUtf8,
    string SignatureBase64Url,
    IReadOnlyList<RawPackagePayloadInput> Payloads
);
