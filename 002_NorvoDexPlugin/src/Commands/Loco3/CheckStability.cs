/*
 * Rhino command br_CheckStability that sends a stability check request for the document through
 * the client service. It maps the boolean answer to Success or Failure.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands.Loco3
{
    public class CheckStability : Command
    {
        private readonly Lazy<IClientService> _stabilityService;

        public static CheckStability Instance { get; private set; }

        public CheckStability()
        {
            _stabilityService = ServiceLocator.LazyGet<IClientService>();
            // Each construction overwrites the static Instance, so it refers to the most recently
            // created command object.
            Instance = this;
        }

        public override string EnglishName => "br_CheckStability";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return _stabilityService.Value.CheckStabilityRequest(doc) ? Result.Success : Result.Failure;
        }
    }
}
