// SKELETON
using System.Windows.Controls;
namespace Meldevio.Controls;
public sealed class AnimatedLogo : UserControl
{
    public static TimeSpan Duration => TimeSpan.FromSeconds(2);
    public Task PrepareAsync() => throw new NotImplementedException();
}
