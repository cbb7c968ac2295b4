/*
 * Adapter that forwards Idle subscriptions straight to RhinoApp.Idle and passes actions to Rhino's
 * UI-thread invoker.
 */
using NorvoDex.Plugin.Services.Abstraction;
using Rhino;
using System;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Rhino application adapter.
    /// </summary>
    public sealed class RhinoAppService : IRhinoAppService
    {
        public event EventHandler Idle
        {
            add => RhinoApp.Idle += value;
            remove => RhinoApp.Idle -= value;
        }

        public void InvokeOnUiThread(Action action)
        {
            // The cast selects the Delegate overload of InvokeOnUiThread.
            RhinoApp.InvokeOnUiThread((Delegate)action);
        }
    }
}
