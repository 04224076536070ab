/*
 * Typed wrappers keep AI request GUIDs and provider id strings apart.
 */
namespace ProgressBoard.Application.Ai;

public readonly record struct AiRequestId(Guid Value);
public readonly record struct AiProviderId(string Value);
