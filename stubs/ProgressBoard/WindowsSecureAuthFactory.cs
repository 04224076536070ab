// STAND-IN: the Windows sign-in that would give the outsourcing mail window (010) a mail token for
// the sender. Sign-in services are not rebuilt: the dialog host only says that no mail sign-in is
// available, and AccessTokenAsync never hands out a token, so GraphRestOutsourceMailTransport
// refuses every send and the window records it as failed.
using System.Windows.Controls;

namespace ProgressBoard.Outsourcing;

public static class WindowsSecureAuthFactory
{
    public static WindowsSecureAuthDialogHost StartDialogHost() => new();

    /// <summary>The sender's mail token; this stand-in has none.</summary>
    public static Task<string?> AccessTokenAsync(string account, CancellationToken ct) => Task.FromResult<string?>(null);
}

public sealed class WindowsSecureAuthDialogHost : TextBlock
{
    public WindowsSecureAuthDialogHost()
    {
        TextWrapping = System.Windows.TextWrapping.Wrap;
        Margin = new System.Windows.Thickness(0, 6, 0, 0);
    }

    public void Start(string person) =>
        Text = $"{person} さんのメールへのサインインは、この版にはありません（送ると「送信失敗」になります）。";
}
