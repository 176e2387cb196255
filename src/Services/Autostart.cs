/*
 * Starts NILO with Windows through the per-user Run key. The entry launches the running
 * executable with --background, which skips the startup animation.
 */
using Microsoft.Win32;
using Meldevio.Infrastructure;

namespace Meldevio.Services;

public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "NILO";

    /// <summary>
    /// Any failure to read the key counts as not enabled.
    /// </summary>
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Throws when the key cannot be written or the executable path is unknown; the settings
    /// window shows the message.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (!enabled)
        {
            key.DeleteValue(Name, throwOnMissingValue: false);
            return;
        }
        var executable = LaunchTarget.Executable ?? throw new InvalidOperationException("Lokasi NILO tidak diketahui.");
        key.SetValue(Name, $"\"{executable}\" --background");
    }
}
