using System.Collections.ObjectModel;
using System.Windows.Input;
using NorvoDex.Core.Models;
using Eto.Forms;

namespace NorvoDex.Plugin.UI.ViewModels;

/// <summary>
/// View model for the reusable <see cref="NorvoDex.Plugin.UI.Views.MultiSelectDialog"/>.
/// Holds a list of selectable items and exposes commands for bulk selection and dialog closing.
/// </summary>
public sealed class MultiSelectDialogViewModel : ModelBase
{
    /// <summary>
    /// Title text shown at the top of the dialog.
    /// </summary>
    public string TitleText { get; }

    /// <summary>
    /// Items rendered as checkboxes inside the dialog. Each item carries its own <see cref="SelectableItem.IsChecked"/>.
    /// </summary>
    public ObservableCollection<SelectableItem> Items { get; }

    /// <summary>Command that checks every item.</summary>
    public ICommand SelectAllCommand { get; }

    /// <summary>Command that clears every checkbox.</summary>
    public ICommand ClearCommand { get; }

    /// <summary>
    /// Command that checks every item whose <see cref="SelectableItem.Value"/> exists in the optional standard set
    /// and clears the rest. Disabled when no standard set is provided.
    /// </summary>
    public ICommand StandardCommand { get; }

    /// <summary>True when a standard preset was supplied to the constructor and the Standard button should be enabled.</summary>
    public bool HasStandardPreset { get; }

    /// <summary>Command that closes the dialog applying the current selection (DialogResult = true).</summary>
    public ICommand ApplyCommand { get; }

    /// <summary>Command that closes the dialog without applying changes (DialogResult = false).</summary>
    public ICommand CancelCommand { get; }

    /// <summary>Raised by the view model when the dialog should close. <c>true</c> for apply, <c>false</c> for cancel.</summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// Builds a new view model from a list of available values and a list of initially selected ones.
    /// </summary>
    /// <param name="title">Dialog title.</param>
    /// <param name="allValues">All selectable values.</param>
    /// <param name="initiallySelected">Values initially checked.</param>
    /// <param name="sortAlphabetically">Whether the items should be sorted alphabetically (default true).</param>
    /// <param name="standardValues">Optional set of values that the Standard button should check; the rest are cleared.</param>
    public MultiSelectDialogViewModel(string title, string[] allValues, string[] initiallySelected, bool sortAlphabetically = true, string[]? standardValues = null)
    {
        TitleText = title;
        // A null selection list is tolerated and means nothing starts checked; this set compares
        // case-sensitively, unlike the standard set below.
        var selectedSet = initiallySelected != null
            ? new HashSet<string>(initiallySelected)
            : new HashSet<string>();

        // Blank and whitespace-only values are dropped and duplicates collapsed, so the item count
        // can be lower than the input length. A null allValues throws here.
        IEnumerable<string> distinctValues = allValues.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct();
        if (sortAlphabetically)
        {
            // Ordering uses the default string comparer, which is culture-sensitive; with sorting
            // off the first-occurrence input order is kept.
            distinctValues = distinctValues.OrderBy(value => value);
        }

        Items = new ObservableCollection<SelectableItem>(
            distinctValues.Select(value => new SelectableItem(value, selectedSet.Contains(value)))
        );

        // Matching is case-insensitive, so a standard value of "abc" checks an item "ABC" although
        // the initial selection would not.
        var standardSet = new HashSet<string>(standardValues ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // An empty or null preset counts as no preset, so the Standard button is disabled for
        // both.
        HasStandardPreset = standardSet.Count > 0;

        SelectAllCommand = new RelayCommand(() =>
        {
            foreach (var item in Items)
            {
                item.IsChecked = true;
            }
        });

        ClearCommand = new RelayCommand(() =>
        {
            foreach (var item in Items)
            {
                item.IsChecked = false;
            }
        });

        StandardCommand = new RelayCommand(() =>
        {
            foreach (var item in Items)
            {
                // Items outside the preset are cleared, not left as they were.
                item.IsChecked = standardSet.Contains(item.Value);
            }
        });

        // Closing is left to whoever handles RequestClose; with no subscriber these commands do
        // nothing.
        ApplyCommand = new RelayCommand(() => RequestClose?.Invoke(true));
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(false));
    }

    /// <summary>
    /// Returns the list of currently selected values in the order they appear in <see cref="Items"/>.
    /// </summary>
    public string[] GetSelectedValues()
    {
        // Order follows Items, so it is alphabetical or input order depending on the constructor
        // flag, not the order values were checked.
        return Items
            .Where(item => item.IsChecked)
            .Select(item => item.Value)
            .ToArray();
    }
}
