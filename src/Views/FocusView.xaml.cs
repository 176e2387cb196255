/*
 * Routes the focus timer's start, reset and skip buttons to the view model's pomodoro methods. A
 * click does nothing while the DataContext is not a MainViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Meldevio.ViewModels;

namespace Meldevio.Views;

public partial class FocusView : UserControl
{
    public FocusView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read on every click, so the buttons follow DataContext changes without any re-subscription.
    /// </summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    private void Start_Click(object sender, RoutedEventArgs e) => Vm?.TogglePomodoro();
    private void Reset_Click(object sender, RoutedEventArgs e) => Vm?.ResetPomodoro();
    private void Skip_Click(object sender, RoutedEventArgs e) => Vm?.SkipPomodoro();
}
