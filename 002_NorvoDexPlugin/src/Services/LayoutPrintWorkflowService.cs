using NorvoDex.Core.Dto.LayoutPrintDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Commands;
using System.Runtime.ExceptionServices;

namespace NorvoDex.Plugin.Services;

/// <summary>
/// Coordinates UI interaction, document mutation, and PDF file output for the
/// layout-print feature while remaining independent of concrete WPF dialogs.
/// </summary>
public sealed class LayoutPrintWorkflowService : ILayoutPrintWorkflowService
{
    private readonly ILayerService _layerService;
    private readonly IHydrostaticRunnerService _hydrostaticRunnerService;
    private readonly IDocLayoutService _docLayoutService;
    private readonly ILayoutPrintService _layoutPrintService;
    private readonly ILayoutPrintJobValidator _layoutPrintJobValidator;
    private readonly IDocumentService _documentService;
    private readonly IDialogService _dialogService;
    private readonly IFileLauncher _fileLauncher;
    private readonly Action<string, Exception> _logError;

    /// <summary>
    /// Initialises the workflow with required services.
    /// </summary>
    /// <param name="layerService">Layer lock management service.</param>
    /// <param name="hydrostatics">GM recalculation service.</param>
    /// <param name="layouts">Rhino layout rendering service.</param>
    /// <param name="printer">Layout export service.</param>
    /// <param name="jobValidator">Validates export settings before execution.</param>
    /// <param name="documentService">Document state and mutation-control service.</param>
    /// <param name="dialogService">Dialog service used to collect user input.</param>
    /// <param name="logError">Optional error logger; defaults to Rhino Logger.</param>
    public LayoutPrintWorkflowService(
        ILayerService layerService,
        IHydrostaticRunnerService hydrostatics,
        IDocLayoutService layouts,
        ILayoutPrintService printer,
        ILayoutPrintJobValidator jobValidator,
        IDocumentService documentService,
        IDialogService dialogService,
        IFileLauncher fileLauncher,
        Action<string, Exception> logError = null)
    {
        _layerService = layerService ?? throw new ArgumentNullException(nameof(layerService));
        _hydrostaticRunnerService = hydrostatics ?? throw new ArgumentNullException(nameof(hydrostatics));
        _docLayoutService = layouts ?? throw new ArgumentNullException(nameof(layouts));
        _layoutPrintService = printer ?? throw new ArgumentNullException(nameof(printer));
        _layoutPrintJobValidator = jobValidator ?? throw new ArgumentNullException(nameof(jobValidator));
        _documentService = documentService ?? throw new ArgumentNullException(nameof(documentService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _fileLauncher = fileLauncher ?? throw new ArgumentNullException(nameof(fileLauncher));
        _logError = logError ?? ((message, exception) => Logger.Error(message, exception));
    }

    /// <summary>
    /// Shows the print configuration dialog and exports the selected range.
    /// </summary>
    /// <param name="doc">Rhino document containing the layouts.</param>
    /// <returns>Success, Cancel, or Nothing.</returns>
    public Result PrintLayouts(RhinoDoc doc)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));

        IReadOnlyList<LayoutPrintInfo> layouts = _layoutPrintService.GetLayouts(doc);

        // With no layouts the dialog is not shown at all.
        if (layouts.Count == 0)
            return Result.Nothing;

        LayoutPrintJob layoutPrintJob = _dialogService.ShowPrintLayoutsDialog(
            layouts,
            _documentService.GetDocumentPath(doc));

        if (layoutPrintJob is null)
            return Result.Cancel;

        ExportPdf(doc, layoutPrintJob);

