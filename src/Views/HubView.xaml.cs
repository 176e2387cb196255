/*
 * Turns a hub button's Tag into an IslandView value and asks the view model to show that page.
 */
using System.Windows;
using System.Windows.Controls;
using Meldevio.Models;
using Meldevio.ViewModels;

namespace Meldevio.Views;

public partial class HubView : UserControl
{
    public HubView()
    {
        InitializeComponent();
    }

    private void Page_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            // The Tag must be a string naming an IslandView member. Tags that fail to parse are
            // ignored, but the click is still marked handled below.
            if (sender is Button { Tag: string tag } && Enum.TryParse<IslandView>(tag, out var view))
                viewModel.RequestView(view);
        }

        e.Handled = true;
    }
}
