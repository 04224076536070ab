/*
 * Builds a fixed development-preview identity with id 1, the trimmed display name, UserRole's
 * default value and enabled set; a null or blank name throws ArgumentException.
 */
using LandeRia;

namespace ProgressBoard
{
    public sealed record DevelopmentPreviewGateIdentity(int Id, string DisplayName, UserRole Role, bool IsEnabled);

    internal static class LegacyDevelopmentPreviewGateIdentity
    {
        internal static DevelopmentPreviewGateIdentity Create(string? displayName)
        {
            string name = (displayName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("表示名が必要です。", nameof(displayName));
            return new DevelopmentPreviewGateIdentity(1, name, default(UserRole), true);
        }
    }
}
