/*
 * Backs the cargo list screen. It builds a filtered, sortable view over the data provider's cargos
 * and another over its cargo groups, and IsGroupView picks which one is active for sorting,
 * refreshing and layout. Cargos load from the document on the first Rhino idle, and load again on
 * refresh, after a successful import, or after the editor closes with a completed edit. These
 * refresh paths also write the visible list order back into the document layout. Filter changes
 * refresh the active view at once, except search text, which waits for a 300 ms pause. Commands
 * open the create or update editor, which navigates back here when it closes.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto;
using NorvoDex.Core.Models;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.Views;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Eto.Forms;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorvoDex.Plugin.UI.ViewModels
{
    /// <summary>
    /// Must be disposed to detach it from the filter, the debounce timer and the idle event.
    /// Dispose is an explicit interface implementation, so callers reach it only through
    /// IDisposable.
    /// </summary>
    public class CargoListViewModel : ModelBase, IDisposable
    {
        #region Fields

        private readonly INavigationService _navService;
        private readonly DocumentContext _documentContext;
        private readonly IDataProvider _dataProvider;
        private readonly IDocumentService _documentService;
        private readonly ICargoService _cargoService;
        private readonly ICargoSortService _cargoSortService;
        private readonly ICargoBuilderService _cargoBuilderService;
        private readonly IRhinoAppService _rhinoAppService;
        private readonly IUiDispatcherService _uiDispatcherService;
        private readonly IDialogService _dialogService;

        // Current sorting state
        private SortState _currentSort = null;

        // To prevent memory leaks
        public PropertyChangedEventHandler FilterSearchNameChangedHandler;

        /// <summary>
        /// The update command reads this only when IsGroupView is false. In group view the create
        /// command still falls back to it when no group head is selected.
        /// </summary>
        private SpecialCargo _selectedCargo;
        private SpecialCargoGroup _selectedGroup;
        private bool _isGroupView;
        private bool _isLoading;
        #endregion

        #region Properties

        public CargoSummaryViewModel CargoSummaryViewModel { get; }
        /// <summary>
        /// Cargos and CargoGroups are the data provider's collections. CargosView and
        /// CargoGroupsView are built over them in the constructor, and LoadCargosAsync fills them
        /// through ReplaceCargos.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<SpecialCargo> Cargos => _dataProvider.Cargos;

        private System.Collections.ObjectModel.ObservableCollection<SpecialCargoGroup> CargoGroups => _dataProvider.CargoGroups;

        public System.Collections.ObjectModel.ObservableCollection<string> AllPortOfLoading => _dataProvider.PortOfLoading;

        public System.Collections.ObjectModel.ObservableCollection<string> AllPortOfDestination => _dataProvider.PortOfDes;

        public System.Collections.ObjectModel.ObservableCollection<string> AllPortOfReference => _dataProvider.PortRef;

        public System.Collections.ObjectModel.ObservableCollection<string> AllStackable => _dataProvider.AllCargoStackable;

        public System.Collections.ObjectModel.ObservableCollection<string> AllDeckOption => _dataProvider.AllCargoDeckOption;

        public ICollectionView CargosView { get; }
        public ICollectionView CargoGroupsView { get; }

        /// <summary>
        /// Labels for the filter dropdowns, rebuilt by FormatLabel on each read.
        /// OnFilterPropertyChanged raises their change notifications when the matching selection
        /// changes. Only the reference label shortens its parts.
        /// </summary>
        public string PolFilterLabel => FormatLabel(CargoFilter.SelectedPols);
        public string PodFilterLabel => FormatLabel(CargoFilter.SelectedPods);
        public string RefFilterLabel => FormatLabel(CargoFilter.SelectedPortRef, true);
        public string StackableLabel => FormatLabel(CargoFilter.SelectedStackable);
        public string DeckOptionLabel => FormatLabel(CargoFilter.SelectedDeckOption);

        // Expose sorting state for UI. Changing triggers search and change.
        public SortState CurrentSort
        {
            get => _currentSort;
            // A change is raised only when a new SortState is assigned. When ToggleSort flips
            // Direction on the existing instance, this setter is not used.
            private set => SetProperty(ref _currentSort, value);
        }

        /// <summary>
        /// Enumerated on every read to offer each NumericOperator value to the UI.
        /// </summary>
        public IEnumerable<NumericOperator> NumericOperators =>
            Enum.GetValues(typeof(NumericOperator)).Cast<NumericOperator>();

        // Data Binding, select cargo will mark it in Cargo Editor
        public SpecialCargo SelectedCargo
        {
            get => _selectedCargo;
            set
            {
                // SetProperty reports whether the value changed. The update command's enabled
                // state depends on the selection, so it is re-evaluated only then.
                var changed = SetProperty(ref _selectedCargo, value);

                if (changed)
                {
                    ((RelayCommand)UpdateDefinitionCommand).UpdateCanExecute();
                }
            }
        }

        public SpecialCargoGroup SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                var changed = SetProperty(ref _selectedGroup, value);

                if (changed)
                {
                    ((RelayCommand)UpdateDefinitionCommand).UpdateCanExecute();
                }
            }
        }

        public bool IsGroupView
        {
            get => _isGroupView;
            set
            {
                // Assigning the current value does nothing. Otherwise the steps below reset state
                // for the view that has just become active.
                if (!SetProperty(ref _isGroupView, value))
                    return;

                // Selections from the previous mode are cleared first. The current sort is then
                // applied to the newly active view, because ApplySorting only touches the active
                // view, and that view is refreshed.
                SelectedCargo = null;
                SelectedGroup = null;
                ApplySorting();
                RefreshActiveView();
                ((RelayCommand)UpdateDefinitionCommand).UpdateCanExecute();
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public ICommand RefreshCargoDataCommand { get; }
        public ICommand ClearFilterCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand CreateCargoCommand { get; }
        public ICommand UpdateDefinitionCommand { get; }
        /// <summary>
        /// Filter state bound to the filter controls. Its PropertyChanged event drives
        /// OnFilterPropertyChanged.
        /// </summary>
        public CargoFilter CargoFilter { get; } = new();

        // Debounce timer for text search (common pattern: wait until typing stops)
        private readonly DispatcherTimer _searchDebounceTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        #endregion

        #region Constructor

        public CargoListViewModel(
            DocumentContext documentContext,
            IDataProvider dataProvider,
            CargoSummaryViewModel cargoSummaryViewModel,
            INavigationService nav,
            IDocumentService documentService,
            ICargoService cargoService,
            ICargoSortService cargoSortService,
            ICargoBuilderService cargoBuilderService,
            IRhinoAppService rhinoAppService,
            IUiDispatcherService uiDispatcherService,
            IDialogService dialogService)
        {
            _navService = nav;
            _documentContext = documentContext;
            _dataProvider = dataProvider;
            CargoSummaryViewModel = cargoSummaryViewModel;
            _documentService = documentService;
            _cargoService = cargoService;
            _cargoSortService = cargoSortService;
            _cargoBuilderService = cargoBuilderService;
            _rhinoAppService = rhinoAppService;
            _uiDispatcherService = uiDispatcherService;
            _dialogService = dialogService;
            // Set through the field so the IsGroupView setter's reset and refresh steps do not run
            // before the views and commands exist. The list starts in group view.
            _isGroupView = true;

            // Connect commands
            RefreshCargoDataCommand = new RelayCommand(async () => await LoadCargosAsync(true));
            // Clearing goes through CargoFilter.Reset. Any property changes it raises reach
            // OnFilterPropertyChanged and refresh the view.
            ClearFilterCommand = new RelayCommand(() => CargoFilter.Reset());
            ImportCommand = new RelayCommand(OpenImportDialog);
            CreateCargoCommand = new RelayCommand(OpenCreateCargoView);
            // Enabled only when CanUpdateCargo returns true. The selection and IsGroupView setters
            // call UpdateCanExecute so the button follows them.
            UpdateDefinitionCommand = new RelayCommand(OpenUpdateCargoView, CanUpdateCargo);

            // Loading waits for the first Rhino idle. The handler unsubscribes itself so it runs
            // once, and Dispose also removes it if idle never came.
            _rhinoAppService.Idle += LoadCargoOnFirstIdle;

            // Create collection view to enable group, filter, search, sort
            CargosView = CollectionViewSource.GetDefaultView(Cargos);
            // GetDefaultView returns the collection's shared default view, so this filter, and any
            // sorts set later, apply to every binding that uses that default view.
            CargosView.Filter = FilterCargoPredicate;

            CargoGroupsView = CollectionViewSource.GetDefaultView(CargoGroups);
            // Group view filter. A group is shown or hidden as a whole, based on its member
            // cargos.
            CargoGroupsView.Filter = FilterGroupPredicate;

            FilterSearchNameChangedHandler = OnFilterPropertyChanged;
            CargoFilter.PropertyChanged += FilterSearchNameChangedHandler;

            // Debounce timer tick
            _searchDebounceTimer.Tick += OnSearchDebounceTick;
        }
        private void OpenCreateCargoView()
        {
            OpenCargoEditor(isUpdateMode: false);
        }

        private void OpenUpdateCargoView()
        {
            OpenCargoEditor(isUpdateMode: true);
        }

        /// <summary>
        /// Cargos are reloaded, with the document layout reapplied, only when the dialog reports
        /// success.
        /// </summary>
        private void OpenImportDialog()
        {
            if (_dialogService.ShowImportPackingListDialog(_documentContext))
            {
                RefreshCargoDataCommand.Execute(null);
            }
        }

        /// <summary>
        /// Both commands build a fresh editor view model. In create mode the template can be null
        /// when the list is empty, and isSelected is then false.
        /// </summary>
        private void OpenCargoEditor(bool isUpdateMode)
        {
            var templateCargo = isUpdateMode
                ? ResolveUpdateTemplate()
                : ResolveCreateTemplate();

            // Update mode needs a template and returns silently when the active mode has no
            // selection.
            if (isUpdateMode && templateCargo == null)
            {
                return;
            }

            var editorViewModel = new CreateUpdateCargoViewModel(
                _documentContext,
                _dataProvider,
                _cargoBuilderService,
                _cargoService,
                templateCargo,
                isSelected: templateCargo != null,
                isUpdateMode: isUpdateMode);
            // The close handler is attached before navigating, so closing the editor always brings
            // the user back to this list.
            AttachCloseHandler(editorViewModel);

            _navService.Navigate<CreateUpdateCargoView, CreateUpdateCargoViewModel>(editorViewModel);
        }

        /// <summary>
        /// Template choice for create mode. In group view a selected group's Head wins. Otherwise
        /// the selected cargo is used, then the first loaded cargo, else null.
        /// </summary>
        private SpecialCargo ResolveCreateTemplate()
        {
            if (IsGroupView && SelectedGroup?.Head != null)
            {
                return SelectedGroup.Head;
            }

            return SelectedCargo ?? Cargos.FirstOrDefault();
        }

        /// <summary>
        /// Update uses only the active mode's selection, with no fallback, so null means nothing to
        /// edit.
        /// </summary>
        private SpecialCargo ResolveUpdateTemplate()
        {
            return IsGroupView
                ? SelectedGroup?.Head
                : SelectedCargo;
        }

        private void AttachCloseHandler(CreateUpdateCargoViewModel editorViewModel)
        {
            // The delegate is declared before it is assigned so the lambda can refer to itself. It
            // then unsubscribes on the first close, so it fires at most once per editor.
            Action<bool> handler = null;
            handler = completed =>
            {
                editorViewModel.RequestClose -= handler;
                if (completed)
                {
                    // A completed edit reloads cargos and reapplies the layout before returning. A
                    // cancelled one returns without reloading.
                    RefreshCargoDataCommand?.Execute(null);
                }
                // Navigates back to this same instance, so filter, sort and view mode are kept
                // across the editor visit.
                _navService.Navigate<CargoListView, CargoListViewModel>(this);
            };

            editorViewModel.RequestClose += handler;
        }
        /// <summary>
        /// True only in group view, with a selected group whose Head is a Standard cargo. In flat
        /// view the update command stays disabled even when a cargo is selected.
        /// </summary>
        private bool CanUpdateCargo()
        {
            var updateTemplate = ResolveUpdateTemplate();
            return IsGroupView &&
                updateTemplate != null &&
                updateTemplate.CargoType == CargoType.Standard;
        }

        /// <summary>
        /// Detaches before loading, so later idle events do not reload. This first load does not
        /// apply the document layout.
        /// </summary>
        private async void LoadCargoOnFirstIdle(object sender, EventArgs e)
        {
            _rhinoAppService.Idle -= LoadCargoOnFirstIdle;
            await LoadCargosAsync();
        }

        private bool FilterCargoPredicate(object cargoObj)
        {
            if (cargoObj is not SpecialCargo cargo) return false;
            return CargoFilter.Match(cargo, false);
        }
        private bool FilterGroupPredicate(object cargoGroup)
        {
            if (cargoGroup is not SpecialCargoGroup group) return false;
            // A group passes only if every member cargo matches. Enumerable.All returns true for
            // an empty sequence, so a group with no cargos passes.
            return group.Cargos.All(cargo => CargoFilter.Match(cargo, IsGroupView));
        }

        // Load cargos and populate the observable collection
        // Note: Task must be async, since the ui is build on RhinoCommon on the ui thread
        // A synchronous call would cause a thread dead lock. 
        private async Task LoadCargosAsync(bool applyDocumentLayoutAfterRefresh = false)
        {
            // A call made while a load is running returns at once and is not queued. A refresh
            // requested during another load is therefore dropped.
            if (IsLoading) return;
            IsLoading = true;

            try
            {
                // Let the dispatcher run queued work first; the load itself stays on the UI thread.
                await _uiDispatcherService.YieldBackgroundAsync();

                // Runs after the dispatcher yield and reads the cargos from the document through
                // the cargo service.
                var loaded = _cargoService.LoadCargos(_documentContext.Doc);

                // Replace observable collection (batch)
                _dataProvider.ReplaceCargos(loaded);

                // Only refresh requests push the result back to the document. The order matters:
                // sort the active view, wait for the provider's member lists to report stable,
                // refresh so filter and sort see the final data, then read the visible order into
                // the layout.
                if (applyDocumentLayoutAfterRefresh)
                {
                    ApplySorting();
                    await _dataProvider.WaitUntilMemberListsStableAsync(default);
                    RefreshActiveView();
                    ApplyDocumentLayoutFromCurrentListState();
                }
            }
            finally
            {
                // Cleared in finally so a failed load does not leave the guard above blocking all
                // later loads.
                IsLoading = false;
            }
        }

        private void OnSearchDebounceTick(object sender, EventArgs e)
        {
            // Stopping here makes the timer fire once per pause in typing rather than every 300
            // ms.
            _searchDebounceTimer.Stop();
            Logger.Debug("Refresh cargo list from search box!");
            // Now actually apply filter & sort
            ApplySorting();
            RefreshActiveView();
        }

        private void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Notify summary properties
            switch (e.PropertyName)
            {
                // Each selection list raises only its own label's notification, then falls through
                // to the immediate sort and refresh below.
                case nameof(CargoFilter.SelectedPols):
                    OnPropertyChanged(nameof(PolFilterLabel));
                    break;
                case nameof(CargoFilter.SelectedPods):
                    OnPropertyChanged(nameof(PodFilterLabel));
                    break;
                case nameof(CargoFilter.SelectedPortRef):
                    OnPropertyChanged(nameof(RefFilterLabel));
                    break;
                case nameof(CargoFilter.SelectedStackable):
                    OnPropertyChanged(nameof(StackableLabel));
                    break;
                case nameof(CargoFilter.SelectedDeckOption):
                    OnPropertyChanged(nameof(DeckOptionLabel));
                    break;
                // Each keystroke restarts the 300 ms interval. Typing "abc" quickly therefore
                // gives a single refresh 300 ms after the "c".
                case nameof(CargoFilter.SearchText):
                    // Debounce search typing
                    _searchDebounceTimer.Stop();
                    _searchDebounceTimer.Start();
                    return; // dont refresh immediately
                // Properties not listed here, such as those raised by Reset, still get the
                // immediate refresh below.
                default:
                    // Other property changes may require immediate filter refresh (e.g. clear filter)
                    break;
            }

            // For non-text-search changes (e.g. clear filter button), refresh immediately
            Logger.Debug("Refresh cargo list from property: " + e.PropertyName);
            // Sorting is reapplied before refreshing. Leaving DeferRefresh inside ApplySorting and
            // the explicit Refresh both re-run the filter on the active view.
            ApplySorting();
            RefreshActiveView();
        }

        /// <summary>
        /// Clicking the sorted column flips its direction, and any other column starts ascending.
        /// Example: a click on Name gives Name ascending, a second click gives Name descending,
        /// then a click on Weight gives Weight ascending. Blank property names are ignored.
        /// </summary>
        public void ToggleSort(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                return;

            if (CurrentSort != null && CurrentSort.PropertyName == propertyName)
            {
                // Toggle direction when same column
                CurrentSort.Direction =
                    CurrentSort.Direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }
            else
            {
                // New sort column - determine a sensible default
                CurrentSort = new SortState
                {
                    PropertyName = propertyName,
                    Direction = ListSortDirection.Ascending
                };
            }

            ApplySorting();
        }

        /// <summary>
        /// Only the active view is sorted. The inactive view keeps its old sort descriptions until
        /// the mode switches and this runs again.
        /// </summary>
        private void ApplySorting()
        {
            var activeView = IsGroupView ? CargoGroupsView : CargosView;

            if (activeView == null)
                return;

            // Batch updates to avoid repeated ui refreshes
            using (activeView.DeferRefresh())
            {
                // Clear existing sorts
                activeView.SortDescriptions.Clear();

                // With no CurrentSort, the view is left without sort descriptions and shows the
                // source collection order.
                if (CurrentSort != null)
                {
                    var primary = new SortDescription(CurrentSort.PropertyName, CurrentSort.Direction);
                    activeView.SortDescriptions.Add(primary);
                }
            }
            // Leaving the using block triggers a refresh once
        }

        /// <summary>
        /// Null or empty input gives "None", and any "All" entry gives "All". A single entry is
        /// shown as it is. Several entries show the alphabetically lowest one plus a count, so
        /// ["Bravo","Alpha","Charlie"] gives "Alpha +2".
        /// </summary>
        private static string FormatLabel(List<string> selected, bool isRefLabel = false)
        {
            string Normalize(string labelText)
            {
                if (!isRefLabel || string.IsNullOrWhiteSpace(labelText))
                {
                    return labelText;
                }

                // Reference labels keep at most five characters of each dash-separated, trimmed
                // part and drop empty parts. For example, "ABCDEFG - XY" becomes "ABCDE-XY".
                var firstParts = labelText
                    .Split('-')
                    .Select(p => p.Trim())
                    .Where(p => p.Length > 0)
                    .Select(label => label.Length <= 5 ? label : label.Substring(0, 5));

                return string.Join("-", firstParts);
            }

            if (selected == null || selected.Count == 0)
                return "None";

            if (selected.Contains("All"))
                return "All";

            // Count should fix the option "None" which can only be selected alone
            if (selected.Count == 1)
                return Normalize(selected[0]);

            var lowestName = selected.OrderBy(name => name).First();
            return $"{Normalize(lowestName)} +{selected.Count - 1}";
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Removes the subscriptions this instance made. The handler field is set to null so a
        /// second Dispose skips that unsubscribe.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Unsubscribe to do not get the memory leak!
            if (FilterSearchNameChangedHandler != null)
            {
                CargoFilter.PropertyChanged -= FilterSearchNameChangedHandler;
                FilterSearchNameChangedHandler = null;
            }

            // Dispose debounce timer
            if (_searchDebounceTimer != null)
            {
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Tick -= OnSearchDebounceTick;
            }

            _rhinoAppService.Idle -= LoadCargoOnFirstIdle;
        }

        /// <summary>
        /// This method and DeselectOnDocument forward a list selection change to the document
        /// selection by cargo Id, ignoring null.
        /// </summary>
        public void SelectOnDocument(SpecialCargo cargo)
        {
            if (cargo == null)
            {
                return;
            }

            _cargoService.SelectCargo(_documentContext.Doc, cargo.Id);
        }

        public void DeselectOnDocument(SpecialCargo cargo)
        {
            if (cargo == null)
            {
                return;
            }

            _cargoService.DeselectCargo(_documentContext.Doc, cargo.Id);
        }

        /// <summary>
        /// Set to 1 while a redraw is queued on the UI thread and 0 otherwise.
        /// </summary>
        private int _redrawPending;

        public void RequestRedraw()
        {
            // Interlocked.Exchange sets the flag and returns its old value. Of several calls made
            // before the queued redraw runs, only the first schedules one.
            if (Interlocked.Exchange(ref _redrawPending, 1) == 1)
                return;

            _rhinoAppService.InvokeOnUiThread(() =>
            {
                _documentService.Redraw(_documentContext.Doc);
                // Cleared only after Redraw returns. Requests that arrive before this line are
                // dropped, and later ones queue a new redraw.
                _redrawPending = 0;
            });
        }

        /// <summary>
        /// Refresh re-runs the filter and sort over the active view only. The inactive view is left
        /// as it was.
        /// </summary>
        private void RefreshActiveView()
        {
            if (IsGroupView)
            {
                CargoGroupsView?.Refresh();
            }
            else
            {
                CargosView?.Refresh();
            }
        }

        /// <summary>
        /// Errors are logged, not thrown, so a failed layout sync leaves the freshly loaded list in
        /// place.
        /// </summary>
        private void ApplyDocumentLayoutFromCurrentListState()
        {
            try
            {
                // The visible order comes from the filtered, sorted active view. The full provider
                // list is passed as well, including cargos the filter hides.
                var visibleCargos = BuildVisibleCargoSequenceFromActiveView();
                var dataProviderCargos = Cargos.ToList();
                _cargoSortService.ApplyLayout(
                    _documentContext.Doc,
                    visibleCargos,
                    dataProviderCargos,
                    true);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to sync cargo geometry from current list state.", ex, true);
            }
        }

        /// <summary>
        /// Flattens the active view in display order: each group's members in turn in group view,
        /// otherwise the cargos themselves. A cargo that appears in two groups is added once, at
        /// its first position.
        /// </summary>
        private List<SpecialCargo> BuildVisibleCargoSequenceFromActiveView()
        {
            var orderedCargos = new List<SpecialCargo>();
            var seenCargoIds = new HashSet<Guid>();

            if (IsGroupView)
            {
                if (CargoGroupsView == null)
                    return orderedCargos;

                // Enumerating a collection view yields items after filter and sort. OfType skips
                // anything that is not a group.
                var sourceGroups = CargoGroupsView.Cast<object>().OfType<SpecialCargoGroup>();
                foreach (var group in sourceGroups)
                {
                    foreach (var cargo in group.Cargos)
                    {
                        TryAppendUniqueCargo(cargo, seenCargoIds, orderedCargos);
                    }
                }

                return orderedCargos;
            }

            if (CargosView == null)
                return orderedCargos;

            var cargos = CargosView.Cast<object>().OfType<SpecialCargo>();
            foreach (var cargo in cargos)
            {
                TryAppendUniqueCargo(cargo, seenCargoIds, orderedCargos);
            }

            return orderedCargos;
        }

        private static void TryAppendUniqueCargo(
            SpecialCargo cargo,
            ISet<Guid> seenCargoIds,
            ICollection<SpecialCargo> output)
        {
            // Skips null cargos and cargos whose Id is Guid.Empty. HashSet.Add returns false for
            // an Id already seen, which drops duplicates.
            if (cargo == null || cargo.Id == Guid.Empty || !seenCargoIds.Add(cargo.Id))
                return;

            output.Add(cargo);
        }
        #endregion
    }
}
