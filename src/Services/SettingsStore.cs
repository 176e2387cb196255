/*
 * Loads settings.json from the data folder once and keeps that one AppSettings instance for the
 * application's life. The data folder is the one --data-directory chose, else
 * LocalApplicationData\NILO. A missing or unreadable file gives defaults. Save writes the file and
 * then raises Changed, so every window follows a change made anywhere.
 */
using System.IO;
using System.Text.Json;
using Meldevio.Infrastructure;
using Meldevio.Models;

namespace Meldevio.Services;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public SettingsStore()
    {
        FilePath = Path.Combine(Log.DataFolder, "settings.json");
        try
        {
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write("Settings could not be read; defaults are used.", ex);
        }
    }

    public AppSettings Current { get; } = new();
    public string FilePath { get; }
    public event Action? Changed;

    /// <summary>
    /// A failed write is logged; Changed is raised either way, because the settings in memory
    /// have changed.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("Settings could not be saved.", ex);
        }
        Changed?.Invoke();
    }
}
