using System.IO;
using Meldevio.Models;
using Meldevio.Services;
using Xunit;

namespace Meldevio.Tests;

public sealed class LauncherServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("nilo-launcher-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Touch(string relative)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public async Task ListsShortcutsOfEveryFolderOncePerNameSortedAndLeavesOutOtherFiles()
    {
        var zeta = Touch("user/Zeta.lnk");
        var alpha = Touch("user/Tools/alpha.LNK");
        Touch("user/readme.txt");
        Touch("user/Site.url");
        Touch("common/Zeta.lnk");
        var service = new LauncherService([Path.Combine(_root, "user"), Path.Combine(_root, "common"), Path.Combine(_root, "missing")]);

        var apps = await service.GetApplicationsAsync(refresh: false);

        Assert.Equal([new LauncherEntry("alpha", alpha), new LauncherEntry("Zeta", zeta)], apps);
    }

    [Fact]
    public async Task KeepsTheCachedListUntilRefresh()
    {
        Touch("First.lnk");
        var service = new LauncherService([_root]);
        Assert.Single(await service.GetApplicationsAsync(refresh: false));

        Touch("Second.lnk");
        Assert.Single(await service.GetApplicationsAsync(refresh: false));
        Assert.Equal(["First", "Second"], (await service.GetApplicationsAsync(refresh: true)).Select(app => app.Name));
    }
}
