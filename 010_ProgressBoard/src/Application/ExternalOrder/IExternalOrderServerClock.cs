/*
 * Exposes one UtcNow value for external order code.
 */
namespace ProgressBoard.Application.ExternalOrder;

public interface IExternalOrderServerClock
{
    DateTimeOffset UtcNow { get; }
}
