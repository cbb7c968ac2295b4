/*
 * Rhino command br_ToggleGravity that flips the per-document auto gravity flag held by the gravity
 * service and logs the new state.
 */
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Commands;
using System;

namespace NorvoDex.Plugin.Commands
{
    public class ToggleAutoGravity : Command
    {
        private readonly Lazy<IAutoGravityService> _autoGravityService = ServiceLocator.LazyGet<IAutoGravityService>();

        public override string EnglishName => "br_ToggleGravity";

        public static ToggleAutoGravity Instance { get; private set; }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var autoGravityService = _autoGravityService.Value;
            // The new state is the negation of the flag stored for this document. A document with
            // gravity on switches off, and one with it off switches on.
            bool isEnabled = !autoGravityService.IsEnabled(doc);
            autoGravityService.SetEnabled(doc, isEnabled);

            string state = isEnabled ? "On" : "Off";
            Logger.Info($"AutoGravity for document {doc.Name}: {state}!", true);
            return Result.Success;
        }
    }
}
