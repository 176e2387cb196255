/*
 * Passes button clicks to the MainViewModel in DataContext, adding 250 per click or resetting;
 * with no such view model, clicks do nothing.
 */
using System.Windows;
using Meldevio.ViewModels;

namespace Meldevio.Views;

public partial class WaterView
{
    public WaterView() => InitializeComponent();

    MainViewModel? Vm => DataContext as MainViewModel;
    void Add_Click(object sender, RoutedEventArgs e) => Vm?.AddWater(250);
    void Reset_Click(object sender, RoutedEventArgs e) => Vm?.ResetWater();
}
