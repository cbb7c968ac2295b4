/*
 * Rhino command br_MakeLayout that hands the document to the layout service. The service comes
 * from the service locator on first run, not when Rhino constructs the command.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands.Layout
{
    public class MakeLayout : Command
    {
        private readonly Lazy<IDocLayoutService> _docLayoutService;

        public MakeLayout()
        {
            _docLayoutService = ServiceLocator.LazyGet<IDocLayoutService>();
        }

        public override string EnglishName => "br_MakeLayout";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The service already returns a Rhino Result, so its outcome passes through unchanged.
            return _docLayoutService.Value.MakeLayout(doc);
        }
    }
}
