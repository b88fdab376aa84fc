using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using ServiceLib.Tests;
using ServiceLib.Yak;
using ServiceStub;
using v2rayN.Desktop.Yak;
using YakExample;
using static Desktop.Tests.ViewTestKit;

namespace Desktop.Tests;

/// <summary>The Yak controls in the example's host window against the VPN Pay stand-in, used as a new user does.</summary>
public class YakViewTests
{
    [AvaloniaFact]
    public async Task ANewUserRegistersWithTheMailedCodeGetsTheTrialServersAndSearchesThem()
    {
        var window = NewHostWindow();
        var auth = window.View.FindControl<YakAuthPanel>("authPanel")!;
        await GalvimexTestKit.Until(() => auth.IsEffectivelyVisible);

        // Registration: e-mail, the code the stand-in mailed (and wrote to its console), a password.
        var email = $"u{Guid.NewGuid():N}@test.example";
        Click(window, auth.FindControl<Button>("btnSwitch")!);
        auth.FindControl<TextBox>("txtEmail")!.Text = email;
        Click(window, auth.FindControl<Button>("btnGo")!);
        await GalvimexTestKit.Until(() => YakPayRoutes.LastCode(email) != null);
        // The stand-in keeps the code before its answer reaches the panel; the code box opens with that answer.
        await GalvimexTestKit.Until(() => auth.FindControl<TextBox>("txtCode")!.IsVisible);
        auth.FindControl<TextBox>("txtCode")!.Text = YakPayRoutes.LastCode(email);
        await GalvimexTestKit.Until(() => auth.FindControl<TextBox>("txtPassword2")!.IsVisible);
        auth.FindControl<TextBox>("txtPassword")!.Text = "long enough pass";
        auth.FindControl<TextBox>("txtPassword2")!.Text = "long enough pass";
        Click(window, auth.FindControl<Button>("btnGo")!);

        // The new account gets the trial; its subscription's servers are listed on the home screen.
        var list = window.View.FindControl<StackPanel>("serverList")!;
        await GalvimexTestKit.Until(() => Texts(list).Contains("Финляндия"), 20000);
        Assert.True(window.View.FindControl<Control>("panelHome")!.IsVisible);
        Assert.Contains("Германия", Texts(list));

        window.View.FindControl<TextBox>("txtSearch")!.Text = "фин";
        await GalvimexTestKit.Until(() => !Texts(list).Contains("Германия"));
        Assert.Contains("Финляндия", Texts(list));
        window.View.FindControl<TextBox>("txtSearch")!.Text = "zzz";
        await GalvimexTestKit.Until(() => Texts(list).Contains("Ничего не найдено"));
        // Closing stops the view's timers, which would otherwise keep polling during later tests.
        window.Close();
    }

    [AvaloniaFact]
    public async Task APastedLinkUnderTheConfiguredSubscriptionAddressIsAdded()
    {
        var window = NewHostWindow();
        await GalvimexTestKit.Until(() => window.View.FindControl<Control>("panelWelcome")!.IsVisible);

        // The stand-in's link is http and under a path, unlike the service's own address form.
        var (_, path) = SubscriptionRoutes.Issue(null, 0, DateTimeOffset.FromUnixTimeSeconds(0));
        await window.Clipboard!.SetTextAsync(StubServer.BaseUrl + path);
        Click(window, window.View.FindControl<Button>("btnPaste")!);

        var list = window.View.FindControl<StackPanel>("serverList")!;
        await GalvimexTestKit.Until(() => Texts(list).Contains("Германия"), 20000);
        Assert.True(window.View.FindControl<Control>("panelHome")!.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheAddDevicesSheetTellsOfAFailedDeviceOffer()
    {
        // Signed out, the stand-in answers the offer but refuses the device offer.
        PointAtTheStandIn();
        var window = new Window { Content = new YakRenewSheet(addDevices: true) };
        window.Show();

        const string failed = "Не удалось связаться с сервером Yak VPN. Проверьте интернет и попробуйте ещё раз.";
        const string noSubscription = "Сейчас добавить устройства нельзя: нет активной подписки.";
        await GalvimexTestKit.Until(() => Texts(window).Intersect([failed, noSubscription]).Any());
        Assert.Contains(failed, Texts(window));
        window.Close();
    }

    /// <summary>A fresh config pointed at the stand-in, and the example's window holding the view, shown.</summary>
    private static YakHostWindow NewHostWindow()
    {
        PointAtTheStandIn();
        var window = new YakHostWindow();
        window.Show();
        return window;
    }

    private static void PointAtTheStandIn()
    {
        TestEnv.Fresh();
        YakSettings.Instance.PayUrl = StubServer.BaseUrl + "/vpnpay";
        YakSettings.Instance.SubUrl = StubServer.BaseUrl + "/sub/";
        YakExampleApp.AddYakResources(Application.Current!);
    }

    private static List<string?> Texts(Visual root)
    {
        return root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
    }
}
