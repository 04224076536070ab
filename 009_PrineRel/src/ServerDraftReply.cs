/*
 * Immutable reply record pairing a success flag with text and a reason.
 */
namespace PrineRel;

public sealed record ServerDraftReply(bool Ok, string Text, string Reason);
