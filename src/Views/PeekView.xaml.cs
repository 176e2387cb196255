/*
 * Only loads its XAML layout. All of its behaviour comes from bindings.
 */
using System.Windows;
using System.Windows.Controls;
using Meldevio.Services;
using Meldevio.ViewModels;

namespace Meldevio.Views;

public partial class PeekView : UserControl
{
    public PeekView()
    {
        InitializeComponent();
    }
}
