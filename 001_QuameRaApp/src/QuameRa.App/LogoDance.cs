/*
 * Attach must run before Play: it gives the logo a transform group of scale, rotate and translate,
 * in that order, about its centre, and Play finds those three parts again by position. Play then
 * drives each part with its own keyframe track, all 600 ms long with the same sine easing, so the
 * hop, wiggle and squash start and end together.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuameRa.App;

/// <summary>
/// The logo's little dance: a hop with a wiggle when it is clicked or a window opens. Nothing moves
/// when animations are off (<see cref="Motion"/>).
/// </summary>
public static class LogoDance
{
    /// <summary>Readies <paramref name="logo"/> to dance about its centre.</summary>
    public static void Attach(FrameworkElement logo)
    {
        logo.RenderTransformOrigin = new Point(0.5, 0.5);
        logo.RenderTransform = new TransformGroup
        {
            Children = { new ScaleTransform(), new RotateTransform(), new TranslateTransform() }
        };
    }

    /// <summary>Plays the dance once.</summary>
    public static void Play(FrameworkElement logo)
    {
        // A logo that was never attached, or whose transform was replaced, is skipped, because the
        // casts below depend on exactly three children in that order.
        if (!Motion.Instance.Enabled || logo.RenderTransform is not TransformGroup { Children.Count: 3 } parts)
            return;

        var time = TimeSpan.FromMilliseconds(600);
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };

        var hop = new DoubleAnimationUsingKeyFrames { Duration = time };
        // Negative Y moves the logo up: 8 at a quarter of the way, down again, then a smaller 3
        // hop at 70%.
        foreach (var (at, y) in new[] { (0.0, 0.0), (0.25, -8.0), (0.5, 0.0), (0.7, -3.0), (1.0, 0.0) })
            hop.KeyFrames.Add(new EasingDoubleKeyFrame(y, KeyTime.FromPercent(at), ease));

        var wiggle = new DoubleAnimationUsingKeyFrames { Duration = time };
        foreach (var (at, angle) in new[] { (0.0, 0.0), (0.2, -10.0), (0.45, 8.0), (0.7, -4.0), (1.0, 0.0) })
            wiggle.KeyFrames.Add(new EasingDoubleKeyFrame(angle, KeyTime.FromPercent(at), ease));

        var squash = new DoubleAnimationUsingKeyFrames { Duration = time };
        foreach (var (at, scale) in new[] { (0.0, 1.0), (0.25, 1.08), (0.5, 0.96), (1.0, 1.0) })
            squash.KeyFrames.Add(new EasingDoubleKeyFrame(scale, KeyTime.FromPercent(at), ease));

        var (size, turn, move) = ((ScaleTransform)parts.Children[0], (RotateTransform)parts.Children[1], (TranslateTransform)parts.Children[2]);
        // The one squash track drives both ScaleX and ScaleY, so the logo grows and shrinks
        // evenly; a new BeginAnimation replaces a running one, so a second click restarts the
        // dance.
        size.BeginAnimation(ScaleTransform.ScaleXProperty, squash);
        size.BeginAnimation(ScaleTransform.ScaleYProperty, squash);
        turn.BeginAnimation(RotateTransform.AngleProperty, wiggle);
        move.BeginAnimation(TranslateTransform.YProperty, hop);
    }
}
