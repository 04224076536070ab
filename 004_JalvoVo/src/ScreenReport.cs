/*
 * Holds one screen's improvement report as JSON with Japanese property names: up to five page
 * images, plus notes placed on a page by a rectangle. Unknown JSON properties are kept in Extra.
 * Normalize rebuilds older single-image data into a first page, replaces nulls and renumbers pages
 * and notes from 1, and AddPage and RemovePage call it first. Add numbers a new note one past the
 * highest existing number, while Remove and RemovePage renumber in list order. The screen's State
 * and count text are derived from its notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalvoVo;

/// <summary>1 画面の改善報告書（画面の完成写真に指摘を乗せたもの）</summary>
public sealed class ScreenReport
{
    /// <summary>
    /// When the page count reaches this cap, AddPage returns the existing last page instead of
    /// adding one.
    /// </summary>
    public const int MaxPages = 5;

    [JsonPropertyName("受付番号")] public string Id { get; set; } = "";
    [JsonPropertyName("内部受付キー")] public string InternalKey { get; set; } = "";
    [JsonPropertyName("受付元種別")] public string SourceKind { get; set; } = "";
    [JsonPropertyName("製品識別")] public string ProductKey { get; set; } = "";
    [JsonPropertyName("アプリ")] public string App { get; set; } = "";
    [JsonPropertyName("画面")] public string Screen { get; set; } = "";
    [JsonPropertyName("日時")] public string When { get; set; } = "";
    [JsonPropertyName("画像")] public string ImageFile { get; set; } = "";
    [JsonPropertyName("ページ")] public List<ReportPage> Pages { get; set; } = new();
    [JsonPropertyName("したいこと")] public string Goal { get; set; } = "";
    [JsonPropertyName("問題の種類")] public string ProblemKind { get; set; } = "";

    public static readonly string[] ProblemKinds =
        { "仕様", "機能", "要望", "機能追加", "その他" };

    [JsonPropertyName("ボス優先度")] public string BossPriority { get; set; } = "";

    public static readonly string[] BossPriorities =
        { "緊急", "最重要", "重要", "将来的" };
    [JsonPropertyName("指摘")] public List<ReportNote> Notes { get; set; } = new();

    /// <summary>知らない項目も省略しない（下位互換ルール）</summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    [JsonIgnore] public int DoneCount => (Notes ?? new()).Count(n => n.BossChecked);
    /// <summary>
    /// For example, five notes with two boss-checked give "2／5 済". Null Notes counts as zero.
    /// </summary>
    [JsonIgnore] public string CountText => $"{DoneCount}／{(Notes ?? new()).Count} 済";

    /// <summary>画面の状態は指摘の一番進んだ段階</summary>
    [JsonIgnore]
    public string State
    {
        // The checks run from most to least finished, and the first match wins. For example, one
        // checked note and one skipped note pass the skipped-or-checked test and give "見送り". One
        // "修正済み" note outranks any number of notes at earlier stages.
        get
        {
            var notes = Notes ?? new List<ReportNote>();
            if (notes.Count == 0) return "指摘なし";
            if (notes.All(n => n.BossChecked)) return "済";
            if (notes.All(n => n.Skipped || n.BossChecked)) return "見送り";
            if (notes.Any(n => n.State == "修正済み")) return "修正済み";
            if (notes.Any(n => n.State == "直しています")) return "直しています";
            if (notes.Any(n => n.State == "改善案が出ました")) return "改善案が出ました";
            if (notes.Any(n => n.State == "担当者が対応中")) return "担当者が対応中";
            return "担当者が未対応";
        }
    }

    public ReportNote Add(double x, double y, double w, double h, string text)
        => Add(x, y, w, h, text, 1);

    /// <summary>
    /// The page number is not checked here; a later Normalize moves an out-of-range page to 1. The
    /// number is the maximum plus one, so notes numbered 1, 2 and 5 give 6. Null text becomes
    /// empty, and the text is trimmed.
    /// </summary>
    public ReportNote Add(double x, double y, double w, double h, string text,
        int page, string screen = "")
    {
        Notes ??= new List<ReportNote>();
        var n = new ReportNote
        {
            No = Notes.Select(v => v.No).DefaultIfEmpty(0).Max() + 1,
            Page = page,
            X = x,
            Y = y,
            W = w,
            H = h,
            Text = (text ?? "").Trim(),
            Screen = (screen ?? "").Trim(),
        };
        Notes.Add(n);
        return n;
    }

    /// <summary>画面にページを足す（5ページまで。最初のページは入口に出した写真）</summary>
    public ReportPage AddPage(string imageFile, string caption, bool pasted)
    {
        Normalize();
        // The returned page alone does not tell the caller whether a page was added.
        if (Pages.Count >= MaxPages) return Pages[^1];
        var p = new ReportPage
        {
            No = Pages.Select(v => v.No).DefaultIfEmpty(0).Max() + 1,
            ImageFile = imageFile ?? "",
            Caption = (caption ?? "").Trim(),
            Pasted = pasted,
        };
        Pages.Add(p);
        if (Pages.Count == 1) ImageFile = p.ImageFile; // 一覧の見た目は写真を保つ
        return p;
    }

    /// <summary>ページを消し、載っている指摘も消す（2ページ目以降だけ）。残りの番号を詰める</summary>
    public bool RemovePage(int pageNo)
    {
        Normalize();
        // Page 1 and non-positive numbers are refused.
        if (pageNo <= 1) return false; // 最初のページは動かさない
        var p = Pages.FirstOrDefault(v => v.No == pageNo);
        if (p == null) return false;
        Pages.Remove(p);
        Notes.RemoveAll(n => n.Page == pageNo);
        // Notes on later pages shift down by one, so removing page 2 of 3 moves page-3 notes to
        // page 2. Both lists are then renumbered 1..n in list order.
        foreach (var n in Notes.Where(n => n.Page > pageNo)) n.Page--;
        for (int i = 0; i < Pages.Count; i++) Pages[i].No = i + 1;
        for (int i = 0; i < Notes.Count; i++) Notes[i].No = i + 1;
        return true;
    }

    /// <summary>そのページに載っている指摘（並び順）</summary>
    public IReadOnlyList<ReportNote> NotesOf(int pageNo)
        => (Notes ?? new()).Where(n => n.Page == pageNo).OrderBy(n => n.No).ToList();

    /// <summary>古い形式（1枚・全指摘付き）を読んだ時の組み立て直し</summary>
    public ScreenReport Normalize()
    {
        ImageFile ??= "";
        Pages ??= new();
        Notes ??= new();
        // Older data with only ImageFile gains a page 1 built from it, captioned with Screen or a
        // default.
        if (Pages.Count == 0 && ImageFile.Length > 0)
            Pages.Add(new ReportPage
            {
                No = 1,
                ImageFile = ImageFile,
                Caption = string.IsNullOrEmpty(Screen) ? "この画面" : Screen,
                Pasted = false,
            });
        // ImageFile always mirrors the first page's image after this line.
        if (Pages.Count > 0) ImageFile = Pages[0]?.ImageFile ?? "";
        for (int i = 0; i < Pages.Count; i++)
        {
            // Null entries are replaced so that later code can dereference every page and note.
            var p = Pages[i] ?? new ReportPage();
            Pages[i] = p;
            p.No = i + 1;
            p.ImageFile ??= "";
            p.Caption ??= "";
            p.PageGoal ??= "";
            p.DidWhat ??= "";
        }
        for (int i = 0; i < Notes.Count; i++)
        {
            var n = Notes[i] ?? new ReportNote();
            Notes[i] = n;
            // Note numbers run across the whole report in list order, not per page.
            n.No = i + 1;
            // A note pointing past the last page, for example page 4 when there are 2 pages, falls
            // back to page 1.
            if (n.Page <= 0 || n.Page > Pages.Count) n.Page = 1;
            n.Text ??= "";
            n.Screen ??= "";
            if (n.Screen.Length == 0)
                n.Screen = Pages.FirstOrDefault(p => p.No == n.Page)?.Caption ?? Screen;
            n.KingReply ??= "";
            n.ProposalWhen ??= "";
            n.Approval ??= "";
            n.ApprovalWhen ??= "";
            n.FixedWhen ??= "";
            n.CheckedWhen ??= "";
            n.PassedTestSummary ??= "";
            n.CheckLocation ??= "";
            n.FixEvidenceHistory ??= new();
        }
        return this;
    }

    public bool Remove(int no)
    {
        Notes ??= new();
        var n = Notes.FirstOrDefault(v => v.No == no);
        if (n == null) return false;
        Notes.Remove(n);
        // Remaining notes are renumbered 1..n, so the next Add continues without gaps.
        for (int i = 0; i < Notes.Count; i++) Notes[i].No = i + 1;
        return true;
    }
}

/// <summary>改善報告書の修正確認記録</summary>
public sealed class FixEvidenceEntry
{
    /// <summary>
    /// Properties missing from the JSON keep their empty-string initial values.
    /// </summary>
    [JsonPropertyName("直したこと")] public string Description { get; set; } = "";
    [JsonPropertyName("合格した試験")] public string PassedTestSummary { get; set; } = "";
    [JsonPropertyName("見る場所")] public string CheckLocation { get; set; } = "";
    [JsonPropertyName("担当者")] public string RecordedBy { get; set; } = "";
    [JsonPropertyName("日時")] public string RecordedWhen { get; set; } = "";
}
