namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// A successfully parsed signed policy fragment: the file's ordered
/// <see cref="SignedPolicyRule"/> list and its canonical rule bytes.
/// </summary>
public sealed record SignedPolicyDocument(
    IReadOnlyList<SignedPolicyRule> Rules,
    ReadOnlyMemory<byte> CanonicalRuleBytes);
