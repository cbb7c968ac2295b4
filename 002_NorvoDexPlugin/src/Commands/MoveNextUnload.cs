/*
 * Rhino command br_MoveNextUnload that asks the cargo loading service to load the next unload
 * cargo for the document. It returns the service's Result as is.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands
{
    public class MoveNextUnload : Command
    {
        private readonly Lazy<ILoadCargoService> _loadCargoService;

        public MoveNextUnload()
        {
            // This builds the same deferred lookup that ServiceLocator.LazyGet builds, so the
            // plugin's service provider is only queried on the first run.
            _loadCargoService = new Lazy<ILoadCargoService>(() => ServiceLocator.Get<ILoadCargoService>());
            Instance = this;
        }

        public override string EnglishName => "br_MoveNextUnload";
        public static MoveNextUnload Instance { get; private set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return _loadCargoService.Value.LoadNextUnloadCargo(doc);
        }
    }
}
