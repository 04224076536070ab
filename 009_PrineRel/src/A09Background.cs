/*
 * Holds a single constant string named Variable for use elsewhere in the program.
 */
namespace PrineRel;

public static class A09Background
{
    public const string Variable = "IXVOFEN_A09_BACKGROUND";
}
