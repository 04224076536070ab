/*
 * Bit-flag shell roles and a resolver that yields them from an active session.
 */
namespace ProgressBoard.Application.Shell;

[Flags]
public enum ShellRole
{
    None = 0,
    General = 1 << 0,
    Administrator = 1 << 1,
    Accounting = 1 << 2,
    ExternalSupplier = 1 << 3,
    /// <summary>
    /// AllInternal is 1|2|4 = 7; All adds 8 for 15.
    /// </summary>
    AllInternal = General | Administrator | Accounting,
    All = AllInternal | ExternalSupplier,
}

public interface IActiveSessionShellRoleResolver
{
    ShellRole Resolve(ProgressBoard.Core.Session.ActiveSession session);
}

public enum ScreenExitKind
{
    Close,
    Back,
}
