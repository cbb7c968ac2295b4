/*
 * Rhino command br_ScaleLayout that passes the document to the layout service and returns that
 * service's Rhino Result unchanged.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands.Layout
{
    public class ScaleLayout : Command
    {
        private readonly Lazy<IDocLayoutService> _docLayoutService;

        public ScaleLayout()
        {
            // The lookup runs on the first read of Value, so constructing the command never
            // touches the plugin's service provider.
            _docLayoutService = ServiceLocator.LazyGet<IDocLayoutService>();
        }

        public override string EnglishName => "br_ScaleLayout";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return _docLayoutService.Value.ScaleLayout(doc);
        }
    }
}
