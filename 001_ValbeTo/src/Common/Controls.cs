/*
 * Holds reusable MAUI view pieces. One is a spinner that animates itself, drawn frame by frame on
 * a GraphicsView. Two are a Border and a Grid that carry pointer-over and selected flags for
 * bindings. Two are value converters. The spinner's timer only asks for a redraw. Draw works out
 * each frame from the time elapsed on a stopwatch.
 */
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Graphics;
using System.Diagnostics;

namespace ValbeTo.Common;

/// <summary>
/// The view draws itself: Draw is called on every Invalidate. A timer runs only while the view is
/// loaded.
/// </summary>
public class AnimatedSpinnerView : GraphicsView, IDrawable
{
    private IDispatcherTimer? _timer;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public AnimatedSpinnerView()
    {
        Drawable = this;
        BackgroundColor = Colors.Transparent;
        InputTransparent = true;
        Loaded += (_, _) => StartAnimation();
        Unloaded += (_, _) => StopAnimation();
    }

    private void StartAnimation()
    {
        // Stops a second timer from starting when Loaded fires again while one is already running.
        if (Dispatcher is null || _timer is not null)
            return;

        _timer = Dispatcher.CreateTimer();
        // 16 ms is about 60 redraws per second.
        _timer.Interval = TimeSpan.FromMilliseconds(16);
        _timer.Tick += (_, _) => Invalidate();
        _timer.Start();
    }

    private void StopAnimation()
    {
        if (_timer is null)
            return;

        _timer.Stop();
        // Clearing the field lets StartAnimation build a new timer if the view is loaded again.
        _timer = null;
    }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // Every size scales with the smaller side of the area. For a 100-unit view, the dots have
        // radius 4.9 and sit 17 units from the centre at rest, or 31 units when spread out.
        var diameter = MathF.Min(dirtyRect.Width, dirtyRect.Height);
        var centerX = dirtyRect.Center.X;
        var centerY = dirtyRect.Center.Y;
        var logoDiameter = diameter * 0.096f;
        var dotRadius = diameter * 0.049f;
        var distance = diameter * 0.17f;
        var longDistance = diameter * 0.31f;

        var cycleDuration = 4.0d;
        // The phase is the place within a 4-second cycle, from 0 to 1. For example, 9.0 s elapsed
        // gives 1.0 s into the cycle, so the phase is 0.25, which falls in the orbit stage.
        var phase = (float)(_stopwatch.Elapsed.TotalSeconds % cycleDuration / cycleDuration);

        Color dotColor;
        Color logoColorSource = new Color(0.2784314f, 0.33333334f, 0.4117647f, 0.84f);
        Color logoColorTarget = new Color(0.39215687f, 0.45490196f, 0.54509807f, 0.78f);
        Color logoColorOrange = Color.FromArgb("#fb923c");
        float currentDistance;
        float orbitAngle;
        float rotationAngle;
        float logoScale;

        // There are four stages. From 0 to 0.2 the dots spread out. From 0.2 to 0.66 they orbit
        // once. From 0.66 to 0.84 they draw back in. From 0.84 to 1 they turn once more.
        if (phase < 0.2f)
        {
            var progress = EaseInOut(phase / 0.2f);
            currentDistance = Lerp(distance, longDistance, progress);
            orbitAngle = 0f;
            rotationAngle = 0f;
            logoScale = Lerp(1.0f, 0.985f, progress);
            dotColor = Lerp(logoColorSource, logoColorTarget, progress);
        }
        else if (phase < 0.66f)
        {
            // The orbit stage is linear with no easing, so the dots move at a steady speed. A
            // phase of 0.43 gives progress 0.5, which is 180 degrees.
            var progress = (phase - 0.2f) / 0.46f;
            currentDistance = longDistance;
            orbitAngle = 360f * progress;
            rotationAngle = 0f;
            logoScale = 0.985f;
            dotColor = logoColorTarget;
        }
        else if (phase < 0.84f)
        {
            var progress = EaseInOut((phase - 0.66f) / 0.18f);
            currentDistance = Lerp(longDistance, distance, progress);
            orbitAngle = 360f;
            rotationAngle = 0f;
            logoScale = Lerp(0.985f, 1f, progress);
            dotColor = Lerp(logoColorTarget, logoColorSource, progress);
        }
        else
        {
            // At the end of the cycle the total angle is 720 degrees, which looks the same as 0.
            // The loop back to phase 0 therefore shows no jump.
            var progress = EaseInOut((phase - 0.84f) / 0.16f);
            currentDistance = distance;
            orbitAngle = 360f;
            rotationAngle = 360f * progress;
            logoScale = 1f;
            dotColor = logoColorSource;
        }

        var angles = new[] { 0f, 120f, 240f };

