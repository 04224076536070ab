/*
 * Builds a read-only improvement board. Each item wraps one ScreenReport and turns its fields into
 * display text, with Japanese placeholders for blank values. ImproveBoardApplication counts its
 * items by state every time a count is read. ImproveBoardCatalog sums those counts and flattens
 * all items into one newest-first list. Nothing is cached, so each read reflects the current
 * lists.
 */
namespace JalvoVo;

/// <summary>一覧 1 行。</summary>
public sealed class ImproveBoardItem
{
  public required string ApplicationName { get; init; }
  public required string ReportFolder { get; init; }
  public required ScreenReport Report { get; init; }
  public ImproveBoardState State { get; init; }

  public string Id => Report.Id;
  /// <summary>
  /// A report without an internal key gets a composite key from source kind, application, Id and
  /// folder, so the same Id in two folders still yields distinct keys.
  /// </summary>
  public string ReceiptKey => !string.IsNullOrWhiteSpace(Report.InternalKey)
    ? Report.InternalKey
    : $"legacy|{Report.SourceKind}|{ApplicationName}|{Report.Id}|{ReportFolder}";
  public string ReceiptSource => !string.IsNullOrWhiteSpace(Report.SourceKind)
    ? Report.SourceKind
    : "過去記録の確認が必要";
  public string Received => Report.When;
  public string Screen => Report.Screen;
  public string Goal => Report.Goal;
  public string ProblemKind => !string.IsNullOrWhiteSpace(Report.ProblemKind)
    ? Report.ProblemKind
    : "未選択";
  public string BossPriority => !string.IsNullOrWhiteSpace(Report.BossPriority)
    ? Report.BossPriority
    : "未選択";
  public string ProposalMark => Report.Notes.Any(x => !string.IsNullOrWhiteSpace(x.KingReply))
    ? "あり"
    : "なし";
  public string Summary
  {
    get
    {
      // Only the first note is used, and line breaks become spaces before trimming. A first note
      // of 40 characters shows its first 30 characters plus an ellipsis, and a missing note or
      // null text shows as empty.
      var clean = Report.Notes.FirstOrDefault()?.Text?
        .Replace("\r", " ")
        .Replace("\n", " ").Trim() ?? "";
      return clean.Length > 30 ? clean[..30] + "…" : clean;
    }
  }
  public string ReasonMark
  {
    get
    {
      // Takes the first note that has any reason text, not simply the first note, and caps it at
      // 22 characters.
      var note = Report.Notes.FirstOrDefault(x => x.ReasonText.Length > 0);
      if (note is null) return "";
      var clean = note.ReasonText.Replace("\r", " ").Replace("\n", " ").Trim();
      return clean.Length > 22 ? clean[..22] + "…" : clean;
    }
  }
  /// <summary>
  /// Any state not listed here, including Unhandled, shows as 未対応.
  /// </summary>
  public string StateText => State switch
  {
    ImproveBoardState.Done => "済",
    ImproveBoardState.WaitingForReview => "直した（確認前）",
    ImproveBoardState.WaitingForGo => "改善案あり（GO待ち）",
    _ => "未対応"
  };
}

public static class ImproveBoardDisplay
{
  /// <summary>
  /// Maps two saved state strings to shorter labels and passes any other value through unchanged.
  /// </summary>
  public static string StateText(string savedState)
  {
    return savedState switch
    {
      "キングが未対応" => "未対応",
      "キングが対応中" => "対応中",
      _ => savedState
    };
  }
}

/// <summary>帳簿 1 冊と、その一覧。カウントと表示名は読むたびに一覧から数える。</summary>
public sealed class ImproveBoardApplication
{
  public required string Name { get; init; }
  public required IReadOnlyList<ImproveBoardItem> Items { get; init; }

  public int UnhandledCount => Items.Count(x => x.State == ImproveBoardState.Unhandled);
  public int WaitingForGoCount => Items.Count(x => x.State == ImproveBoardState.WaitingForGo);
  public int OpenCount => Items.Count(x => x.State != ImproveBoardState.Done);
  public string DisplayName => $"{Name}（GO待ち {WaitingForGoCount}／未対応 {UnhandledCount}）";
}

/// <summary>全帳簿の一覧。<see cref="AllItems"/> は受信日時の降順、同値は Id の降順。</summary>
public sealed class ImproveBoardCatalog
{
  public required IReadOnlyList<ImproveBoardApplication> Applications { get; init; }
  /// <summary>
  /// Sorts by When as ordinal text, using Id when When is blank, so the order is chronological only
  /// if the stored strings sort that way. Ties are broken by Id, descending.
  /// </summary>
  public IReadOnlyList<ImproveBoardItem> AllItems => Applications.SelectMany(x => x.Items)
    .OrderByDescending(x => SortTime(x.Report), StringComparer.Ordinal)
    .ThenByDescending(x => x.Id, StringComparer.Ordinal)
    .ToList();
  public int UnhandledCount => Applications.Sum(x => x.UnhandledCount);
  public int WaitingForGoCount => Applications.Sum(x => x.WaitingForGoCount);
  /// <summary>直したが確認前の記録欄の数。</summary>
  public int WaitingForCheckCount => Applications.SelectMany(x => x.Items)
    .SelectMany(x => x.Report.Notes)
    .Count(n => n.Fixed && !n.BossChecked);
  /// <summary>理由の記入がない記録欄の数。</summary>
  public int ReasonMissingCount => Applications.SelectMany(x => x.Items)
    .SelectMany(x => x.Report.Notes)
    .Count(n => n.ReasonMissing);
  public int OpenCount => Applications.Sum(x => x.OpenCount);
  private static string SortTime(ScreenReport report)
  {
    return !string.IsNullOrWhiteSpace(report.When) ? report.When : report.Id;
  }
}
