/*
 * Rhino command br_VisibilityLine that runs the visibility line service on the document and
 * returns its Rhino Result unchanged. The service is looked up on first run.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands.VisibilityLine
{
    public sealed class VisibilityLine : Command
    {
        private readonly Lazy<IVisibilityLineService> _visibilityLineService;

        public VisibilityLine()
        {
            _visibilityLineService = ServiceLocator.LazyGet<IVisibilityLineService>();
        }

        public override string EnglishName => "br_VisibilityLine";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return _visibilityLineService.Value.Execute(doc);
        }
    }
}
