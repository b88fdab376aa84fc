/*
 * Drives the Galvimex home view and popover headlessly against a real GalvimexHomeViewModel,
 * clicking controls by their visible text through the ViewTestKit helpers and then checking view
 * model state. Each test first builds the config and servers in NewVm, then makes the view model
 * and shows it in a window or popover. It lays the view out before clicking, so controls found by
 * name or text are already arranged. Results of async commands are polled with
 * GalvimexTestKit.Until instead of being checked straight after a click.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ServiceLib.Models.Entities;
using ServiceLib.Tests;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Views;
using static Desktop.Tests.ViewTestKit;

namespace Desktop.Tests;

/// <summary>The home view and the popover with the real view model, clicked as a user does.</summary>
public class GalvimexViewTests
{
    /// <summary>
    /// AvaloniaFact runs the test on the headless Avalonia UI thread, which is why NewVm pushes the
    /// blocking setup off it.
    /// </summary>
    [AvaloniaFact]
    public async Task HomeViewOpensAndALocationIsPickedFromTheServersPage()
    {
        var vm = await NewVm(Server("Амстердам"), Server("Франкфурт"));
        var (window, view) = Show(new GalvimexHomeView { DataContext = vm });
        // With servers already in the config, the home page shows and the first-run panel stays
        // hidden.
        Assert.True(view.FindControl<Control>("pageHome")!.IsVisible);
        Assert.False(view.FindControl<Control>("firstRun")!.IsVisible);

        Click(window, view, "Серверы");
        Assert.True(view.FindControl<Control>("pagePicker")!.IsVisible);
        // Picking a named location must also clear IsAutoChoice; the selection lands
        // asynchronously, hence the wait.
        Click(window, view, "Франкфурт");

        await GalvimexTestKit.Until(() => vm.Locations.Single(t => t.Name == "Франкфурт").IsSelected);
        Assert.False(vm.IsAutoChoice);
    }

    [AvaloniaFact]
    public async Task AReportIsSentFromItsSheetAndEscapeClosesTheLogoutSheet()
    {
        var vm = await NewVm(Server("Амстердам"));
        var (window, view) = Show(new GalvimexHomeView { DataContext = vm });

        Click(window, view, "Сообщить о проблеме");
        Click(window, view, "Медленно работает");
        Click(window, view, "Отправить");
        await GalvimexTestKit.Until(() => vm.ReportSent);
        // The stub keeps the sent report, which holds the chip key "slow" rather than its label
        // "Медленно работает".
        Assert.Contains("slow", await GalvimexTestKit.Text(HttpMethod.Get, "reports"));
        Click(window, view, "Закрыть");

        Click(window, view, "Настройки");
        Click(window, view, "Выйти");
        Assert.True(view.FindControl<Control>("logoutSheet")!.IsVisible);
        // Escape goes to the window and not to a button, so closing the logout sheet depends on
        // the view's key handling.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await GalvimexTestKit.Until(() => !vm.ShowLogoutConfirm);
    }

    [AvaloniaFact]
    public async Task PopoverBindsTheHomeViewModel()
    {
        var vm = await NewVm(Server("Амстердам"));
        var popover = new GalvimexPopover { DataContext = vm };
        popover.Show();
        Layout(popover);
        // The popover shows the view model's StatusText as the text of some TextBlock.
        Assert.Contains(popover.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.StatusText);

        // The country title also acts as the button that opens the location list.
        Click(popover, popover, vm.CountryTitle);
        Click(popover, popover, "Амстердам");

        await GalvimexTestKit.Until(() => vm.Locations[0].IsSelected);
        // With a single server, picking it makes its name the country title.
        Assert.Equal("Амстердам", vm.CountryTitle);
    }

    /// <summary>The kit's fresh config and servers, then a view model made on the UI thread.</summary>
    private static async Task<GalvimexHomeViewModel> NewVm(params ProfileItem[] servers)
    {
        // The kit waits on the store synchronously, which would block the UI thread's own continuations.
        await Task.Run(() => GalvimexTestKit.NewConfig(servers));
        // The view model is made only after the config exists, and on the calling UI thread.
        return new GalvimexHomeViewModel();
    }

    private static ProfileItem Server(string name)
    {
        // The servers differ only by Remarks, the name the view shows and the tests click.
        return new ProfileItem { Remarks = name, Address = "127.0.0.1", Port = 9 };
    }

    private static (Window, GalvimexHomeView) Show(GalvimexHomeView view)
    {
        // The window is shown and laid out before returning, so Click can find controls by their
        // text.
        var window = new Window { Width = 1000, Height = 720, Content = view };
        window.Show();
        Layout(window);
        return (window, view);
    }
}
