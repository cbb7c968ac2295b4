/*
 * Lets the user pick how cargo is coloured, shows the ports that mode refers to with their stored
 * colours, recolours a port through a colour dialog and applies the chosen mode to the data
 * provider's cargos. Changing SelectedColorBy rebuilds Ports from the project settings for the new
 * mode and re-queries whether Apply may run. The constructor seeds the mode from the document's
 * active layer through the same setter. A colour edit is written to the settings service first and
 * copied onto the displayed Port only when that call reports success.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Models;
using NorvoDex.Core.Models.Journey;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Input;
using Eto.Forms;

namespace NorvoDex.Plugin.UI.ViewModels;

public sealed class CargoConfigurationViewModel : ModelBase
{
    private readonly DocumentContext _documentContext;
    private readonly IDataProvider _dataProvider;
    private readonly IProjectSettingService _projectSettingService;
    private readonly ICargoService _cargoService;
    /// <summary>
    /// Backing field; changes should go through SelectedColorBy so the port table and the Apply
    /// command state stay in step with it.
    /// </summary>
    private ColorBy _selectedColorBy;

    public ColorBy SelectedColorBy
    {
        get => _selectedColorBy;
        set
        {
            // SetProperty returns false when the value is unchanged, so reselecting the same mode
            // neither rebuilds the table nor re-queries the command.
            if (!SetProperty(ref _selectedColorBy, value))
                return;

            // Apply's CanExecute reads SelectedColorBy, so it is re-evaluated after the table
            // rebuild; the cast yields null, and nothing is notified, if the command is not a
            // RelayCommand.
            RefreshPortTable();
            (ApplyColorByCommand as RelayCommand)?.UpdateCanExecute();
        }
    }

    public ObservableCollection<Port> Ports { get; } = new();
    /// <summary>
    /// Built once from every ColorBy member, Undefined included.
    /// </summary>
    public IReadOnlyList<ColorBy> ColorByOptions { get; } = Enum.GetValues(typeof(ColorBy))
        .Cast<ColorBy>()
        .ToList();

    public ICommand ApplyColorByCommand { get; }
    public ICommand PickColorCommand { get; }

    public CargoConfigurationViewModel(
        DocumentContext documentContext,
        IDataProvider dataProvider,
        IProjectSettingService projectSettingService,
        ICargoService cargoService)
    {
        _documentContext = documentContext ?? throw new ArgumentNullException(nameof(documentContext));
        _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
        _projectSettingService = projectSettingService ?? throw new ArgumentNullException(nameof(projectSettingService));
        _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));

        // Applying is disabled for Undefined because that mode has no port list to colour by.
        ApplyColorByCommand = new RelayCommand(
            ApplyColorByExecute,
            () => SelectedColorBy != ColorBy.Undefined);
        PickColorCommand = new RelayCommand<Port>(PickColorExecute);

        // Assigning through the property rather than the field runs the setter's table refresh
        // whenever the active layer differs from the current value.
        SelectedColorBy = _cargoService.GetActiveLayer(_documentContext.Doc);
    }

    /// <summary>
    /// Empties and refills the existing collection, because Ports is get-only and bound views keep
    /// this same instance.
    /// </summary>
    private void RefreshPortTable()
    {
        Ports.Clear();

        var portColors = _projectSettingService.GetListPortsColor(
            _documentContext.Doc,
            SelectedColorBy,
            GetPortNames(SelectedColorBy));

        foreach (var portColor in portColors)
        {
            Ports.Add(MapPort(portColor));
        }
    }

    private void PickColorExecute(Port? port)
    {
        // The command parameter can be null when no row is bound; nothing is opened then.
        if (port is null)
            return;

        using var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true
        };

        // The dialog starts at the port's current colour only when it has one held in a
        // SolidColorBrush; the brush's alpha is not carried over.
        if (port.HasColor)
        {
            if (port.Color is System.Windows.Media.SolidColorBrush brush)
            {
                var c = brush.Color;
                dialog.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
            }
        }

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        // Persisting comes first; on a reported failure the displayed colour is left as it was, so
        // the table never shows a colour that was not stored.
        if (!_projectSettingService.UpdatePortColor(
            _documentContext.Doc,
            SelectedColorBy,
            port.Name,
            dialog.Color.R,
            dialog.Color.G,
            dialog.Color.B))
            return;

        // Rebuilds the WPF colour from the dialog's RGB components, so the port's colour is
        // opaque.
        port.SetColor(System.Windows.Media.Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
    }

    private void ApplyColorByExecute()
    {
        // ToList passes a snapshot of the provider's cargos at the moment Apply runs.
        _projectSettingService.ApplyCargoColorBy(
            _documentContext.Doc, 
            _dataProvider.Cargos.ToList(), 
            SelectedColorBy);
    }

    private IEnumerable<string> GetPortNames(ColorBy colorBy)
    {
        // Each mode reads its own port-name list from the provider; Undefined or any other mode
        // gets an empty sequence.
        return colorBy switch
        {
            ColorBy.Pol => _dataProvider.PortOfLoading,
            ColorBy.Pod => _dataProvider.PortOfDes,
            ColorBy.Reference => _dataProvider.PortRef,
            _ => Array.Empty<string>()
        };
    }

    private static Port MapPort(NorvoDex.Core.Dto.ProjectSettingDto.PortColorInfo portColor)
    {
        var port = new Port(portColor.Name);

        // A colour is set only when all three components are present; for example Red=255,
        // Green=0, Blue=null leaves the port with no colour.
        if (portColor.Red.HasValue
            && portColor.Green.HasValue
            && portColor.Blue.HasValue)
        {
            port.SetColor(Color.FromRgb(
                portColor.Red.Value,
                portColor.Green.Value,
                portColor.Blue.Value));
        }
        else
        {
            port.SetNoColor();
        }

        return port;
    }
}
