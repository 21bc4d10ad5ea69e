/*
 * Reorders counterparty rows by dragging. Pressing the handle records the row and captures the
 * pointer on RowsHost. Moving past the vertical threshold starts the drag and places DropLine.
 * Release turns the drop index into a MoveBefore call on the view model. EndDrag hides the line
 * and clears the state, and it also runs when capture is lost.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Views;

/// <summary>Вкладка «Адресаты»: строку перетаскивают за ручку ⠿, линия показывает место вставки.</summary>
public partial class CounterpartiesView : UserControl
{
    /// <summary>
    /// This is the vertical distance the pointer must travel before a press becomes a drag.
    /// </summary>
    private const double DragThreshold = 5;
    private CounterpartyRowViewModel? _draggedRow;
    private Point _dragStartPoint;
    private bool _isDragging;
    /// <summary>
    /// This is the index in Rows the dragged row is inserted before. The row count means after the
    /// last row.
    /// </summary>
    private int _dropIndex;

    public CounterpartiesView()
    {
        InitializeComponent();
        RowsHost.PointerMoved += RowsHost_PointerMoved;
        RowsHost.PointerReleased += RowsHost_PointerReleased;
        // Losing capture cancels the drag without moving anything.
        RowsHost.PointerCaptureLost += (_, _) => EndDrag(null);
    }

    private void DragHandle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: CounterpartyRowViewModel row } ||
            !e.GetCurrentPoint(RowsHost).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _draggedRow = row;
        _dragStartPoint = e.GetPosition(RowsHost);
        // A press with no movement leaves _isDragging false, so release does not reorder.
        _isDragging = false;
        // Захват на списке: движение и отпускание приходят сюда, даже если указатель ушёл со строки.
        e.Pointer.Capture(RowsHost);
        e.Handled = true;
    }

    private void RowsHost_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_draggedRow is null)
        {
            return;
        }

        var point = e.GetPosition(RowsHost);
        // Only vertical travel is checked, e.g. 3 units from the start point is ignored. Once the
        // drag starts, any movement updates the line.
        if (!_isDragging && Math.Abs(point.Y - _dragStartPoint.Y) < DragThreshold)
        {
            return;
        }

        _isDragging = true;
        UpdateDropLine(point);
    }

    /// <summary>Место вставки — число строк, чья середина выше указателя; линия — по верхнему краю следующей строки.</summary>
    private void UpdateDropLine(Point point)
    {
        var count = RowsHost.ItemCount;
        // Example with rows 30 high at tops 0, 30 and 60 and the pointer at y 50: rows 0 and 1
        // have midpoints above 50, so the index becomes 2 and the line ends at y 60, the top of
        // row 2.
        _dropIndex = 0;
        var lineY = 0.0;
        for (var i = 0; i < count; i++)
        {
            if (RowsHost.ContainerFromIndex(i) is not { } container)
            {
                // Rows without a realized container are skipped.
                continue;
            }

            var top = (container.TranslatePoint(new Point(0, 0), RowsHost) ?? default).Y;
            if (point.Y > top + container.Bounds.Height / 2)
            {
                _dropIndex = i + 1;
                lineY = top + container.Bounds.Height;
            }
            else if (i == _dropIndex)
            {
                lineY = top;
            }
        }

        // The line is centred vertically on lineY.
        Canvas.SetTop(DropLine, lineY - DropLine.Height / 2);
        DropLine.Width = RowsHost.Bounds.Width;
        DropLine.IsVisible = true;
    }

    private void RowsHost_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The drag state is copied first, because EndDrag clears it.
        var dragged = _draggedRow;
        var wasDragging = _isDragging;
        var insertAt = _dropIndex;
        EndDrag(e.Pointer);

        if (dragged is null || !wasDragging || DataContext is not CounterpartiesViewModel vm)
        {
            return;
        }

        var rows = vm.Rows.ToList();
        // If the row starts at index 2, an insertAt of 2 or 3 leaves the order unchanged.
        var from = rows.IndexOf(dragged);
        // Вставка прямо перед собой или сразу после себя ничего не меняет.
        if (insertAt == from || insertAt == from + 1)
        {
            return;
        }

        // The target is the row now at the insertion index, or null when the insertion point is
        // past the last row.
        vm.MoveBefore(dragged.Id, insertAt < rows.Count ? rows[insertAt].Id : null);
    }

    private void EndDrag(IPointer? pointer)
    {
        DropLine.IsVisible = false;
        pointer?.Capture(null);
        _draggedRow = null;
        _isDragging = false;
    }
}
