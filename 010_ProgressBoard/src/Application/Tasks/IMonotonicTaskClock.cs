/*
 * Supplies task timestamps through a single Next call that takes no arguments.
 */
namespace ProgressBoard.Application.Tasks;

public interface IMonotonicTaskClock
{
    DateTimeOffset Next();
}
