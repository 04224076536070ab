/*
 * Opens a modal help window for one screen ID. A page from the help folder is preferred when its
 * extra data holds a string "画面ID" equal to the ID. Otherwise a built-in page is chosen: one of
 * five fixed screen IDs, or a generic page for any other ID, including null. Page numbers the
 * steps from 1 and points the image at a PNG named after the screen ID. ShowDialog blocks until
 * the window closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace ProgressBoard
{
    /// <summary>
    /// 画面ごとの利用方法の窓を開く。どの画面から押しても同じ説明を見せないよう、画面IDで分け、
    /// 使い方フォルダにある画面ごとの説明を読む。
    /// まだ無い画面は、決まった説明を見せる。
    /// </summary>
    public static class ScreenHelp
    {
        /// <summary>その画面の説明窓を開く。説明が無くてもほかの説明では代わりをしない。</summary>
        public static void Open(Window owner, string screenId)
        {
            // いちばん優先するのは、使い方フォルダに置いた説明
            var fromFolder = FromHelpFolder(screenId);
            // A folder page wins outright; the return below keeps the built-in page from also
            // opening.
            if (fromFolder != null)
            {
                var folderwindow = new HelpWindow(new[] { fromFolder })
                {
                    Owner = owner,
                    Title = fromFolder.Name + "｜利用方法"
                };
                folderwindow.ShowDialog();
                return;
            }

            // IDs must match exactly; a null or unknown ID falls to the generic arm.
            HelpPage page = screenId switch
            {
                "SCR-006" => Page(screenId, "ログイン後メイン", "自分が次に進めるプロジェクトを見つけ、正規の画面を開く入口です。",
                    "検索または緊急・Pin・通常からプロジェクトを選びます", "［開く］でプロジェクトの表紙へ進みます",
                    "［線表］は対象を絞った日程画面を開きます", "保存結果は一覧・calendarへ反映されます",
                    "権限のない操作は表示または保存されません"),
                "SCR-008" => Page(screenId, "プロジェクト基本情報", "プロジェクト名・属性・参加者を保存し、そのプロジェクトの表紙へ進む画面です。",
                    "必須項目を入力します", "左の一覧で現在のプロジェクトを確認します",
                    "［保存］で基本情報をまとめて保存します", "保存後はプロジェクトの表紙からLタスクを作成します",
                    "取消・入力不備では保存しません"),
                "SCR-009" => Page(screenId, "Lタスク", "このプロジェクトのLタスクを確認し、その配下のMタスクへ進む画面です。",
                    "左の一覧で現在のLタスクを確認します", "［Mタスクを作る］で同じLタスクに保存します",
                    "［開く］で選んだMタスクへ進みます", "［このLタスクの日程を入力］はLタスク全体または範囲内タスクへ保存します",
                    "戻るとプロジェクトの表紙へ戻ります"),
                "SCR-010" => Page(screenId, "Mタスク", "このLタスク配下のSタスクを作成・確認する画面です。",
                    "左の一覧で現在地を確認します", "［Sタスクを作る］で同じMタスクに保存します",
                    "Sタスク名を押すと詳細を開きます", "日程はこのMタスク配下のSタスクだけへ保存します",
                    "失敗時は入力や既存Sタスクを消しません"),
                "SCR-012" => Page(screenId, "プロジェクト日程",
                    "このプロジェクトの予定を、参加メンバー・開始と終了・作業内容とともに登録する画面です。",
                    "必要なときだけ、対象のSタスクを選びます", "プロジェクトの参加メンバーから担当を選びます",
                    "開始・終了の日時と作業内容を入れます", "［保存］を押すと、この予定を登録します",
                    "カレンダーや工程表にも、この予定が反映されます"),
                // ほかの画面は、共通の説明にする。
                _ => Page(screenId, "この画面の利用方法", "画面固有の取説を準備中です。業務データは変更しません。",
                    "画面の目的を確認します", "許可された操作だけを行います",
                    "保存後の反映先を確認します", "戻る操作で元の画面へ戻ります"),
            };
            // The window gets only this one page, so no other screen's help is reachable from it.
            var window = new HelpWindow(new[] { page })
            {
                Owner = owner,
                Title = page.Name + "｜利用方法"
            };
            window.ShowDialog();
        }

        /// <summary>使い方フォルダにある <see cref="HelpPage"/> を取り出す。画面識別子が同じ物が無ければnull。</summary>
        internal static HelpPage FromHelpFolder(string screenId, string folder = null)
        {
            // The first matching page in LoadAll order is returned; entries whose "画面ID" is
            // missing or not a JSON string are skipped, and the ordinal compare needs exact case
            // and text.
            return HelpPage.LoadAll(folder)
                .FirstOrDefault(page => page.AdditionalData != null
                    && page.AdditionalData.TryGetValue("画面ID", out var v)
                    && v.ValueKind == System.Text.Json.JsonValueKind.String
                    && string.Equals(v.GetString(), screenId, StringComparison.Ordinal));
        }

        // 開いたその画面の代わりに別の画面を見せないよう、
        // 取説に無い画面の説明は、画面IDごとに作る
        private static HelpPage Page(string screenId, string name, string lead, params string[] steps)
        {
            // Images resolve from the application base directory, not the working directory, e.g.
            // "SCR-008" gives <base>/使い方/SCR-008.png; whether that file exists is not checked
            // here.
            var dir = AppContext.BaseDirectory;
            // The name joins ID and title, e.g. "SCR-009 Lタスク", and the steps become tags numbered
            // 1, 2, 3 and so on in argument order.
            return new HelpPage
            {
                Name = screenId + " " + name,
                Lead = lead,
                Tags = steps.Select((s, i) => new HelpTag
                {
                    Number = i + 1,
                    Word = s
                }).ToList(),
                ImagePath = Path.Combine(dir, "使い方", screenId + ".png")
            };
        }
    }
}
