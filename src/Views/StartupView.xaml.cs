/*
 * Shows the startup logo and lets callers await its preparation before the logo is displayed.
 */
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Meldevio.Views;

public partial class StartupView : UserControl
{
    public StartupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The returned task comes straight from the Logo element.
    /// </summary>
    public Task PrepareAsync() => Logo.PrepareAsync();
}
