// SKELETON
using System.Collections.ObjectModel;
using Meldevio.Models;
namespace Meldevio.Services;
public sealed class ShelfService : IDisposable
{
    public ObservableCollection<ShelfItem> Items { get; } = new();
    public bool IsClearing => throw new NotImplementedException();
    public string StatusText => throw new NotImplementedException();
    public IShelfMotionPresenter? MotionPresenter { get; set; }
    public event Action? Changed;
    public int AddMany(IEnumerable<string> paths) => throw new NotImplementedException();
    public Task RemoveAsync(ShelfItem item) => throw new NotImplementedException();
    public Task ClearAsync() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
