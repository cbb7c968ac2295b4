using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Models;
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using Eto.Forms;

namespace NorvoDex.Plugin.UI.ViewModels
{
    /// <summary>
    /// The crane operation page: the rigging panel of the document, and the viewport crane mode
    /// (drag to swing/luff), which moves the rig with the rigging panel's move angle and height
    /// choice.
    /// </summary>
    public sealed class CraneModuleViewModel : ModelBase, IDisposable
    {
        private readonly DocumentContext _documentContext;
        private readonly ICraneViewportInteractionService _craneViewportInteractionService;
        private bool _isCraneModeEnabled;
        private string _statusText = string.Empty;

        public CraneModuleViewModel(
            DocumentContext documentContext,
            CraneRiggingViewModel craneRigging,
            ICraneViewportInteractionService craneViewportInteractionService)
        {
            _documentContext = documentContext ?? throw new ArgumentNullException(nameof(documentContext));
            CraneRigging = craneRigging ?? throw new ArgumentNullException(nameof(craneRigging));
            _craneViewportInteractionService = craneViewportInteractionService ?? throw new ArgumentNullException(nameof(craneViewportInteractionService));
            _isCraneModeEnabled = _craneViewportInteractionService.IsEnabled();
            ToggleCraneModeCommand = new RelayCommand(ToggleCraneMode);
            CraneRigging.PropertyChanged += OnCraneRiggingPropertyChanged;
            _craneViewportInteractionService.StateChanged += OnCraneViewportStateChanged;
        }

        public CraneRiggingViewModel CraneRigging { get; }

        public ICommand ToggleCraneModeCommand { get; }

        public bool IsCraneModeEnabled
        {
            get => _isCraneModeEnabled;
            private set => SetProperty(ref _isCraneModeEnabled, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value ?? string.Empty);
        }

        /// <summary>
        /// The crane mode starts on the first crane of the selected crane option, with the move
        /// angle and height choice of the rigging panel.
        /// </summary>
        private void ToggleCraneMode()
        {
            var result = _craneViewportInteractionService.Toggle(
                _documentContext.Doc,
                CraneRigging.SelectedCraneSelection?.CraneIds.FirstOrDefault() ?? 0,
                CraneRigging.SelectedRiggingMoveAngle,
                CraneRigging.KeepRigAtCurrentHeight);
            IsCraneModeEnabled = _craneViewportInteractionService.IsEnabled();
            StatusText = result.Message;
        }

        private void OnCraneRiggingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CraneRiggingViewModel.SelectedRiggingMoveAngle))
            {
                _craneViewportInteractionService.SetMoveAngle(CraneRigging.SelectedRiggingMoveAngle);
            }
            else if (e.PropertyName == nameof(CraneRiggingViewModel.KeepRigAtCurrentHeight))
            {
                _craneViewportInteractionService.SetKeepRigAtCurrentHeight(CraneRigging.KeepRigAtCurrentHeight);
            }
        }

        private void OnCraneViewportStateChanged(object sender, CraneViewportStateChangedEventArgs e)
        {
            IsCraneModeEnabled = e.IsEnabled;
            // A load-chart overload of the previewed or made move is shown before the message.
            StatusText = (e.ActiveCraneOverload ?? e.PartnerOverload)?.Describe() ?? e.Message;
        }

        public void Dispose()
        {
            CraneRigging.PropertyChanged -= OnCraneRiggingPropertyChanged;
            _craneViewportInteractionService.StateChanged -= OnCraneViewportStateChanged;
        }
    }
}
