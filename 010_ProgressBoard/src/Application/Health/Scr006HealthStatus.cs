using System;
namespace ProgressBoard.Application.Health;

/// <summary>
/// State and reason contract for Scr-006.
/// </summary>
/// <param name="State">正常 when all conditions are met; 異常 when any one is not met.</param>
/// <param name="Summary">"正常" or "異常：＜not met reason＞".</param>
/// <param name="IsFault">True only when State == "異常".</param>
public sealed record Scr006HealthStatus(string State, string Summary, bool IsFault)
{
    /// <summary>
    /// Fix guidance shown when the project data store cannot be read.
    /// </summary>
    public const string PlaceFixHint = "社内のネットワークにつながっているかを確かめてください。管理者は［IXVOFEN 設定］の［つながるか試す］を押してください。";

    /// <summary>
    /// Fix guidance shown for login failures.
    /// </summary>
    public const string LoginFixHint = "デスクトップの「IXVOFEN」から開き直してください。";
    /// <summary>
    /// The store check runs first, so when both checks fail only the storage reason is shown. A
    /// blank failure text falls back to a default reason. Non-blank text is trimmed and followed by
    /// the matching fix hint.
    /// </summary>
    public static Scr006HealthStatus Evaluate(bool projectStoreReadable,string? projectStoreFailure,bool commonLoginConfirmed,string? commonLoginFailure){if(!projectStoreReadable){var r=string.IsNullOrWhiteSpace(projectStoreFailure)?"会社のデータの保存領域（共有フォルダー）に届きません。":projectStoreFailure!.Trim();return new("異常",$"異常：{r} {PlaceFixHint}",true);}if(!commonLoginConfirmed){var r=string.IsNullOrWhiteSpace(commonLoginFailure)?"共通ログインから開いていません。":commonLoginFailure!.Trim();return new("異常",$"異常：{r} {LoginFixHint}",true);}return new("正常","正常",false);}
}