        foreach (var baseAngle in angles)
        {
            // Positions remain the same - both interval and rotation phases maintain 3-dot orbit
            var dotAngle = baseAngle + orbitAngle + rotationAngle;
            var radians = MathF.PI * dotAngle / 180f;

            // Sine for x and minus cosine for y put angle 0 straight above the centre and turn
            // clockwise, because screen y grows downward.
            var x = centerX + MathF.Sin(radians) * currentDistance;
            var y = centerY - MathF.Cos(radians) * currentDistance;

            canvas.FillColor = dotColor;
            canvas.FillCircle(x, y, dotRadius);
        }

        canvas.FillColor = logoColorOrange;
        // The centre circle is drawn after the dots, so it covers any dot that overlaps it.
        canvas.FillCircle(centerX, centerY, logoDiameter * logoScale);
    }

    /// <summary>
    /// Puts 28 dots evenly around a circle, about 12.86 degrees apart, starting at the top.
    /// </summary>
    private static void DrawTrack(ICanvas canvas, float centerX, float centerY, float radius, float dotRadius, Color color)
    {
        canvas.FillColor = color;

        const int trackDots = 28;
        for (var i = 0; i < trackDots; i++)
        {
            var angle = i * (360f / trackDots);
            var radians = MathF.PI * angle / 180f;

            var x = centerX + MathF.Sin(radians) * radius;
            var y = centerY - MathF.Cos(radians) * radius;

            canvas.FillCircle(x, y, dotRadius);
        }
    }

    private static float Lerp(float from, float to, float t) => from + (to - from) * t;

    /// <summary>
    /// Each colour channel, alpha included, is interpolated on its own.
    /// </summary>
    private static Color Lerp(Color from, Color to, float t) =>
        new(Lerp(from.Red, to.Red, t),
            Lerp(from.Green, to.Green, t),
            Lerp(from.Blue, to.Blue, t),
            Lerp(from.Alpha, to.Alpha, t));

    /// <summary>
    /// This is a cubic ease-in-out. At t=0.25 it gives 0.0625, at 0.5 it gives 0.5, and at 0.75 it
    /// gives 0.9375.
    /// </summary>
    private static float EaseInOut(float t)
    {
        return t < 0.5f
            ? 4f * t * t * t
            : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
    }
}

/// <summary>
/// A plain bindable-property holder. Setting the flags does nothing in this code. Styles or
/// bindings act on them.
/// </summary>
public class SelectableBorder : Border
{
    public static readonly BindableProperty IsPointerOverProperty =
        BindableProperty.Create(
            nameof(IsPointerOver),
            typeof(bool),
            typeof(Border),
            default(bool),
            BindingMode.OneWay);

    public bool IsPointerOver
    {
        get => (bool)GetValue(IsPointerOverProperty);
        set => SetValue(IsPointerOverProperty, value);
    }

    public static readonly BindableProperty IsSelectedProperty =
        BindableProperty.Create(
            nameof(IsSelected),
            typeof(bool),
            typeof(Border),
            default(bool),
            BindingMode.OneWay);

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }
}


public class SelectableGrid : Grid
{
    public static readonly BindableProperty IsPointerOverProperty =
        BindableProperty.Create(
            nameof(IsPointerOver),
            typeof(bool),
            typeof(Grid),
            default(bool),
            BindingMode.OneWay);

    public bool IsPointerOver
    {
        get => (bool)GetValue(IsPointerOverProperty);
        set => SetValue(IsPointerOverProperty, value);
    }

    public static readonly BindableProperty IsSelectedProperty =
        BindableProperty.Create(
            nameof(IsSelected),
            typeof(bool),
            typeof(Grid),
            default(bool),
            BindingMode.OneWay);

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }
}

/// <summary>
/// Flips a bool in both directions. Any value that is not a bool, null included, gives false.
/// </summary>
public class InvertedBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b)
        {
            return !b;
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b)
        {
            return !b;
        }
        return false;
    }
}

/// <summary>
/// Returns true when all bound values equal the first one. For example, [1, 1, 2] fails at the
/// third value. Fewer than two values count as equal.
/// </summary>
public class MultiEqualsConverter : IMultiValueConverter
{
    /// <summary>
    /// Null equals only null. Otherwise the first value's Equals decides, so a boxed int 1 does not
    /// equal a long 1.
    /// </summary>
    public static bool IsEqual(object a, object b)
    {
        if (a == null)
            return b == null;
        if (b == null)
            return false;

        return a.Equals(b);
    }

    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Length < 2)
            return true;

        for (int i = 1; i < values.Length; i++)
        {
            if (!IsEqual(values[0], values[i]))
                return false;
        }

        return true;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        // For one-way bindings only.
        throw new NotSupportedException();
    }
}
