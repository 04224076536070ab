/*
 * Immutable record holding only the name for a new project request.
 */
namespace PrineRel;

public sealed record CreateProjectRequest(string Name);
