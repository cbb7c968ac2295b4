/*
 * Rhino command br_PrintLayouts that delegates to the layout print workflow and turns any
 * exception into a failed command result.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands.Layout
{
    public sealed class PrintLayouts : Command
    {
        private readonly Lazy<ILayoutPrintWorkflowService> _printWorkflow =
            ServiceLocator.LazyGet<ILayoutPrintWorkflowService>();

        public override string EnglishName => "br_PrintLayouts";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Any exception becomes Result.Failure and is discarded without further handling, so
            // Rhino's command loop never receives it. This includes one thrown while the lazy
            // service is first resolved.
            try
            {
                return _printWorkflow.Value.PrintLayouts(doc);
            }
            catch (Exception)
            {
                return Result.Failure;
            }
        }
    }
}
