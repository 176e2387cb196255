/*
 * Only loads its XAML layout and has no behaviour of its own.
 */
using System.Windows.Controls;

namespace Meldevio.Views;

public partial class IdleView : UserControl
{
    public IdleView()
    {
        InitializeComponent();
    }
}
