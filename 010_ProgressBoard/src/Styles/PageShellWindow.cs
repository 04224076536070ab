using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard.Styles;

/// <summary>画面の中身を、共通の地の色と余白の枠に入れる。</summary>
public static class PageShellWindow
{
    public static Border Wrap(UIElement content)
    {
        var shell = new Border { Child = content, Padding = new Thickness(16, 12, 16, 12) };
        shell.SetResourceReference(Border.BackgroundProperty, "PageBg");
        shell.SetResourceReference(Control.FontFamilyProperty, "UiFont");
        return shell;
    }
}
