/*
 * Mirrors an update service's state into this window and drives its check, download and install
 * operations. Every Changed event is queued onto the UI thread and redraws the whole view, so
 * Render is the only place button states are worked out. Each operation gets a fresh cancellation
 * token from BeginOperation. Closing unsubscribes, cancels the token and sets a flag that blocks
 * later renders and install launches.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using Meldevio.Services;

namespace Meldevio.Views;

public partial class UpdateWindow : Window
{
    readonly UpdateService _updates;
    readonly Action<ProcessStartInfo> _install;
    CancellationTokenSource _operation = new();
    /// <summary>
    /// _ownsOperation is true only while an operation started from this window is running, so
    /// Cancel is never shown for work started elsewhere.
    /// </summary>
    bool _closed, _installing, _ownsOperation;

    public UpdateWindow(UpdateService updates, Action<ProcessStartInfo> install)
    {
        _updates = updates; _install = install;
        InitializeComponent();
        // Keeps the window 40 below the work area but never under 380, so a 400-high work area
        // gives 380 rather than 360.
        MaxHeight = Math.Max(380, SystemParameters.WorkArea.Height - 40);
        _updates.Changed += Changed;
        Closed += (_, _) => { _closed = true; _updates.Changed -= Changed; _operation.Cancel(); _operation.Dispose(); };
        // Checks automatically on load only when the service is idle or last ended in an error.
        Loaded += async (_, _) => { Render(); if (_updates.Status is UpdateStatus.Idle or UpdateStatus.Error) await CheckAsync(); };
        Render();
    }

    /// <summary>
    /// Changed may fire off the UI thread, and the second _closed test covers a close between
    /// queueing the redraw and running it.
    /// </summary>
    void Changed() { if (!_closed) Dispatcher.BeginInvoke(() => { if (!_closed) Render(); }); }

    void Render()
    {
        VersionText.Text = "Terpasang: " + _updates.InstalledVersion + "  /  Evvavex By Seltanex";
        StatusText.Text = _updates.Message;
        var release = _updates.Release;
        ReleaseTitle.Text = release == null ? "Catatan perubahan" : "NILO " + release.Version + " — " + release.Title;
        ReleaseMeta.Text = release == null ? "" : $"{release.PublishedAt}  /  Windows x64  /  {release.Bytes / 1_048_576.0:0.0} MB";
        NotesList.ItemsSource = release?.Notes;
        EmptyText.Visibility = release == null ? Visibility.Visible : Visibility.Collapsed;
        DownloadProgress.Value = _updates.ProgressPercent;
        DownloadProgress.IsIndeterminate = _updates.Status == UpdateStatus.Checking;
        CheckButton.IsEnabled = !_updates.IsBusy && !_installing;
        // Enabled only for a strictly newer parsed version, so an equal or older release cannot be
        // downloaded again.
        DownloadButton.IsEnabled = release != null && !_updates.IsBusy && !_installing
            && UpdateService.ParseReleaseVersion(release.Version) > UpdateService.ParseReleaseVersion(_updates.InstalledVersion);
        InstallButton.IsEnabled = !_installing && _updates.Status == UpdateStatus.Ready && _updates.VerifiedInstaller != null;
        CancelButton.Visibility = _updates.IsBusy && _ownsOperation ? Visibility.Visible : Visibility.Collapsed;
    }

    CancellationToken BeginOperation()
    {
        // The old source is disposed before it is replaced, so Cancel_Click always cancels the
        // latest operation.
        _operation.Dispose(); _operation = new(); _ownsOperation = true; ErrorText.Text = "";
        return _operation.Token;
    }

    async Task CheckAsync()
    {
        try { await _updates.CheckAsync(BeginOperation()); }
        catch (OperationCanceledException) { }
        finally { _ownsOperation = false; if (!_closed) Render(); }
    }

    async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync();

    async void Download_Click(object sender, RoutedEventArgs e)
    {
        try { await _updates.DownloadAsync(BeginOperation()); }
        catch (OperationCanceledException) { }
        finally { _ownsOperation = false; if (!_closed) Render(); }
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => _operation.Cancel();

    async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Setting _installing before the await disables every action button, so installation
        // cannot start twice; it stays set after a successful launch.
        _installing = true; Render();
        try
        {
            var process = await _updates.PrepareInstallAsync(BeginOperation());
            // Skipped if the window closed while the installer was being prepared.
            if (!_closed) _install(process);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception or OperationCanceledException)
        { if (!_closed) { _installing = false; ErrorText.Text = "Pemasangan belum dimulai: " + ex.Message; Render(); } }
        finally { _ownsOperation = false; }
    }

    void History_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the URL to the operating system so it opens in the default
        // browser.
        try { Process.Start(new ProcessStartInfo(new Uri(UpdateService.Website, "pembaruan.html").AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorText.Text = "Halaman riwayat belum dapat dibuka: " + ex.Message; }
    }
}
