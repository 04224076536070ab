/*
 * Holds a journal file path and whether sending is allowed.
 */
namespace PrineRel;

public sealed record MorningTestJournal(string Path, bool SendingAllowed);
