/*
 * Hosts a popup window that raises events for opening the main window, quitting and being hidden,
 * and leaves those actions to the subscribers. The country button shows or hides the country list
 * and swaps its chevron, and any button click inside the list collapses it again. Losing focus or
 * pressing Escape goes through HideSelf, and the resulting visibility change fires Hidden.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI.Primitives;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>
/// GALVIMEX statusbar popover: brand header, power row, country row with its
/// dropdown, live stats, plan footer and footer actions. Brushes come from the
/// Term* resources (DynamicResource, so it follows the app's dark/light toggle).
/// </summary>
public partial class GalvimexPopover : Window
{
    public event System.Action? OpenMainRequested;
    public event System.Action? QuitRequested;
    public event System.Action? Hidden;

    public GalvimexPopover()
    {
        InitializeComponent();

        if (OperatingSystem.IsMacOS())
        {
            FontFamily = new FontFamily("Helvetica Neue");
        }

        btnOpen.Click += (_, _) => OpenMainRequested?.Invoke();
        btnQuit.Click += (_, _) => QuitRequested?.Invoke();
        btnRenew.Click += OnRenewClick;
        btnCountry.Click += (_, _) =>
        {
            countryList.IsVisible = !countryList.IsVisible;
            // The geometry is chosen from the list's new visibility, so this line must run after
            // the toggle.
            countryChevron.Data = Geometry.Parse(countryList.IsVisible ? "M1 5 L5 1 L9 5" : "M1 1 L5 5 L9 1");
        };

        // 失焦收起
        Deactivated += (_, _) => HideSelf();

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                HideSelf();
            }
        };

        // 弹层隐藏时发出通知
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && !IsVisible)
            {
                Hidden?.Invoke();
            }
        };

        // 选节点后折叠节点列表，避免下次打开还停留在节点选择状态
        countryList.AddHandler(Button.ClickEvent, (_, _) =>
        {
            // Direct plus Bubble routing catches clicks from the buttons inside the list as they
            // bubble up to it.
            countryList.IsVisible = false;
            countryChevron.Data = Geometry.Parse("M1 1 L5 5 L9 1");
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void HideSelf()
    {
        // The guard skips Hide when the window is already hidden, for example when deactivation
        // follows an Escape press.
        if (IsVisible)
        {
            Hide();
        }
    }

    /// <summary>
    /// 把弹层水平居中于给定位置(按主屏缩放换算物理坐标)，并限制在所在屏幕的工作区内
    /// centerX/topY 为屏幕上的逻辑坐标
    /// </summary>
    public void PlaceUnder(double centerX, double topY)
    {
        // The scale comes from the primary screen, not from the target screen. With centerX 500,
        // Width 300 and scale 2, x = (500 - 150) * 2 = 700.
        var scale = Screens.Primary?.Scaling ?? 1;
        var x = (centerX - Width / 2) * scale;
        var y = (topY - 4) * scale;

        var area = Screens.ScreenFromPoint(new PixelPoint((int)(centerX * scale), (int)(topY * scale)))?.WorkingArea;
        if (area is { } bound)
        {
            // Only x is clamped. Math.Max keeps the upper bound at or above bound.X, so a window
            // wider than the area is pinned to its left edge.
            x = Math.Clamp(x, bound.X, Math.Max(bound.X, bound.Right - Width * scale));
        }

        Position = new PixelPoint((int)Math.Round(x), (int)Math.Round(y));
    }

    private void OnRenewClick(object? sender, RoutedEventArgs e)
    {
        OpenMainRequested?.Invoke();

        // The main window is requested even when no view model is set. The empty handlers ignore
        // the command's result and its errors.
        var vm = DataContext as GalvimexHomeViewModel;
        if (vm == null)
        {
            return;
        }
        vm.RenewCmd.Execute().Subscribe(_ => { }, _ => { });
    }
}
