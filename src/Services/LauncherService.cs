// SKELETON
using Meldevio.Models;
namespace Meldevio.Services;
public sealed class LauncherService
{
    public Task<IReadOnlyList<LauncherEntry>> GetApplicationsAsync(bool refresh) => throw new NotImplementedException();
}
