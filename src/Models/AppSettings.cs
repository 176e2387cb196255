/*
 * Every user setting, stored as settings.json by SettingsStore. A missing property in the file
 * keeps the default written here; the defaults match the "Standar" entries of the desktop settings
 * window where it lists them.
 */
namespace Meldevio.Models;

public sealed class AppSettings
{
    public int FocusMinutes { get; set; } = 25;
    public int BreakMinutes { get; set; } = 5;
    public bool FocusNotifications { get; set; } = true;

    public int WaterGoalMl { get; set; } = 2000;
    public int WaterTodayMl { get; set; }
    /// <summary>
    /// Invariant yyyy-MM-dd of the day WaterTodayMl belongs to.
    /// </summary>
    public string WaterDate { get; set; } = string.Empty;
    public Dictionary<string, int> WaterHistory { get; set; } = new();
    public int WaterReminderMinutes { get; set; } = 60;
    public bool WaterNotifications { get; set; } = true;

    public int LyricOffsetMs { get; set; }
    public bool PinOpen { get; set; }
    public IslandView DefaultPage { get; set; } = IslandView.Idle;
    public bool ShowIdleClock { get; set; } = true;
    public bool ShowStartupAnimation { get; set; } = true;
    public double NotchScale { get; set; } = 1.0;
    public double AnimationSpeed { get; set; } = 1.0;
    public bool ReducedMotion { get; set; }
    public bool AlwaysOnTop { get; set; } = true;
    /// <summary>
    /// Empty selects the primary monitor.
    /// </summary>
    public string MonitorDeviceName { get; set; } = string.Empty;
    public bool ReserveScreenSpace { get; set; } = true;
    public bool HideInFullscreen { get; set; } = true;
    public int AutoCollapseDelayMs { get; set; } = 1400;

    public bool AdaptiveAutoHideEnabled { get; set; }
    public bool ShowHiddenIndicator { get; set; } = true;
    public int RevealZoneWidth { get; set; } = 240;
    public int RevealDwellMs { get; set; } = 180;
    public int RetractDelayMs { get; set; } = 1400;

    public bool VolumeNotifications { get; set; } = true;
    public bool PowerNotifications { get; set; } = true;
    public bool MediaNotifications { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    public bool StartWithWindows { get; set; }

    public bool DockEnabled { get; set; }
    public bool DockAutoHide { get; set; }
    /// <summary>
    /// "Bottom" or "Top".
    /// </summary>
    public string DockPosition { get; set; } = "Bottom";
    public int DockSize { get; set; } = 48;
    public bool DockShowRunningApps { get; set; } = true;
    public bool DockShowPinnedApps { get; set; } = true;
    public bool DockShowClock { get; set; } = true;
    public List<LauncherEntry> DockPinnedApps { get; set; } = new();
    /// <summary>
    /// Targets of apps opened from the dock, newest first.
    /// </summary>
    public List<string> DockRecentApps { get; set; } = new();
}
