/*
 * Immutable value-equal record holding a nullable expected version string.
 */
namespace PrineRel.Wpf;

public sealed record DeleteRequest(string? ExpectedVersion);
