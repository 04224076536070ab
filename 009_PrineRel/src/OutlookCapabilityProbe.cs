/*
 * Turns an Outlook state snapshot from an injected source into a supported-or-not verdict with a
 * code and guidance text. Inspect runs its checks in a fixed order: bitness, COM registration,
 * failure text, version, then profile name. It returns at the first check that fails, so a
 * snapshot with several problems reports only the earliest.
 */
using System;
using Microsoft.Win32;

namespace PrineRel;

public sealed record OutlookCapabilitySnapshot(
    bool ComRegistered,
    string Version,
    string OfficeBitness,
    string ProfileName,
    string Failure,
    string? MailboxAddress = null);
public sealed record OutlookCapability(
    bool Supported,
    string Code,
    string Guidance,
    string Version,
    string ProfileName,
    string? MailboxAddress = null);
public sealed class OutlookCapabilityProbe
{
    private readonly IOutlookCapabilitySource _source;
    public OutlookCapabilityProbe(IOutlookCapabilitySource source) => _source = source;
    public OutlookCapability Inspect()
    {
        var snapshot = _source.Inspect();
        // The check is skipped when the snapshot bitness is blank, so an unknown Office bitness
        // never blocks; the comparison ignores case.
        var currentBitness = Environment.Is64BitProcess ? "x64" : "x86";
        if (!string.IsNullOrWhiteSpace(snapshot.OfficeBitness) &&
            !string.Equals(snapshot.OfficeBitness, currentBitness, StringComparison.OrdinalIgnoreCase))
        {
            return new(
                false,
                "BITNESS_MISMATCH",
                $"AIメール({currentBitness})とClassic Outlook({snapshot.OfficeBitness})の32/64bitが一致していません。同じbitnessのAIメールを使用してください。",
                snapshot.Version,
                snapshot.ProfileName,
                null);
        }
        if (!snapshot.ComRegistered)
        {
            return new(
                false,
                "COM_NOT_REGISTERED",
                "Classic Outlookが見つかりません。Classic Outlook 2010/2013/2016/2019/2021/LTSCをインストールし、Outlook.Applicationが登録されていることを確認してください。new Outlookは現在対象外です。",
                snapshot.Version,
                snapshot.ProfileName,
                null);
        }
        if (!string.IsNullOrWhiteSpace(snapshot.Failure))
            return new(false, "OUTLOOK_UNAVAILABLE", "Classic Outlookへ接続できません。Outlookを起動し、メールプロファイルを選択してから再試行してください。",
                snapshot.Version, snapshot.ProfileName, null);
        // A null or non-numeric version, such as "abc", fails to parse and is reported as
        // unsupported.
        if (!TryMajor(snapshot.Version, out var major))
            return new(false, "VERSION_UNSUPPORTED", "対応するClassic Outlookは2010/2013/2016/2019/2021/LTSCです。Microsoft 365/new Outlook対応は後続範囲です。", snapshot.Version, snapshot.ProfileName);
        // Only majors 14 through 16 pass; for example "16.0.1234" gives 16 and passes, while
        // "17.0" is rejected.
        if (major is < 14 or > 16)
            return new(false, "VERSION_UNSUPPORTED", "対応するClassic Outlookは2010/2013/2016/2019/2021/LTSCです。Microsoft 365/new Outlook対応は後続範囲です。", snapshot.Version, snapshot.ProfileName);
        if (string.IsNullOrWhiteSpace(snapshot.ProfileName))
            return new(false, "PROFILE_MISSING", "Classic Outlookのメールプロファイルがありません。Outlookを起動してプロファイル設定を完了してから再試行してください。", snapshot.Version, snapshot.ProfileName);
        // The mailbox address is carried only on this success path; every failure result leaves it
        // null.
        return new(true, "SUPPORTED", "Classic Outlookへ接続できます。", snapshot.Version, snapshot.ProfileName, snapshot.MailboxAddress);
    }
    /// <summary>
    /// The split stops at the first dot, so "16.0.5" yields "16". A null version makes the whole ?.
    /// chain null, and TryParse then returns false.
    /// </summary>
    private static bool TryMajor(string version, out int major) => int.TryParse(version?.Split('.', 2)[0], out major);
}
