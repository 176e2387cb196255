/*
 * Creates the application's services, main view model, tray menu, main window and dock, and wires
 * their events together through lambdas, then tears them all down in Dispose. The update and
 * desktop-settings windows are limited to one each by their fields. While either is open, or a
 * tray interaction is in progress, the main window is told to hold desktop interaction. A
 * background loop checks for updates ten seconds after start and every six hours after that, until
 * Dispose cancels its token.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Meldevio;

using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Meldevio.Interop.CoreAudio;
using Meldevio.Infrastructure;
using Meldevio.Models;
using Meldevio.Services;
using Meldevio.ViewModels;
using Meldevio.Views;

public sealed class AppHost : IDisposable
{
    private SettingsStore? _settings;
    private MediaService? _media;
    private LyricsService? _lyrics;
    private AudioService? _audio;
    private PowerService? _power;
    private PomodoroService? _pomodoro;
    private WaterService? _water;
    private ShelfService? _shelf;
    private TrayService? _tray;
    private MainViewModel? _viewModel;
    private MainWindow? _window;
    private UpdateService? _updates;
    private UpdateWindow? _updateWindow;
    private DockService? _dock;
    private DesktopSettingsWindow? _desktopSettings;
    private bool _trayInteracting;
    /// <summary>
    /// Guards against a second Dispose, blocks opening windows and ends the update loop. It also
    /// stops the window's Closed handler from calling Shutdown again during teardown.
    /// </summary>
    private bool _disposed;

    public void Start()
    {
        try
        {
            _settings = new SettingsStore();
            _media = new MediaService();
            _lyrics = new LyricsService();
            _audio = new AudioService();
            _power = new PowerService();
            _pomodoro = new PomodoroService(_settings);
            _water = new WaterService(_settings);
            _shelf = new ShelfService();
            // The view model is built before the tray because the tray's pin getter and pin
            // handler read it.
            _viewModel = new MainViewModel(_settings, _media, _lyrics, _audio, _power, _pomodoro, _water, _shelf);
            _tray = new TrayService(_settings, () => _viewModel.IsPinned);
            _tray.OpenRequested += view => _window?.OpenView(view);
            _tray.PinToggleRequested += () => _viewModel.IsPinned = !_viewModel.IsPinned;
            _tray.ExitRequested += () => System.Windows.Application.Current.Shutdown();
            _tray.RestartRequested += () => (System.Windows.Application.Current as App)?.Restart();
            _updates = new UpdateService(Path.Combine(Path.GetDirectoryName(_settings.FilePath)!, "updates"));
            _tray.UpdatesRequested += OpenUpdates;
            _tray.DesktopSettingsRequested += OpenDesktopSettings;
            _tray.InteractionChanged += held => { _trayInteracting = held; UpdateInteractionHold(); };
            _viewModel.NotifyRequested += (title, message) => _tray?.ShowNotification(title, message);
            _viewModel.PinRequested += pinned => _tray?.SetPinned(pinned);
            _window = new MainWindow(
                _viewModel,
                playStartup: !Environment.GetCommandLineArgs().Contains("--background"),
                manageDesktopSpace: true);
            _window.ScreenSpaceWarning += message =>
                _tray?.ShowNotification("Posisi NILO", message);
            // A user closing the main window ends the application.
            _window.Closed += (_, _) => { if (!_disposed) System.Windows.Application.Current.Shutdown(); };
            _window.Show();
            _dock = new DockService(_settings, OpenDesktopSettings, _audio, _window);
            // Neither call is awaited, so Start returns while initialization and the first update
            // wait are still pending.
            _viewModel.InitializeAsync();
            _ = CheckUpdatesAutomaticallyAsync();
        }
        catch (Exception ex)
        {
            // Any failure while wiring is logged and shown, and the application exits. OnExit then
            // disposes this host with whichever fields were already set.
            Log.Write("NILO failed to start.", ex);
            System.Windows.MessageBox.Show(ex.Message, "NILO", MessageBoxButton.OK, MessageBoxImage.Error);
            System.Windows.Application.Current.Shutdown();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first makes the loop's pending delay or check stop, instead of continuing
        // against services disposed below.
        _updateLifetime.Cancel();
        _updateWindow?.Close();
        _updates?.Dispose();
        _desktopSettings?.Close();
        _dock?.Dispose();
        _window?.Close();
        _tray?.Dispose();
        // If the view model was never created, the services built before the failure are disposed
        // here individually.
        if (_viewModel is not null) _viewModel.Dispose();
        else
        {
            _media?.Dispose();
            _lyrics?.Dispose();
            _audio?.Dispose();
            _pomodoro?.Dispose();
            _water?.Dispose();
            _shelf?.Dispose();
        }
    }

    private void OpenUpdates()
    {
        if (_disposed || _updates is null) return;
        // Reuses the open window rather than creating a second one.
        if (_updateWindow is not null) { _updateWindow.Activate(); return; }
        // The callback starts the installer and exits the application. A null process is reported
        // to the caller as an exception.
        _updateWindow = new UpdateWindow(_updates, start =>
        {
            if (Process.Start(start) is null)
                throw new InvalidOperationException("Installer tidak dapat dimulai.");
            System.Windows.Application.Current.Shutdown();
        });
        _window?.HoldDesktopInteraction(true);
        // The field is cleared before recomputing so the hold drops only when nothing else still
        // needs it.
        _updateWindow.Closed += (_, _) => { _updateWindow = null; UpdateInteractionHold(); };
        _updateWindow.Show();
    }

    private void OpenDesktopSettings()
    {
        if (_disposed || _settings is null) return;
        if (_desktopSettings is not null) { _desktopSettings.Activate(); return; }
        _window?.HoldDesktopInteraction(true);
        _desktopSettings = new DesktopSettingsWindow(_settings);
        _desktopSettings.Closed += (_, _) => { _desktopSettings = null; UpdateInteractionHold(); };
        _desktopSettings.Show();
    }
    /// <summary>
    /// For example, if the tray interaction ends while the desktop settings window is open, the
    /// hold stays true.
    /// </summary>
    private void UpdateInteractionHold() => _window?.HoldDesktopInteraction(
        _trayInteracting || _updateWindow is not null || _desktopSettings is not null);

    private readonly CancellationTokenSource _updateLifetime = new();

    private async Task CheckUpdatesAutomaticallyAsync()
    {
        // Remembers the last announced version, so the same release is not announced again every
        // six hours, while a newer one is.
        string? notified = null;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), _updateLifetime.Token);
            while (!_disposed)
            {
                // The setting is read on every pass, so turning it on or off takes effect at the
                // next cycle.
                bool automatic = _settings?.Current.AutoCheckUpdates == true && _updates is not null;
                // Skips this pass while a check, download or verification is already in progress.
                if (automatic && _updates!.Status is not (
                    UpdateStatus.Checking or UpdateStatus.Downloading or UpdateStatus.Verifying))
                {
                    await _updates!.CheckAsync(_updateLifetime.Token);
                    if (_updates.Status == UpdateStatus.Available &&
                        _updates.Release?.Version is { } version && version != notified)
                    {
                        notified = version;
                        _tray?.ShowNotification("Pembaruan NILO", $"Versi {version} tersedia. Buka menu Pembaruan NILO untuk detail dan pemasangan.");
                    }
                }
                await Task.Delay(TimeSpan.FromHours(6), _updateLifetime.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) { Log.Write("Automatic update check recovered.", ex); }
    }
}
