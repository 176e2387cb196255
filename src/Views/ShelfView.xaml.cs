/*
 * Shows the shelf's file cards and lets the user drag a file out as a file drop, open it with a
 * click, or use a context menu to open, reveal or remove it. Clicking the empty shelf picks files
 * to add through a dialog. While the view is loaded, it owns a ShelfMotionController and registers
 * it as the shelf's MotionPresenter, so cards can run their enter motion. The controller is
 * disposed and unregistered whenever the view unloads or its DataContext changes. A _dragged flag,
 * shared by the mouse handlers, keeps a finished drag from also counting as a click.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Meldevio.Controls;
using Meldevio.Models;
using Meldevio.ViewModels;

namespace Meldevio.Views;

public partial class ShelfView : UserControl
{
    private Point _dragOrigin;
    private bool _dragged;
    /// <summary>
    /// Created in AttachMotion and disposed in DetachMotion. It is non-null only while registered
    /// on _attached.Shelf.
    /// </summary>
    private ShelfMotionController? _motion;
    /// <summary>
    /// Remembers which view model received the presenter, so DetachMotion can unregister it even
    /// after DataContext has already changed.
    /// </summary>
    private MainViewModel? _attached;

    public ShelfView()
    {
        InitializeComponent();

        Loaded += (_, _) => AttachMotion();
        Unloaded += (_, _) => DetachMotion();
        DataContextChanged += (_, _) =>
        {
            DetachMotion();
            // A view that is not loaded attaches later through its Loaded handler.
            if (IsLoaded) AttachMotion();
        };
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    private void AttachMotion()
    {
        if (_motion is not null || Vm is null) return;
        _attached = Vm;
        _motion = new ShelfMotionController(this, ShelfItemsControl);
        _attached.Shelf.MotionPresenter = _motion;
    }

    private void DetachMotion()
    {
        // The presenter is cleared only if it is still this view's controller, so one registered
        // by another view is not wiped.
        if (_attached is not null && ReferenceEquals(_attached.Shelf.MotionPresenter, _motion))
            _attached.Shelf.MotionPresenter = null;
        _motion?.Dispose();
        _motion = null;
        _attached = null;
    }

    private void Card_Loaded(object sender, RoutedEventArgs e)
    {
        // Cards can load before the view has attached its controller. The guard in AttachMotion
        // makes repeated calls do nothing.
        AttachMotion();
        if (sender is FrameworkElement element && element.DataContext is ShelfItem item)
            _motion?.Enter(element, item);
    }

    private void Card_Down(object sender, MouseButtonEventArgs e)
    {
        _dragOrigin = e.GetPosition(this);
        _dragged = false;
    }

    private void Card_Move(object sender, MouseEventArgs e)
    {
        // After one drag has started, further moves in the same press are ignored. Card_Down
        // resets the flag for the next press.
        if (e.LeftButton != MouseButtonState.Pressed || _dragged) return;
        if (sender is not FrameworkElement element || element.DataContext is not ShelfItem item || item.IsRemoving) return;

        var pos = e.GetPosition(this);
        // The drag starts only after the pointer passes the system drag distance on either axis.
        // Smaller jitter still counts as a click.
        if (Math.Abs(pos.X - _dragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _dragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Carry the actual dragged file out to Explorer/apps.
        _dragged = true;
        // DoDragDrop runs until the drop finishes. The flag is set first, so the button release
        // that follows is swallowed by Card_Click.
        var data = new DataObject(DataFormats.FileDrop, new[] { item.Path });
        DragDrop.DoDragDrop(element, data, DragDropEffects.Copy);
        e.Handled = true;
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        // A press that turned into a drag must not also open the file. The flag is cleared here so
        // the next click works.
        if (_dragged)
        {
            _dragged = false;
            e.Handled = true;
            return;
        }

        if (sender is FrameworkElement element && element.DataContext is ShelfItem item && !item.IsRemoving)
        {
            Vm?.OpenShelfItem(item);
            e.Handled = true;
        }
    }

    private void Card_RightClick(object sender, MouseButtonEventArgs e)
    {
        // The handlers below capture Vm and item when the menu is built. A later DataContext
        // change does not retarget an open menu.
        if (sender is not FrameworkElement { DataContext: ShelfItem item } element || Vm is not { } vm) return;

        var menu = new ContextMenu
        {
            Background = (Brush)FindResource("SurfaceBrush"),
            Foreground = (Brush)FindResource("InkBrush"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
        };

        var open = new MenuItem { Header = "Buka" };
        open.Click += (_, _) => vm.OpenShelfItem(item);

        var reveal = new MenuItem { Header = "Tampilkan di Explorer" };
        reveal.Click += (_, _) => vm.RevealShelfItem(item);

        var remove = new MenuItem { Header = "Hapus dari shelf" };
        remove.Click += (_, _) => vm.RemoveShelfItem(item);

        menu.Items.Add(open);
        menu.Items.Add(reveal);
        menu.Items.Add(new Separator());
        menu.Items.Add(remove);
        // Placing the menu on the card anchors it to the card that was right-clicked.
        menu.PlacementTarget = element;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ShelfItem item }) return;
        Vm?.RemoveShelfItem(item);
        e.Handled = true;
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => Vm?.ClearShelf();

    private void Empty_Click(object sender, MouseButtonEventArgs e)
    {
        // Taken before the dialog opens: the island may collapse meanwhile and unload this view.
        var vm = Vm;
        var dialog = new OpenFileDialog
        {
            Title = "Tambahkan ke shelf",
            Multiselect = true,
            Filter = "Semua file|*.*"
        };

        // ShowDialog returns a nullable bool, so only an explicit true passes the selected files
        // on. Cancelling adds nothing.
        if (dialog.ShowDialog() == true)
            vm?.AddShelfFiles(dialog.FileNames);
    }
}
