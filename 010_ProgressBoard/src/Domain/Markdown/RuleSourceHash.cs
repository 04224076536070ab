/*
 * Positional record pairing a rule id with a content hash; two instances are equal when both
 * values match.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record RuleSourceHash(string RuleId, string ContentHash);
