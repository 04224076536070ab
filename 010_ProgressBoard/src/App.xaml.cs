/*
 * Holds app-wide static state: the person, the board window shown now, the broker session and the
 * last menu choice. TrustResolvedAdminAccess trusts the signed-in user's role, logs that user in,
 * then gives the open board a new tab gate.
 */
using System.Net.Http;
using System.Windows;
using LandeRia.Storage;
using LandeRia.Wpf;
using AltaRo;
using JalvoVo;

namespace ProgressBoard;

public partial class App : System.Windows.Application
{
    public static string? CurrentPerson;

    /// <summary>一つの画面でいま開いている板。タブバーで切り替わる。</summary>
    public static MainWindow? CurrentBoardWindow { get; set; }

    public static CentralSessionContext? BrokerCentralSession { get; set; }
    public static IxvoFenMenuChoice LastAiMenuChoice { get; set; } = IxvoFenMenuChoice.None;

    public static void TrustResolvedAdminAccess()
    {
        if (App.User is { } user)
        {
            ScreenAccessLogic.TrustResolvedAdministrator(user.Role);
            VisibilityLogic.Login(user.Name);
        }

        MainWindow? window = App.CurrentBoardWindow;
        if (window is not null)
        {
            // The gate is built from CurrentRole after the call above, so it sees whatever that
            // call set. The board is redrawn only once it has loaded, and nothing happens when no
            // board window exists.
            window.TabGate = new ScreenAccessLogic(ScreenAccessLogic.CurrentRole);
            if (window.IsLoaded) window.RefreshBoard();
        }
    }
}
