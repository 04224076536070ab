namespace ProgressBoard.Application.Release;

/// <summary>署名済み公開文書。本文と署名をそれぞれBase64で持つ。</summary>
public sealed record SignedReleaseDocument(string PayloadBase64, string SignatureBase64);
