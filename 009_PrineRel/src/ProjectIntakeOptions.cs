/*
 * Immutable record holding a single partner id for project intake options.
 */
namespace PrineRel;

public sealed record ProjectIntakeOptions(string PartnerId);
