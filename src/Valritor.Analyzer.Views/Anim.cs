using System.Windows;
using System.Windows.Media.Animation;

namespace Valritor.Analyzer.Views;

/// <summary>One-line DoubleAnimations for the views' transitions.</summary>
internal static class Anim
{
    public static readonly IEasingFunction InOut = new CubicEase { EasingMode = EasingMode.EaseInOut };

    /// <summary>
    /// Animates property of a UIElement or a Transform to the given value; from, when given, is
    /// where it starts instead of the current value.
    /// </summary>
    public static void To(IAnimatable target, DependencyProperty property, double to, double seconds,
        double delay = 0, IEasingFunction? ease = null, double? from = null) =>
        target.BeginAnimation(property, new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = TimeSpan.FromSeconds(seconds),
            BeginTime = TimeSpan.FromSeconds(delay),
            EasingFunction = ease,
        });
}
