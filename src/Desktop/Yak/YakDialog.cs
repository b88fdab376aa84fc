/*
 * Shows modal text dialogs whose only input is their buttons. Build makes a 420-wide,
 * non-resizable window centred on its owner. Its height fits the content, and it holds the title,
 * the text and an empty button panel handed back through out. AskAsync and InfoAsync add themed
 * buttons to that panel and await ShowDialog until the window closes. AskAsync returns true only
 * if its yes button was clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace v2rayN.Desktop.Yak;

/// <summary>
/// Собственные Yak-диалоги — только текст + кнопки.
/// </summary>
public static class YakDialog
{
    /// <summary>Да/Нет. Возвращает true при «Да».</summary>
    public static async Task<bool> AskAsync(Window owner, string text, string title = "Yak VPN",
        string yes = "Да", string no = "Нет")
    {
        // Stays false unless the yes button sets it, so closing through No or the window frame
        // returns false.
        var result = false;
        var win = Build(title, text, out var buttons);

        // Both button themes are looked up by key in the application resources on every call.
        var yesBtn = new Button { Content = yes, Theme = (Avalonia.Styling.ControlTheme)Avalonia.Application.Current!.FindResource("YakBigButton")!, Margin = new Thickness(0) };
        var noBtn = new Button { Content = no, Theme = (Avalonia.Styling.ControlTheme)Avalonia.Application.Current!.FindResource("YakGhostButton")!, Margin = new Thickness(0, 8, 0, 0) };
        // The flag is set before Close, so it is already true when the awaited ShowDialog resumes.
        yesBtn.Click += (_, _) => { result = true; win.Close(); };
        noBtn.Click += (_, _) => win.Close();
        buttons.Children.Add(yesBtn);
        buttons.Children.Add(noBtn);

        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>Информационный ответ «Понятно».</summary>
    public static async Task InfoAsync(Window owner, string text, string title = "Yak VPN")
    {
        var win = Build(title, text, out var buttons);

        var ok = new Button { Content = "Понятно", Theme = (Avalonia.Styling.ControlTheme)Avalonia.Application.Current!.FindResource("YakBigButton")!, Margin = new Thickness(0) };
        ok.Click += (_, _) => win.Close();
        buttons.Children.Add(ok);

        await win.ShowDialog(owner);
    }

    private static Window Build(string title, string text, out StackPanel buttons)
    {
        // Passed out empty but already placed last in the panel, so buttons the caller adds appear
        // under the text.
        buttons = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };

        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 20) };
        panel.Children.Add(new TextBlock { Text = title, Classes = { "head" }, FontSize = 18 });
        panel.Children.Add(new TextBlock { Text = text, Classes = { "lead" }, Margin = new Thickness(0, 10, 0, 0), Opacity = 0.85 });
        panel.Children.Add(buttons);

        var win = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel
        };
        // The "yak" class lets application styles target these dialog windows.
        win.Classes.Add("yak");
        return win;
    }
}
