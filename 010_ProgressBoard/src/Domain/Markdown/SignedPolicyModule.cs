/*
 * Compilation profiles and the single exclusion reason, NotReachable.
 */
namespace ProgressBoard.Domain.Markdown;

public enum MarkdownCompilationProfile
{
    CommonSafety, ScreenPolicy, UserWorkStyleProfile, UserCommunicationProfile, AiMarkdownGovernance
}

public enum MarkdownRuleExclusionReason
{
    NotReachable
}
