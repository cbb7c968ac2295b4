/*
 * Decides whether a special cargo passes a set of user filters: a loaded/unloaded toggle, a text
 * search on the item name, five string selection lists and six numeric range filters. Each
 * selection list treats the entry "All" as no restriction, and an empty or null list rejects every
 * cargo. Setters go through SetProperty, and changes inside any numeric filter are forwarded as a
 * property change on this filter, so a bound view can re-run Match over its cargo list. Reset
 * restores the same state the constructor builds.
 */
using NorvoDex.Core.Models;
using NorvoDex.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NorvoDex.Core.Models.Cargo;

public class CargoFilter : ModelBase
{
    private string _searchText;
    private bool _showLoaded;
    private bool _showUnloaded;
    private List<string> _selectedPols, _selectedPods, _selectedPortRef;
    private List<string> _selectedStackable;
    private List<string> _selectedDeckOption;
    public string SearchText
    {
        get { return _searchText; }
        set { SetProperty(ref _searchText, value); }
    }

    public bool ShowLoaded
    {
        get { return _showLoaded; }
        set { SetProperty(ref _showLoaded, value); }
    }

    public bool ShowUnloaded
    {
        get { return _showUnloaded; }
        set { SetProperty(ref _showUnloaded, value); }
    }

    public List<string> SelectedPols
    {
        get { return _selectedPols; }
        set { SetProperty(ref _selectedPols, value); }
    }

    public List<string> SelectedPods
    {
        get { return _selectedPods; }
        set { SetProperty(ref _selectedPods, value); }
    }

    public List<string> SelectedPortRef
    {
        get { return _selectedPortRef; }
        set { SetProperty(ref _selectedPortRef, value); }
    }

    public List<string> SelectedStackable
    {
        get { return _selectedStackable; }
        set { SetProperty(ref _selectedStackable, value); }
    }

    public List<string> SelectedDeckOption
    {
        get { return _selectedDeckOption; }
        set { SetProperty(ref _selectedDeckOption, value); }
    }

    /// <summary>
    /// The numeric filters are created once and never replaced, so the handlers attached in the
    /// constructor stay attached to the live instances.
    /// </summary>
    public NumericFilter Length { get; }
    public NumericFilter Width { get; }
    public NumericFilter Height { get; }
    public NumericFilter Weight { get; }
    public NumericFilter Area { get; }
    public NumericFilter Volume { get; }

    public CargoFilter()
    {
        // Fields are set directly here, bypassing the setters, so construction does not call
        // SetProperty.
        _showLoaded = true;
        _showUnloaded = true;
        _selectedPols = ["All"];
        _selectedPods = ["All"];
        _selectedPortRef = ["All"];
        _selectedStackable = ["All"];
        _selectedDeckOption = ["All"];

        Length = new NumericFilter();
        Width = new NumericFilter();
        Height = new NumericFilter();
        Weight = new NumericFilter();
        Area = new NumericFilter();
        Volume = new NumericFilter();

        // Subscribing here lets an edit to any range bubble up through OnChildFilterChanged.
        Length.PropertyChanged += OnChildFilterChanged;
        Width.PropertyChanged += OnChildFilterChanged;
        Height.PropertyChanged += OnChildFilterChanged;
        Weight.PropertyChanged += OnChildFilterChanged;
        Area.PropertyChanged += OnChildFilterChanged;
        Volume.PropertyChanged += OnChildFilterChanged;
    }

