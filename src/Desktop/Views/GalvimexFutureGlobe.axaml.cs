/*
 * Drives a decorative globe animation from a DispatcherTimer that ticks about every 66 ms. Each
 * tick advances one shared phase. PositionSignals turns that phase into star drift, two orbiting
 * dots and a growing pulse ring, and fades each of them by its height in the view. Property
 * changes on the window and on every visual ancestor are posted to UpdateMotion, which starts or
 * stops the timer. Advance checks the same conditions again on every tick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Animated globe backdrop: stars drift, a node pulses and two signal
/// dots orbit, all faded out toward the bottom of the view.
/// Auto-motion: pauses while this view or its window is hidden,
/// inactive or minimized.
/// </summary>
public partial class GalvimexFutureGlobe : UserControl
{
    private readonly DispatcherTimer _motion;
    private readonly List<Visual> _ancestors = new();
    private Window? _window;
    /// <summary>
    /// Fraction of one animation cycle, kept in [0, 1).
    /// </summary>
    private double _phase;
    private readonly TranslateTransform[] _starMotion;
    private readonly double[] _starOpacity;
    private readonly TranslateTransform _signalOneMotion = new();
    private readonly TranslateTransform _signalTwoMotion = new();
    private readonly ScaleTransform _pulseScale = new();
    /// <summary>
    /// X and Y are design-space positions; Phase is a radian offset so the stars do not drift in
    /// unison.
    /// </summary>
    private readonly (Control Shape, double X, double Y, double Phase)[] _stars;

    public GalvimexFutureGlobe()
    {
        InitializeComponent();

        _stars =
        [
            (starOne, 28, 54, 0.0),
            (starTwo, 112, 145, 0.8),
            (starThree, 52, 282, 1.7),
            (starFour, 226, 28, 2.4),
            (starFive, 708, 86, 3.2),
            (starSix, 760, 298, 4.1),
            (starSeven, 182, 378, 4.8),
            (starEight, 656, 414, 5.5)
        ];
        _starMotion = _stars.Select(_ => new TranslateTransform()).ToArray();
        // Keeps each star's starting opacity as a base, so the fade multiplies it rather than
        // compounding on earlier fades.
        _starOpacity = _stars.Select(s => s.Shape.Opacity).ToArray();
        // Recomputing on resize keeps the fades correct even while the timer is stopped.
        SizeChanged += (_, _) => PositionSignals();

        for (var i = 0; i < _stars.Length; i++)
        {
            var (shape, x, y, _) = _stars[i];
            Canvas.SetLeft(shape, x);
            Canvas.SetTop(shape, y);
            shape.RenderTransform = _starMotion[i];
        }
        Canvas.SetLeft(signalOne, 317.5);
        Canvas.SetTop(signalOne, 207.5);
        Canvas.SetLeft(signalTwo, 318);
        Canvas.SetTop(signalTwo, 198);
        signalOne.RenderTransform = _signalOneMotion;
        signalTwo.RenderTransform = _signalTwoMotion;
        nodePulse.Width = nodePulse.Height = 24;
        Canvas.SetLeft(nodePulse, 213);
        Canvas.SetTop(nodePulse, 118);
        nodePulse.RenderTransformOrigin = RelativePoint.Center;
        nodePulse.RenderTransform = _pulseScale;

        GalvimexMotion.DetectOnce();

        _motion = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) };
        _motion.Tick += (_, _) => Advance();

        AttachedToVisualTree += (_, _) =>
        {
            _window = TopLevel.GetTopLevel(this) as Window;
            if (_window is not null) _window.PropertyChanged += WindowChanged;
            // Parent panels are watched too, so hiding a container stops motion. The window is
            // skipped because it was subscribed just above.
            foreach (var visual in this.GetVisualAncestors().Where(v => v != _window))
            {
                _ancestors.Add(visual);
                visual.PropertyChanged += WindowChanged;
            }
            UpdateMotion();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _motion.Stop();
            if (_window is not null) _window.PropertyChanged -= WindowChanged;
            // Unsubscribes exactly the ancestors recorded on attach, since the tree may have
            // changed since then.
            foreach (var visual in _ancestors) visual.PropertyChanged -= WindowChanged;
            _ancestors.Clear();
            _window = null;
        };
        PropertyChanged += (_, e) =>
        {
            // Deferred to Background priority so the visibility check runs after the current
            // change has been processed.
            if (e.Property == IsVisibleProperty) Dispatcher.UIThread.Post(UpdateMotion, DispatcherPriority.Background);
        };

        PositionSignals();
    }

    private void WindowChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowBase.IsActiveProperty || e.Property == IsVisibleProperty ||
            e.Property == Window.WindowStateProperty)
            Dispatcher.UIThread.Post(UpdateMotion, DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs only while this view is actually on screen AND its window is
    /// the active, non-minimized one.
    /// </summary>
    private void UpdateMotion()
    {
        var shouldRun = IsEffectivelyVisible && _window is
        {
            IsVisible: true,
            IsActive: true,
            WindowState: not WindowState.Minimized
        } && !GalvimexMotion.Reduced;
        if (shouldRun) _motion.Start();
        else _motion.Stop();
    }

    private void Advance()
    {
        // Stops itself if conditions changed between the posted UpdateMotion checks.
        if (GalvimexMotion.Reduced || !IsEffectivelyVisible || _window is not
            { IsVisible: true, IsActive: true, WindowState: not WindowState.Minimized })
        {
            _motion.Stop();
            return;
        }

        // At 0.0132 per 66 ms tick, one cycle takes about 76 ticks, roughly 5 seconds.
        _phase = (_phase + 0.0132) % 1.0;
        PositionSignals();
    }

    private void PositionSignals()
    {
        var angle = _phase * Math.PI * 2;
        for (var i = 0; i < _stars.Length; i++)
        {
            var phase = _stars[i].Phase;
            // Each star wobbles on a small ellipse of ±3 by ±2 pixels.
            _starMotion[i].X = Math.Sin(angle + phase) * 3;
            _starMotion[i].Y = Math.Cos(angle + phase) * 2;
            _stars[i].Shape.Opacity = _starOpacity[i] * FadeAt(_stars[i].Y + _starMotion[i].Y);
        }

        // The dots follow ellipses of 230×90 and 205×125, and the second leads by 2.1 radians.
        _signalOneMotion.X = Math.Cos(angle) * 230;
        _signalOneMotion.Y = Math.Sin(angle) * 90;
        _signalTwoMotion.X = Math.Cos(angle + 2.1) * 205;
        _signalTwoMotion.Y = Math.Sin(angle + 2.1) * 125;
        signalOne.Opacity = FadeAt(210 + _signalOneMotion.Y);
        signalTwo.Opacity = FadeAt(200 + _signalTwoMotion.Y);

        // The pulse repeats twice per cycle. For example, phase 0.3 gives pulse 0.6, size 16.8,
        // scale 0.7 and opacity 0.3 before fading.
        var pulse = _phase * 2 % 1;
        var pulseSize = 6 + pulse * 18;
        _pulseScale.ScaleX = _pulseScale.ScaleY = pulseSize / 24;
        // Dividing by the scale keeps the drawn stroke about one pixel wide: 1/0.7 ≈ 1.43 before
        // scaling.
        nodePulse.StrokeThickness = 1 / (pulseSize / 24);
        nodePulse.Opacity = 0.75 * (1 - pulse) * FadeAt(130);
    }

    /// <summary>
    /// Opacity for a y in the 800x460 design space, scaled to cover the
    /// view: fades to zero over the bottom 35% of the view's height.
    /// </summary>
    private double FadeAt(double sourceY)
    {
        // Before layout the height is zero; returning full opacity avoids dividing by zero.
        if (Bounds.Height <= 0) return 1;
        // Uses the larger ratio so the design covers the view. For example, at 1600×460 the scale
        // is 2, y=210 maps to 420, and (460−420)/161 ≈ 0.25.
        var scale = Math.Max(Bounds.Width / 800, Bounds.Height / 460);
        return Math.Clamp((Bounds.Height - sourceY * scale) / (Bounds.Height * 0.35), 0, 1);
    }
}
