using Avalonia.Controls;
using Avalonia.Platform;
using v2rayN.Desktop.Yak;

namespace YakExample;

/// <summary>The window holding YakView; closing it hides it to the tray.</summary>
public class YakHostWindow : Window
{
    public YakView View { get; } = new();

    public YakHostWindow()
    {
        Title = "Yak VPN";
        Width = 900;
        Height = 680;
        MinWidth = 640;
        MinHeight = 520;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://v2rayN/Assets/NotifyIcon1.ico")));
        Content = View;
        Closing += (_, e) =>
        {
            // Only the user's close is turned into hiding; the program's own shutdown closes it.
            if (!e.IsProgrammatic)
            {
                e.Cancel = true;
                Hide();
            }
        };
    }

    public void ShowWindow()
    {
        Show();
        Activate();
    }
}
