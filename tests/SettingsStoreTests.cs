/*
 * Checks that changes saved by one SettingsStore are read back by a new one from settings.json in
 * the test's data folder, and that a missing or malformed file falls back to defaults. The _folder
 * field gives each test its own folder and removes it on Dispose.
 */
using System.IO;
using Meldevio.Models;
using Meldevio.Services;
using Xunit;

namespace Meldevio.Tests;

// The data folder is process-wide AppContext data, so every test that sets it runs in this
// collection, one at a time.
[Collection(DataFolder.Name)]
public sealed class SettingsStoreTests : IDisposable
{
    private readonly DataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void SavedChangeIsReadBackByANewStore()
    {
        var store = new SettingsStore();
        var changed = 0;
        store.Changed += () => changed++;
        // Editing Current raises no Changed; only Save does, which is why the count is exactly 1
        // further down.
        store.Current.FocusMinutes = 40;
        store.Current.DockPosition = "Top";
        store.Current.WaterHistory["2026-12-01"] = 750;
        store.Current.DockPinnedApps.Add(new LauncherEntry("Kalkulator", @"shell:AppsFolder\Calc!App"));
        store.Save();

        // A second store has no shared state with the first, so these values must have come back
        // from the file.
        var reloaded = new SettingsStore().Current;
        Assert.Equal(1, changed);
        Assert.Equal(Path.Combine(_folder.Path, "settings.json"), store.FilePath);
        Assert.Equal(40, reloaded.FocusMinutes);
        Assert.Equal("Top", reloaded.DockPosition);
        Assert.Equal(750, reloaded.WaterHistory["2026-12-01"]);
        Assert.Equal(new LauncherEntry("Kalkulator", @"shell:AppsFolder\Calc!App"), Assert.Single(reloaded.DockPinnedApps));
    }

    [Fact]
    public void MissingOrUnreadableFileGivesDefaults()
    {
        // No file has been written yet, so this store starts from defaults.
        Assert.Equal(25, new SettingsStore().Current.FocusMinutes);
        // Malformed JSON must also give defaults rather than throw.
        File.WriteAllText(Path.Combine(_folder.Path, "settings.json"), "{ not json");
        var store = new SettingsStore();
        Assert.Equal(25, store.Current.FocusMinutes);
        Assert.Equal("Bottom", store.Current.DockPosition);
    }
}
