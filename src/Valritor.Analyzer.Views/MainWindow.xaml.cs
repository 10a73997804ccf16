using System.Windows;

namespace Valritor.Analyzer.Views;

/// <summary>The one window; the app swaps its Content from screen to screen.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
