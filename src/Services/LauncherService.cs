/*
 * Lists the installed apps the way the Start Menu shows them: every .lnk shortcut under the
 * Programs folders (the user's and the common one, searched recursively) and, for the default
 * folders, the packaged apps as shell:AppsFolder entries. Only valid entries are kept, one per
 * name, sorted by name. The list is read on a background thread and cached until a caller asks
 * for a refresh; callers share a read that is still running.
 */
using System.IO;
using Meldevio.Infrastructure;
using Meldevio.Models;

namespace Meldevio.Services;

public sealed class LauncherService
{
    private readonly string[] _folders;
    /// <summary>
    /// Packaged apps belong to the Windows user, not to a folder, so they are listed only with the
    /// default Start Menu folders; a caller passing its own folders gets exactly their shortcuts.
    /// </summary>
    private readonly bool _includePackaged;
    private Task<IReadOnlyList<LauncherEntry>>? _cache;

    public LauncherService(IEnumerable<string>? folders = null)
    {
        _includePackaged = folders is null;
        _folders = folders?.ToArray() ??
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
        ];
    }

    /// <summary>
    /// A failed read is not kept, so the next call tries again even without refresh.
    /// </summary>
    public Task<IReadOnlyList<LauncherEntry>> GetApplicationsAsync(bool refresh)
    {
        if (refresh || _cache is null || _cache.IsFaulted || _cache.IsCanceled) _cache = Task.Run(Read);
        return _cache;
    }

    /// <summary>
    /// Earlier sources win a name: the user's shortcuts, then the common ones, then packaged apps.
    /// The same app installed for the user and for everyone thus appears once. Equal targets always
    /// have equal names, so this also removes duplicate targets.
    /// </summary>
    private IReadOnlyList<LauncherEntry> Read()
    {
        var entries = new List<LauncherEntry>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var folder in _folders)
        {
            // GetFolderPath gives an empty string for a folder the system lacks.
            if (!Directory.Exists(folder)) continue;
            try
            {
                entries.AddRange(Directory.EnumerateFiles(folder, "*.lnk", options)
                    .Select(path => new LauncherEntry(Path.GetFileNameWithoutExtension(path), path)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Write($"Start Menu folder {folder} could not be read.", ex);
            }
        }
        // Any failure, including the WinRT projection being unavailable, only leaves the packaged
        // apps out.
        if (_includePackaged)
        {
            try { entries.AddRange(ReadPackagedApps()); }
            catch (Exception ex) { Log.Write("Packaged apps could not be listed.", ex); }
        }
        return entries.Where(entry => entry.IsValid)
            .DistinctBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// One entry per app list entry of each package the current user has; a package whose entries
    /// cannot be read is skipped rather than ending the list.
    /// </summary>
    private static List<LauncherEntry> ReadPackagedApps()
    {
        var entries = new List<LauncherEntry>();
        foreach (var package in new Windows.Management.Deployment.PackageManager().FindPackagesForUser(string.Empty))
        {
            try
            {
                foreach (var app in package.GetAppListEntries())
                    entries.Add(new LauncherEntry(app.DisplayInfo.DisplayName, "shell:AppsFolder\\" + app.AppUserModelId));
            }
            catch (Exception ex) { Log.Write($"Apps of package {package.Id.FullName} could not be read.", ex); }
        }
        return entries;
    }
}
