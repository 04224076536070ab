/*
 * Adds an administrator mark to application windows as they load. One class handler is registered
 * on the Loaded event of every Window. While the admin flag is on, it wraps the window's content
 * in a Grid together with a small star label that does not react to input. Enable can be called
 * again to flip the flag, but it registers the handler only once. Errors while wrapping are
 * swallowed so a window still opens.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AltaRo.Wpf;

public static class BrilevioRoleMark
{
    public const string MarkName = "BrilevioRoleMark_管理者の印";

    private static bool 登録ずみ;
    private static bool 管理者;

    public static void Enable(bool isAdmin)
    {
        // The flag is stored before the guard, so a later call still turns the mark on or off for
        // windows loaded after it without adding a second handler.
        管理者 = isAdmin;
        if (登録ずみ)
        {
            return;
        }

        登録ずみ = true;
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(窓が開いた));
    }

    private static void 窓が開いた(object sender, RoutedEventArgs e)
    {
        if (!管理者)
        {
            return;
        }

        if (sender is not Window 窓)
        {
            return;
        }

        try
        {
            付ける(窓);
        }
        catch (Exception)
        {
        }
    }

    private static void 付ける(Window 窓)
    {
        if (窓.Content is not UIElement 元)
        {
            return;
        }

        // A Grid that already holds a child named MarkName was wrapped on an earlier Loaded, so
        // reloading a window does not stack marks.
        if (窓.Content is Grid 土台 && 土台.Children.OfType<FrameworkElement>()
            .Any(x => x.Name == MarkName))
        {
            return;
        }

        // The content must be detached first, because an element can have only one parent and
        // adding it to the new Grid while the window still owns it would throw.
        窓.Content = null;

        var 箱 = new Grid();
        箱.Children.Add(元);
        箱.Children.Add(印());
        窓.Content = 箱;
    }

    private static TextBlock 印()
    {
        var 印 = new TextBlock
        {
            Name = MarkName,
            Text = "★",
            ToolTip = "管理者として入っています",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(11, 118, 196)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6, 0, 0, 4)
        };
        // With hit testing off, clicks and focus pass through to the content under the star.
        印.IsHitTestVisible = false;
        印.Focusable = false;
        return 印;
    }
}
