/*
 * Abstracts Rhino's idle event and running actions on the UI thread.
 */
using System;

namespace NorvoDex.Plugin.Services.Abstraction;

public interface IRhinoAppService
{
    event EventHandler Idle;
    void InvokeOnUiThread(Action action);
}
