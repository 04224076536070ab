
/*
 * Fixed limit sets for Markdown parsing and compiling, held as immutable records with static
 * instances. MarkdownParsePolicy carries one V1 set of size, tree and attachment caps.
 * CompileLimitPolicy builds one instance per compilation profile through Create, and Authority
 * maps a profile to its instance.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed record MarkdownParsePolicy(string PolicyId, int Version, int MaxTotalBytes,
    int MaxFrontmatterBytes, int MaxBodyBytes, int MaxAstDepth, int MaxAstNodes, int MaxHeadings,
    int MaxLinks, int MaxAttachments, long MaxSingleAttachmentBytes, long MaxDocumentAttachmentBytes)
{
    /// <summary>
    /// Arguments bind by position to the record's parameters. Frontmatter plus body (32768 + 786432
    /// = 819200) stays below the 1048576 total cap. The per-document attachment cap of 262144000
    /// equals ten single-attachment caps of 26214400.
    /// </summary>
    public static MarkdownParsePolicy V1 { get; } = new("NwsMarkdownParsePolicy", 1, 1048576, 32768,
        786432, 32, 20000, 256, 2000, 256, 26214400, 262144000);
}

public sealed record CompileLimitPolicy(string PolicyId, int Version, MarkdownCompilationProfile Profile,
    string PolicyContentHash, DateTimeOffset PublishedAtUtc, string MinAppVersion, int MaxGraphNodes,
    int MaxGraphEdges, int MaxIncludeDepth, int MaxSourceDocuments, long MaxContextSourceBytes,
    int MaxCompiledBytes, int MaxRules, int MaxRequestTokens, string RequiredTokenEstimatorVersion,
    string SemanticOverlapPolicyId, int SemanticOverlapPolicyVersion,
    string SemanticOverlapModelOrRuleSetHash, int SemanticOverlapThresholdPercent)
{
    /// <summary>
    /// Parsing with the invariant culture gives the same instant under any machine locale, and
    /// every instance built by Create shares it.
    /// </summary>
    private static readonly DateTimeOffset Published = DateTimeOffset.Parse(
        "2026-08-22T13:40:00.960Z", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Static initializers run in textual order, so Published must stay declared above these
    /// properties or Create would read its default value.
    /// </summary>
    public static CompileLimitPolicy CommonSafetyV1 { get; } = Create(MarkdownCompilationProfile.CommonSafety, 24576, 70,
        "8E3A4633774A7F1A0B158066D79CB48FAF9178006420FA10ADBAC304483A5BBA");
    public static CompileLimitPolicy ScreenPolicyV1 { get; } = Create(MarkdownCompilationProfile.ScreenPolicy, 16384, 40,
        "72CB1AF1BECC8E0CFA0AB882537BE4B91CF90C4E52D5651C626C47D88427494D");
    public static CompileLimitPolicy UserWorkStyleProfileV1 { get; } = Create(MarkdownCompilationProfile.UserWorkStyleProfile, 8192, 30,
        "FD6F6E1B87668AEA2BD8770E35D96BADA921E6A71B98D060A2DFE9C28078AA49");
    public static CompileLimitPolicy UserCommunicationProfileV1 { get; } = Create(MarkdownCompilationProfile.UserCommunicationProfile, 8192, 30,
        "15800D035FC614C13DE4F57456FCC2A83D2E5492D13FFDA8E1AC9F022CD8E744");
    public static CompileLimitPolicy AiMarkdownGovernanceV1 { get; } = Create(MarkdownCompilationProfile.AiMarkdownGovernance, 12288, 70,
        "57959F085394AEA34781A42614DD58F1D6A5EFAD3AAD12F2D4F0A683A831EA9B");
    /// <summary>
    /// Returns the CommonSafety instance itself rather than a separate limit set.
    /// </summary>
    public static CompileLimitPolicy V1 => CommonSafetyV1;
    /// <summary>
    /// A value outside the five named profiles, such as a cast integer, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static CompileLimitPolicy Authority(MarkdownCompilationProfile profile) => profile switch
    {
        MarkdownCompilationProfile.CommonSafety => CommonSafetyV1,
        MarkdownCompilationProfile.ScreenPolicy => ScreenPolicyV1,
        MarkdownCompilationProfile.UserWorkStyleProfile => UserWorkStyleProfileV1,
        MarkdownCompilationProfile.UserCommunicationProfile => UserCommunicationProfileV1,
        MarkdownCompilationProfile.AiMarkdownGovernance => AiMarkdownGovernanceV1,
        _=>throw new ArgumentOutOfRangeException(nameof(profile))
    };
    /// <summary>
    /// Only the compiled-byte cap, rule cap and hash vary. For example, ScreenPolicy gets 16384
    /// bytes and 40 rules, while every profile shares 10_000 graph nodes, include depth 16 and
    /// 32_000 request tokens, so editing a shared value here changes all profiles.
    /// </summary>
    private static CompileLimitPolicy Create(MarkdownCompilationProfile profile,int maxCompiledBytes,
        int maxRules,string hash) =>new("NwsMarkdownCompileLimitPolicy",1,profile,hash,Published,
        "1.0.0",10_000,50_000,16,256,4_194_304,maxCompiledBytes,maxRules,32_000,
        "NwsTokenEstimator/cl100k_base/2026-08-22.1","NwsSemanticOverlapPolicy",1,
        "B9C0FAFAFA990DA302977A4A52336D98705DE2F1F333196226DC0BF9C7D46422",80);
}
