namespace LandeRia.Storage;

/// <summary>An account as read from landeria.db, without its password hash.</summary>
public sealed class StoredUser
{
    public int Id { get; set; }

    /// <summary>The login name (an e-mail address).</summary>
    public string UserName { get; set; } = "";

    public string DisplayName { get; set; } = "";

    /// <summary>The name the apps sign the user in under (the display name).</summary>
    public string Name => DisplayName;

    public UserRole Role { get; set; }

    public bool IsEnabled { get; set; } = true;

    public DateTime CreatedAt { get; set; }
}
