/*
 * Runs the main board's inbox cards and toolbar commands. Dialogs open modally. When a dialog
 * reports a change, the board is saved through SaveWithConflictAsync; in several paths it is
 * otherwise only redrawn with RefreshBoard. Admin-only commands check Permission.IsAdminNow before
 * opening anything. Project deletion passes a chain of gates before ProjectDeletion.Delete runs,
 * then closes any window tied to the removed project. The search and filter handlers end in
 * ApplyView, and the static due helpers share one threshold rule: negative days are overdue and
 * zero to three days is a warning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandeRia.Wpf;
using ProgressBoard.Views;
using ProgressBoard.Views.Master;
using ProgressBoard.Controls;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using ProgressBoard.Views.Common;
using ProgressBoard.Views.Ai;

namespace ProgressBoard;

public partial class MainWindow : Window, Controls.ICommonHeaderNavigator
{
  /// <summary>
  /// Passes null for the two middle arguments and saves only when the dialog reports at least one
  /// entry inserted; otherwise the board is neither saved nor redrawn.
  /// </summary>
  async void 対応日を決める()
  {
    var window = new PendingSupportWindow(boardData, CurrentPerson, null, null, steps,
        Path.GetDirectoryName(dataPath) ?? ".") { Owner = this };
    window.ShowDialog();
    if (window.入れた件数 > 0) await SaveWithConflictAsync(true, true);
  }

  /// <summary>
  /// A "読むだけ" plan only marks each row's task read for the current person in the data folder, then
  /// redraws without saving; any other kind becomes a pile for PileUpWindow.
  /// </summary>
  async void RunPlan(KingFollow.Plan plan)
  {
    var who = CurrentPerson;
    var folder = Path.GetDirectoryName(dataPath) ?? ".";
    if (plan.Kind == "読むだけ")
    {
      var marks = ReadMarks.Load(folder, who);
      foreach (var row in plan.Rows) marks.MarkRead(row.Task);
      RefreshBoard();
      return;
    }
    var pile = plan.Rows.Select(row =>
    {
      var (project, task) = (row.Project, row.Task);
      // LastOrDefault yields null when the task has no chat, so the pile item may carry no last
      // message.
      var last = task.Chat.LastOrDefault();
      // Label is "負荷" only for a negative Days and "承認" otherwise, including null Days: Days -2
      // gives 負荷, Days null gives 承認.
      return new PileUp.Item(project, task, last,
          row.Days is < 0 ? "負荷" : "承認");
    }).ToList();
    var window = new PileUpWindow(boardData, who, pile, steps, folder) { Owner = this };
    window.ShowDialog();
    // Unlike 対応日を決める, a dialog closed without saving still triggers a redraw.
    if (window.Saved) await SaveWithConflictAsync(true, true);
    else RefreshBoard();
  }

  // 掲示板「あなたあてのお知らせ」の行。親プロジェクト名・＞工程名／件名／差し出し人と期日。
  // 左端に重要度順位バッジを置く。
  UIElement InboxRow(MyInbox.Row row, bool grey)
  {
    // Sender is the trimmed requester, falling back to the last chat speaker, and may be empty.
    var from = InboxFrom(row);
    var stepKey = row.Task.StepId ?? "";
    // A task without a step gets an empty name, so the step column shows nothing rather than a
    // bare "＞".
    var stepName = stepKey.Length > 0 ? steps.NameOf(stepKey) : "";
    // プロジェクト単位の重要度・優先度から順位コードを作る。
    var rank = ProgressBoard.Rank.Code(row.Project.Importance, row.Project.Priority);
    // CodeColor gives a bg/fg pair of colour strings, each parsed into a brush below.
    var rankColor = ProgressBoard.Rank.CodeColor(rank);

    var grid = new Grid();
    grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
    grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
    grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

    // 行1:順位バッジと親プロジェクト名/工程名
    var r1 = new Grid();
    r1.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
    // The star middle column lets a long project name trim with an ellipsis while the badge and
    // step name keep their natural widths.
    r1.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
    r1.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
    var rankBadge = new Border()
    {
      Background = BrushFromRankColor(rankColor.bg),
      CornerRadius = (CornerRadius)System.Windows.Application.Current.FindResource("ProgressInboxTagRadius")
    };
    rankBadge.Child = new TextBlock()
    {
      Text = rank,
      Foreground = BrushFromRankColor(rankColor.fg),
      FontSize = 11,
      FontWeight = FontWeights.Bold
    };
    r1.Children.Add(rankBadge);
    var projectText = new TextBlock()
    {
      Text = row.Project.Name,
      FontSize = 11,
      Foreground = R("InkSub"),
      FontWeight = FontWeights.Bold,
      TextTrimming = TextTrimming.CharacterEllipsis,
      TextWrapping = TextWrapping.NoWrap
    };
    Grid.SetColumn(projectText, 1);
    r1.Children.Add(projectText);
    var stepText = new TextBlock()
    {
      Text = stepName.Length > 0 ? "＞ " + stepName : "",
      FontSize = 11,
      Foreground = R("InkSub"),
      TextWrapping = TextWrapping.NoWrap
    };
    Grid.SetColumn(stepText, 2);
    r1.Children.Add(stepText);
    grid.Children.Add(r1);

    // 行2:件名（折り返す）
    var subjectText = new TextBlock()
    {
      Text = row.Task.Subject,
      FontSize = 13,
      FontWeight = FontWeights.Bold,
      Foreground = R("Ink"),
      TextWrapping = TextWrapping.Wrap
    };
    Grid.SetRow(subjectText, 1);
    grid.Children.Add(subjectText);

    // 行3:差し出し人（左）と期日の帯（右）
    var r3 = new Grid();
    r3.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
    r3.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
    var fromText = new TextBlock()
    {
      Text = FromText(from),
      FontSize = 11,
      Foreground = R("InkSub"),
      TextTrimming = TextTrimming.CharacterEllipsis
    };
    r3.Children.Add(fromText);
    // The grey flag is passed as the done argument, so greyed rows use muted ink whatever their
    // due days.
    var dueText = new TextBlock()
    {
      Text = DueText(row.Days),
      FontSize = 11,
      FontWeight = FontWeights.Bold,
      Foreground = R(DueInkResource(row.Days, grey)),
    };
    Grid.SetColumn(dueText, 1);
    r3.Children.Add(dueText);
    Grid.SetRow(r3, 2);
    grid.Children.Add(r3);

    // The thick left edge takes the same due colour rule as the date text, and greyed rows are
    // drawn at 0.75 opacity.
    var border = new Controls.InvokableBorder()
    {
      Background = R("CardBg"),
      BorderBrush = R(CardLineResource(row.Days, grey)),
      BorderThickness = new Thickness(4, 0, 0, 0),
      CornerRadius = (CornerRadius)System.Windows.Application.Current.FindResource("ProgressInboxCardRadius"),
      Padding = (Thickness)System.Windows.Application.Current.FindResource("ProgressInboxCardPadding"),
      Margin = (Thickness)System.Windows.Application.Current.FindResource("ProgressInboxCardMargin"),
      Effect = (System.Windows.Media.Effects.Effect)System.Windows.Application.Current.FindResource("CardShadow"),
      Opacity = grey ? 0.75 : 1.0,
      Cursor = Cursors.Hand,
      Child = grid
    };
    // 行のクリックと自動操作は同じ処理で開く
    void Handle() => OpenInboxTask(row);
    border.MouseLeftButtonUp += (_, _) => Handle();
    border.Invoked = Handle;
    return border;
  }

  /// <summary>
  /// The string must be one BrushConverter accepts, such as a hex or named colour, or the
  /// conversion throws.
  /// </summary>
  static Brush BrushFromRankColor(string color) =>
      (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;

  /// <summary>
  /// Whitespace-only names count as missing, and other names are trimmed before the suffix is
  /// added.
  /// </summary>
  public static string FromText(string name) =>
      string.IsNullOrWhiteSpace(name) ? "差出人なし" : $"{name.Trim()} さんから";

  /// <summary>
  /// The participant count is always shown; the creator part appears only when the creator name is
  /// not blank.
  /// </summary>
  public static string CreatorLine(string creator, int participants) =>
      string.IsNullOrWhiteSpace(creator)
          ? $"参加 {participants} 人"
          : $"{creator.Trim()} が作成／参加 {participants} 人";

  /// <summary>
  /// Takes the first UTF-16 character of the trimmed name, with "AI" for a blank name.
  /// </summary>
  public static string AvatarLetter(string name) =>
      string.IsNullOrWhiteSpace(name) ? "AI" : name.Trim().Substring(0, 1);

  public static string FollowTitle(int count) => $"AIが {count} 件すぐ減らせます";

  /// <summary>
  /// Null Days never counts, because `is &lt; 0` is false for null.
  /// </summary>
  public static int OverdueCount(IEnumerable<MyInbox.Row> rows) =>
      rows.Count(row => row.Days is < 0);

  public static int InboxOverdueCount(IEnumerable<MyInboxHierarchy.Item> items) =>
      items.Count(item => item.Days is < 0);

  // 掲示板「あなたあてのお知らせ」のボタン文言。
  public static string InboxButtonText(int count) =>
      count == 0 ? "あなたあてのお知らせはありません" : $"あなたあてのお知らせを見る（{count}件）";

  /// <summary>
  /// Zero and negative counts both collapse the badge.
  /// </summary>
  public static Visibility OverdueBadgeVisibility(int count) =>
      count <= 0 ? Visibility.Collapsed : Visibility.Visible;

  public static string OverdueBadgeText(int count) => $"お知らせ {count} 件 超過";

  /// <summary>
  /// Done wins first; then, for example, -1 gives NgInk, 0 to 3 give WarnInk, and 4 or null give
  /// Brand, since both comparisons are false for null.
  /// </summary>
  public static string CardLineResource(int? days, bool done)
  {
    if (done) return "MutedInk";
    if (days < 0) return "NgInk";
    if (days <= 3) return "WarnInk";
    return "Brand";
  }

  /// <summary>
  /// Same thresholds as CardLineResource; only the resource keys differ.
  /// </summary>
  public static string DueBackgroundResource(int? days, bool done)
  {
    if (done) return "MutedBg";
    if (days < 0) return "NgBg";
    if (days <= 3) return "WarnBg";
    return "InfoBg";
  }

  /// <summary>
  /// Null days fall through to InfoInk, matching the other two helpers.
  /// </summary>
  public static string DueInkResource(int? days, bool done)
  {
    if (done) return "MutedInk";
    if (days < 0) return "NgInk";
    if (days <= 3) return "WarnInk";
    return "InfoInk";
  }

  /// <summary>
  /// Null is checked first; -3 gives "3 日 過ぎています", 0 gives "今日まで", and 5 gives "あと 5 日".
  /// </summary>
  public static string DueText(int? days)
  {
    if (!days.HasValue) return "期日なし";
    if (days < 0) return $"{-days} 日 過ぎています";
    if (days == 0) return "今日まで";
    return $"あと {days} 日";
  }

  public static string ArrivalText(MyInbox.Row row, DateTime now)
  {
    // Prefers the last chat time, then UpdatedAt, then CreatedAt; a missing or unparseable value
    // becomes now, which displays as today.
    var at = row.Task.Chat?.LastOrDefault()?.At ?? row.Task.UpdatedAt ?? row.Task.CreatedAt;
    if (!DateTime.TryParse(at, out var time)) time = now;
    // Compares calendar dates only: the same day shows "今日", the previous day shows "昨日", and
    // anything else shows month/day with the time.
    if (time.Date == now.Date) return $"今日 {time:HH:mm}";
    if (time.Date == now.Date.AddDays(-1)) return $"昨日 {time:HH:mm}";
    return $"{time:M/d HH:mm}";
  }

  public static string InboxFrom(MyInbox.Row row)
  {
    var requested = (row.Task.RequestedBy ?? "").Trim();
    if (requested.Length > 0) return requested;
    return (row.Task.Chat?.LastOrDefault()?.Speaker ?? "").Trim();
  }

  /// <summary>
  /// A row without a task opens the project itself; otherwise the deepest non-empty id chooses the
  /// level: small task, then middle, then major.
  /// </summary>
  void OpenInboxHierarchy(MyInboxHierarchy.Item item, Window owner)
  {
    var task = item.Task;
    if (task == null)
    {
      OpenProject(item.Project);
      ShowOversight();
      return;
    }
    if (task.SmallTaskId != Guid.Empty)
      OpenSmallTask(item.Project, task.MajorId, task.MiddleId, task.SmallTaskId, owner);
    else if (task.MiddleId != Guid.Empty)
      OpenMiddle(item.Project, task.MajorId, task.MiddleId, owner);
    else
      OpenMajor(item.Project, task.MajorId, owner);
    // The oversight view is shown after either branch.
    ShowOversight();
  }

  async void OpenInboxTask(MyInbox.Row row)
  {
    var folder = Path.GetDirectoryName(dataPath) ?? ".";
    // When RefuseLegacyScreen returns true, no task window opens.
    if (App.RefuseLegacyScreen(this)) return;
    // The callback lets the task window save mid-edit with (false, true); after it closes, a saved
    // edit is saved again with (true, true), and otherwise the board is only redrawn.
    var window = App.CreateTaskWindow(row.Project, row.Task.StepId ?? "", steps, folder, row.Task.Id,
        () => SaveWithConflictAsync(false, true));
    window.Owner = this;
    window.ShowDialog();
    if (window.Saved) await SaveWithConflictAsync(true, true);
    else RefreshBoard();
  }

  async void PileUp_Click(object sender, RoutedEventArgs e)
  {
    // An empty pile opens nothing.
    if (piled.Count == 0) return;
    var window = new PileUpWindow(boardData, CurrentPerson, piled, steps,
        Path.GetDirectoryName(dataPath) ?? ".") { Owner = this };
    window.ShowDialog();
    if (window.Saved) await SaveWithConflictAsync(true, true);
  }

  void Master_Click(object sender, RoutedEventArgs e) => OpenMaster(this);

  void OpenMaster(Window owner)
  {
    // Manage permission alone is enough; without it, Read must pass Permission.Ensure with this
    // owner.
    if (!Permission.Has("PM.Master.Manage") && !Permission.Ensure(owner, "PM.Master.Read", "マスター")) return;
    // Failures while building or showing the master window are recorded and reported instead of
    // propagating.
    try
    {
      var window = new BusinessMasterWindow(Path.GetDirectoryName(dataPath) ?? ".", CurrentPerson) { Owner = owner };
      window.ShowDialog();
      if (window.Saved) RefreshBoard();
    }
    catch (Exception ex)
    {
      ShowOpenFailure("マスター", ex);
    }
  }

  void ShowOpenFailure(string 画面の名前, Exception ex)
  {
    // Only the time, screen name and exception type name are written; the write result is handed
    // to the message so it can reflect whether the record exists.
    var written = DiagnosticLog.TryWrite(
        Path.Combine(Path.GetDirectoryName(dataPath) ?? ".", "画面が開けなかった記録.txt"),
        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\u3000画面={画面の名前}\u3000分類={ex.GetType().Name}",
        "画面起動エラー記録前", null);
    MessageBox.Show(this, DiagnosticLog.OpenFailureMessage(画面の名前, ex, written), "画面が開けません",
        MessageBoxButton.OK, MessageBoxImage.Warning);
  }

  void AiWish_Click(object sender, RoutedEventArgs e)
  {
    // Non-admins get an explanation and no window.
    if (!Permission.IsAdminNow(CurrentPerson))
    {
      MessageBox.Show(this, "★AIへのお願いを入れられるのは管理者だけです。\n★お願いしたいことがあれば、管理者にお伝えください。",
          "AIへのお願い", MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    new AiUserPolicyWindow(Path.GetDirectoryName(dataPath) ?? ".", CurrentPerson) { Owner = this }.ShowDialog();
  }

  void AiNotesReview_Click(object sender, RoutedEventArgs e) => OpenAiNotesReview(this);

  void OpenAiNotesReview(Window owner)
  {
    if (!Permission.IsAdminNow(CurrentPerson))
    {
      MessageBox.Show(owner, "この操作は管理者だけが実行できます。管理者に依頼してください。", "管理者専用",
          MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    new AiNotesReviewWindow(CurrentPerson) { Owner = owner }.ShowDialog();
  }

  void DeleteProject_Click(object sender, RoutedEventArgs e)
  {
    if (!Permission.IsAdminNow(CurrentPerson))
    {
      MessageBox.Show(this, "この操作は管理者だけが実行できます。管理者に依頼してください。", "管理者専用",
          MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    // Works on the project currently selected in the list, and stops when none is selected.
    var project = selectedProject;
    if (project == null)
    {
      MessageBox.Show(this, "消すプロジェクトを、一覧で 1 つ選んでください。", "プロジェクトを消す",
          MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    DeleteProjectWithGate(project, this);
  }

  /// <summary>
  /// Returns true only when deletion succeeded; every earlier gate returns false with nothing
  /// changed.
  /// </summary>
  bool DeleteProjectWithGate(ProjectData project, Window owner)
  {
    if (!Permission.IsAdminNow(CurrentPerson))
    {
      MessageBox.Show(owner, "この操作は管理者だけが実行できます。管理者に依頼してください。", "管理者専用",
          MessageBoxButton.OK, MessageBoxImage.Information);
      return false;
    }
    var folder = Path.GetDirectoryName(dataPath) ?? ".";
    // Any remaining user file blocks deletion; the message lists at most ten, so 13 remaining
    // shows ten lines plus "…ほか 3 件".
    var remaining = ProjectDeletion.UserFilesRemaining(folder, project);
    if (remaining.Count > 0)
    {
      MessageBox.Show(owner,
          $"各タスクのファイルを削除してください（{remaining.Count} 件が残っています）。何も消していません。\n"
          + string.Join("\n", remaining.Take(10).Select(f => "・" + ProjectDeletion.ForDisplay(folder, project, f)))
          + (remaining.Count > 10 ? $"\n…ほか {remaining.Count - 10} 件" : ""),
          "プロジェクトを消す", MessageBoxButton.OK, MessageBoxImage.Warning);
      return false;
    }
    // A non-empty Blocking text stops outright, while a non-empty Unreadable text only asks for an
    // extra confirmation.
    var check = ProjectDeletion.CheckOpen(folder, project, CurrentPerson ?? "", DateTime.Now);
    if (check.Blocking.Length > 0)
    {
      MessageBox.Show(owner, check.Blocking, "プロジェクトを消す", MessageBoxButton.OK, MessageBoxImage.Information);
      return false;
    }
    var force = false;
    if (check.Unreadable.Length > 0)
    {
      if (!Permission.IsAdminNow(CurrentPerson))
      {
        MessageBox.Show(owner, ProjectDeletion.OpenByOthersText(folder, project, CurrentPerson ?? "", DateTime.Now),
            "プロジェクトを消す", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
      }
      if (!ConfirmChoiceWindow.Ask(owner, "プロジェクトを消す", check.Unreadable + "。", "それでも消す",
          "S006-DELETE-PROJECT-UNREADABLE-MARKER"))
        return false;
      // Records that the user accepted the unreadable state, and is passed on to Delete.
      force = true;
    }
    // Both counts feed only the confirmation message.
    var linkedFolders = ProjectDeletion.LinkedFolders(folder, project.ProjectId).Count;
    var openRequests = ProjectRecords.OpenRequests(project);
    var message =
        $"「{project.Name}」（{project.ProjectNumber}）を消します。\nタスク・チャット・日報・経費・予定・資料のフォルダー（{linkedFolders} か所）も一緒に片付けます。"
        + (openRequests > 0 ? $"\nお願い中の依頼が {openRequests} 件あります。一緒に片付けます。" : "")
        + "\n\n消す前にバックアップを取ります。後で［消した物を戻す］から戻せます。";
    if (!ConfirmChoiceWindow.Ask(owner, "プロジェクトを消す", message, "消す（バックアップを取ってから）",
        "S006-DELETE-PROJECT-CONFIRM"))
      return false;
    // Runs only after the final confirmation has been accepted.
    var result = ProjectDeletion.Delete(dataPath, project.ProjectId, CurrentPerson, DateTime.Now, true, force);
    if (result.Ok)
    {
      // Selection is cleared before the redraw so the board does not keep pointing at the removed
      // project.
      selectedProject = null;
      RefreshBoard();
      CloseWindowsOfDeletedProject(project.ProjectId, owner);
    }
    // The result message is shown whether or not deletion succeeded, with the icon chosen by the
    // outcome.
    MessageBox.Show(owner, result.Message, "プロジェクトを消す", MessageBoxButton.OK,
        result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    return result.Ok;
  }

  internal void CloseWindowsOfDeletedProject(Guid projectId, Window owner)
  {
    // Queued at Background priority on the dispatcher, so the closing runs later rather than
    // inside the current call.
    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
    {
      // ToList takes a snapshot because closing windows changes Application.Windows while it is
      // being walked.
      foreach (var window in System.Windows.Application.Current.Windows.OfType<Window>().ToList())
      {
        if (window == this) continue;
        if (window is IProjectOwnedWindow owned && owned.OwnedProjectId == projectId)
        {
          try
          {
            // An InvalidOperationException from Close is ignored, so one window cannot stop the
            // others from closing.
            window.Close();
          }
          catch (InvalidOperationException)
          {
          }
        }
      }
      // Brings the main window back to the front after the owned windows close.
      Activate();
    }));
  }

  void RestoreProject_Click(object sender, RoutedEventArgs e)
  {
    if (!Permission.IsAdminNow(CurrentPerson))
    {
      MessageBox.Show(this, "この操作は管理者だけが実行できます。管理者に依頼してください。", "管理者専用",
          MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    // Only deletions not yet restored are offered.
    var rooms = ProjectDeletion.List(dataPath).Where(x => !x.Restored).ToList();
    if (rooms.Count == 0)
    {
      MessageBox.Show(this, "消したプロジェクトはありません。", "消した物を戻す",
          MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    var window = new RestoreDeletedWindow(rooms) { Owner = this };
    // A cancelled dialog or no chosen entry leaves everything as it was.
    if (window.ShowDialog() != true) return;
    var chosen = window.Chosen;
    if (chosen == null) return;
    var result = ProjectDeletion.Restore(dataPath, chosen.Path, CurrentPerson, DateTime.Now);
    if (result.Ok) RefreshBoard();
    MessageBox.Show(this, result.Message, "消した物を戻す", MessageBoxButton.OK,
        result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
  }

  void PeriodHint_SizeChanged(object sender, SizeChangedEventArgs e)
  {
    if (sender is not TextBlock hint) return;
    // Measuring with unlimited space gives the full text width; the hint is made transparent,
    // keeping its layout space, when the shown width is more than one unit short. For example, 120
    // shown against 130 desired hides it.
    hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    hint.Opacity = hint.ActualWidth + 1 < hint.DesiredSize.Width ? 0 : 1;
  }

  void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
  {
    // The placeholder shows only while the box is empty.
    if (SearchHint != null)
      SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    ApplyView();
  }

  void SearchGo_Click(object sender, RoutedEventArgs e) => ApplyView();

  void FilterToggle_Click(object sender, RoutedEventArgs e)
  {
    if (FilterPopup != null) FilterPopup.IsOpen = !FilterPopup.IsOpen;
  }

  void FilterPopup_Closed(object sender, EventArgs e)
  {
    if (FilterToggle == null) return;
    // Index 0 means no filter, so two boxes set past their first item give "絞り込み（2）▼".
    var active = new[] { CustomerFilterBox, ImportanceFilterBox, DueFilterBox, AttributeFilterBox }
        .Count(box => box != null && box.SelectedIndex > 0);
    FilterToggle.Content = active == 0 ? "絞り込み ▼" : $"絞り込み（{active}）▼";
  }

  void SearchBox_KeyDown(object sender, KeyEventArgs e)
  {
    if (e.Key == Key.Enter) ApplyView();
  }

  void SortBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyView();

  void ShowCompleted_Changed(object sender, RoutedEventArgs e) => ApplyView();

  void PeriodFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyView();

  void ListFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyView();

  /// <summary>
  /// Resets all five boxes first, then applies the view once.
  /// </summary>
  void ClearListFilters_Click(object sender, RoutedEventArgs e)
  {
    if (CustomerFilterBox != null) CustomerFilterBox.SelectedIndex = 0;
    if (ImportanceFilterBox != null) ImportanceFilterBox.SelectedIndex = 0;
    if (DueFilterBox != null) DueFilterBox.SelectedIndex = 0;
    if (AttributeFilterBox != null) AttributeFilterBox.SelectedIndex = 0;
    if (CompletionFilterBox != null) CompletionFilterBox.SelectedIndex = 0;
    ApplyView();
  }

  async void New_Click(object sender, RoutedEventArgs e)
  {
    // The flag blocks a second editor while the first is being awaited, and finally clears it even
    // on the early return.
    if (creatingProject) return;
    if (!Permission.CanWriteProjectsNow())
    {
      MessageBox.Show(this, Permission.DeniedFor("プロジェクトを登録する"), "プロジェクト登録",
          MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }
    creatingProject = true;
    try
    {
      // A missing or non-positive login id stops the registration.
      var userId = App.User?.Id ?? 0;
      if (userId <= 0)
      {
        MessageBox.Show(this, "ログイン利用者IDを確認できないため新規登録できません。", "プロジェクト登録",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }
      // The save callback always reports success, and the last save failure is read through a
      // function so the editor sees the current value.
      var editor = new ProjectEditorWindow(null, steps, _ => System.Threading.Tasks.Task.FromResult(true), userId, null,
          () => lastProjectSaveFailure, null) { Owner = this };
      if (await WaitEditorAsync(editor))
      {
        var project = editor.Project;
        // The board is redrawn only when the basic-info hub returns true.
        if (OpenBasicInfoHub(project, this, false)) RefreshBoard();
      }
    }
    finally
    {
      creatingProject = false;
    }
  }
}
