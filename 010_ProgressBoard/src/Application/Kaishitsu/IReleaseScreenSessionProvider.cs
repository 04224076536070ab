/*
 * A synchronous lookup from a string session handle to a ReleaseScreenRuntimeSession.
 */
namespace ProgressBoard.Application.Kaishitsu;

public interface IReleaseScreenSessionProvider
{
    ReleaseScreenRuntimeSession Resolve(string sessionHandle);
}
