/*
 * Rhino command br_SaveTankStates that asks the client service to save the document's tank states.
 * It maps the boolean answer to a command result.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands.Loco3
{
    public class SaveTanksState : Command
    {
        private readonly Lazy<IClientService> _stabilityService;

        public SaveTanksState()
        {
            _stabilityService = ServiceLocator.LazyGet<IClientService>();
            // Instance points at the latest constructed object. The registered name
            // br_SaveTankStates differs from the class name, and scripts must use that name.
            Instance = this;
        }

        public static SaveTanksState Instance { get; private set; }

        public override string EnglishName => "br_SaveTankStates";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return _stabilityService.Value.SaveTankStates(doc) ? Result.Success : Result.Failure;
        }
    }
}
