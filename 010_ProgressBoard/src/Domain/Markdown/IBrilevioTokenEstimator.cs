/*
 * Counts tokens in canonical UTF-8 bytes and exposes a Version string.
 */
namespace ProgressBoard.Domain.Markdown;

public interface IBrilevioTokenEstimator
{
    string Version { get; }
    int CountTokens(ReadOnlySpan<byte> canonicalUtf8);
}
