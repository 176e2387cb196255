/*
 * Tests UpdateService against a local update site that UpdateSiteStub serves as the HttpClient
 * handler, with site files and a download cache under one temp root. Publish writes release.json
 * and the installer file the service fetches. Installer builds a real x64 PE image whose version
 * details name the NILO 1.4.0 installer, so a download can pass verification. CheckAsync compares
 * the published version with the installed one, and DownloadAsync then fetches and checks the
 * file. It either leaves one verified installer for PrepareInstallAsync or reports Error and
 * leaves the cache empty.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using Meldevio.Services;
using Meldevio.Stubs;
using Xunit;

namespace Meldevio.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("nilo-update-").FullName;
    /// <summary>
    /// The stub serves the site folder, so the release files sit one level below it, in aplikasi.
    /// </summary>
    private string Site => Path.Combine(_root, "site", "aplikasi");
    private string Cache => Path.Combine(_root, "cache");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each service gets the cache folder, the installed version to compare against, and a client
    /// that only reaches the stub.
    /// </summary>
    private UpdateService Service(string installed) =>
        new(Cache, Version.Parse(installed), new HttpClient(new UpdateSiteStub(Path.Combine(_root, "site"))));

    /// <summary>
    /// Publishes release 1.4.0 with the given installer; size and hash default to the file's own.
    /// </summary>
    private void Publish(byte[] installer, long? bytes = null, string? sha256 = null)
    {
        Directory.CreateDirectory(Site);
        File.WriteAllBytes(Path.Combine(Site, "NILO-Setup-1.4.0-win-x64.exe"), installer);
        // Size and hash default to the installer's real length and SHA-256, so only values passed
        // in can make them disagree.
        File.WriteAllText(Path.Combine(Site, "release.json"), $$"""
            { "Version": "1.4.0", "Title": "Shelf baru", "PublishedAt": "2026-12-01", "Bytes": {{bytes ?? installer.Length}},
              "Notes": ["Perbaikan"], "Filename": "NILO-Setup-1.4.0-win-x64.exe",
              "Sha256": "{{sha256 ?? Convert.ToHexString(SHA256.HashData(installer))}}",
              "PackageType": "installer", "Architecture": "x64", "Developer": "Evvavex By Seltanex" }
            """);
    }

    /// <summary>
    /// An x64 PE image whose version information (read from the assembly attributes where no
    /// Windows resources exist) names the NILO 1.4.0 installer.
    /// </summary>
    private static byte[] Installer()
    {
        // Builds an in-memory assembly against the core library that defines object, so it can be
        // saved as a PE file.
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("NILO-Setup"), typeof(object).Assembly);
        // Adds an attribute whose constructor takes one string.
        void Attribute<T>(string value) => assembly.SetCustomAttribute(
            new CustomAttributeBuilder(typeof(T).GetConstructor(new[] { typeof(string) })!, new object[] { value }));
        Attribute<AssemblyCompanyAttribute>("Evvavex By Seltanex");
        Attribute<AssemblyProductAttribute>("NILO");
        Attribute<AssemblyTitleAttribute>("NILO Setup");
        Attribute<AssemblyInformationalVersionAttribute>("1.4.0");
        assembly.DefineDynamicModule("NILO-Setup");
        // GenerateMetadata returns the metadata and writes the IL and field data out, and
        // ManagedPEBuilder needs all three.
        var metadata = assembly.GenerateMetadata(out var il, out var fields);
        var image = new BlobBuilder();
        new ManagedPEBuilder(new PEHeaderBuilder(Machine.Amd64), new MetadataRootBuilder(metadata), il, fields).Serialize(image);
        var bytes = image.ToArray();
        // The release must be at least 1 KiB; zeros after the image leave its headers intact.
        Array.Resize(ref bytes, Math.Max(bytes.Length, 1024));
        return bytes;
    }

    [Theory]
    [InlineData("1.3.0", null, UpdateStatus.Available)]
    [InlineData("1.4.0", null, UpdateStatus.UpToDate)]
    [InlineData("1.3.0", """{ "Version": "1.4.0" }""", UpdateStatus.Error)]
    [InlineData("1.3.0", "{ not json", UpdateStatus.Error)]
    public async Task CheckComparesAValidReleaseWithTheInstalledVersion(string installed, string? release, UpdateStatus expected)
    {
        // 2048 zero bytes are enough for a check, which never downloads the installer.
        Publish(new byte[2048]);
        // Overwrites the release with one that is incomplete or not JSON; either gives Error and
        // no Release.
        if (release is not null) File.WriteAllText(Path.Combine(Site, "release.json"), release);
        using var updates = Service(installed);
        await updates.CheckAsync();
        Assert.Equal(expected, updates.Status);
        Assert.Equal(expected == UpdateStatus.Error ? null : "1.4.0", updates.Release?.Version);
    }

    [Fact]
    public async Task DownloadVerifiesTheInstallerAndPreparesItsStart()
    {
        var installer = Installer();
        Publish(installer);
        using var updates = Service("1.3.0");
        var seen = new List<UpdateStatus>();
        // Records the status at every Changed; Distinct below folds repeats, such as several
        // raises while Downloading.
        updates.Changed += () => seen.Add(updates.Status);
        await updates.CheckAsync();
        await updates.DownloadAsync();

        Assert.Equal(UpdateStatus.Ready, updates.Status);
        Assert.Equal(new[] { UpdateStatus.Checking, UpdateStatus.Available, UpdateStatus.Downloading, UpdateStatus.Verifying, UpdateStatus.Ready }, seen.Distinct());
        Assert.Equal(100, updates.ProgressPercent);
        // The cache holds only the installer, under its published file name.
        Assert.Equal(new[] { Path.Combine(Cache, "NILO-Setup-1.4.0-win-x64.exe") }, Directory.GetFiles(Cache));
        Assert.Equal(installer, File.ReadAllBytes(updates.VerifiedInstaller!));
        // The prepared start runs the verified file.
        Assert.Equal(updates.VerifiedInstaller, (await updates.PrepareInstallAsync()).FileName);
    }

    [Theory]
    [InlineData(-1, null)]
    [InlineData(0, "00")]
    public async Task DownloadRefusesAMismatchedInstallerAndLeavesNoFile(int sizeChange, string? wrongHash)
    {
        var installer = Installer();
        // A size one byte short, or a 64-character hash that is not the file's, must each fail
        // verification.
        Publish(installer, installer.Length + sizeChange, wrongHash is null ? null : string.Concat(Enumerable.Repeat(wrongHash, 32)));
        using var updates = Service("1.3.0");
        await updates.CheckAsync();
        await updates.DownloadAsync();

        Assert.Equal(UpdateStatus.Error, updates.Status);
        Assert.Null(updates.VerifiedInstaller);
        // A rejected download leaves nothing in the cache.
        Assert.Empty(Directory.GetFileSystemEntries(Cache));
        // With no verified installer, preparing an install throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.PrepareInstallAsync());
    }
}
