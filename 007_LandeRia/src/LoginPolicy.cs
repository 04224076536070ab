/*
 * Holds tunable sign-in limits with in-range defaults. Each numeric setter passes its value
 * through Check, so a value out of range is rejected and the old value stays.
 */
namespace LandeRia;

public sealed class LoginPolicy
{
    private int _sessionHours = 12;
    private int _maxFailedAttempts = 10;
    private int _lockMinutes = 30;
    private int _logRetentionMonths = 6;

    public int SessionHours
    {
        get => _sessionHours;
        set => _sessionHours = Check(value, 1, 24, nameof(SessionHours));
    }

    public int MaxFailedAttempts
    {
        get => _maxFailedAttempts;
        set => _maxFailedAttempts = Check(value, 3, 20, nameof(MaxFailedAttempts));
    }

    public int LockMinutes
    {
        get => _lockMinutes;
        set => _lockMinutes = Check(value, 5, 120, nameof(LockMinutes));
    }

    public int LogRetentionMonths
    {
        get => _logRetentionMonths;
        set => _logRetentionMonths = Check(value, 3, 36, nameof(LogRetentionMonths));
    }

    public bool DisableInsteadOfDelete { get; set; } = true;

    /// <summary>
    /// Both bounds are inclusive. For example, SessionHours accepts 1 and 24, and 25 throws
    /// ArgumentOutOfRangeException naming the property.
    /// </summary>
    private static int Check(int value, int min, int max, string name)
    {
        if (value < min || value > max)
        {
            throw new ArgumentOutOfRangeException(name, value, $"Value must be {min} through {max}.");
        }
        return value;
    }
}
