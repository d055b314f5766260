/*
 * Lets the user drag a memory, either a placed calendar entry or an unplaced one, onto a day cell,
 * or click a day while the model is in placing mode. Press, move and release events feed one
 * shared gesture object that decides when a drag starts. The memory id travels as a Guid string in
 * a custom data format and is parsed back on drop before the model places it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Beacon.Core;

namespace Beacon.App.Views;

public partial class CalendarView : UserControl
{
    /// <summary>Drag data format carrying a memory id into a day cell.</summary>
    private const string MemoryFormat = "WelriTia.MemoryId";

    /// <summary>
    /// Holds the pending press between mouse events and is released on mouse-up, on lost capture
    /// and once a drag begins.
    /// </summary>
    CalendarDragGesture _gesture = new();

    public CalendarView() => InitializeComponent();

    CalendarViewModel? Model => DataContext as CalendarViewModel;

    void OnMemoryPressed(object sender, MouseButtonEventArgs e)
    {
        _gesture.Press(
            MemoryIdOf((sender as FrameworkElement)?.DataContext),
            e.GetPosition(null));
    }

    void OnMemoryReleased(object sender, MouseButtonEventArgs e) => _gesture.Release();

    void OnMemoryCaptureLost(object sender, MouseEventArgs e) => _gesture.Release();

    void OnMemoryMove(object sender, MouseEventArgs e)
    {
        if (sender is not DependencyObject source) return;

        if (!_gesture.ShouldStart(
                MemoryIdOf((sender as FrameworkElement)?.DataContext),
                e.GetPosition(null),
                e.LeftButton == MouseButtonState.Pressed,
                out var memoryId)) return;

        // Button capture would otherwise swallow the drag's mouse-up.
        (sender as IInputElement as UIElement)?.ReleaseMouseCapture();

        var data = new DataObject(MemoryFormat, memoryId.ToString());
        // Released before DoDragDrop, which blocks until the drop ends, so the finished press
        // cannot start a second drag.
        _gesture.Release();

        DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
    }

    void OnDayDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(MemoryFormat)
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    void OnDayDrop(object sender, DragEventArgs e)
    {
        if (Model is not { } model) return;
        // Drops from other sources, or strings that are not a Guid, are ignored and left
        // unhandled.
        if (e.Data.GetData(MemoryFormat) is not string raw
            || !Guid.TryParse(raw, out var memoryId)) return;
        if ((sender as FrameworkElement)?.DataContext is not CalendarDay day) return;

        e.Handled = true;
        // Placement is started without being awaited, so the drop handler returns at once.
        _ = model.PlaceMemoryAsync(memoryId, day.Date);
    }

    void OnDayClicked(object sender, MouseButtonEventArgs e)
    {
        if (Model is not { IsPlacing: true } model) return;
        if ((sender as FrameworkElement)?.DataContext is not CalendarDay day) return;

        e.Handled = true;
        _ = model.PlaceOnDayCommand.ExecuteAsync(day);
    }

    /// <summary>
    /// Any item that is neither kind maps to Guid.Empty.
    /// </summary>
    static Guid MemoryIdOf(object? item) => item switch
    {
        CalendarEntry entry => entry.MemoryId,
        UnplacedMemory unplaced => unplaced.MemoryId,
        _ => Guid.Empty
    };
}
