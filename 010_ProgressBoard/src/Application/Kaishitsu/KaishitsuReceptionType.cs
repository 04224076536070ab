/*
 * The explicit values 0 and 1 keep each member's number fixed even if the members are reordered.
 */
namespace ProgressBoard.Application.Kaishitsu;

public enum KaishitsuReceptionType
{
    改善 = 0,
    質問 = 1
}
