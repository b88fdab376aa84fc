/*
 * Draws animated sine-wave paths and keeps them moving only while the control can be seen. A
 * DispatcherTimer calls Advance, which moves a shared phase and calls RenderWave to rebuild every
 * path geometry. Visibility changes on the control, its ancestors and its window post
 * UpdateMotion, which starts or stops the timer based on CanAnimate. Handlers are attached when
 * the control joins the visual tree and removed when it leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace v2rayN.Desktop.Views;

public partial class GalvimexFutureConnection : UserControl
{
	private readonly DispatcherTimer _motion;
	/// <summary>
	/// Holds the ancestors whose PropertyChanged was hooked, so detach can unhook exactly those.
	/// </summary>
	private readonly List<Visual> _ancestors = new();
	private Window? _window;
	/// <summary>
	/// Wave phase in radians, kept in the range [0, 2π).
	/// </summary>
	private double _phase;

	public GalvimexFutureConnection()
	{
		InitializeComponent();
		v2rayN.Desktop.Common.GalvimexMotion.DetectOnce();
		_motion = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) };
		_motion.Tick += (_, _) => Advance();
		AttachedToVisualTree += (_, _) =>
		{
			_window = TopLevel.GetTopLevel(this) as Window;
			if (_window is not null)
			{
				_window.PropertyChanged += VisibilityChanged;
			}

			// The window is skipped here because it is already subscribed above, which avoids a
			// second handler.
			foreach (Visual v in this.GetVisualAncestors().Where(v => v != _window))
			{
				_ancestors.Add(v);
				v.PropertyChanged += VisibilityChanged;
			}
			UpdateMotion();
		};
		DetachedFromVisualTree += (_, _) =>
		{
			_motion.Stop();
			if (_window is not null) _window.PropertyChanged -= VisibilityChanged;
			foreach (Visual v in _ancestors) v.PropertyChanged -= VisibilityChanged;
			// Clearing the list lets a later attach rebuild it without duplicate subscriptions.
			_ancestors.Clear();
			_window = null;
		};
		PropertyChanged += VisibilityChanged;
		// Draws a still frame at phase 0, so the waves show even if the timer never starts.
		RenderWave();
	}

	private void VisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
	{
		if (e.Property == IsVisibleProperty || e.Property == Window.IsActiveProperty || e.Property == Window.WindowStateProperty)
		{
			// Waits at Background priority, so the check runs after the current property change
			// has been applied.
			Dispatcher.UIThread.Post(UpdateMotion, DispatcherPriority.Background);
		}
	}

	private bool CanAnimate => IsEffectivelyVisible && !v2rayN.Desktop.Common.GalvimexMotion.Reduced &&
		_window is { IsVisible: true, IsActive: true, WindowState: not WindowState.Minimized };

	private void UpdateMotion()
	{
		if (CanAnimate) _motion.Start();
		else _motion.Stop();
	}

	private void Advance()
	{
		if (!CanAnimate)
		{
			_motion.Stop();
			return;
		}
		// Each step is π/45, so a full cycle is 90 ticks, which is about 5.9 s at 66 ms per tick.
		_phase = (_phase + Math.PI / 45) % (Math.PI * 2);
		RenderWave();
	}

	private void RenderWave()
	{
		// With "connected" or "busy", the secondary amplitude is 6.4; otherwise it is 4.
		double amplitude = waveMain.Classes.Contains("connected") || waveMain.Classes.Contains("busy") ? 8.0 : 5.0;
		double secondary = amplitude * 0.8;
		waveMain.Data = waveGlow.Data = Wave(amplitude, _phase);
		waveAlt.Data = Wave(secondary, _phase + Math.PI);
		waveRibbon.Data = Ribbon(amplitude, _phase);
		waveRibbonAlt.Data = Ribbon(secondary, _phase + Math.PI);
	}

	private static StreamGeometry Ribbon(double amplitude, double phase)
	{
		var g = new StreamGeometry();
		using StreamGeometryContext c = g.Open();
		// The first pass traces one edge from x 0 to 60. The second pass runs back from 60 to 0
		// with an extra 0.9 rad of phase. Together they close a filled band of 122 points.
		for (int direction = 0; direction < 2; direction++)
		{
			for (int i = 0; i <= 60; i++)
			{
				int x = direction == 0 ? i : 60 - i;
				double px = x * 6.0;
				double envelope = Math.Sin(Math.PI * x / 60.0);
				double py = 12 + Math.Sin(px / 32.0 + phase + direction * 0.9) * amplitude * envelope;
				if (direction == 0 && i == 0) c.BeginFigure(new Point(px, py), true);
				else c.LineTo(new Point(px, py), true);
			}
		}
		c.EndFigure(true);
		return g;
	}

	private static StreamGeometry Wave(double amplitude, double phase)
	{
		var g = new StreamGeometry();
		using StreamGeometryContext c = g.Open();
		for (int i = 0; i <= 60; i++)
		{
			double x = i * 6.0;
			// The envelope is zero at i=0 and i=60, which pins both ends at y=12. It peaks at
			// i=30, where x=180.
			double envelope = Math.Sin(Math.PI * i / 60.0);
			double y = 12 + Math.Sin(x / 32.0 + phase) * amplitude * envelope;
			if (i == 0) c.BeginFigure(new Point(x, y), false);
			else c.LineTo(new Point(x, y), true);
		}
		c.EndFigure(false);
		return g;
	}
}
