/*
 * Defines the kind labels for AI-related items and recognises older label strings as the same
 * kinds.
 */
namespace ProgressBoard;

public static class ProductKinds
{
    public const string AiProposal = "AIの提案";
    public const string AiAnswer = "AIと決めた答え";
    public const string AiHelp = "AI相談";
    /// <summary>
    /// These private labels are matched only by the Is checks and are not exposed.
    /// </summary>
    private const string 旧提案 = "キングの提案";
    private const string 旧答え = "エースと決めた答え";
    private const string 旧相談 = "エース相談";
    public static bool IsAiProposal(string kind) => kind == AiProposal || kind == 旧提案;
    public static bool IsAiAnswer(string kind) => kind == AiAnswer || kind == 旧答え;
    public static bool IsAiHelp(string kind) => kind == AiHelp || kind == 旧相談;
}
