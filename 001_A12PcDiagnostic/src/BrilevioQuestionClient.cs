using System.Runtime.CompilerServices;
using System.Windows;
using JalvoVo;

namespace A12.PcDiagnostic;

/// <summary>
/// 画面に「質問」を付ける。置き方は JalvoVo の質問の棒に任せ、画面IDだけを窓ごとに覚える。
/// 送り先（ImproveButtons.ReleaseFor）が決まっていない間はボタンを置かない。
/// </summary>
public static class BrilevioQuestionClient
{
    public const string AppName = "PC診断";

    private static readonly ConditionalWeakTable<Window, string> screenIds = new();

    public static void AttachButton(Window window, string screenId, string screenName)
    {
        screenIds.AddOrUpdate(window, screenId);
        ImproveButtons.ScreenIdFor ??= w => screenIds.TryGetValue(w, out var id) ? id : null;
        ImproveButtons.AttachTo(window, AppName, screenName);
    }
}