    private void OnChildFilterChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // All six numeric filters report under this one combined name. Listeners therefore cannot
        // tell which range changed and should treat it as a change to the numeric criteria as a
        // whole.
        OnPropertyChanged("L,W,H,W,Area,Volume");
    }

    public void SetSelectedPols(IEnumerable<string> selectedPols)
    {
        // Copies the sequence into a new list so the filter does not share the caller's
        // collection. A null argument throws from the List constructor.
        SelectedPols = new List<string>(selectedPols);
    }

    public void SetSelectedPods(IEnumerable<string> selectedPods)
    {
        SelectedPods = new List<string>(selectedPods);
    }

    public void SetSelectedPortRef(IEnumerable<string> selectedPortRef)
    {
        SelectedPortRef = new List<string>(selectedPortRef);
    }

    public void SetSelectedStackable(IEnumerable<string> selectedStackable)
    {
        SelectedStackable = new List<string>(selectedStackable);
    }

    public void SetSelectedDeckOption(IEnumerable<string> selectedDeckOption)
    {
        SelectedDeckOption = new List<string>(selectedDeckOption);
    }

    /// <summary>
    /// Checks run in a fixed order and return false at the first failed criterion.
    /// ignoreLoadedFilter skips only the loaded/unloaded toggle.
    /// </summary>
    public bool Match(SpecialCargo cargo, bool ignoreLoadedFilter = false)
    {
        // Loaded filter
        if (!ignoreLoadedFilter)
        {
            if (cargo.Loaded && !ShowLoaded) return false;
            if (!cargo.Loaded && !ShowUnloaded) return false;
        }

        // Search text — match against the Items name (case-insensitive)
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var search = SearchText.ToLower();
            // Items is lowered too, so matching is case-insensitive. A cargo with null Items
            // yields null, which is not equal to false, so it passes the search.
            if (cargo.Items?.ToLower().Contains(search) == false) return false;
        }

        // PortOfLoading: if the selection list is empty (nothing checked), reject all
        if (SelectedPols is not { Count: > 0 }) return false;
        // With "All" present any port passes, even a missing one. Otherwise a null or blank port
        // name fails, e.g. a selection holding only one port name rejects a cargo with no port of
        // loading.
        if (!SelectedPols.Contains("All"))
        {
            var pol = cargo.PortOfLoading?.Name;
            if (string.IsNullOrWhiteSpace(pol) || !SelectedPols.Contains(pol))
                return false;
        }

        // PortOfDestination: if the selection list is empty (nothing checked), reject all
        if (SelectedPods is not { Count: > 0 }) return false;
        if (!SelectedPods.Contains("All"))
        {
            var pod = cargo.PortOfDestination?.Name;
            if (string.IsNullOrWhiteSpace(pod) || !SelectedPods.Contains(pod))
                return false;
        }

        // Reference — empty selection rejects all
        if (SelectedPortRef is not { Count: > 0 }) return false;
        if (!SelectedPortRef.Contains("All"))
        {
            if (string.IsNullOrWhiteSpace(cargo.Reference) || !SelectedPortRef.Contains(cargo.Reference))
                return false;
        }

        // Stackable — empty selection rejects all
        if (SelectedStackable is not { Count: > 0 }) return false;
        if (!SelectedStackable.Contains("All"))
        {
            if (string.IsNullOrWhiteSpace(cargo.Stackable) || !SelectedStackable.Contains(cargo.Stackable))
                return false;
        }

        // DeckOption — empty selection rejects all
        if (SelectedDeckOption is not { Count: > 0 }) return false;
        if (!SelectedDeckOption.Contains("All"))
        {
            if (string.IsNullOrWhiteSpace(cargo.DeckOption) || !SelectedDeckOption.Contains(cargo.DeckOption))
                return false;
        }

        // Numeric ranges
        if (!Length.Match(cargo.Length)) return false;
        if (!Width.Match(cargo.Width)) return false;
        if (!Height.Match(cargo.Height)) return false;
        if (!Weight.Match(cargo.Weight)) return false;
        if (!Area.Match(cargo.Area)) return false;
        if (!Volume.Match(cargo.Volume)) return false;
        return true;
    }

    public void Reset()
    {
        // Unlike the constructor, Reset goes through the setters, so each restored value passes
        // through SetProperty, and it assigns fresh "All" lists rather than reusing the old ones.
        SearchText = null;
        ShowLoaded = true;
        ShowUnloaded = true;
        SelectedPols = ["All"];
        SelectedPods = ["All"];
        SelectedPortRef = ["All"];
        SelectedStackable = ["All"];
        SelectedDeckOption = ["All"];
        Length.Reset();
        Width.Reset();
        Height.Reset();
        Weight.Reset();
        Area.Reset();
        Volume.Reset();
    }
}
