/*
 * Collects an eight-character PIN through the TextBox Input and mirrors each character into a row
 * of animated slots that are built in code. The constructor builds the slots and defers the
 * entrance sequence to Loaded. About 2.1 seconds into that sequence, the initial PIN is either
 * typed in one character at a time (AutoStart) or set all at once. Each text change is stripped to
 * A–Z and 0–9, compared with the previous text so only changed slots animate, and enables Start
 * once all eight positions are filled. A Start click, Enter, or the auto-typing path raises
 * StartRequested with the current text, and the next edit hides any message shown through
 * ShowError.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Valritor.Analyzer.Views
{
    public partial class PinView : UserControl
    {
        /// <summary>
        /// Read only when the intro timer fires: true types the initial PIN in and then presses
        /// Start itself, while false only pre-fills the text.
        /// </summary>
        public bool AutoStart { get; init; }
        /// <summary>
        /// Raised with the whole Input text; the Enter and auto-typing paths raise it only while
        /// Start is enabled.
        /// </summary>
        public event Action<string>? StartRequested;

        /// <summary>
        /// Slot count and the exact length that enables Start; BuildSlots, Input_TextChanged and
        /// UpdateCaret all index _slots from 0 to this value, so _slots must hold this many
        /// entries.
        /// </summary>
        private const int Length = 8;
        private readonly string _initial;
        private readonly List<Slot> _slots = [];
        /// <summary>
        /// Text as of the last handled change, compared position by position with the new text and
        /// used to detect the edit that first makes the PIN full.
        /// </summary>
        private string _prev = "";

        public PinView(string initialPin = "")
        {
            InitializeComponent();
            _initial = initialPin;
            // Slots are built in the constructor so _slots is populated before Loaded runs Intro.
            BuildSlots();
            Loaded += (_, _) => Intro();
        }

        /// <summary>
        /// Creates one bordered cell per PIN position and keeps handles to its animatable parts in
        /// _slots, in the same order as the cells in the Slots panel.
        /// </summary>
        private void BuildSlots()
        {
            var brand = (SolidColorBrush)FindResource("Brand");

            for (var i = 0; i < Length; i++)
            {
                var grid = new Grid { Width = 30, Height = 44 };
                var ch = new TextBlock
                {
                    FontFamily = (FontFamily)FindResource("Mono"),
                    FontSize = 24,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Each character has its own translate, so the rise-in on entry moves only that
                // glyph.
                var shift = new TranslateTransform();
                ch.RenderTransform = shift;

                // The underline starts at zero width and grows from its centre when a character
                // lands in the slot.
                var underlineScale = new ScaleTransform(0, 1);
                var underline = new Rectangle
                {
                    Fill = brand,
                    Height = 2,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, -2),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = underlineScale,
                    Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Color = Color.FromRgb(155, 140, 255), Opacity = 0.9 },
                };

                // Stays invisible until UpdateCaret starts its blink.
                var caret = new Rectangle { Width = 2, Height = 22, Fill = (Brush)FindResource("Ink"), Opacity = 0 };

                // The ripple starts at 35% size and transparent; entering a character expands it
                // to 1.9 while fading it out, and the −7 side margins let the 44-wide circle
                // overhang the 30-wide cell.
                var scale = new ScaleTransform(0.35, 0.35);
                var ripple = new Ellipse
                {
                    Width = 44, Height = 44,
                    Stroke = new SolidColorBrush(Color.FromArgb(204, 185, 170, 255)),
                    StrokeThickness = 1, Opacity = 0,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = scale,
                    IsHitTestVisible = false,
                    Margin = new Thickness(-7, 0, -7, 0),
                };

                // Child order sets the drawing order: the ripple sits behind the character, and
                // the caret and underline are drawn on top.
                grid.Children.Add(ripple);
                grid.Children.Add(ch);
                grid.Children.Add(caret);
                grid.Children.Add(underline);

                // Cells are 10 apart (5 on each side) with no outer margin on the first and last,
                // and they start transparent and 12 lower so Intro can fade them in and lift them.
                var box = new Border
                {
                    Child = grid,
                    Background = (Brush)FindResource("Card"),
                    CornerRadius = new CornerRadius(8, 8, 0, 0),
                    BorderBrush = (Brush)FindResource("SlotLine"),
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Margin = new Thickness(i == 0 ? 0 : 5, 0, i == Length - 1 ? 0 : 5, 0),
                    Opacity = 0,
                    RenderTransform = new TranslateTransform(0, 12),
                };

                Slots.Children.Add(box);
                _slots.Add(new Slot(box, ch, shift, underlineScale, caret, ripple, scale));
            }
        }

        // ── Intro ─────────────────────────────────────────────────────────

        private void Intro()
        {
            // Forces a layout pass so ActualWidth, ActualHeight and TranslatePoint return real
            // values for the measurement below.
            UpdateLayout();
            var logoPos = Logo.TranslatePoint(new Point(Logo.ActualWidth / 2, Logo.ActualHeight / 2), Root);
            // Offsets the logo so its centre sits at Root's vertical middle, and animating the
            // offset back to 0 slides it up into place; for example, Root 600 tall with the logo
            // centre at 180 gives Y = 120.
            LogoShift.Y = Root.ActualHeight / 2 - logoPos.Y;

            Anim.To(Logo, OpacityProperty, 1, 0.45);
            Anim.To(LogoScale, ScaleTransform.ScaleXProperty, 1, 0.45);
            Anim.To(LogoScale, ScaleTransform.ScaleYProperty, 1, 0.45);
            Anim.To(LogoShift, TranslateTransform.YProperty, 0, 0.85, delay: 0.65, Anim.InOut);

            Anim.To(Wordmark, OpacityProperty, 1, 0.6, delay: 1.3);
            Anim.To(WordShift, TranslateTransform.YProperty, 0, 0.6, delay: 1.3);

            // Staggers the slots 0.035 apart, so slot 0 starts at 1.6 and slot 7 at 1.845.
            for (var i = 0; i < _slots.Count; i++)
            {
                Anim.To(_slots[i].Box, OpacityProperty, 1, 0.55, delay: 1.6 + i * 0.035);
                // The cast relies on BuildSlots giving every Box a TranslateTransform.
                Anim.To((TranslateTransform)_slots[i].Box.RenderTransform, TranslateTransform.YProperty, 0, 0.55, delay: 1.6 + i * 0.035);
            }

            Anim.To(Hint, OpacityProperty, 1, 0.55, delay: 1.9);
            Anim.To(Start, OpacityProperty, 1, 0.55, delay: 2.0);

            // Fires once at 2.1. It focuses Input before filling it, so the UpdateCaret call made
            // on the resulting text change already sees keyboard focus.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.1) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                Input.Focus();
                if (AutoStart) TypeIn(_initial);
                else Input.Text = _initial;
            };
            t.Start();
        }

        /// <summary>
        /// Reveals one more character of pin every 110 ms, and each assignment runs through
        /// Input_TextChanged as typing would. The box is read-only meanwhile so keystrokes cannot
        /// interleave. After the last character it waits 550 ms and clicks Start only if that is
        /// enabled, and an empty pin goes straight to this finishing branch on the first tick.
        /// </summary>
        private void TypeIn(string pin)
        {
            Input.IsReadOnly = true;
            var i = 0;
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
            t.Tick += (_, _) =>
            {
                // The prefix grows by one per tick, for example "A", then "AB", and so on until
                // the whole string.
                if (i < pin.Length) { Input.Text = pin[..++i]; Input.CaretIndex = Input.Text.Length; }
                else
                {
                    t.Stop();
                    Input.IsReadOnly = false;
                    var go = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(550) };
                    go.Tick += (_, _) => { go.Stop(); if (Start.IsEnabled) Start_Click(Start, new RoutedEventArgs()); };
                    go.Start();
                }
            };
            t.Start();
        }

        // ── Input ─────────────────────────────────────────────────────────

        private void Input_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e) =>
            e.Handled = !Regex.IsMatch(e.Text, "^[A-Za-z0-9]+$");

        /// <summary>
        /// Anything outside uppercase A–Z and digits that got past the preview filter is removed
        /// and the method returns. Assigning the cleaned text raises TextChanged again, and that
        /// second pass does the slot work.
        /// </summary>
        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            var clean = Regex.Replace(Input.Text, "[^A-Z0-9]", "");
            if (clean != Input.Text)
            {
                Input.Text = clean;
                // Moves the caret to the end, because replacing the text would otherwise leave it
                // misplaced.
                Input.CaretIndex = clean.Length;
                return;
            }

            // Only positions whose character differs are touched: "AB3" becoming "AB3K" animates
            // slot 3 alone, and "AB3" becoming "AB" clears only slot 2.
            var text = Input.Text;
            for (var i = 0; i < Length; i++)
            {
                var s = _slots[i];
                var nv = i < text.Length ? text[i].ToString() : "";
                var ov = i < _prev.Length ? _prev[i].ToString() : "";
                if (nv == ov) continue;

                s.Char.Text = nv;
                if (nv.Length > 0)
                {
                    Anim.To(s.Char, OpacityProperty, 1, 0.34, from: 0);
                    Anim.To(s.CharShift, TranslateTransform.YProperty, 0, 0.34, from: 14);
                    Anim.To(s.Underline, ScaleTransform.ScaleXProperty, 1, 0.30);
                    Anim.To(s.Ripple, OpacityProperty, 0, 0.55, from: 1);
                    Anim.To(s.RippleScale, ScaleTransform.ScaleXProperty, 1.9, 0.55, from: 0.35);
                    Anim.To(s.RippleScale, ScaleTransform.ScaleYProperty, 1.9, 0.55, from: 0.35);
                }
                else
                {
                    // An emptied slot only shrinks its underline, since its character was already
                    // cleared above.
                    Anim.To(s.Underline, ScaleTransform.ScaleXProperty, 0, 0.25);
                }
            }

            var full = text.Length == Length;
            var prevFull = _prev.Length == Length;
            Start.IsEnabled = full;

            // The flash and the Start glow play only on the edit that makes the text full, not on
            // later changes while it stays full.
            if (full && !prevFull)
            {
                Anim.To(FullBar, OpacityProperty, 0.6, 0.6, from: 1);
                Anim.To(FullBarScale, ScaleTransform.ScaleXProperty, 1, 0.6, from: 0);
                Start.Effect = new DropShadowEffect { BlurRadius = 26, ShadowDepth = 0, Color = Color.FromRgb(155, 140, 255), Opacity = 0.5 };
            }
            // The bar animation is removed before its opacity is zeroed, because a running
            // animation would override the local value.
            if (!full)
            {
                FullBar.BeginAnimation(OpacityProperty, null);
                FullBar.Opacity = 0;
                Start.Effect = null;
            }

            // Any accepted edit hides an error shown earlier.
            Error.Visibility = Visibility.Collapsed;
            _prev = text;
            UpdateCaret();
        }

        private void Input_FocusChanged(object sender, RoutedEventArgs e) => UpdateCaret();

        /// <summary>
        /// Blinks the caret in the slot at index Text.Length, which is the next empty one, while
        /// Input has keyboard focus. Every other caret loses its animation and is set to opacity 0.
        /// With all eight filled the index is 8, so no caret shows.
        /// </summary>
        private void UpdateCaret()
        {
            for (var i = 0; i < Length; i++)
            {
                var show = Input.IsKeyboardFocused && i == Input.Text.Length;
                var c = _slots[i].Caret;
                if (show)
                {
                    // Each one-second cycle shows the caret for the first half and hides it for
                    // the second, repeating forever.
                    var blink = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(1) };
                    blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5))));
                    c.BeginAnimation(OpacityProperty, blink);
                }
                else { c.BeginAnimation(OpacityProperty, null); c.Opacity = 0; }
            }
        }

        private void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter && Start.IsEnabled) Start_Click(Start, new RoutedEventArgs());
        }

        private void Start_Click(object sender, RoutedEventArgs e) => StartRequested?.Invoke(Input.Text);

        /// <summary>
        /// Shows the message until the next text change collapses it again.
        /// </summary>
        public void ShowError(string message)
        {
            Error.Text = message;
            Error.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handles to one slot's animatable parts, created once in BuildSlots.
        /// </summary>
        private sealed record Slot(
            Border Box,
            TextBlock Char,
            TranslateTransform CharShift,
            ScaleTransform Underline,
            Rectangle Caret,
            Ellipse Ripple,
            ScaleTransform RippleScale);
    }
}
