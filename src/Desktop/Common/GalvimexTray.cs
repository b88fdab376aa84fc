using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Services;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Views;

namespace v2rayN.Desktop.Common;

/// <summary>
/// Native macOS status item — NSStatusBar via the ObjC runtime, entirely in managed
/// code. There are no Objective-C sources in the solution and no native plugin to
/// build; P/Invoke into /usr/lib/libobjc is available out of the box.
/// On Windows the tray is handed to GalvimexTrayWin.
/// </summary>
internal static class GalvimexTray
{
    /// <summary>
    /// True only between a successful macOS Start and Stop.
    /// </summary>
    public static bool Active => _item != 0;

    public static GalvimexPopover? Popover => _popover;

    /// <summary>
    /// -1 asks the status bar to size the item to its content.
    /// </summary>
    private const double NSVariableStatusItemLength = -1d;
    /// <summary>
    /// Each mask is 1 shifted by the event type: LeftMouseUp is type 2, giving mask 4, and
    /// RightMouseUp is type 4, giving mask 16.
    /// </summary>
    private const ulong LeftMouseUpMask = 4ul;
    private const ulong RightMouseUpMask = 16ul;
    private const long LeftMouseUp = 2L;
    private const long RightMouseUp = 4L;
    /// <summary>
    /// Bit 18 (1 &lt;&lt; 18) of modifierFlags is the Control key.
    /// </summary>
    private const ulong NSEventModifierFlagControl = 262144ul;
    private const double TrayIconDip = 18d;
    private const long NSControlStateValueOn = 1L;
    private const long NSControlStateValueOff = 0L;

    private static nint _item;
    private static nint _button;
    private static nint _handler;
    private static MainWindow? _window;
    private static GalvimexHomeViewModel? _vm;
    private static GalvimexPopover? _popover;
    private static long _popoverHiddenAt;
    private static ActionImp? _clickImp;
    private static ActionImp? _menuImp;

    /// <summary>
    /// Maps menu item tags to command ids for the menu built most recently.
    /// </summary>
    private static readonly Dictionary<long, string> _tagToId = [];
    private static readonly IDisposable?[] _subs = new IDisposable?[1];
    /// <summary>The state the icon was last drawn for. The VM fires several notifications per
    /// VPN transition (Core phase, Status, IsConnecting); the icon changes state exactly
    /// once per transition, not once per notification.</summary>
    private static string _lastIconState = string.Empty;

