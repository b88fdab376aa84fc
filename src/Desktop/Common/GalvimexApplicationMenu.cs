/*
 * On macOS, adds an About item to the application's native menu that opens the main window on its
 * settings page. Install creates and attaches a menu if the app has none. It then swaps the
 * framework's default About entry in place, or inserts the item first when neither entry is
 * present.
 */
using Avalonia;
using Avalonia.Controls;

namespace v2rayN.Desktop.Common;

internal static class GalvimexApplicationMenu
{
    public static void Install()
    {
        if (!OperatingSystem.IsMacOS() || Application.Current is not { } app)
        {
            return;
        }
        var nativeMenu = NativeMenu.GetMenu(app);
        if (nativeMenu is null)
        {
            nativeMenu = new NativeMenu();
            NativeMenu.SetMenu(app, nativeMenu);
        }

        for (var i = 0; i < nativeMenu.Items.Count; i++)
        {
            if (nativeMenu.Items[i] is not NativeMenuItem item)
            {
                continue;
            }
            // The custom item is already there, so repeated calls add no duplicate.
            if (item.Header == "About TER")
            {
                return;
            }
            if (item.Header == "About Avalonia")
            {
                nativeMenu.Items.RemoveAt(i);
                nativeMenu.Items.Insert(i, CreateAbout());
                return;
            }
        }
        nativeMenu.Items.Insert(0, CreateAbout());
    }

    private static NativeMenuItem CreateAbout()
    {
        var item = new NativeMenuItem("About TER");
        item.Click += (_, _) => GalvimexTray.OpenMainWindow("settings");
        return item;
    }
}
