/*
 * Code-behind for a cargo grid that connects the grid to a CargoListViewModel held as DataContext.
 * Header clicks bypass the grid's built-in sorting: they go to the view model's ToggleSort, and
 * the column arrows are redrawn from its CurrentSort. Five filter buttons share one helper, which
 * opens a modal multi-select dialog and writes the chosen values back to CargoFilter only when the
 * dialog is applied. Selection changes in the grid are passed on as document select or deselect
 * calls. A selected or deselected group is expanded to its member cargos, and the grid asks for a
 * single redraw after each change. When DataContext is not that view model, the handlers that need
 * it return early and do nothing.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto;
using NorvoDex.Plugin.Services;

using Rhino;

using System.Windows.Controls;

namespace NorvoDex.Plugin.UI.Views;

public partial class CargoListView : UserControl
{
    public CargoListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// GetIndex is zero-based, so the row at index 0 shows "1" in its header; the text is set again
    /// each time a row is loaded.
    /// </summary>
    private void LoadingRowNumber(object? sender, DataGridRowEventArgs e)
    {
        e.Row.Header = (e.Row.GetIndex() + 1).ToString();
    }

    /// <summary>Intercepts column header clicks and delegates to the view model.</summary>
    private void OnDataGridSorting(object sender, DataGridSortingEventArgs e)
    {
        string? propertyName = e.Column.SortMemberPath;

        // Let virtual columns manage their own display; don't delegate to view model sort.
        if (propertyName == "LocalCog" || propertyName == "WorldCog")
        {
            e.Handled = true;
            return;
        }

        // Marking the event handled stops the DataGrid from sorting its items view itself, so row
        // order comes only from the view model.
        e.Handled = true;

        if (this.DataContext is not UI.ViewModels.CargoListViewModel vm) return;

        vm.ToggleSort(propertyName);
        // Because the built-in sort was suppressed, the grid no longer sets SortDirection, so the
        // arrow has to be set here after the toggle.
        ApplySortArrow((DataGrid)sender);
    }

    /// <summary>Called when a DataGrid load completes and the view DataContext may already have sort data.</summary>
    private void OnDataGridLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // The view model may already hold a sort when the grid loads or reloads, so the arrow is
        // restored from it here.
        ApplySortArrow((DataGrid)sender);
    }

    /// <summary>Sets SortDirection on the column matching the current sort state; clears all others.</summary>
    private void ApplySortArrow(DataGrid grid)
    {
        if (this.DataContext is not UI.ViewModels.CargoListViewModel vm) return;

        // Every arrow is cleared first so that at most one column shows a direction; with no
        // current sort, all arrows stay cleared.
        foreach (var col in grid.Columns)
            col.SortDirection = null;

        var sort = vm.CurrentSort;
        if (sort is null) return;

        // The column is found by comparing its SortMemberPath with the sort's PropertyName; if no
        // column matches, all arrows stay cleared.
        var matchedColumn = grid.Columns.FirstOrDefault(c => c.SortMemberPath == sort.PropertyName);
        if (matchedColumn is not null)
        {
            matchedColumn.SortDirection = sort.Direction;
        }
    }

    private void OnPolFilterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (this.DataContext is not UI.ViewModels.CargoListViewModel viewModel)
        {
            return;
        }

        // The dialog gets array copies of the value list and the current selection, and a null
        // selection becomes an empty array so nothing is ticked. The setter in the callback runs
        // only when the dialog is applied, so cancelling leaves the filter unchanged.
        OpenMultiSelectFilterDialog(
            title: "Filter POL",
            allValues: viewModel.AllPortOfLoading.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedPols ?? []).ToArray(),
            applySelected: values => viewModel.CargoFilter.SetSelectedPols(values));
    }

    private void OnPodFilterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (this.DataContext is not UI.ViewModels.CargoListViewModel viewModel)
        {
            return;
        }

        OpenMultiSelectFilterDialog(
            title: "Filter POD",
            allValues: viewModel.AllPortOfDestination.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedPods ?? []).ToArray(),
            applySelected: values => viewModel.CargoFilter.SetSelectedPods(values));
    }

    private void OnRefFilterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (this.DataContext is not UI.ViewModels.CargoListViewModel viewModel)
        {
            return;
        }

        OpenMultiSelectFilterDialog(
            title: "Filter Ref",
            allValues: viewModel.AllPortOfReference.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedPortRef ?? []).ToArray(),
            applySelected: values => viewModel.CargoFilter.SetSelectedPortRef(values));
    }

    private void OnStackableFilterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (this.DataContext is not UI.ViewModels.CargoListViewModel viewModel)
        {
            return;
        }

        OpenMultiSelectFilterDialog(
            title: "Filter Cargo Stackable",
            allValues: viewModel.AllStackable.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedStackable ?? []).ToArray(),
            applySelected: values => viewModel.CargoFilter.SetSelectedStackable(values));
    }

    private void OnDeckOptionFilterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (this.DataContext is not UI.ViewModels.CargoListViewModel viewModel)
        {
            return;
        }

        OpenMultiSelectFilterDialog(
            title: "Filter Stow Requirements",
            allValues: viewModel.AllDeckOption.ToArray(),
            initiallySelected: (viewModel.CargoFilter.SelectedDeckOption ?? []).ToArray(),
            applySelected: values => viewModel.CargoFilter.SetSelectedDeckOption(values));
    }

    /// <summary>
    /// Shared by every filter button. It builds a dialog view model, listens for its RequestClose
    /// and shows the window modally. The callback receives the selected values only on an applied
    /// close.
    /// </summary>
    private void OpenMultiSelectFilterDialog(
        string title,
        string[] allValues,
        string[] initiallySelected,
        Action<string[]> applySelected)
    {
        var dialogViewModel = new UI.ViewModels.MultiSelectDialogViewModel(
            title: title,
            allValues: allValues,
            initiallySelected: initiallySelected);

        var dialog = new MultiSelectDialog(dialogViewModel);

        // The local function captures both the dialog and its view model, so a close requested by
        // the view model can read the selection and then shut the right window.
        void OnRequestClose(bool applied)
        {
            dialogViewModel.RequestClose -= OnRequestClose;

            if (applied)
            {
                applySelected(dialogViewModel.GetSelectedValues());
            }

            // The DialogResult follows the applied flag, so ShowDialog returns true only when the
            // selection was applied.
            dialog.DialogResult = applied;
            dialog.Close();
        }

        dialogViewModel.RequestClose += OnRequestClose;
        // A window closed from its title bar never raises RequestClose, so the handler is also
        // detached here; removing a handler that is already detached has no effect.
        dialog.Closed += (_, _) => dialogViewModel.RequestClose -= OnRequestClose;
        DialogPositionService.Prepare(dialog, DialogPlacement.CenterOnMouseScreen);

        // ShowDialog blocks until the window closes, so by the time it returns any applied filter
        // has already been written.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Single cargos map directly to document select and deselect calls, while groups are expanded
    /// to their members; one redraw follows all of these calls instead of one redraw per item.
    /// </summary>
    private void OnCargoSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (this.DataContext is not UI.ViewModels.CargoListViewModel vm) return;

        // OfType filters the added and removed lists by type, so each loop handles only its own
        // kind of row and skips anything else.
        foreach (var item in e.AddedItems.OfType<Core.Models.Cargo.SpecialCargo>())
            vm.SelectOnDocument(item);

        foreach (var item in e.RemovedItems.OfType<Core.Models.Cargo.SpecialCargo>())
            vm.DeselectOnDocument(item);

        // Group added → select every member cargo
        foreach (var group in e.AddedItems.OfType<Core.Models.Cargo.SpecialCargoGroup>())
            UpdateGroupSelection(vm, group, select: true);

        // Group removed → deselect every member cargo
        foreach (var group in e.RemovedItems.OfType<Core.Models.Cargo.SpecialCargoGroup>())
            UpdateGroupSelection(vm, group, select: false);

        vm.RequestRedraw();
    }

    private static void UpdateGroupSelection(
        UI.ViewModels.CargoListViewModel viewModel,
        Core.Models.Cargo.SpecialCargoGroup group,
        bool select)
    {
        // A group whose Cargos list is null selects and deselects nothing.
        if (group?.Cargos == null)
        {
            return;
        }

        foreach (var cargo in group.Cargos)
        {
            if (select)
            {
                viewModel.SelectOnDocument(cargo);
            }
            else
            {
                viewModel.DeselectOnDocument(cargo);
            }
        }
    }
}
