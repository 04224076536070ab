/*
 * Immutable request record carrying the reopen date as a plain string.
 */
namespace PrineRel;

public sealed record ReopenRequest(string ReopenDate);
