using System.Windows;
using Valritor.Analyzer.Core;
using Valritor.Analyzer.Core.Upload;

namespace Valritor.Analyzer.Views;

/// <summary>
/// Joins the screens to the collector and the server: PIN, then consent, then scan and upload.
/// The server's base URL comes from the VALRITOR_SERVER environment variable.
/// </summary>
public partial class App : Application
{
    private MainWindow _window = null!;
    private ApiClient? _api;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Started with a PIN as its argument, the app types it in and submits it.
        var pin = e.Args.FirstOrDefault() ?? "";
        var view = new PinView(pin) { AutoStart = pin.Length > 0 };
        view.StartRequested += p => CheckPin(view, p);
        _window = new MainWindow { Content = view };
        _window.Show();
    }

    private async void CheckPin(PinView view, string pin)
    {
        bool valid;
        try
        {
            _api ??= new ApiClient(Environment.GetEnvironmentVariable("VALRITOR_SERVER") ?? "");
            valid = await _api.CheckPinAsync(pin);
        }
        catch (Exception)
        {
            view.ShowError("The server can't be reached. Check your connection and try again.");
            return;
        }
        if (!valid)
        {
            view.ShowError("This PIN is not valid or has already been used. Ask staff for a new one.");
            return;
        }

        var privacy = new PrivacyView();
        privacy.Accepted += () => Scan(pin);
        privacy.Declined += () => Decline(pin);
        _window.Content = privacy;
    }

    private async void Decline(string pin)
    {
        try { await _api!.DeclineAsync(pin); }
        catch (Exception) { /* the scan does not start either way */ }
        Shutdown();
    }

    private async void Scan(string pin)
    {
        var view = new ScanView();
        _window.Content = view;
        var pkg = await Task.Run(() => new ScanRunner().Run(pin,
            (i, total, name) => Dispatcher.BeginInvoke(() => view.SetStage(i, total, name))));
        try { await _api!.UploadAsync(pkg); }
        catch (Exception ex)
        {
            MessageBox.Show(_window, "The results could not be sent to the server: " + ex.Message,
                "Valritor Analyzer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
