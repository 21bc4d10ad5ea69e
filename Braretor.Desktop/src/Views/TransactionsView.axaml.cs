/*
 * Code-behind for the transactions journal: it tunes the category suggestion box, adds tags on
 * Enter, picks dates through a popup calendar or arrow keys, and lets rows be dragged into a new
 * order within one day. The view model is swapped in through DataContextChanged and asks the view
 * to focus the date field, clear the category input or flash a row. A drag runs from
 * Row_PointerPressed, which captures the pointer on RowsHost, through RowsHost_PointerMoved and
 * UpdateDragIndicator to RowsHost_PointerReleased. All of them share the drag fields, and EndDrag
 * resets those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Views;

public partial class TransactionsView : UserControl
{
	private TransactionsViewModel? _viewModel;
	/// <summary>
	/// Set when the suggestion dropdown closes and cleared when the box loses focus, so focus
	/// coming back to the box right after a close does not reopen the dropdown.
	/// </summary>
	private bool _categoryDropDownJustClosed;

	// Drag-to-reorder state.
	private const double DragThreshold = 5;
	private static readonly IBrush DraggedRowBrush = new SolidColorBrush(Color.FromRgb(233, 221, 247));
	private static readonly Cursor GrabCursor = new Cursor(StandardCursorType.Hand);
	private static readonly Cursor GrabbingCursor = new Cursor(StandardCursorType.SizeNorthSouth);
	private TransactionRowViewModel? _draggedRow;
	private Point _dragStartPoint;
	private bool _isDragging;
	private Control? _draggedContainer;
	/// <summary>
	/// Rows sharing the dragged row's DateText, in Rows order; the drop index counts slots in this
	/// list.
	/// </summary>
	private List<TransactionRowViewModel> _dayRows = new();
	/// <summary>
	/// Insertion slot from 0 to _dayRows.Count, meaning the dragged row goes before the row at that
	/// position.
	/// </summary>
	private int _dropIndex;
	private Point _lastPointerPosition;
	private DispatcherTimer? _autoScrollTimer;
	/// <summary>
	/// Height of the band at the top and bottom of DragOverlay where auto-scroll starts;
	/// AutoScrollMax is the largest scroll step per tick.
	/// </summary>
	private const double AutoScrollEdge = 36;
	private const double AutoScrollMax = 16;

	public TransactionsView()
	{
		InitializeComponent();
		DataContextChanged += UserControl_DataContextChanged;

		// The tag box adds its typed tag on Enter. Handle the key at tunnel
		// time so the box cannot swallow it first.
		TagInputBox.AddHandler(InputElement.KeyDownEvent, TagBox_KeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);

		// Focusing the category box opens its dropdown unless it has just been
		// closed; leaving the box commits a typed name that matches a category.
		CategoryBox.LostFocus += CategoryBox_LostFocus;
		CategoryBox.GotFocus += CategoryBox_GotFocus;
		CategoryBox.DropDownClosed += CategoryBox_DropDownClosed;
		// Tunnelling with handledEventsToo lets the view see clicks on the suggestion list even
		// after the list has handled them.
		CategoryBox.AddHandler(
			InputElement.PointerReleasedEvent,
			CategoryBox_PointerReleased,
			RoutingStrategies.Tunnel,
			handledEventsToo: true);

		// The date field takes focus once the view is shown.
		AttachedToVisualTree += OnAttachedToVisualTree;
		// Row_PointerPressed captures the pointer on RowsHost, so moves and releases arrive here
		// wherever the pointer goes.
		RowsHost.PointerMoved += RowsHost_PointerMoved;
		RowsHost.PointerReleased += RowsHost_PointerReleased;
		RowsHost.PointerCaptureLost += RowsHost_PointerCaptureLost;
	}

	private void CategoryBox_DropDownClosed(object? sender, EventArgs e) =>
		_categoryDropDownJustClosed = true;

	private void CategoryBox_GotFocus(object? sender, RoutedEventArgs e)
	{
		if (_categoryDropDownJustClosed)
		{
			return;
		}

		if (sender is AutoCompleteBox box)
		{
			// Posted so the dropdown opens after the focus change has been handled, and only if
			// the focus is still in the box (a picked suggestion has moved it on to the amount).
			Dispatcher.UIThread.Post(() =>
			{
				if (box.IsKeyboardFocusWithin)
				{
					box.IsDropDownOpen = true;
				}
			});
		}
	}

	private void CategoryBox_PointerReleased(object? sender, PointerReleasedEventArgs e)
	{
		if (sender is not AutoCompleteBox box || !box.IsDropDownOpen)
		{
			return;
		}

		// Only a release inside a SelectingItemsControl, which is the suggestion list, counts as
		// picking; a release in the text part is ignored.
		if (e.Source is not Visual source ||
			source.FindAncestorOfType<SelectingItemsControl>() is null)
		{
			return;
		}

		// A click on a suggestion picks it: close the dropdown once the list
		// has handled the click and move on to the amount.
		Dispatcher.UIThread.Post(() =>
		{
			box.IsDropDownOpen = false;
			if (AmountField.IsEffectivelyVisible)
			{
				AmountField.Focus();
			}
		});
	}

	private void CategoryBox_LostFocus(object? sender, RoutedEventArgs e)
	{
		_categoryDropDownJustClosed = false;
		// Nothing to match when a suggestion is already selected or there are no items.
		if (sender is not AutoCompleteBox box ||
			box.SelectedItem is not null ||
			box.ItemsSource is null)
		{
			return;
		}

		var text = box.Text?.Trim();
		if (string.IsNullOrEmpty(text))
		{
			return;
		}

		// A typed name is adopted only when it matches a known category.
		foreach (var item in box.ItemsSource)
		{
			// The first name that matches, ignoring case, is selected; for example "food" typed
			// selects an option named "Food".
			if (item is CategoryOption option &&
				string.Equals(option.Name, text, StringComparison.CurrentCultureIgnoreCase))
			{
				box.SelectedItem = option;
				return;
			}
		}
	}

	private void TagBox_KeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter || DataContext is not TransactionsViewModel vm)
		{
			return;
		}

		vm.AddTagFromInput();
		e.Handled = true;
	}

	private void UserControl_DataContextChanged(object? sender, EventArgs e)
	{
		// Unsubscribe from the previous view model first, so that it can no longer drive this
		// view.
		if (_viewModel is not null)
		{
			_viewModel.FocusDateRequested -= FocusDateField;
			_viewModel.ClearCategoryInputRequested -= ClearCategoryInput;
			_viewModel.HighlightRowRequested -= HighlightRow;
		}

		_viewModel = DataContext as TransactionsViewModel;
		if (_viewModel is not null)
		{
			_viewModel.FocusDateRequested += FocusDateField;
			_viewModel.ClearCategoryInputRequested += ClearCategoryInput;
			_viewModel.HighlightRowRequested += HighlightRow;
		}
	}

	private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
	{
		FocusDateField();
	}

	private void ClearCategoryInput()
	{
		CategoryBox.SelectedItem = null;
		CategoryBox.Text = string.Empty;
	}

	private void FocusDateField()
	{
		Dispatcher.UIThread.Post(
			() => DateField.Focus());
	}

	private void HighlightRow(Guid id)
	{
		// Loaded priority lets the item containers for new rows be created before the lookup; a
		// row without a container is not highlighted.
		Dispatcher.UIThread.Post(() =>
		{
			if (DataContext is not TransactionsViewModel vm)
			{
				return;
			}

			var row = vm.Rows.FirstOrDefault(r => r.Id == id);
			if (row is null)
			{
				return;
			}

			var container = RowsHost.ContainerFromItem(row);
			if (container is null)
			{
				return;
			}

			container.BringIntoView();
			FlashContainer(container);
		}, DispatcherPriority.Loaded);
	}

	private void FlashContainer(Control container)
	{
		// Set the flash colour without a transition, then fade it back to
		// transparent on the next render pass.
		container.Transitions = null;
		container.SetValue(ContentPresenter.BackgroundProperty, new SolidColorBrush(FlashColor(), 1));

		container.Transitions = new Avalonia.Animation.Transitions
		{
			new Avalonia.Animation.BrushTransition
			{
				Property = ContentPresenter.BackgroundProperty,
				Duration = TimeSpan.FromMilliseconds(1100)
			}
		};
		Dispatcher.UIThread.Post(() =>
		{
			container.SetValue(ContentPresenter.BackgroundProperty, Brushes.Transparent);
		}, DispatcherPriority.Render);
	}

	private static Color FlashColor() => Color.FromRgb(211, 190, 245);

	private void DateFieldButton_Click(object? sender, RoutedEventArgs e)
	{
		// If the text does not match the dd.MM.yyyy pattern, the calendar keeps its earlier
		// selection.
		if (DateTime.TryParseExact(
			DateField.Text,
			"dd.MM.yyyy",
			System.Globalization.CultureInfo.CurrentCulture,
			System.Globalization.DateTimeStyles.None,
			out var parsedDate))
		{
			DateCalendar.SelectedDate = parsedDate;
		}

		DateCalendar.DisplayDate = DateCalendar.SelectedDate ?? DateTime.Today;
		DatePopup.IsOpen = true;
	}

	private void DateCalendar_SelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		// The popup is still closed when DateFieldButton_Click sets SelectedDate, so that
		// programmatic change is not written back to the form.
		if (!DatePopup.IsOpen)
		{
			return;
		}

		if (DateCalendar.SelectedDate is not { } date)
		{
			return;
		}

		if (DataContext is TransactionsViewModel vm)
		{
			// Uses the same pattern that DateFieldButton_Click parses, so the two stay in step.
			vm.FormDateText = date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture);
			DatePopup.IsOpen = false;
		}
	}

	/// <summary>Стрелки в поле даты сдвигают дату на день.</summary>
	private void DateField_KeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key is not (Key.Up or Key.Down) || DataContext is not TransactionsViewModel vm)
		{
			return;
		}

		vm.NudgeDate(e.Key == Key.Up ? 1 : -1);
		e.Handled = true;
	}

	private void Row_PointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// The row behind an action button must not enter drag mode: the button
		// owns the press entirely.
		if (e.Source is Visual source && source.FindAncestorOfType<Button>(includeSelf: true) is not null)
		{
			return;
		}

		// Only a left press on a row's Border arms a drag; nothing moves until the threshold is
		// passed.
		if (sender is not Border { DataContext: TransactionRowViewModel row } ||
			!e.GetCurrentPoint(RowsHost).Properties.IsLeftButtonPressed)
		{
			return;
		}

		_draggedRow = row;
		// Positions are measured against DragOverlay, the same space the drop line is drawn in.
		_dragStartPoint = e.GetPosition(DragOverlay);
		_isDragging = false;
		e.Pointer.Capture(RowsHost);
	}

	private void RowsHost_PointerMoved(object? sender, PointerEventArgs e)
	{
		if (_draggedRow is null)
		{
			return;
		}

		var point = e.GetPosition(DragOverlay);
		if (!_isDragging)
		{
			// For example, a move of (3, 4) keeps the press a click, while (6, 0) starts the drag.
			if (Math.Abs(point.X - _dragStartPoint.X) < DragThreshold &&
				Math.Abs(point.Y - _dragStartPoint.Y) < DragThreshold)
			{
				return;
			}

			BeginDrag();
		}

		_lastPointerPosition = point;
		UpdateDragIndicator(point);
	}

	private void BeginDrag()
	{
		// Set before the checks, so a release after this point is never treated as a click even if
		// no view model is present.
		_isDragging = true;

		if (DataContext is not TransactionsViewModel vm || _draggedRow is null)
		{
			return;
		}

		var day = _draggedRow.DateText;
		// Dragging is limited to rows of the dragged row's own day.
		_dayRows = vm.Rows.Where(row => row.DateText == day).ToList();
		_draggedContainer = RowsHost.ContainerFromItem(_draggedRow);

		if (_draggedContainer is ContentPresenter presenter)
		{
			presenter.Background = DraggedRowBrush;
		}

		RowsHost.Cursor = GrabbingCursor;
		// The timer is created once and reused for later drags.
		_autoScrollTimer ??= CreateAutoScrollTimer();
		_autoScrollTimer.Start();
	}

	private DispatcherTimer CreateAutoScrollTimer()
	{
		var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
		timer.Tick += (_, _) =>
		{
			if (!_isDragging)
			{
				_autoScrollTimer?.Stop();
				return;
			}

			var viewportHeight = DragOverlay.Bounds.Height;
			var scrollDelta = 0.0;
			// Speed grows with depth into the band: with an edge of 36 and a maximum of 16, a
			// pointer at Y 18 scrolls up by 8 per tick, and at Y 0 or above by the full 16.
			if (_lastPointerPosition.Y < AutoScrollEdge)
			{
				var distance = Math.Clamp((AutoScrollEdge - _lastPointerPosition.Y) / AutoScrollEdge, 0, 1);
				scrollDelta = -AutoScrollMax * distance;
			}
			else if (_lastPointerPosition.Y > viewportHeight - AutoScrollEdge)
			{
				var distance = Math.Clamp((_lastPointerPosition.Y - (viewportHeight - AutoScrollEdge)) / AutoScrollEdge, 0, 1);
				scrollDelta = AutoScrollMax * distance;
			}

			if (scrollDelta == 0)
			{
				return;
			}

			// The offset is clamped to the scrollable range, and a change under half a unit means
			// the view is already at its end.
			var maxOffset = Math.Max(0, JournalScroll.Extent.Height - JournalScroll.Viewport.Height);
			var newOffset = Math.Clamp(JournalScroll.Offset.Y + scrollDelta, 0, maxOffset);
			if (Math.Abs(newOffset - JournalScroll.Offset.Y) < 0.5)
			{
				return;
			}

			JournalScroll.Offset = new Vector(JournalScroll.Offset.X, newOffset);
			// Content moved under a still pointer, so the drop slot is worked out again.
			UpdateDragIndicator(_lastPointerPosition);
		};

		return timer;
	}

	private void UpdateDragIndicator(Point point)
	{
		if (_dayRows.Count == 0)
		{
			DropLine.IsVisible = false;
			return;
		}

		var left = 0.0;
		var width = 0.0;
		var firstTop = 0.0;
		var index = 0;
		// The index ends as one past the last row whose vertical centre lies above the pointer;
		// with centres at 20, 60 and 100 and the pointer at 70, it becomes 2. Rows without a
		// container are skipped.
		for (var i = 0; i < _dayRows.Count; i++)
		{
			var container = RowsHost.ContainerFromItem(_dayRows[i]);
			if (container is null)
			{
				continue;
			}

			var origin = container.TranslatePoint(new Point(0, 0), DragOverlay) ?? default;
			var center = origin.Y + container.Bounds.Height / 2;

			// Left edge, width and top come only from the first row; if that row has no container
			// they stay 0.
			if (i == 0)
			{
				firstTop = origin.Y;
				left = origin.X;
				width = container.Bounds.Width;
			}

			if (point.Y > center)
			{
				index = i + 1;
			}
		}

		_dropIndex = index;

		double lineY;
		if (index == 0)
		{
			lineY = firstTop;
		}
		else
		{
			// The line sits on the bottom edge of the row before the slot, or at the first row's
			// top if that row has no container.
			var previousContainer = RowsHost.ContainerFromItem(_dayRows[index - 1]);
			lineY = previousContainer is not null
				? (previousContainer.TranslatePoint(new Point(0, 0), DragOverlay) ?? default).Y + previousContainer.Bounds.Height
				: firstTop;
		}

		// Shift by half the line's height to centre it on the edge.
		Canvas.SetLeft(DropLine, left);
		Canvas.SetTop(DropLine, lineY - DropLine.Height / 2);
		DropLine.Width = width;
		DropLine.IsVisible = true;
	}

	private void RowsHost_PointerReleased(object? sender, PointerReleasedEventArgs e)
	{
		// Copied to locals because EndDrag resets these fields.
		var dragged = _draggedRow;
		var wasDragging = _isDragging;
		var insertAt = _dropIndex;
		var order = _dayRows;

		EndDrag(e.Pointer);

		if (dragged is null)
		{
			return;
		}

		if (!wasDragging)
		{
			// A press without movement is still clearly a click, so this is how a
			// row opens for editing.
			if (DataContext is TransactionsViewModel clickVm)
			{
				clickVm.EditCommand.Execute(dragged);
			}

			return;
		}

		if (DataContext is not TransactionsViewModel vm || order.Count <= 1)
		{
			return;
		}

		// From is the dragged row's old position. For example, with order A, B, C, dragging A into
		// slot 2 gives B, A, C, because removing A shifts later slots down by one; dragging C into
		// slot 0 gives C, A, B.
		var reordered = order.Where(row => row.Id != dragged.Id).ToList();
		var from = order.IndexOf(dragged);
		var mappedIndex = from < insertAt ? insertAt - 1 : insertAt;
		mappedIndex = Math.Clamp(mappedIndex, 0, reordered.Count);
		reordered.Insert(mappedIndex, dragged);

		// An unchanged order sends nothing to the view model.
		if (reordered.Select(row => row.Id).SequenceEqual(order.Select(row => row.Id)))
		{
			return;
		}

		vm.ReorderDay(reordered.Select(row => row.Id).ToList());
	}

	private void RowsHost_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
	{
		// Losing capture ends the drag with no reorder and no edit; a later release finds no
		// dragged row and does nothing.
		EndDrag(e.Pointer);
	}

	private void EndDrag(IPointer? pointer)
	{
		_autoScrollTimer?.Stop();

		if (_draggedContainer is ContentPresenter presenter)
		{
			presenter.Background = null;
		}

		RowsHost.Cursor = GrabCursor;
		DropLine.IsVisible = false;
		pointer?.Capture(null);
		_draggedRow = null;
		_isDragging = false;
		_draggedContainer = null;
		// A new list instead of Clear, because RowsHost_PointerReleased still holds the old list
		// as the order to rearrange.
		_dayRows = new List<TransactionRowViewModel>();
	}
}
