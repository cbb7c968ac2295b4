/*
 * Lets the user reorder print layouts by dragging a row of LayoutGrid by its handle element and
 * dropping it above or below another row. A press on the handle records a candidate. A move past
 * the system drag threshold starts a blocking drag. DragOver hit-tests the realized rows to
 * highlight the drop slot, and Drop passes the row, the target item and the side to the view
 * model's MoveLayout. While the pointer is near the top or bottom edge of the rows viewport, a
 * timer scrolls one line at a time and re-highlights the slot, and every exit path goes through
 * EndLayoutDrag to stop the timer and remove the highlight.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorvoDex.Plugin.UI.ViewModels;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace NorvoDex.Plugin.UI.Views;

public partial class PrintLayoutsView
{
    /// <summary>
    /// Row under the pressed drag handle; it is set on mouse down and cleared once a drag starts or
    /// the button is released.
    /// </summary>
    private PrintLayoutRowViewModel? _dragCandidate;
    private Point _dragStart;
    /// <summary>
    /// Row currently showing the drop border, kept so ClearDropTarget can restore it.
    /// </summary>
    private DataGridRow? _dropTarget;
    private readonly DispatcherTimer _autoScrollTimer;
    /// <summary>
    /// These template parts are looked up on first use and then cached; TryGetDropTarget relies on
    /// TryGetViewportPosition having already filled _rowsViewport.
    /// </summary>
    private ScrollViewer? _layoutScrollViewer;
    private ScrollContentPresenter? _rowsViewport;
    private DataGridRowsPresenter? _rowsPresenter;
    /// <summary>
    /// Row being dragged while auto-scroll runs; each tick ends the drag if this row is no longer
    /// in the view model's Layouts.
    /// </summary>
    private PrintLayoutRowViewModel? _draggedRow;
    /// <summary>
    /// Last DragOver position in grid coordinates, reused by timer ticks because no drag event
    /// arrives while the pointer is held still.
    /// </summary>
    private Point _dragPosition;
    /// <summary>
    /// -1 scrolls up, 1 scrolls down, 0 means no scrolling.
    /// </summary>
    private int _autoScrollDirection;

    public PrintLayoutsView(PrintLayoutsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Ten ticks per second at Input priority, each scrolling one line while the pointer stays
        // in an edge band.
        _autoScrollTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        _autoScrollTimer.Tick += AutoScroll_Tick;
        LayoutGrid.QueryContinueDrag += LayoutGrid_QueryContinueDrag;
    }

    private void LayoutGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Any press outside a handle cancels an earlier candidate.
        _dragCandidate = null;

        var source = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element and stops at the grid, so a click on a child of the
        // handle still counts.
        while (source is not null && !ReferenceEquals(source, LayoutGrid))
        {
            if (source is FrameworkElement element &&
                Equals(element.Tag, "LayoutDragHandle"))
            {
                _dragCandidate = element.DataContext as PrintLayoutRowViewModel;
                _dragStart = e.GetPosition(LayoutGrid);
                return;
            }

            source = GetParent(source);
        }
    }

    private void LayoutGrid_MouseMove(object sender, WpfMouseEventArgs e)
    {
        if (_dragCandidate is null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var position = e.GetPosition(LayoutGrid);
        // Only a move of at least the system minimum drag distance on either axis starts the drag;
        // smaller jitter stays a click.
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var row = _dragCandidate;
        // Cleared before the drag because DoDragDrop blocks until the drop ends; the finally block
        // removes the highlight and stops the timer whatever the outcome.
        _dragCandidate = null;
        try
        {
            DragDrop.DoDragDrop(LayoutGrid, new DataObject(typeof(PrintLayoutRowViewModel), row), DragDropEffects.Move);
        }
        finally
        {
            EndLayoutDrag();
        }
        e.Handled = true;
    }

    private void LayoutGrid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _dragCandidate = null;
    }

    private void LayoutGrid_QueryContinueDrag(
        object sender,
        QueryContinueDragEventArgs e)
    {
        // Escape, a cancelled or completed action, or release of the left button removes the
        // highlight and stops scrolling.
        if (e.EscapePressed ||
            e.Action != DragAction.Continue ||
            (e.KeyStates & DragDropKeyStates.LeftMouseButton) == 0)
        {
            EndLayoutDrag();
        }
    }

    private void LayoutGrid_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // The highlight is rebuilt on each DragOver, so a stale border does not survive a move.
        ClearDropTarget();
        e.Effects = DragDropEffects.None;
        _dragPosition = e.GetPosition(LayoutGrid);

        // Move is allowed only for a row that belongs to this view model's Layouts and a point
        // over a valid slot; any other data shows no drop effect and stops scrolling.
        if (DataContext is PrintLayoutsViewModel viewModel &&
            e.Data.GetData(typeof(PrintLayoutRowViewModel)) is PrintLayoutRowViewModel row &&
            viewModel.Layouts.Contains(row) &&
            TryGetDropTarget(_dragPosition, out var target, out var after))
        {
            e.Effects = DragDropEffects.Move;
            ShowDropTarget(target, after);
            _draggedRow = row;
            UpdateAutoScroll();
        }
        else
        {
            StopAutoScroll();
        }

        e.Handled = true;
    }

    private void LayoutGrid_DragLeave(object sender, System.Windows.DragEventArgs e)
    {
        EndLayoutDrag();
    }

    private void LayoutGrid_Drop(object sender, System.Windows.DragEventArgs e)
    {
        // The target is resolved before EndLayoutDrag, which clears the highlight and timer on
        // every drop, accepted or not.
        var hasTarget = TryGetDropTarget(e.GetPosition(LayoutGrid), out var target, out var after);
        EndLayoutDrag();
        e.Effects = DragDropEffects.None;

        // A null target, meaning a drop below the last row, is passed on with after set to true;
        // the selection moves only when MoveLayout returns true.
        if (DataContext is PrintLayoutsViewModel viewModel && hasTarget &&
            e.Data.GetData(typeof(PrintLayoutRowViewModel)) is PrintLayoutRowViewModel row &&
            viewModel.MoveLayout(row, target?.Item as PrintLayoutRowViewModel, after))
        {
            LayoutGrid.SelectedItem = row;
            e.Effects = DragDropEffects.Move;
        }
        e.Handled = true;
    }

    private bool TryGetDropTarget(
        Point position,
        out DataGridRow? target,
        out bool after)
    {
        target = null;
        after = false;
        if (!TryGetViewportPosition(position, out var viewportPosition))
            return false;

        _rowsPresenter ??= FindVisualChild<DataGridRowsPresenter>(LayoutGrid);
        if (_rowsPresenter is null)
            return false;

        // Stays infinite unless the last item's row is realized, so a drop below the rows counts
        // only when the real last row is on screen.
        var lastRowBottom = double.PositiveInfinity;
        foreach (UIElement child in _rowsPresenter.Children)
        {
            if (child is not DataGridRow row || row.ActualHeight <= 0)
                continue;

            // Row bounds in viewport coordinates, which match viewportPosition and already include
            // the scroll offset.
            var rect = row.TransformToAncestor(_rowsViewport)
                          .TransformBounds(new Rect(row.RenderSize));
            if (rect.Contains(viewportPosition))
            {
                target = row;
                // The lower half means after: for a row with Top 40 and Height 20 the midpoint is
                // 50, so Y 50 gives after and Y 49 gives before.
                after = viewportPosition.Y >= rect.Top + rect.Height / 2;
                return true;
            }

            if (LayoutGrid.Items.Count > 0 &&
                ReferenceEquals(row.Item, LayoutGrid.Items[LayoutGrid.Items.Count - 1]))
                lastRowBottom = rect.Bottom;
        }

        // No row was hit, so the drop is valid only below the last row, with target left null.
        after = true;
        return viewportPosition.Y >= lastRowBottom;
    }

    private bool TryGetViewportPosition(Point position, out Point viewportPosition)
    {
        viewportPosition = default;
        _layoutScrollViewer ??= FindVisualChild<ScrollViewer>(LayoutGrid);
        if (_layoutScrollViewer is null) return false;
        _rowsViewport ??= _layoutScrollViewer.Template
            .FindName("PART_ScrollContentPresenter", _layoutScrollViewer) as ScrollContentPresenter;
        if (_rowsViewport is null) return false;

        // Points outside the viewport, such as over headers or the scroll bar, are rejected.
        viewportPosition = LayoutGrid.TranslatePoint(position, _rowsViewport);
        return viewportPosition.X >= 0 &&
               viewportPosition.X < _rowsViewport.ActualWidth &&
               viewportPosition.Y >= 0 &&
               viewportPosition.Y < _rowsViewport.ActualHeight;
    }

    private void ShowDropTarget(DataGridRow? target, bool after)
    {
        _dropTarget = target;
        if (target is null) return;
        target.BorderBrush = Brushes.DodgerBlue;
        // A 2-pixel bottom border marks a drop after the row, and a top border marks a drop before
        // it.
        target.BorderThickness = after
            ? new Thickness(0, 0, 0, 2)
            : new Thickness(0, 2, 0, 0);
    }

    private void UpdateAutoScroll()
    {
        _autoScrollDirection = 0;
        if (TryGetViewportPosition(_dragPosition, out var viewportPosition))
        {
            // The edge band is 28 pixels, or half the viewport if that is smaller; with a
            // 300-pixel viewport, Y below 28 scrolls up and Y of 272 or more scrolls down, each
            // only while there is room to scroll.
            var edgeHeight = Math.Min(28, _rowsViewport!.ActualHeight / 2);
            if (viewportPosition.Y < edgeHeight && _layoutScrollViewer!.VerticalOffset > 0)
                _autoScrollDirection = -1;
            else if (viewportPosition.Y >= _rowsViewport.ActualHeight - edgeHeight &&
                     _layoutScrollViewer!.VerticalOffset < _layoutScrollViewer.ScrollableHeight)
                _autoScrollDirection = 1;
        }

        if (_autoScrollDirection == 0)
        {
            StopAutoScroll();
            return;
        }
        if (!_autoScrollTimer.IsEnabled)
            _autoScrollTimer.Start();
    }

    private void AutoScroll_Tick(object? sender, EventArgs e)
    {
        if (DataContext is not PrintLayoutsViewModel viewModel ||
            !viewModel.Layouts.Contains(_draggedRow!))
        {
            EndLayoutDrag();
            return;
        }

        // Recomputes the direction from the last position; this stops the timer once the scroll
        // limit is reached or the pointer has left the band.
        UpdateAutoScroll();
        if (!_autoScrollTimer.IsEnabled)
            return;

        // Cleared before scrolling because the highlighted container may move or be reused for
        // another item.
        ClearDropTarget();
        if (_autoScrollDirection < 0)
            _layoutScrollViewer!.LineUp();
        else
            _layoutScrollViewer!.LineDown();

        // Deferred to Loaded priority so the hit test runs after the scroll has been laid out; the
        // timer check skips it if the drag ended in the meantime.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (!_autoScrollTimer.IsEnabled)
                return;
            ClearDropTarget();
            if (TryGetDropTarget(_dragPosition, out var target, out var after))
                ShowDropTarget(target, after);
        }));
    }

    private void StopAutoScroll()
    {
        _autoScrollTimer.Stop();
        _autoScrollDirection = 0;
        _draggedRow = null;
    }

    private void EndLayoutDrag()
    {
        StopAutoScroll();
        ClearDropTarget();
    }

    protected override void OnClosed(EventArgs e)
    {
        EndLayoutDrag();
        base.OnClosed(e);
    }

    private void ClearDropTarget()
    {
        if (_dropTarget is null) return;
        // ClearValue is used instead of setting values, so borders from the style or template
        // apply again.
        _dropTarget.ClearValue(Control.BorderBrushProperty);
        _dropTarget.ClearValue(Control.BorderThicknessProperty);
        _dropTarget = null;
    }

    /// <summary>
    /// Depth-first search of the visual tree below parent; returns the first descendant of type T.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent)
        where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                return match;

            var descendant = FindVisualChild<T>(child);
            if (descendant is not null)
                return descendant;
        }

        return null;
    }

    /// <summary>
    /// A FrameworkContentElement such as a text run is not a visual, and VisualTreeHelper.GetParent
    /// accepts only Visual or Visual3D, so such elements use their Parent and all other nodes use
    /// the logical tree.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject node) =>
        node is System.Windows.FrameworkContentElement content
            ? content.Parent
            : node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
}
