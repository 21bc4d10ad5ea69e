/*
 * Code-behind for an envelope overview that supports three things: dragging rows within and
 * between stack groups with a drop line, a flyout for moving an amount into or out of an envelope,
 * and animated transitions between the cards overview and a detail panel. Drag state is set on
 * press, becomes a real drag once the pointer moves far enough, and is read on release to compute
 * a corrected index for the view model. Closing the detail runs a crossfade that installs
 * transitions and sets target values. A timer then fires after MorphDuration to strip the
 * transitions and run the deferred view-model action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Views;

public partial class EnvelopesView : UserControl
{
    /// <summary>
    /// Serves as both the animation length and the close timer interval, so the pending close
    /// action runs when the animations finish.
    /// </summary>
    private static readonly TimeSpan MorphDuration = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// While false, a card click skips OpenDetail and the morph and only runs the edit command, so
    /// _morphedCard stays null.
    /// </summary>
    private static readonly bool MorphDetailFromCardClick = false;
    private static readonly BoxShadows CardSettledShadow = BoxShadows.Parse("0 12 34 0 #4D000000");
    private const string OverviewScale = "scale(0.92,0.92)";

    /// <summary>
    /// The card the detail grew from; CrossfadeToOverview shrinks the detail back toward its
    /// rectangle, and the field is cleared once the close completes.
    /// </summary>
    private Control? _morphedCard;
    private DispatcherTimer? _morphTimer;
    /// <summary>
    /// The view-model work deferred until the close animation ends; only the latest one is kept.
    /// </summary>
    private Action? _morphPendingClose;
    private EnvelopeRowViewModel? _dragRow;
    private bool _dragging;
    private Point _pointerPressPosition;
    /// <summary>
    /// Insertion index is counted over the group's current rows, including the dragged row itself.
    /// </summary>
    private (EnvelopeStackGroup Group, int Index)? _dropTarget;
    /// <summary>
    /// The flyout is a shared resource, so Closed is subscribed only once; otherwise each opening
    /// would add another CancelMove call per close.
    /// </summary>
    private bool _flyoutClosedHandlerAttached;

    public EnvelopesView()
    {
        InitializeComponent();
        StackHost.PointerMoved += OnStackPointerMoved;
        StackHost.PointerReleased += OnStackPointerReleased;
        StackHost.PointerCaptureLost += OnStackPointerCaptureLost;
        // Tunnel routing lets this view see Escape before a focused child control can handle it.
        AddHandler(KeyDownEvent, OnDetailKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnDetailKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape
            && DataContext is EnvelopesViewModel vm
            && vm.IsDetailOpen)
        {
            CloseDetailCancellingEdit(vm);
            e.Handled = true;
        }
    }

    private void CloseDetailCancellingEdit(EnvelopesViewModel vm)
    {
        // The view-model changes wait in the timer callback, so the detail keeps its content while
        // it fades out.
        CrossfadeToOverview(() =>
        {
            vm.CloseDetail();
            vm.CancelEnvelopeEditCommand.Execute(null);
        });
    }

    private void OnDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not EnvelopeRowViewModel row)
            return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        _dragRow = row;
        _dragging = false;
        // Stored in DragOverlay coordinates, the same space that the move handler and the
        // drop-line placement use.
        _pointerPressPosition = e.GetPosition(DragOverlay);
        // Capturing to StackHost routes later move and release events to its handlers even after
        // the pointer leaves the handle.
        e.Pointer.Capture(StackHost);
        e.Handled = true;
    }

    private void OnStackPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragRow is null)
            return;
        var pos = e.GetPosition(DragOverlay);
        if (!_dragging)
        {
            // Moves under 5 units on both axes stay a press rather than a drag. For example, an
            // offset of (3,4) is ignored, while (6,0) starts dragging.
            if (Math.Abs(pos.X - _pointerPressPosition.X) < 5
                && Math.Abs(pos.Y - _pointerPressPosition.Y) < 5)
                return;
            _dragging = true;
        }
        _dropTarget = ResolveDropTarget(pos);
        UpdateDropIndicator();
    }

    private void OnStackPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Copied first because ReleaseDrag clears these fields.
        var row = _dragRow;
        var wasDragging = _dragging;
        var target = _dropTarget;
        ReleaseDrag(e.Pointer);
        if (row is null || !wasDragging || target is null)
            return;
        if (DataContext is not EnvelopesViewModel vm)
            return;
        var drop = target.Value;
        var fromIndex = drop.Group.Rows.IndexOf(row);
        // The view model receives the index after removal. A row at 1 dropped at 3 lands at 2, a
        // row at 3 dropped at 1 stays at 1, and a row from another group (fromIndex -1) keeps the
        // drop index.
        var targetIndex = fromIndex >= 0 && fromIndex < drop.Index
            ? drop.Index - 1
            : drop.Index;
        vm.MoveEnvelope(row.Id, drop.Group.Id, targetIndex);
    }

    private void OnStackPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Losing capture ends the drag without moving anything.
        ReleaseDrag(null);
    }

    private void ReleaseDrag(IPointer? pointer)
    {
        // Null on the capture-lost path, where capture is already gone.
        pointer?.Capture(null);
        DropLine.IsVisible = false;
        _dragRow = null;
        _dragging = false;
        _dropTarget = null;
    }

    /// <summary>
    /// Picks the group whose container spans the pointer's Y, otherwise the group with the smallest
    /// vertical gap. It then counts the rows whose midpoint lies above the pointer. With midpoints
    /// at 100, 150 and 200 and the pointer at Y 160, the index is 2.
    /// </summary>
    private (EnvelopeStackGroup Group, int Index)? ResolveDropTarget(Point overlayPoint)
    {
        if (DataContext is not EnvelopesViewModel vm || vm.StackGroups.Count == 0)
            return null;

        EnvelopeStackGroup? target = null;
        double bestDistance = double.MaxValue;
        foreach (var group in vm.StackGroups)
        {
            var container = StackHost.ContainerFromItem(group);
            // Groups without a realized container are not candidates.
            if (container is null)
                continue;
            // If translation fails, the top is taken as 0.
            var top = container.TranslatePoint(new Point(0, 0), DragOverlay).GetValueOrDefault().Y;
            var bottom = top + container.Bounds.Height;
            if (overlayPoint.Y >= top && overlayPoint.Y < bottom)
            {
                target = group;
                break;
            }
            // Distance to the nearer edge. For a container spanning 300 to 400, pointer Y 250
            // gives a gap of 50 and Y 430 gives 30.
            var gap = overlayPoint.Y < top ? top - overlayPoint.Y : overlayPoint.Y - bottom;
            if (gap < bestDistance)
            {
                bestDistance = gap;
                target = group;
            }
        }
        if (target is null)
            return null;

        var insertIndex = 0;
        foreach (var row in target.Rows)
        {
            var rowBorder = FindCardBorder(row);
            // Rows whose border is not found do not count, so the index can come out lower than
            // the row's real position.
            if (rowBorder is null)
                continue;
            var mid = rowBorder.TranslatePoint(new Point(0, 0), DragOverlay).GetValueOrDefault().Y
                      + rowBorder.Bounds.Height / 2;
            if (overlayPoint.Y > mid)
                insertIndex++;
        }
        return (target, insertIndex);
    }

    /// <summary>
    /// Searches every visual descendant each time. The drag path calls it per row on every pointer
    /// move.
    /// </summary>
    private Border? FindCardBorder(EnvelopeRowViewModel row)
    {
        return StackHost.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("envRow") && ReferenceEquals(b.DataContext, row));
    }

    private void UpdateDropIndicator()
    {
        if (_dropTarget is not { } drop || StackHost.ContainerFromItem(drop.Group) is not { } groupContainer)
        {
            DropLine.IsVisible = false;
            return;
        }
        var containerOrigin = groupContainer.TranslatePoint(new Point(0, 0), DragOverlay).GetValueOrDefault();
        double lineX = containerOrigin.X + 12;
        double lineWidth = Math.Max(0, groupContainer.Bounds.Width - 24);
        double lineY;
        if (drop.Group.Rows.Count == 0)
        {
            lineY = containerOrigin.Y + groupContainer.Bounds.Height / 2;
        }
        else
        {
            var beforeRow = drop.Index < drop.Group.Rows.Count
                ? FindCardBorder(drop.Group.Rows[drop.Index])
                : null;
            if (beforeRow is not null)
            {
                var beforeOrigin = beforeRow.TranslatePoint(new Point(0, 0), DragOverlay).GetValueOrDefault();
                lineX = beforeOrigin.X;
                lineWidth = beforeRow.Bounds.Width;
                lineY = beforeOrigin.Y - 3;
            }
            else
            {
                var lastRow = FindCardBorder(drop.Group.Rows[^1]);
                if (lastRow is not null)
                {
                    var lastOrigin = lastRow.TranslatePoint(new Point(0, 0), DragOverlay).GetValueOrDefault();
                    lineX = lastOrigin.X;
                    lineWidth = lastRow.Bounds.Width;
                    lineY = lastOrigin.Y + lastRow.Bounds.Height + 1;
                }
                else
                {
                    // If the last row's border is missing, the line falls back to the container's
                    // top edge at container width.
                    lineY = containerOrigin.Y;
                }
            }
        }
        Canvas.SetLeft(DropLine, lineX);
        Canvas.SetTop(DropLine, lineY);
        DropLine.Width = lineWidth;
        DropLine.IsVisible = true;
    }

    private void OnOpenDetailClick(object? sender, PointerPressedEventArgs e)
    {
        // Presses inside a button, such as the plus and minus buttons on the card, do not open the
        // card.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) is not null)
            return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (sender is Border { DataContext: EnvelopeRowViewModel row }
            && DataContext is EnvelopesViewModel vm)
        {
            if (MorphDetailFromCardClick)
            {
                _morphedCard = sender as Control;
                vm.OpenDetail(row);
                MorphDetailFromCard(_morphedCard!);
            }

            vm.EditEnvelopeCommand.Execute(row);
        }
    }

    private void OnPlusClick(object? sender, RoutedEventArgs e)
        => ShowMoveFlyout(sender, credit: true);

    private void OnMinusClick(object? sender, RoutedEventArgs e)
        => ShowMoveFlyout(sender, credit: false);

    private void ShowMoveFlyout(object? sender, bool credit)
    {
        // Needs a button bound to a row and the MoveFlyout resource; otherwise nothing happens.
        if (sender is not Button { DataContext: EnvelopeRowViewModel row } button
            || DataContext is not EnvelopesViewModel vm
            || Resources["MoveFlyout"] is not Flyout flyout)
            return;

        // The move is prepared before the flyout shows, and the flyout content is bound to the
        // whole view model rather than to the row.
        vm.BeginMove(row, credit);
        if (flyout.Content is Control content)
            content.DataContext = vm;
        if (!_flyoutClosedHandlerAttached)
        {
            flyout.Closed += OnMoveFlyoutClosed;
            _flyoutClosedHandlerAttached = true;
        }
        flyout.ShowAt(button);
        // Posted so that it runs after ShowAt returns, when the named amount box inside the flyout
        // content can be looked up and focused.
        Dispatcher.UIThread.Post(() =>
        {
            if (flyout.Content is Control c
                && c.FindControl<TextBox>(nameof(MoveAmountBox)) is { } box)
                box.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Runs on every close, including the Hide after a successful confirm.
    /// </summary>
    private void OnMoveFlyoutClosed(object? sender, EventArgs e)
        => (DataContext as EnvelopesViewModel)?.CancelMove();

    private void OnMoveEnvelopeClick(object? sender, RoutedEventArgs e)
        => TriggerMove();

    private void OnMoveAreaKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Marked handled so Enter is not processed further after confirming.
        e.Handled = true;
        TriggerMove();
    }

    private void TriggerMove()
    {
        if (DataContext is not EnvelopesViewModel vm
            || Resources["MoveFlyout"] is not Flyout flyout)
            return;
        // When ConfirmMove returns false the flyout stays open and the entered values remain.
        if (vm.ConfirmMove())
            flyout.Hide();
    }

    private void OnExpenseRowClick(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: EnvelopeExpenseRow row }
            && DataContext is EnvelopesViewModel vm)
            vm.OpenExpenseInOperationsCommand.Execute(row);
    }

    /// <summary>
    /// The ledger toggle uses the same close path as Escape, so any edit in progress is cancelled.
    /// </summary>
    private void OnLedgerToggleClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is EnvelopesViewModel vm)
            CloseDetailCancellingEdit(vm);
    }

    private void OnEditFromDetailClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is EnvelopesViewModel vm)
            CrossfadeToOverview(() => vm.EditFromDetailCommand.Execute(null));
    }

    /// <summary>
    /// Fades and shrinks the overview, places the detail at the card's rectangle without animation,
    /// then installs transitions and posts the settle. If the card rectangle cannot be measured,
    /// the detail appears in its final state at once.
    /// </summary>
    private void MorphDetailFromCard(Control card)
    {
        EnsureOverviewTransitions();
        CardsScroll.Opacity = 0;
        CardsScroll.RenderTransform = TransformOperations.Parse("scale(0.96,0.96)");
        if (!TryMorphTransform(card, out var origin, out var scale))
        {
            DetailMorph.Transitions = null;
            DetailMorph.RenderTransform = null;
            DetailMorph.BoxShadow = CardSettledShadow;
            DetailContent.Transitions = null;
            DetailContent.RenderTransform = null;
            DetailContent.Opacity = 1;
            return;
        }

        // Transitions are cleared before the start values are set, so the jump to the card
        // rectangle is not animated.
        DetailMorph.Transitions = null;
        DetailMorph.RenderTransformOrigin = origin;
        DetailMorph.RenderTransform = TransformOperations.Parse(scale);
        DetailMorph.BoxShadow = default;
        DetailContent.Transitions = null;
        DetailContent.RenderTransformOrigin = RelativePoint.Center;
        DetailContent.RenderTransform = TransformOperations.Parse(OverviewScale);
        DetailContent.Opacity = 0;
        DetailMorph.Transitions = MorphTransitions(new CubicEaseOut());
        // The content pops in with BackEaseOut, and its opacity starts after 55 ms and lasts 170
        // ms.
        DetailContent.Transitions = ContentTransitions(new BackEaseOut(), TimeSpan.FromMilliseconds(55), TimeSpan.FromMilliseconds(170));
        // Next render pass so interpolation plays from the card's rect.
        Dispatcher.UIThread.Post(() => SettleDetailMorph(), DispatcherPriority.Render);
    }

    /// <summary>
    /// Sets the end values. Because transitions are installed, these animate from the card's
    /// rectangle to full size.
    /// </summary>
    private void SettleDetailMorph()
    {
        DetailMorph.RenderTransform = TransformOperations.Parse("none");
        DetailMorph.BoxShadow = CardSettledShadow;
        DetailContent.RenderTransform = TransformOperations.Parse("none");
        DetailContent.Opacity = 1;
    }

    /// <summary>
    /// The reverse of the morph: transitions are set before the targets so the changes animate.
    /// Without a morphed card, the detail panel keeps its transform and only its shadow and content
    /// fade.
    /// </summary>
    private void CrossfadeToOverview(Action prepareOverview)
    {
        EnsureOverviewTransitions();
        CardsScroll.Opacity = 1;
        CardsScroll.RenderTransform = TransformOperations.Parse("none");
        DetailMorph.Transitions = MorphTransitions(new CubicEaseIn());
        DetailContent.Transitions = ContentTransitions(new CubicEaseIn(), TimeSpan.Zero, TimeSpan.FromMilliseconds(140));
        if (_morphedCard is Control card
            && TryMorphTransform(card, out var origin, out var scale))
        {
            DetailMorph.RenderTransformOrigin = origin;
            DetailMorph.RenderTransform = TransformOperations.Parse(scale);
        }
        DetailMorph.BoxShadow = default;
        DetailContent.RenderTransform = TransformOperations.Parse(OverviewScale);
        DetailContent.Opacity = 0;
        // The timer is reused. Stopping it and unsubscribing before subscribing keeps a single
        // handler and restarts the countdown, and a second call replaces the earlier pending
        // action, which then never runs.
        _morphTimer ??= new DispatcherTimer { Interval = MorphDuration };
        _morphTimer.Stop();
        _morphTimer.Tick -= OnCloseMorphCompleted;
        _morphPendingClose = prepareOverview;
        _morphTimer.Tick += OnCloseMorphCompleted;
        _morphTimer.Start();
    }

    private void OnCloseMorphCompleted(object? sender, EventArgs e)
    {
        _morphTimer?.Stop();
        // Transitions are removed first, so the resets below apply instantly instead of animating
        // back.
        DetailMorph.Transitions = null;
        DetailMorph.RenderTransform = null;
        DetailMorph.BoxShadow = default;
        DetailContent.Transitions = null;
        DetailContent.RenderTransform = null;
        DetailContent.Opacity = 1;
        _morphedCard = null;
        // Cleared before invoking, so an action that starts another crossfade is not overwritten
        // afterward.
        var pending = _morphPendingClose;
        _morphPendingClose = null;
        pending?.Invoke();
    }

    /// <summary>
    /// Expresses the card as a scale of CardsArea around the card's centre. A 1000×800 panel with a
    /// 250×160 card at (100,200) has its centre at (225,280), giving origin (0.225,0.35) and
    /// scale(0.25,0.2).
    /// </summary>
    private bool TryMorphTransform(Control card, out RelativePoint origin, out string scaleExpression)
    {
        origin = RelativePoint.Center;
        scaleExpression = "none";
        var panel = CardsArea;
        if (panel.Bounds.Width <= 0 || panel.Bounds.Height <= 0
            || card.Bounds.Width <= 0 || card.Bounds.Height <= 0)
            return false;
        if (card.TranslatePoint(new Point(0, 0), panel) is not { } cardOrigin)
            return false;
        var cardCenterX = cardOrigin.X + card.Bounds.Width / 2;
        var cardCenterY = cardOrigin.Y + card.Bounds.Height / 2;
        origin = new RelativePoint(
            cardCenterX / panel.Bounds.Width,
            cardCenterY / panel.Bounds.Height,
            RelativeUnit.Relative);
        var scaleX = card.Bounds.Width / panel.Bounds.Width;
        var scaleY = card.Bounds.Height / panel.Bounds.Height;
        // Invariant culture keeps a dot as the decimal separator, so the transform parser reads
        // the values correctly.
        scaleExpression = string.Format(
            CultureInfo.InvariantCulture,
            "scale({0},{1})",
            scaleX,
            scaleY);
        return true;
    }

    private static Transitions MorphTransitions(Easing easing)
    {
        return new Transitions
        {
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = MorphDuration,
                Easing = easing
            },
            new BoxShadowsTransition
            {
                Property = Border.BoxShadowProperty,
                Duration = MorphDuration
            }
        };
    }

    /// <summary>
    /// The transform always takes MorphDuration, while opacity gets its own delay and duration so
    /// the content can fade on a different schedule.
    /// </summary>
    private static Transitions ContentTransitions(
        Easing easing,
        TimeSpan delay,
        TimeSpan opacityDuration)
    {
        return new Transitions
        {
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = MorphDuration,
                Easing = easing
            },
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = opacityDuration,
                Delay = delay
            }
        };
    }

    /// <summary>
    /// Installed once; a non-null Transitions on CardsScroll marks that setup is already done.
    /// </summary>
    private void EnsureOverviewTransitions()
    {
        if (CardsScroll.Transitions is not null)
            return;

        CardsScroll.RenderTransformOrigin = RelativePoint.Center;
        CardsScroll.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = MorphDuration
            },
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = MorphDuration,
                Easing = new CubicEaseOut()
            }
        };
    }
}
