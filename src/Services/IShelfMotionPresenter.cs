/*
 * What ShelfService awaits for the cards' exit motion; the shelf page registers its
 * ShelfMotionController as one while it is loaded.
 */
using Meldevio.Models;

namespace Meldevio.Services;

public interface IShelfMotionPresenter
{
    /// <summary>
    /// Completes when every listed card has left, also after cancellation.
    /// </summary>
    Task RemoveAsync(IReadOnlyList<ShelfItem> items, bool stagger, CancellationToken token);
}