    public static void Start(MainWindow window, GalvimexHomeViewModel vm)
    {
        // On Windows _item stays 0, so Active is false there and Stop does nothing.
        if (OperatingSystem.IsWindows() && !Avalonia.Controls.Design.IsDesignMode)
        {
            _window = window;
            _vm = vm;
            GalvimexTrayWin.Start(window, vm);
            return;
        }
        // _item != 0 makes a repeated Start a no-op.
        if (!OperatingSystem.IsMacOS() || Avalonia.Controls.Design.IsDesignMode || _item != 0)
        {
            return;
        }

        try
        {
            _window = window;
            _vm = vm;
            GalvimexApplicationMenu.Install();
            LoadAppKit();

            // The status item is retained so it stays alive for the app's lifetime.
            _item = Retain(SendDouble(Send(GetClass("NSStatusBar"), Sel("systemStatusBar")),
                                      Sel("statusItemWithLength:"), NSVariableStatusItemLength));
            _button = Send(_item, Sel("button"));

            // The delegate must be retained by us - NSControl's target is not.
            _clickImp = OnClick;
            _menuImp = OnMenuPicked;
            // _clickImp and _menuImp must be set first, because MakeHandler takes their function
            // pointers.
            _handler = MakeHandler();
            Send(_button, Sel("setTarget:"), _handler);
            SendPtr(_button, Sel("setAction:"), Sel("terClick:"));
            // The action fires on both mouse-ups so OnClick can send a right click to the menu
            // instead of the popover.
            SendUInt(_button, Sel("sendActionOn:"), LeftMouseUpMask | RightMouseUpMask);

            ApplyIcon();

            // AppKit calls must run on the main thread, so icon updates are marshalled there.
            _subs[0] = vm.WhenAnyValue(x => x.IsConnected, x => x.IsConnecting, x => x.StatusWarn)
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => ApplyIcon());

            Logging.SaveLog("TER tray: macOS status item created");
        }
        catch (Exception ex)
        {
            // A failure here leaves a headless app behind: no menu bar item and no way back
            // in. Log the real reason instead of dying silently.
            Logging.SaveLog($"TER tray: could not create the status item ({ex.GetType().Name}: {ex.Message})");
            // Reset so Active reports false and Start may try again.
            _item = 0;
        }
    }

    public static void Stop()
    {
        if (_item == 0)
        {
            return;
        }
        try
        {
            _subs[0]?.Dispose();
            var bar = Send(GetClass("NSStatusBar"), Sel("systemStatusBar"));
            Send(bar, Sel("removeStatusItem:"), _item);
        }
        catch { }
        // Cleared even if removal threw, so Active turns false and a later Start can create the
        // item again.
        _item = 0;
    }

    /// <summary>
    /// One glyph per state, rendered in C# and applied only on a state transition,
    /// not on every notification.
    /// </summary>
    private static void ApplyIcon()
    {
        if (_item == 0 || _vm == null)
        {
            return;
        }
        var state = GalvimexTrayMenu.IconState(_vm.IsConnecting, _vm.StatusWarn, _vm.IsConnected);
        if (state == _lastIconState)
        {
            return;
        }
        // The state is recorded before drawing, so an icon that failed to render is not retried
        // until the state changes.
        _lastIconState = state;
        try
        {
            var loc = GalvimexLocale.Current;
            var png = GalvimexTrayIcon.RenderPng(state);
            var data = SendBytes(GetClass("NSData"), Sel("dataWithBytes:length:"), png);
            var img = Send(Send(GetClass("NSImage"), Sel("alloc")), Sel("initWithData:"), data);
            // The icon is 18 by 18 points whatever the pixel size of the PNG.
            SendSize(img, Sel("setSize:"), TrayIconDip, TrayIconDip);
            // Only the "off" glyph is a template image, which macOS tints to suit the menu bar;
            // the other states keep their own colours.
            SendBool(img, Sel("setTemplate:"), state == "off");

            Send(_button, Sel("setImage:"), img);
            Send(_button, Sel("setToolTip:"), NSString(GalvimexTrayMenu.Tooltip(state, loc)));
            Logging.SaveLog("TER tray: icon -> " + state);
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TER tray: icon failed ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// macOS conventions: right click or Control-click opens the menu, a plain click
    /// toggles the popover.
    /// </summary>
    private static void OnClick(nint self, nint sel, nint sender)
    {
        try
        {
            var ev = Send(Send(GetClass("NSApplication"), Sel("sharedApplication")),
                          Sel("currentEvent"));
            // With no current event, as with a programmatic performClick:, the click counts as a
            // plain left click and toggles the popover.
            long type = ev == 0 ? LeftMouseUp : SendLong(ev, Sel("type"));
            ulong mods = ev == 0 ? 0 : SendULong(ev, Sel("modifierFlags"));

            // Control-click is treated the same as a right click.
            bool contextual = type == RightMouseUp || (mods & NSEventModifierFlagControl) != 0;
            if (contextual)
            {
                ShowMenu();
                return;
            }

            // The popover is "open from the icon": click again to close it.
            TogglePopover();
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TER tray: click failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>
    /// The glance surface under the clicked status item. It carries the same commands as
    /// MainWindow (one VM) and is placed under the icon.
    ///
    /// Public so the accessibility harness can drive it exactly as a click would.
    /// </summary>
    public static void TogglePopover()
    {
        if (_vm == null || _window == null)
        {
            return;
        }
        if (_popover is { IsVisible: true })
        {
            _popover.Hide();
            return;
        }
        // Hiding is deferred (Deactivated fires on the run loop, not inside the action),
        // so the hidden instance's age tells a genuine close-click apart from an open.
        if (Environment.TickCount64 - _popoverHiddenAt < 300)
        {
            return;
        }
        // Created lazily, and built again after Closed clears the field.
        _popover ??= CreatePopover();
        ShowPopover(_popover);
    }

    private static GalvimexPopover CreatePopover()
    {
        GalvimexPopover wnd = new()
        {
            DataContext = _vm,
        };
        // One VM for the window and the popover.
        wnd.OpenMainRequested += () => OpenMainWindow();
        wnd.QuitRequested += QuitApp;
        // Released on the popover's own close: the next open builds a fresh one rather
        // than reusing a handle AppKit has torn down.
        wnd.Closed += (_, _) => _popover = null;
        // When the popover hides, the stamp short-circuits the same-click reopen above.
        wnd.Hidden += () =>
        {
            _popoverHiddenAt = Environment.TickCount64;
            if (_vm != null)
            {
                _vm.PopoverActive = false;
            }
        };
        return wnd;
    }

    private static void ShowPopover(GalvimexPopover p)
    {
        // Live geometry of the status item, not a fixed position.
        var (x, y, w, h) = ItemFrameDips();
        // The anchor is the horizontal centre of the icon and its bottom edge, in top-left
        // coordinates.
        p.PlaceUnder(x + w / 2, y + h);
        // Set before Show so the first paint of the supporting views already holds them.
        if (_vm != null)
        {
            _vm.PopoverActive = true;
        }
        p.Show();
        ActivateApp();
        p.Activate();
        Logging.SaveLog($"TER tray: popover shown under the icon at x={x:0},y={y:0},w={w:0},h={h:0}");
    }

    /// <summary>
    /// The status item's button frame, converted from AppKit's bottom-left origin to
    /// a top-left origin relative to the first screen.
    /// </summary>
    public static (double X, double Y, double W, double H) ItemFrameDips()
    {
        // The button's window frame is the status item's rectangle in screen points.
        var f = SendRect(Send(_button, Sel("window")), Sel("frame"));
        var screenFrame = SendRect(Send(Send(GetClass("NSScreen"), Sel("screens")),
                                        Sel("firstObject")), Sel("frame"));
        // AppKit's Y grows upward from the bottom edge. With a screen height of 900 and an item at
        // y=876, h=24, the top-left Y is 900 - (876 + 24) = 0.
        return (f.X, screenFrame.H - (f.Y + f.H), f.W, f.H);
    }

    private static void ShowMenu()
    {
        if (_vm == null)
        {
            return;
        }

        // The glance pane and the full menu are the two states of one surface; never
        // show both at once.
        _popover?.Hide();

        var tree = GalvimexTrayMenu.Build(_vm.TrayState(), GalvimexLocale.Current);
        // Tags restart from 1 on every build, so a tag from an earlier menu resolves only to
        // whatever the current tree put at that position.
        _tagToId.Clear();
        var menu = BuildMenu(tree, 0);

        // performClick: runs the menu through the real status bar tracking path.
        Send(_item, Sel("setMenu:"), menu);
        Send(_button, Sel("performClick:"), 0);
        // Detaching the menu again keeps later plain clicks going to terClick: instead of opening
        // the menu directly.
        Send(_item, Sel("setMenu:"), 0);
    }

    /// <summary>
    /// Recursively converts the plain item tree to NSMenu/NSMenuItem.
    /// </summary>
    private static nint BuildMenu(IReadOnlyList<GalvimexTrayItem> items, int depth)
    {
        var menu = Send(Send(GetClass("NSMenu"), Sel("alloc")), Sel("init"));
        // Without this, AppKit would recompute enabled state itself and ignore the tree's Enabled
        // values.
        SendBool(menu, Sel("setAutoenablesItems:"), false);

        foreach (var node in items)
        {
            if (node.Kind == GalvimexTrayKind.Separator)
            {
                Send(menu, Sel("addItem:"), Send(GetClass("NSMenuItem"), Sel("separatorItem")));
                continue;
            }

            var mi = Send(Send(GetClass("NSMenuItem"), Sel("alloc")), Sel("init"));
            Send(mi, Sel("setTitle:"), NSString(node.Title));
            SendBool(mi, Sel("setEnabled:"), node.Enabled);

            if (node.Kind == GalvimexTrayKind.Submenu)
            {
                // A submenu with no children becomes an empty NSMenu.
                Send(mi, Sel("setSubmenu:"), BuildMenu(node.Children ?? [], depth + 1));
            }
            else
            {
                // Tags run 1..n in build order across all submenus, so the default tag 0 never
                // maps to a command.
                int tag = _tagToId.Count + 1;
                // A missing id maps to the empty string, which matches no command in Execute.
                _tagToId[tag] = node.Id ?? string.Empty;
                SendLongArg(mi, Sel("setTag:"), tag);
                Send(mi, Sel("setTarget:"), _handler);
                SendPtr(mi, Sel("setAction:"), Sel("terMenu:"));
                // NSMenuItem state is NSControlStateValueOn (1) / Off (0).
                SendLongArg(mi, Sel("setState:"), node.Checked != false ? NSControlStateValueOn : NSControlStateValueOff);
            }

            Send(menu, Sel("addItem:"), mi);
        }

        return menu;
    }

    private static void OnMenuPicked(nint self, nint sel, nint sender)
    {
        try
        {
            // The sender is the picked NSMenuItem, and its tag is the key into _tagToId.
            long tag = SendLong(sender, Sel("tag"));
            if (_tagToId.TryGetValue(tag, out var id))
            {
                // Menu teardown is still unwinding during the action; act next tick.
                Dispatcher.UIThread.Post(() => Execute(id), DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"TER tray: menu pick failed ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Runs a menu command by id; the country commands reuse the VM's location
    /// selection with no new entry points.
    /// </summary>
    public static void Execute(string id)
    {
        var vm = _vm;
        if (vm == null)
        {
            return;
        }
        // Country picks are logged only as "country", so the chosen location is not written to the
        // log.
        Logging.SaveLog($"TER tray: menu action '{(id.StartsWith("country:", StringComparison.Ordinal) ? "country" : id)}'");
        var statusBar = StatusBarViewModel.Instance;
        switch (id)
        {
            case "connect":
                // The empty error handler keeps a failing command from surfacing as an unhandled
                // Rx error.
                vm.ConnectToggleCmd.Execute().Subscribe(_ => { }, _ => { });
                break;
            case "open":
                OpenMainWindow();
                break;
            case "report":
                // The main window is shown before the report command runs.
                OpenMainWindow();
                vm.ReportOpenCmd.Execute().Subscribe(_ => { }, _ => { });
                break;
            case "quit":
                QuitApp();
                break;
            case "adv:proxy-clear":
                statusBar.SystemProxyClearCmd.Execute().Subscribe(_ => { }, _ => { });
                break;
            case "adv:proxy-set":
                statusBar.SystemProxySetCmd.Execute().Subscribe(_ => { }, _ => { });
                break;
            case "adv:proxy-none":
                statusBar.SystemProxyNothingCmd.Execute().Subscribe(_ => { }, _ => { });
                break;
            case "adv:copy-proxy":
                statusBar.CopyProxyCmdToClipboardCmd.Execute().Subscribe(_ => { }, _ => { });
                break;
            case "adv:sub-update":
                statusBar.SubUpdateCmd.Execute().Subscribe(_ => { }, _ => { });
                break;
            case "adv:sub-update-proxy":
                statusBar.SubUpdateViaProxyCmd.Execute().Subscribe(_ => { }, _ => { });
                break;
            default:
                if (id.StartsWith("country:", StringComparison.Ordinal))
                {
                    // The rest of the id after the prefix is the location argument, so "country:X"
                    // passes "X".
                    vm.SelectLocationCmd.Execute(id["country:".Length..]).Subscribe(_ => { }, _ => { });
                }
                break;
        }
    }

    public static void OpenMainWindow(string? page = null)
    {
        // Whatever entry point opens the window (popover button, menu item, notification)
        // must dismiss the glance surface on top of it.
        _popover?.Hide();
        if (_window is not {} w)
        {
            return;
        }
        w.ShowHideWindow(true);
        ActivateApp();
        if (page != null && _vm != null)
        {
            _vm.NavCmd.Execute(page).Subscribe(_ => { }, _ => { });
        }
    }

    /// <summary>
    /// One exit for every surface: hides the popover, removes the tray items, then runs
    /// the AppManager exit sequence and shuts the process down.
    /// </summary>
    public static async void QuitApp()
    {
        try
        {
            _popover?.Hide();
            // The tray items go away before the exit sequence, so none stays visible while
            // AppExitAsync runs.
            Stop();
            GalvimexTrayWin.Stop();
            await AppManager.Instance.AppExitAsync(false);
            AppManager.Instance.Shutdown(true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TER tray: quit", ex);
        }
    }

    /// <summary>
    /// Brings the app to the front so the glance surface and the main window take
    /// focus when opened from the status item.
    /// </summary>
    private static void ActivateApp()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        try
        {
            var app = Send(GetClass("NSApplication"), Sel("sharedApplication"));
            // YES is passed as 1.
            Send(app, Sel("activateIgnoringOtherApps:"), 1);
        }
        catch { }
    }

    // --- developer drive surface -----------------
    public static void DebugLeftClick()
    {
        if (_item != 0)
        {
            Send(_button, Sel("performClick:"), 0);
        }
    }

    /// <summary>
    /// Titles of the menu that the next ShowMenu() would hand to macOS, flattened.
    /// This is GalvimexTrayMenu.Build() after NSMenu conversion.
    /// </summary>
    public static string DebugMenuTitles()
    {
        if (_vm == null)
        {
            return "no vm";
        }
        var tree = GalvimexTrayMenu.Build(_vm.TrayState(), GalvimexLocale.Current);
        // This rebuilds the shared tag map, so tags of a menu built earlier no longer point at
        // that menu's ids.
        _tagToId.Clear();
        return ReadMenu(BuildMenu(tree, 0));
    }

    private static string ReadMenu(nint menu)
    {
        int count = (int)SendLong(menu, Sel("numberOfItems"));
        var parts = new List<string>();
        for (int i = 0; i < count; i++)
        {
            var mi = objc_msgSend_p(menu, Sel("itemAtIndex:"), i);
            if (SendBoolRet(mi, Sel("isSeparatorItem")))
            {
                parts.Add("-");
                continue;
            }
            var title = Marshal.PtrToStringUTF8(Send(Send(mi, Sel("title")), Sel("UTF8String"))) ?? string.Empty;
            string tick = SendLong(mi, Sel("state")) == NSControlStateValueOn ? "✓" : string.Empty;
            string off = SendBoolRet(mi, Sel("isEnabled")) ? string.Empty : "(off)";
            nint sub = Send(mi, Sel("submenu"));
            parts.Add(sub != 0 ? $"{title} ›[{ReadMenu(sub)}]" : title + tick + off);
        }
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// The status item window frame and the popover window frame, both in points,
    /// so a live capture shows the geometry without guessing.
    /// </summary>
    public static string DebugGeometry()
    {
        if (_item == 0)
        {
            return "no status item";
        }
        var f = SendRect(Send(_button, Sel("window")), Sel("frame"));
        string s = $"item x={f.X:0.#} y={f.Y:0.#} w={f.W:0.#} h={f.H:0.#}";
        nint wnd = Popover?.TryGetPlatformHandle()?.Handle ?? 0;
        if (wnd != 0 && Popover is { IsVisible: true })
        {
            var w = SendRect(wnd, Sel("frame"));
            double cx = w.X + w.W / 2;
            // The gap is measured in AppKit coordinates: icon bottom minus popover top. For
            // example, an icon at y=876 over a popover at y=500, h=370 gives 876 - 870 = 6 pt.
            s += $" | popover window x={w.X:0.#} y={w.Y:0.#} w={w.W:0.#} h={w.H:0.#} centreX={cx:0.#} (icon centreX={f.X + f.W / 2:0.#}) gap-below-icon={f.Y - (w.Y + w.H):0.#}pt";
        }
        return s;
    }

    // --- ObjC runtime -------------------------------------------------------
    private delegate void ActionImp(nint self, nint sel, nint sender);

    private static bool SendBoolRet(nint r, nint s) => objc_msgSend_ret_b(r, s);

    private static nint MakeHandler()
    {
        // Reload a leftover class from an earlier debug relaunch; re-registering a name is an error.
        nint cls = AllocateClassPair(GetClass("NSObject"), "TerTrayHandler", 0);
        if (cls == 0)
        {
            cls = GetClass("TerTrayHandler");
        }
        else
        {
            // The type encoding "v@:@" means a void return with self, _cmd and one object
            // argument, which matches ActionImp.
            AddMethod(cls, Sel("terClick:"), Marshal.GetFunctionPointerForDelegate(_clickImp!), "v@:@");
            AddMethod(cls, Sel("terMenu:"), Marshal.GetFunctionPointerForDelegate(_menuImp!), "v@:@");
            RegisterClassPair(cls);
        }
        // One handler instance is the target of the button and of every menu item.
        return Send(Send(cls, Sel("alloc")), Sel("init"));
    }

    private static void LoadAppKit()
    {
        // Loading AppKit makes classes such as NSStatusBar visible to objc_getClass.
        NativeLibrary.Load(LibAppKit);
    }

    private static nint Retain(nint o) => Send(o, Sel("retain"));

    private static nint NSString(string s)
    {
        // The unmanaged UTF-8 buffer lives only for the duration of the call.
        var ptr = Marshal.StringToCoTaskMemUTF8(s);
        try
        {
            return Send(GetClass("NSString"), Sel("stringWithUTF8String:"), ptr);
        }
        finally
        {
            Marshal.FreeCoTaskMem(ptr);
        }
    }

    private static nint SendBytes(nint cls, nint sel, byte[] bytes)
    {
        // Pinned so the GC cannot move the array while native code reads it.
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            return objc_msgSend_bytes(cls, sel, pin.AddrOfPinnedObject(), (nuint)bytes.Length);
        }
        finally
        {
            pin.Free();
        }
    }

    // One objc_msgSend signature per message shape in use.

    private const string LibObjC = "/usr/lib/libobjc.dylib";
    private const string LibAppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";

    [DllImport(LibObjC)] private static extern nint objc_getClass(string name);
    [DllImport(LibObjC)] private static extern nint sel_registerName(string name);
    [DllImport(LibObjC)] private static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);
    [DllImport(LibObjC)] private static extern void objc_registerClassPair(nint cls);
    [DllImport(LibObjC)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool class_addMethod(nint cls, nint name, nint imp, string types);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint r, nint s);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_p(nint r, nint s, nint a);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_d(nint r, nint s, double a);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_u(nint r, nint s, ulong a);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_l(nint r, nint s, long a);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_b(nint r, nint s, [MarshalAs(UnmanagedType.I1)] bool a);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_dd(nint r, nint s, double a, double b);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern long objc_msgSend_ret_l(nint r, nint s);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern ulong objc_msgSend_ret_u(nint r, nint s);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_bytes(nint r, nint s, nint bytes, nuint len);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern Rect4 objc_msgSend_rect(nint r, nint s);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_ret_b(nint r, nint s);

    /// <summary>
    /// The field order matches NSRect: origin x and y, then size width and height, all doubles.
    /// </summary>
    private struct Rect4 { public double X, Y, W, H; }

    private static nint GetClass(string n) => objc_getClass(n);
    private static nint Sel(string n) => sel_registerName(n);
    private static nint Send(nint r, nint s) => objc_msgSend(r, s);
    private static nint Send(nint r, nint s, nint a) => objc_msgSend_p(r, s, a);
    private static void SendPtr(nint r, nint s, nint a) => objc_msgSend_p(r, s, a);
    private static nint SendDouble(nint r, nint s, double d) => objc_msgSend_d(r, s, d);
    private static void SendUInt(nint r, nint s, ulong v) => objc_msgSend_u(r, s, v);
    private static void SendBool(nint r, nint s, bool v) => objc_msgSend_b(r, s, v);
    private static void SendSize(nint r, nint s, double w, double h) => objc_msgSend_dd(r, s, w, h);
    private static long SendLong(nint r, nint s) => objc_msgSend_ret_l(r, s);
    private static ulong SendULong(nint r, nint s) => objc_msgSend_ret_u(r, s);
    private static void SendLongArg(nint r, nint s, long v) => objc_msgSend_l(r, s, v);

    private static Rect4 SendRect(nint r, nint s) => objc_msgSend_rect(r, s);
    private static nint AllocateClassPair(nint super, string name, nint extra) => objc_allocateClassPair(super, name, extra);
    private static void RegisterClassPair(nint cls) => objc_registerClassPair(cls);
    private static void AddMethod(nint cls, nint sel, nint imp, string types) => class_addMethod(cls, sel, imp, types);
}
