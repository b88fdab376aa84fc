using System.Windows.Controls;
using v2rayN.Manager;

namespace v2rayN.Views;

/// <summary>
/// The update check shown in the modern shell's dialog: the status and download link come from the
/// classic window's ProfilesViewModel, which runs the check.
/// </summary>
public partial class CheckUpdateView : UserControl
{
    public CheckUpdateView()
    {
        InitializeComponent();
        var profiles = UiShellManager.Instance.Classic?.Profiles;
        DataContext = profiles;
        btnCheck.Click += async (_, _) =>
        {
            if (profiles != null)
            {
                btnCheck.IsEnabled = false;
                await profiles.CheckUpdateAsync();
                btnCheck.IsEnabled = true;
            }
        };
        btnDownload.Click += (_, _) => profiles?.OpenAppDownload();
    }
}
