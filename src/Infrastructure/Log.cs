/*
 * Appends timestamped lines to nilo.log in the data folder. It is called from catch blocks and the
 * unhandled-exception handler, so it never throws; a line that cannot be written is dropped.
 */
using System.IO;

namespace Meldevio.Infrastructure;

public static class Log
{
    private static readonly object Sync = new();

    /// <summary>
    /// The folder that --data-directory chose, else LocalApplicationData\NILO; the settings live
    /// there too.
    /// </summary>
    public static string DataFolder => AppContext.GetData("NILO.DataFolder") as string
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NILO");

    public static void Write(string message, Exception? error = null)
    {
        try
        {
            // The folder is read on every call, so a --data-directory set after start-up is
            // still honoured.
            var folder = DataFolder;
            Directory.CreateDirectory(folder);
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{(error is null ? "" : " " + error)}{Environment.NewLine}";
            lock (Sync) File.AppendAllText(Path.Combine(folder, "nilo.log"), line);
        }
        catch
        {
        }
    }
}
