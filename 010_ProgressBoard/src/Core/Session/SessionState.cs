/*
 * Session states; NotSignedIn is value 0 and so the default.
 */
namespace ProgressBoard.Core.Session;

public enum SessionState
{
    NotSignedIn,
    Active,
    Expired,
    Suspended,
}
