using ReactiveUI;
using ServiceLib.Models.Entities;

namespace ServiceLib.ViewModels;

/// <summary>The check page (each server tested) and the advice shown when connecting fails.</summary>
public partial class GalvimexHomeViewModel
{
    private bool _showConnError;

    public bool ShowConnError
    {
        get => _showConnError;
        private set
        {
            this.RaiseAndSetIfChanged(ref _showConnError, value);
            RefreshStatus();
        }
    }

    private async Task ShowConnErrorAsync(ProfileItem failed)
    {
        ShowConnError = true;
        await Task.CompletedTask;
    }

    private void HideConnError()
    {
        ShowConnError = false;
    }
}
