/*
 * Immutable attachment evidence; its actual version is passed to the base evidence record.
 */
namespace ProgressBoard.Application.Markdown;

/// <summary>
/// Keeps the declared and magic-detected media types separately, along with the container,
/// active-content, polyglot and scan states and the scan policy id and version.
/// </summary>
public sealed record MarkdownResolvedAttachmentEvidence(
    ulong ActualVersion,
    long ByteLength,
    string DeclaredMediaType,
    string DetectedMediaTypeByMagic,
    MarkdownAttachmentContainerState ContainerState,
    string ContainerMediaType,
    MarkdownAttachmentActiveContentState ActiveContentState,
    MarkdownAttachmentPolyglotState PolyglotState,
    string ContentHash,
    MarkdownAttachmentScanState ScanState,
    string ScanPolicyId,
    int ScanPolicyVersion)
    : MarkdownResolvedReferenceEvidence(ActualVersion);
