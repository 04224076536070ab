/*
 * Pairs a screen id and access mode with the capability codes it requires.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record AdminCapabilityRegistryEntry(string ScreenId, AdminAccessMode AccessMode, IReadOnlyList<string> RequiredCapabilityCodes);