        return Result.Success;
    }

    /// <summary>
    /// Executes the already validated print job.
    ///
    /// Layer locks are released only around Rhino's main-thread mutations and are
    /// restored in a finally block. Screen redraw is explicitly disabled during
    /// GM recalculation and layout generation, then restored immediately before
    /// the export visitor is invoked.
    /// </summary>
    public void ExportPdf(RhinoDoc doc, LayoutPrintJob layoutPrintJob)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));

        // Final validation boundary for jobs issued after the dialog result.
        _layoutPrintJobValidator.Validate(layoutPrintJob);

        // Preserve the original UI, then suppress viewport recomposition for the
        // duration of GM, layout, and metadata mutations.
        bool redrawWasEnabled = _documentService.IsRedrawEnabled(doc);
        // Tracks whether this method still owes a redraw restore; it is cleared as soon as redraw
        // is turned back on.
        bool redrawWasDisabled = false;
        IDisposable layerUnlockScope = null;
        // Kept so that restoration failures in finally can be combined with the original failure
        // instead of replacing it.
        Exception primaryException = null;

        try
        {
            if (redrawWasEnabled)
            {
                redrawWasDisabled = true;
                RunStep(
                    LayoutPrintStep.SuspendRedraw,
                    () => _documentService.EnableRedraw(
                        doc,
                        enable: false,
                        redrawDocument: false,
                        redrawLayers: false));
            }

            // A null scope is turned into an error so later steps never run on still-locked
            // layers.
            layerUnlockScope = RunStep(
                LayoutPrintStep.UnlockLayers,
                () => _layerService.TemporarilyUnlock(doc)
                    ?? throw new InvalidOperationException("The layer unlock scope was not created."));

            RunStep(
                LayoutPrintStep.GmCalculation,
                () => _hydrostaticRunnerService.RunGm(doc));

            RunStep(
                LayoutPrintStep.MakeLayout,
                () => UpdateLayouts(doc));

            // Redraw is restored before export so the export sees an up-to-date display; the
            // finally block then only restores if this did not happen.
            if (redrawWasDisabled)
            {
                RunStep(
                    LayoutPrintStep.RestoreRedraw,
                    () =>
                    {
                        _documentService.EnableRedraw(
                            doc,
                            enable: true,
                            redrawDocument: true,
                            redrawLayers: false);
                        redrawWasDisabled = false;
                    });
            }

            RunStep(
                LayoutPrintStep.ExportPdf,
                () => _layoutPrintService.ExportPdf(doc, layoutPrintJob));
        }
        catch (Exception exception)
        {
            primaryException = exception;
            throw;
        }
        finally
        {
            // Each restore runs in its own try so a failed layer restore does not skip the redraw
            // restore.
            List<Exception> restorationExceptions = [];

            try
            {
                if (layerUnlockScope is not null)
                    RunStep(LayoutPrintStep.RestoreLayers, layerUnlockScope.Dispose);
            }
            catch (Exception exception)
            {
                restorationExceptions.Add(exception);
            }

            try
            {
                if (redrawWasDisabled)
                {
                    RunStep(
                        LayoutPrintStep.RestoreRedraw,
                        () => _documentService.EnableRedraw(
                            doc,
                            enable: true,
                            redrawDocument: true,
                            redrawLayers: true));
                }
            }
            catch (Exception exception)
            {
                restorationExceptions.Add(exception);
            }

            if (restorationExceptions.Count > 0)
            {
                if (primaryException is not null)
                    restorationExceptions.Insert(0, primaryException);

                // A single exception is rethrown with its original stack trace; several are
                // wrapped together with the primary failure listed first.
                if (restorationExceptions.Count == 1)
                    ExceptionDispatchInfo.Capture(restorationExceptions[0]).Throw();

                throw new AggregateException(
                    "Print workflow or restoration of the document state failed.",
                    restorationExceptions);
            }
        }

        // Reached only when export and all restoration succeeded.
        if (layoutPrintJob.OpenPdfAfterSave)
        {
            try
            {
                _fileLauncher.Open(layoutPrintJob.FilePath);
            }
            catch (Exception exception)
            {
                // The PDF export has completed successfully. A failure to launch
                // the associated application must not be reported as a print failure.
                _logError(
                    $"PDF saved to '{layoutPrintJob.FilePath}', but could not be opened: {exception.Message}",
                    exception);
            }
        }
    }

    private void UpdateLayouts(RhinoDoc doc)
    {
        Result result = _docLayoutService.MakeLayout(doc);

        // Any non-success result, including Cancel or Nothing, aborts before export.
        if (result != Result.Success)
        {
            throw new InvalidOperationException(
                $"Make Layout did not finish successfully ({result}). The PDF was not exported.");
        }
    }

    private void RunStep(LayoutPrintStep step, Action action)
    {
        RunStep(step, () =>
        {
            action();
            return true;
        });
    }

    private T RunStep<T>(LayoutPrintStep step, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception exception)
        {
            // Every failure is logged here once and rethrown wrapped with its step.
            var stepException = new LayoutPrintStepException(step, exception);
            _logError(stepException.Message, stepException);
            throw stepException;
        }
    }
}
