/*
 * Takes over the first existing Avalonia tray icon on Windows and keeps its icon, tooltip and
 * native menu in step with the home view model and the status bar's system-proxy flags. Start
 * wires subscriptions that call ApplyIcon and RebuildMenu on the UI thread. Both methods read the
 * shared static _icon and _vm and do nothing until Start has set them. Menu clicks hand item ids
 * to GalvimexTray.Execute.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Services;
using v2rayN.Desktop.Views;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Common;

/// <summary>
/// Takes the Avalonia TrayIcon on Windows: a state-tinted icon, its tooltip,
/// and a native menu rebuilt from the home view model.
/// </summary>
internal static class GalvimexTrayWin
{
	/// <summary>
	/// Holds the last applied state so ApplyIcon skips unchanged states. It starts empty, so the
	/// first call applies any non-empty state.
	/// </summary>
	private static string _lastState = string.Empty;

	/// <summary>
	/// Caches icons per state, so each state's icon is loaded or rendered only once.
	/// </summary>
	private static readonly Dictionary<string, WindowIcon> _icons = new();
	private static readonly List<IDisposable> _subs = new();
	private static TrayIcon? _icon;
	private static GalvimexHomeViewModel? _vm;

	public static bool Active => _icon != null;

	/// <summary>Adopt Avalonia's Windows tray slot.</summary>
	public static void Start(MainWindow window, GalvimexHomeViewModel vm)
	{
		// Repeated Start calls return here and do not subscribe twice.
		if (!OperatingSystem.IsWindows() || Design.IsDesignMode || _icon != null)
		{
			return;
		}

		try
		{
			// If no icon is registered, _icon stays null and Active stays false.
			var trayIcon = TrayIcon.GetIcons(Application.Current)?.FirstOrDefault();
			if (trayIcon is null)
			{
				Logging.SaveLog("TER tray: no tray icon to take over");
				return;
			}

			_icon = trayIcon;
			_vm = vm;

			// Clicks are handled here, not by the icon's own command.
			trayIcon.Command = null;
			trayIcon.Clicked += (_, _) => OnLeftClick(window);

			var bar = StatusBarViewModel.Instance;

			// Connection flags change both the icon and the menu, while the other subscriptions
			// only rebuild the menu. Each subscription is marshalled to the main thread because it
			// touches UI objects.
			_subs.Add(vm.WhenAnyValue(
					x => x.IsConnected, x => x.IsConnecting, x => x.StatusWarn)
				.ObserveOn(RxSchedulers.MainThreadScheduler)
				.Subscribe(_ =>
				{
					ApplyIcon();
					RebuildMenu();
				}));

			_subs.Add(vm.WhenAnyValue(
					x => x.HasSubscription, x => x.IsBusy, x => x.IsAutoChoice)
				.ObserveOn(RxSchedulers.MainThreadScheduler)
				.Subscribe(_ => RebuildMenu()));

			_subs.Add(bar.WhenAnyValue(
					x => x.BlSystemProxyClear, x => x.BlSystemProxySet,
					x => x.BlSystemProxyNothing)
				.ObserveOn(RxSchedulers.MainThreadScheduler)
				.Subscribe(_ => RebuildMenu()));

			// This event is not marshalled like the subscriptions above, so the rebuild is posted
			// to the UI thread.
			vm.Locations.CollectionChanged += (_, _)
				=> Dispatcher.UIThread.Post(RebuildMenu);

			ApplyIcon();
			RebuildMenu();
			Logging.SaveLog("TER tray: Windows tray icon taken over");
		}
		catch (Exception ex)
		{
			Logging.SaveLog($"TER tray: Windows tray failed ({ex.GetType().Name})");
		}
	}

	public static void Stop()
	{
		foreach (var s in _subs)
		{
			s.Dispose();
		}

		_subs.Clear();
		// Clearing _icon makes Active false and turns later ApplyIcon and RebuildMenu calls into
		// no-ops.
		if (_icon != null)
		{
			_icon.IsVisible = false;
			// Never Dispose: shared TrayIcon instance.
			_icon = null;
		}
	}

	private static void OnLeftClick(MainWindow window)
	{
		try
		{
			window.ShowHideWindow(true);
		}
		catch (Exception ex)
		{
			Logging.SaveLog($"TER tray: left click failed ({ex.GetType().Name})");
		}
	}

	private static void ApplyIcon()
	{
		if (_icon == null || _vm == null)
		{
			return;
		}

		var st = GalvimexTrayMenu.IconState(_vm.IsConnecting, _vm.StatusWarn, _vm.IsConnected);
		if (st == _lastState)
		{
			return;
		}

		_lastState = st;
		try
		{
			if (!_icons.TryGetValue(st, out var icon))
			{
				// "off" and "on" reuse the app's proxy icons. Any other state is drawn by
				// GalvimexTrayIcon.
				icon = st switch
				{
					"off" => AvaUtils.GetAppIcon(ESysProxyType.ForcedClear),
					"on" => AvaUtils.GetAppIcon(ESysProxyType.ForcedChange),
					_ => RenderTintedIcon(st),
				};
				_icons[st] = icon;
			}

			_icon.Icon = icon;
			_icon.ToolTipText = GalvimexTrayMenu.Tooltip(st, GalvimexLocale.Current);
			Logging.SaveLog($"TER tray: icon -> {st}");
		}
		catch (Exception ex)
		{
			Logging.SaveLog($"TER tray: icon failed ({ex.GetType().Name})");
		}
	}

	private static WindowIcon RenderTintedIcon(string state)
	{
		using var src = new MemoryStream(GalvimexTrayIcon.RenderPng(state));
		using var bmp = new Bitmap(src);
		return new WindowIcon(bmp);
	}

	private static void RebuildMenu()
	{
		if (_icon == null || _vm == null)
		{
			return;
		}

		try
		{
			var tree = GalvimexTrayMenu.Build(_vm.TrayState(), GalvimexLocale.Current);
			_icon.Menu = ToNative(tree);
		}
		catch (Exception ex)
		{
			Logging.SaveLog($"TER tray: menu failed ({ex.GetType().Name})");
		}
	}

	/// <summary>
	/// Converts the tree recursively. A submenu with null Children becomes an empty menu.
	/// </summary>
	private static NativeMenu ToNative(IReadOnlyList<GalvimexTrayItem> items)
	{
		var m = new NativeMenu();
		foreach (var it in items)
		{
			if (it.Kind == GalvimexTrayKind.Separator)
			{
				m.Add(new NativeMenuItemSeparator());
				continue;
			}

			var item = new NativeMenuItem(it.Title) { IsEnabled = it.Enabled };
			if (it.Kind == GalvimexTrayKind.Submenu)
			{
				item.Menu = ToNative(it.Children ?? Array.Empty<GalvimexTrayItem>());
			}
			else
			{
				// Only checked items get a checkbox; unchecked items show none.
				item.ToggleType = it.Checked
					? MenuItemToggleType.CheckBox
					: MenuItemToggleType.None;
				item.IsChecked = it.Checked;
				// The id is captured per item, and a null Id executes as an empty string.
				var id = it.Id ?? string.Empty;
				item.Click += (_, _)
					// Let the native popup dismiss before acting on the item.
					=> Dispatcher.UIThread.Post(() => GalvimexTray.Execute(id),
						DispatcherPriority.Background);
			}

			m.Add(item);
		}

		return m;
	}
}
