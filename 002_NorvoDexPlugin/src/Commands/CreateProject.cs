/*
 * Rhino command br_CreateProject that resolves the project creation service on first run and turns
 * its tuple result into a command result.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.Services.Abstraction;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands
{
    public sealed class CreateProject : Command
    {
        private readonly Lazy<IProjectCreationService> _creationService;

        public CreateProject()
        {
            _creationService = ServiceLocator.LazyGet<IProjectCreationService>();
        }

        public override string EnglishName => "br_CreateProject";
        
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only the Success flag is read. The saved path and error text returned by Create are
            // not used here.
            return _creationService.Value.Create(doc).Success ? Result.Success : Result.Failure;
        }
    }
}
