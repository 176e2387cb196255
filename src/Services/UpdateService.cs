/*
 * Checks for a newer installer release over HTTPS, validates the release description, and verifies
 * a downloaded installer before building the start information to run it. CheckAsync fetches the
 * release JSON through RequestAsync, caps its size, deserializes it and runs ValidateRelease, then
 * compares its version with the installed one. Results reach callers through Status, Message and
 * the Changed event. PrepareInstallAsync needs Release and VerifiedInstaller to be set, refuses
 * releases that are not newer, and reruns VerifyFileAsync right before returning the
 * ProcessStartInfo.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Meldevio.Infrastructure;
using Meldevio.Models;

namespace Meldevio.Services;

public sealed class UpdateService : IDisposable
{
    public static readonly Uri Website = new("https://updates.example/");
    private readonly HttpClient _http;
    private readonly Uri _source;
    private readonly string _cache;
    private readonly Version _installed;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every check, so an in-flight request stops when the
    /// service is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;

    public UpdateStatus Status { get; private set; }
    public UpdateRelease? Release { get; private set; }
    public string Message { get; private set; } = "Sumber pembaruan: https://updates.example";
    public int ProgressPercent { get; private set; }
    public string? VerifiedInstaller { get; private set; }
    public string InstalledVersion => _installed.ToString(3);
    public bool IsBusy => Status is UpdateStatus.Checking or UpdateStatus.Downloading;
    public event Action? Changed;

    public UpdateService(string cache, Version? installed = null, HttpClient? client = null, Uri? source = null)
    {
        _cache = Path.GetFullPath(cache);
        // Falls back from the given version to the assembly version, then to 1.3.0.
        _installed = installed ?? typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 3, 0);
        _source = source ?? Website;
        // Rejects any source that is not HTTPS or that carries user info, a query or a fragment;
        // request URIs are later resolved relative to it.
        if (_source.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(_source.UserInfo)
            || !string.IsNullOrEmpty(_source.Query) || !string.IsNullOrEmpty(_source.Fragment))
            throw new ArgumentException("Sumber update harus HTTPS.", nameof(source));
        // The default handler follows no redirects and does no decompression. A client passed in
        // keeps its own settings, and Dispose disposes it either way.
        _http = client ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
        });
        _http.Timeout = TimeSpan.FromMinutes(5);
    }

    private void Set(UpdateStatus status, string message)
    {
        Status = status; Message = message;
        // Listeners are not notified once the service is disposed.
        if (!_disposed) Changed?.Invoke();
    }

    public static Version ParseReleaseVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Regex.IsMatch(value, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$") || !Version.TryParse(value, out var parsed))
            throw new InvalidDataException("Versi rilis tidak valid.");
        return parsed;
    }

    public static void ValidateRelease(UpdateRelease release)
    {
        ParseReleaseVersion(release.Version);
        // The file name must be built from the same version string, and the size must lie between
        // 1 KiB and 512 MiB. The hash must be 64 hex digits, and package type, architecture and
        // developer must equal fixed values. Title and notes must be present and within their
        // length limits, with no null note.
        if (release.Filename != $"NILO-Setup-{release.Version}-win-x64.exe"
            || release.Bytes is < 1024 or > 512L * 1024 * 1024
            || string.IsNullOrEmpty(release.Sha256) || !Regex.IsMatch(release.Sha256, @"\A[a-fA-F0-9]{64}\z")
            || release.PackageType != "installer" || release.Architecture != "x64"
            || release.Developer != "Evvavex By Seltanex"
            || release.Notes is null || release.Notes.Length > 80 || release.Notes.Any(n => n is null || n.Length > 4000)
            || release.Title is null || release.Title.Length > 300)
            throw new InvalidDataException("Informasi installer dari web tidak valid.");
    }

    private async Task<HttpResponseMessage> RequestAsync(Uri uri, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("NILO-Updater/1.3");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // ResponseHeadersRead returns once the headers arrive, so the caller can stream the body
        // and check its size.
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        var final = response.RequestMessage?.RequestUri;
        // Compares the URI the response finally came from with the source's scheme and authority,
        // which matters when a supplied client follows redirects.
        if (final is not null && (final.Scheme != _source.Scheme || final.Authority != _source.Authority))
        {
            // The response is disposed here on every failure; on success the caller owns it.
            response.Dispose();
            throw new InvalidDataException("Pengalihan update ke situs lain ditolak.");
        }
        // With redirects turned off, a 3xx answer also lands here, because it is not a success
        // code.
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new HttpRequestException("Server update belum tersedia.");
        }
        return response;
    }

    public async Task CheckAsync(CancellationToken cancellation = default)
    {
        // Waits zero milliseconds, so a call made while another check runs returns at once and
        // changes no state.
        if (!await _gate.WaitAsync(0, cancellation)) return;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        try
        {
            // Gives the whole check, including reading the body, 20 seconds, on top of caller and
            // lifetime cancellation.
            linked.CancelAfter(TimeSpan.FromSeconds(20));
            // Clears earlier results first, so a failed check leaves no stale release or installer
            // path.
            Release = null; VerifiedInstaller = null; ProgressPercent = 0;
            Set(UpdateStatus.Checking, "Memeriksa versi dari updates.example...");
            using var response = await RequestAsync(new Uri(_source, "aplikasi/release.json"), linked.Token);
            // The declared length is checked first. The loop below also counts bytes, because the
            // header can be absent or wrong.
            if (response.Content.Headers.ContentLength is > 256 * 1024)
                throw new InvalidDataException("Informasi rilis terlalu besar.");
            await using var input = await response.Content.ReadAsStreamAsync(linked.Token);
            using var limited = new MemoryStream();
            var buffer = new byte[8192]; int n;
            while ((n = await input.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (limited.Length + n > 256 * 1024) throw new InvalidDataException("Informasi rilis terlalu besar.");
                await limited.WriteAsync(buffer.AsMemory(0, n), linked.Token);
            }
            var release = JsonSerializer.Deserialize<UpdateRelease>(limited.ToArray())
                ?? throw new InvalidDataException("Informasi rilis kosong.");
            ValidateRelease(release);
            Release = release;
            // Trims the installed version to three parts and turns a missing build (-1) into 0.
            // Installed 1.3 therefore becomes 1.3.0, and a release "1.3.0" reports up to date
            // rather than available; any revision part is dropped.
            var newer = ParseReleaseVersion(release.Version) > new Version(_installed.Major, _installed.Minor, Math.Max(0, _installed.Build));
            Set(newer ? UpdateStatus.Available : UpdateStatus.UpToDate,
                newer ? $"NILO {release.Version} tersedia." : "Anda sudah memakai versi terbaru atau lebih baru.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            Set(UpdateStatus.Error, exception is OperationCanceledException
                ? "Pemeriksaan dibatalkan atau melewati batas waktu."
                : "Update belum dapat diakses. Periksa koneksi atau coba lagi setelah web tersedia.");
        }
        finally { _gate.Release(); }
    }

    public static async Task VerifyFileAsync(string path, UpdateRelease release, CancellationToken token = default)
    {
        ValidateRelease(release);
        await using var stream = File.OpenRead(path);
        // Checks the size before hashing, so a file of the wrong length is rejected without
        // reading all of it.
        if (stream.Length != release.Bytes) throw new InvalidDataException("Ukuran installer berubah.");
        var hash = await SHA256.HashDataAsync(stream, token);
        // ToHexString yields uppercase, so the comparison ignores case to accept lowercase release
        // hashes.
        if (!Convert.ToHexString(hash).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SHA-256 installer tidak cocok.");
        // Hashing left the stream at its end, so it is rewound before the headers are read. The
        // reader is created to leave the stream open.
        stream.Position = 0;
        using var headers = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
        // Checks the executable signature at offset 0. It then reads the header offset stored at
        // 0x3C and requires room for six bytes at that offset.
        if (headers.ReadUInt16() != 0x5A4D || stream.Length < 128)
            throw new InvalidDataException("Installer bukan EXE Windows.");
        stream.Position = 0x3C;
        var pe = headers.ReadInt32();
        if (pe is < 64 || pe > stream.Length - 6) throw new InvalidDataException("Header PE tidak valid.");
        stream.Position = pe;
        // At that offset the file needs the PE signature followed by the x64 machine type.
        if (headers.ReadUInt32() != 0x00004550 || headers.ReadUInt16() != 0x8664)
            throw new InvalidDataException("Installer bukan Windows x64.");
        var info = FileVersionInfo.GetVersionInfo(path);
        var expected = ParseReleaseVersion(release.Version);
        if (info.CompanyName != "Evvavex By Seltanex" || info.ProductName != "NILO"
            || info.FileDescription != "NILO Setup"
            || !Version.TryParse(info.ProductVersion, out var actual) || new Version(actual.Major, actual.Minor, actual.Build) != expected)
            throw new InvalidDataException("Identitas atau versi installer tidak cocok.");
    }

    /// <summary>
    /// Downloads the checked release's installer into the cache folder under a temporary name and
    /// gives it its final name only after VerifyFileAsync accepts it, so VerifiedInstaller never
    /// points at an unchecked file and a failed or cancelled download leaves nothing behind. Only a
    /// release newer than the installed version is downloaded, which is also when UpdateWindow
    /// enables its button; any other call returns without changing state.
    /// </summary>
    public async Task DownloadAsync(CancellationToken cancellation = default)
    {
        // Shares the zero-wait gate with CheckAsync, so a download never overlaps a check or
        // another download.
        if (!await _gate.WaitAsync(0, cancellation)) return;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        string? partial = null;
        try
        {
            var release = Release;
            if (release is null || ParseReleaseVersion(release.Version) <= new Version(_installed.Major, _installed.Minor, Math.Max(0, _installed.Build)))
                return;
            // An installer is far larger than the release JSON, so the whole download, body
            // included, gets ten minutes instead of the check's 20 seconds.
            linked.CancelAfter(TimeSpan.FromMinutes(10));
            VerifiedInstaller = null; ProgressPercent = 0;
            Set(UpdateStatus.Downloading, $"Mengunduh NILO {release.Version}...");
            Directory.CreateDirectory(_cache);
            // ValidateRelease has pinned the file name to NILO-Setup-<version>-win-x64.exe, so it
            // is safe both in the URI and as a file name.
            var target = Path.Combine(_cache, release.Filename!);
            partial = target + ".part";
            using (var response = await RequestAsync(new Uri(_source, "aplikasi/" + release.Filename), linked.Token))
            {
                // As in CheckAsync, the declared length is checked first and the bytes are counted
                // as well, because the header can be absent or wrong.
                if (response.Content.Headers.ContentLength > release.Bytes)
                    throw new InvalidDataException("Ukuran installer melebihi informasi rilis.");
                await using var input = await response.Content.ReadAsStreamAsync(linked.Token);
                await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920]; int n; long received = 0;
                while ((n = await input.ReadAsync(buffer, linked.Token)) > 0)
                {
                    received += n;
                    if (received > release.Bytes) throw new InvalidDataException("Ukuran installer melebihi informasi rilis.");
                    await output.WriteAsync(buffer.AsMemory(0, n), linked.Token);
                    // Changed is raised only when the whole percent moves, not for every buffer.
                    var percent = (int)(received * 100 / release.Bytes);
                    if (percent != ProgressPercent)
                    {
                        ProgressPercent = percent;
                        Set(UpdateStatus.Downloading, $"Mengunduh NILO {release.Version}... {percent}%");
                    }
                }
            }
            Set(UpdateStatus.Verifying, "Memeriksa ukuran, SHA-256 dan identitas installer...");
            await VerifyFileAsync(partial, release, linked.Token);
            File.Move(partial, target, overwrite: true);
            VerifiedInstaller = target;
            Set(UpdateStatus.Ready, $"NILO {release.Version} siap dipasang.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException or ObjectDisposedException)
        {
            ProgressPercent = 0;
            // The verification messages are the service's own, so they are shown as they are.
            Set(UpdateStatus.Error, exception switch
            {
                OperationCanceledException => "Unduhan dibatalkan atau melewati batas waktu.",
                InvalidDataException => "Installer ditolak: " + exception.Message,
                _ => "Installer belum dapat diunduh. Periksa koneksi dan ruang disk, lalu coba lagi.",
            });
        }
        finally
        {
            // After a successful move the temporary name no longer exists and this does nothing;
            // otherwise it removes the partial or unverified file.
            if (partial is not null)
            {
                try { File.Delete(partial); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Log.Write("Could not remove a partial installer.", exception); }
            }
            _gate.Release();
        }
    }

    public async Task<ProcessStartInfo> PrepareInstallAsync(CancellationToken token = default)
    {
        var path = VerifiedInstaller ?? throw new InvalidOperationException("Unduh installer terlebih dahulu.");
        var release = Release ?? throw new InvalidOperationException("Detail rilis tidak tersedia.");
        // Refuses any release that is not newer than the installed version, using the same
        // three-part trimming as CheckAsync.
        if (ParseReleaseVersion(release.Version) <= new Version(_installed.Major, _installed.Minor, Math.Max(0, _installed.Build)))
            throw new InvalidOperationException("Downgrade ditolak.");
        // Verifies the file again right before launch, so changes made after the download are
        // caught.
        await VerifyFileAsync(path, release, token);
        var start = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = _cache };
        var target = LaunchTarget.Executable;
        var installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "NILO");
        // The arguments are added only when LaunchTarget.Executable sits directly in the
        // Programs\NILO folder under local application data and that folder holds
        // NILO.install.json.
        if (target is not null && string.Equals(Path.GetDirectoryName(target), installDir, StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(installDir, "NILO.install.json")))
        {
            using var current = Process.GetCurrentProcess();
            // Passes the current process id and its UTC start time in ticks, both formatted with
            // the invariant culture.
            start.ArgumentList.Add("--apply-update");
            start.ArgumentList.Add(current.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            start.ArgumentList.Add(current.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return start;
    }

    public void Dispose()
    {
        // A second call does nothing. The first call cancels any running check, disposes the
        // HttpClient and drops all Changed handlers.
        if (_disposed) return; _disposed = true; _lifetime.Cancel(); _http.Dispose(); Changed = null;
    }
}
