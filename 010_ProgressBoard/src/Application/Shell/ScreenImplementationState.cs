/*
 * Screen implementation states, with Legacy first and so the default value 0.
 */
namespace ProgressBoard.Application.Shell;

public enum ScreenImplementationState
{
    Legacy,
    Partial,
    Shared,
    Planned,
    DevelopmentOnly,
}
