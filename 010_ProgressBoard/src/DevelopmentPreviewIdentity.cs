/*
 * Builds a fixed, enabled, ordinary-role user record in which only the display name varies between
 * calls.
 */
using LandeRia;
using LandeRia.Storage;

namespace ProgressBoard;

internal static class DevelopmentPreviewIdentity
{
    internal static StoredUser Create(string displayName)
    {
        return new StoredUser
        {
            Id = 900_000_001,
            UserName = "boss.dev@preview.example",
            DisplayName = displayName.Trim(),
            Role = UserRole.User,
            IsEnabled = true,
            CreatedAt = DateTime.UnixEpoch
        };
    }
}
