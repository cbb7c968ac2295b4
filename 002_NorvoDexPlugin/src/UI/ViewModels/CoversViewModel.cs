/*
 * Lists the covers of one selected cover type for the current document. The first load waits for
 * Rhino's first idle event. After that, covers reload when SelectedCoverType changes to a
 * different value or ReloadCommand runs, and each load replaces Covers with the cover service's
 * result.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.Views;
using NorvoDex.Rhino.Service.Abstraction;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace NorvoDex.Plugin.UI.ViewModels
{
    public sealed class CoversViewModel : ModelBase, IDisposable
    {
        /// <summary>
        /// Every CoverType value, computed once and shared by all instances as the list of choices.
        /// </summary>
        private static readonly IReadOnlyList<CoverType> AvailableCoverTypes =
            Enum.GetValues(typeof(CoverType)).Cast<CoverType>().ToArray();

        private readonly DocumentContext _documentContext;
        private readonly ICoverService _coverService;
        private readonly IRhinoAppService _rhinoAppService;
        /// <summary>
        /// Starts as an empty array, so bindings see an empty list rather than null before the
        /// first load.
        /// </summary>
        private IReadOnlyList<Cover> _covers = Array.Empty<Cover>();
        /// <summary>
        /// Starts at the enum's default value, which is the type loaded on the first idle.
        /// </summary>
        private CoverType _selectedCoverType;

        public IReadOnlyList<Cover> Covers
        {
            get => _covers;
            private set => SetProperty(ref _covers, value);
        }

        public IReadOnlyList<CoverType> CoverTypes => AvailableCoverTypes;

        public CoverType SelectedCoverType
        {
            get => _selectedCoverType;
            set
            {
                if (!SetProperty(ref _selectedCoverType, value))
                {
                    return;
                }

                LoadCovers();
            }
        }

        public ICommand ReloadCommand { get; }

        public CoversViewModel(
            DocumentContext documentContext,
            ICoverService coverService,
            IRhinoAppService rhinoAppService)
        {
            _documentContext = documentContext;
            _coverService = coverService;
            _rhinoAppService = rhinoAppService;

            ReloadCommand = new RelayCommand(LoadCovers);

            _rhinoAppService.Idle += LoadCoversOnFirstIdle;
        }

        private void LoadCoversOnFirstIdle(object sender, EventArgs e)
        {
            // Detaches before loading, so only the first idle event triggers a load.
            _rhinoAppService.Idle -= LoadCoversOnFirstIdle;
            LoadCovers();
        }

        private void LoadCovers()
        {
            // Replaces the whole list with the service result, so the Covers change notification
            // fires for each load that returns a different instance.
            Covers = _coverService.LoadCovers(_documentContext.Doc, SelectedCoverType);
        }

        public void Dispose()
        {
            // Only has an effect when Dispose runs before the first idle. The reload command holds
            // no event subscription.
            _rhinoAppService.Idle -= LoadCoversOnFirstIdle;
        }
    }
}
