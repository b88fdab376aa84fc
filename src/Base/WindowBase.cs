using System.Windows;
using ReactiveUI;

namespace v2rayN.Base;

/// <summary>
/// Base of the program's ReactiveUI windows: it gives the window back the size saved for it (see
/// UiShellManager.StorageUI) once it is loaded.
/// </summary>
public class WindowBase<TViewModel> : ReactiveWindow<TViewModel> where TViewModel : class
{
    public WindowBase()
    {
        Loaded += OnLoaded;
    }

    protected virtual void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Sizes are saved under the window's type name, e.g. "ModernMainWindow".
        var size = AppManager.Instance.Config.UiItem.WindowSizeItem.FirstOrDefault(t => t.TypeName == GetType().Name);
        if (size is { Width: > 0, Height: > 0 })
        {
            Width = size.Width;
            Height = size.Height;
        }
    }
}
