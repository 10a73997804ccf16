/*
 * Shows one status row per scan category and updates them as a caller reports stages through
 * SetStage. Rows are kept in a dictionary keyed by category name. When the reported stage name
 * changes, the previous row is marked done and the new row gets a pulsing dot. Meanwhile a
 * half-second timer estimates the percentage from elapsed time. The stage name "Done" stops that
 * estimate, shows 100 and marks every row done.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Valritor.Analyzer.Views;

public partial class ScanView : UserControl
{
    /// <summary>Every category a scan works through, in the order they run —
    /// shown up front so the person scanning can see what still has to
    /// happen, rather than being left to wonder how much is left.</summary>
    private static readonly (string Name, string Detail)[] Groups =
    [
        ("Minecraft", "process, agents, mods"),
        ("Accounts", "Minecraft and Discord"),
        ("System", "services and protections"),
        ("Executions", "Prefetch, BAM, UserAssist"),
        ("Bypass", "event logs"),
        ("Macros", "mouse software"),
        ("Deleted files", "recycle bin, PCA, journal"),
        ("Files", "hashes and signatures"),
        ("Deep scan", "user folder and drives"),
    ];

    /// <summary>
    /// Keyed by the Groups names, so a stage name outside that list finds no row and changes only
    /// _current.
    /// </summary>
    private readonly Dictionary<string, (Ellipse Dot, TextBlock Name, TextBlock Status)> _rows = new();
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Started when the view is constructed, not when it is shown, and stopping the timer does not
    /// pause it.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _done;
    private string? _current;

    public ScanView()
    {
        InitializeComponent();
        // The estimate assumes about 120 seconds for a full scan: 60 s gives 60 / 120 × 100 = 50,
        // and anything past roughly 119 s stays at 99 until "Done" sets 100.
        _tick.Tick += (_, _) => { if (!_done) Pct.Text = ((int)Math.Min(99, _clock.Elapsed.TotalSeconds / 120 * 100)).ToString(); };
        _tick.Start();
        // The timer ticks only while the view is shown, so a view replaced before "Done" is let go.
        Loaded += (_, _) => { if (!_done) _tick.Start(); };
        Unloaded += (_, _) => _tick.Stop();

        foreach (var (name, detail) in Groups)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var dot = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(Color.FromRgb(58, 54, 68)), HorizontalAlignment = HorizontalAlignment.Left };
            var label = new TextBlock { FontSize = 13.5, Foreground = (Brush)FindResource("Dim") };
            label.Inlines.Add(new Run(name));
            label.Inlines.Add(new Run($"  ·  {detail}") { Foreground = new SolidColorBrush(Color.FromRgb(74, 69, 85)) });
            var status = new TextBlock { FontSize = 12, Foreground = (Brush)FindResource("Dim"), Text = "waiting" };
            Grid.SetColumn(label, 1);
            Grid.SetColumn(status, 2);
            grid.Children.Add(dot);
            grid.Children.Add(label);
            grid.Children.Add(status);
            Rows.Children.Add(grid);
            _rows[name] = (dot, label, status);
        }
    }

    public void SetStage(int i, int total, string name)
    {
        if (name == "Done")
        {
            _done = true;
            _tick.Stop();
            Pct.Text = "100";
        }

        // Only a change of name finishes the previous row, so repeated calls for the same stage
        // leave it scanning.
        if (name != _current && _current is not null && _rows.TryGetValue(_current, out var prev)) MarkDone(prev);
        _current = name;
        if (_rows.TryGetValue(name, out var row))
        {
            row.Name.Foreground = (Brush)FindResource("Ink");
            row.Status.Foreground = (Brush)FindResource("Ink");
            row.Status.Text = "scanning";
            row.Dot.Fill = (Brush)FindResource("Ink");
            // Opacity runs from 1 to 0.3 over 0.4 s, then back, forever, until MarkDone clears it.
            var pulse = new System.Windows.Media.Animation.DoubleAnimation(1, 0.3, TimeSpan.FromSeconds(0.4))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            row.Dot.BeginAnimation(OpacityProperty, pulse);
        }

        // "Done" has no row of its own, so this also finishes categories that were never reported.
        if (name == "Done")
            foreach (var r in _rows.Values) MarkDone(r);
    }

    private void MarkDone((Ellipse Dot, TextBlock Name, TextBlock Status) r)
    {
        // Passing null removes the animation; without it, the animated value would keep overriding
        // the Opacity set on the next line.
        r.Dot.BeginAnimation(OpacityProperty, null);
        r.Dot.Opacity = 1;
        r.Dot.Fill = (Brush)FindResource("Green");
        r.Name.Foreground = new SolidColorBrush(Color.FromRgb(201, 196, 212));
        r.Status.Foreground = (Brush)FindResource("Quiet");
        r.Status.Text = "done";
    }
}
