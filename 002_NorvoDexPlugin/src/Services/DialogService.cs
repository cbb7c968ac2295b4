/*
 * Builds and shows the plugin's modal WPF windows: layout PDF export settings, packing-list
 * import, and the cargo and spreader lifting-point editors. Each method creates a view model and a
 * window and subscribes to the view model's RequestClose event to decide how the window closes. It
 * unhooks that handler when the window closes, positions the window through
 * DialogPositionService.Prepare, and then blocks in ShowDialog. The injected services are not used
 * here directly; they are passed on to the view models that the dialogs host.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.LayoutPrintDto;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Plugin.UI.Views;
using NorvoDex.Rhino.Service.Abstraction;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace NorvoDex.Plugin.Services;

/// <summary>
/// Service for creating and displaying user interface dialogs.
/// </summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// These services are handed to the dialog view models, so callers of the dialog methods do not
    /// have to supply them.
    /// </summary>
    private readonly ICargoLiftingPointService _cargoLiftingPointService;
    private readonly ISpreaderLiftingPointService _spreaderLiftingPointService;
    private readonly IUserNotificationService _notificationService;
    private readonly ICargoImportService _cargoImportService;

    public DialogService(
        ICargoLiftingPointService cargoLiftingPointService,
        ISpreaderLiftingPointService spreaderLiftingPointService,
        IUserNotificationService notificationService,
        ICargoImportService cargoImportService)
    {
        // Every dependency is required, so a null argument fails at construction rather than at a
        // later dialog call.
        _cargoLiftingPointService = cargoLiftingPointService ?? throw new ArgumentNullException(nameof(cargoLiftingPointService));
        _spreaderLiftingPointService = spreaderLiftingPointService ?? throw new ArgumentNullException(nameof(spreaderLiftingPointService));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _cargoImportService = cargoImportService ?? throw new ArgumentNullException(nameof(cargoImportService));
    }

    /// <summary>
    /// Shows the layout print configuration UI and returns the selected export
    /// settings. A null result means the dialog was cancelled.
    /// </summary>
    public LayoutPrintJob ShowPrintLayoutsDialog(
        IReadOnlyList<LayoutPrintInfo> layouts,
        string documentPath)
    {
        PrintLayoutsViewModel viewModel = new(layouts);
        PrintLayoutsView window = new(viewModel);
        // This stays null unless the user confirms both the settings window and the save-file
        // prompt, and the final return relies on that.
        LayoutPrintJob result = null;
        Action<bool> requestClose = exportRequested =>
        {
            // A false flag from the view model means cancel: setting DialogResult closes the modal
            // window and makes ShowDialog return false.
            if (!exportRequested)
            {
                window.DialogResult = false;
                return;
            }

            // The suggested name follows the document: a document path ending in Deck.3dm gives
            // Deck.pdf, and a document with no saved path gives Layouts.pdf.
            SaveFileDialog saveDialog = new()
            {
                Title = "Save layouts as one PDF",
                Filter = "PDF files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = string.IsNullOrWhiteSpace(documentPath)
                    ? "Layouts.pdf"
                    : Path.GetFileNameWithoutExtension(documentPath) + ".pdf"
            };

            string directory = string.IsNullOrWhiteSpace(documentPath)
                ? null
                : Path.GetDirectoryName(documentPath);

            // The start folder is set only when the document's folder still exists; otherwise the
            // save dialog chooses its own folder.
            if (!string.IsNullOrWhiteSpace(directory) &&
                Directory.Exists(directory))
            {
                saveDialog.InitialDirectory = directory;
            }

            // Cancelling the save prompt returns without setting DialogResult, so the settings
            // window stays open and the user can change settings or export again.
            if (saveDialog.ShowDialog(window) != true)
            {
                return;
            }

            // The job is built from the view model's current selection and the chosen path before
            // DialogResult closes the window.
            result = viewModel.CreateJob(saveDialog.FileName);
            window.DialogResult = true;
        };

        viewModel.RequestClose += requestClose;
        // Unsubscribing on Closed removes the handler whichever way the window was closed.
        window.Closed += delegate
        {
            viewModel.RequestClose -= requestClose;
        };

        DialogPositionService.Prepare(window);

        // Closing from the title bar makes ShowDialog return something other than true, so only
        // the export path yields a job and every other outcome returns null.
        return window.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Shows the import packing list dialog.
    /// </summary>
    public bool ShowImportPackingListDialog(DocumentContext documentContext)
    {
        var viewModel = new ImportCargoViewModel(documentContext, _cargoImportService);
        var dialog = new ImportCargoView(viewModel);

        var completed = false;
        // The variable is declared first and assigned afterwards so that the lambda can remove
        // itself from RequestClose.
        Action<bool>? onRequestClose = null;
        onRequestClose = imported =>
        {
            completed = imported;
            viewModel.RequestClose -= onRequestClose!;
            dialog.DialogResult = imported;
            dialog.Close();
        };
        viewModel.RequestClose += onRequestClose;
        dialog.Closed += (_, _) => viewModel.RequestClose -= onRequestClose;

        DialogPositionService.Prepare(dialog);

        // This is true only when the window closed through a successful import; closing from the
        // title bar makes ShowDialog return false.
        return dialog.ShowDialog() == true && completed;
    }

    /// <summary>
    /// Shows the cargo lifting point editor dialog.
    /// </summary>
    public bool ShowLiftingPointEditor(RhinoDoc doc, NorvoDex.Core.Models.Cargo.SpecialCargo cargo)
    {
        // With no document or no cargo, no window is shown and the call reports that nothing was
        // saved.
        if (doc is null || cargo is null)
            return false;

        var viewModel = new CargoLiftingPointViewModel(_cargoLiftingPointService, _notificationService, doc, cargo);
        var window = new Window
        {
            Title = viewModel.Title,
            Content = new CargoLiftingPointView { DataContext = viewModel },
            Width = 1000,
            Height = 640,
            MinWidth = 760,
            MinHeight = 480,
            ShowInTaskbar = true
        };

        // The return value comes from this flag, which only RequestClose sets, not from
        // ShowDialog, so closing the window any other way leaves it false.
        var completed = false;
        Action<bool>? onRequestClose = null;
        onRequestClose = saved =>
        {
            completed = saved;
            viewModel.RequestClose -= onRequestClose!;
            window.DialogResult = saved;
            window.Close();
        };
        viewModel.RequestClose += onRequestClose;
        window.Closed += (_, _) => viewModel.RequestClose -= onRequestClose;

        DialogPositionService.Prepare(window);

        window.ShowDialog();
        return completed;
    }

    /// <summary>
    /// Shows the spreader lifting point selector dialog.
    /// </summary>
    public void ShowSpreaderLiftingPointSelector(
        RhinoDoc doc,
        NorvoDex.Core.Models.Cargo.SpecialCargo cargo,
        SpreaderOptionItem spreader,
        double topWireLengthMm)
    {
        // Only a missing document or spreader skips the window; cargo is passed on unchecked.
        if (doc is null || spreader is null)
            return;

        var viewModel = new SpreaderLiftingPointViewModel(
            _spreaderLiftingPointService,
            _notificationService,
            doc,
            cargo,
            spreader,
            topWireLengthMm);

        var window = new Window
        {
            Title = viewModel.Title,
            Content = new SpreaderLiftingPointView { DataContext = viewModel },
            Width = 1000,
            Height = 640,
            MinWidth = 760,
            MinHeight = 480,
            ShowInTaskbar = true,
        };

        Action<bool>? onRequestClose = null;
        // The flag from the view model is ignored, because the selector reports no outcome to its
        // caller.
        onRequestClose = _ =>
        {
            viewModel.RequestClose -= onRequestClose!;
            window.Close();
        };
        viewModel.RequestClose += onRequestClose;
        window.Closed += (_, _) => viewModel.RequestClose -= onRequestClose;

        DialogPositionService.Prepare(window);

        window.ShowDialog();
    }
}
