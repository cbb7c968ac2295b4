using System.Reflection;
using NorvoDex.Plugin;
using Rhino;
using Rhino.PlugIns;
using Xunit;

namespace NorvoDex.Tests;

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}

/// <summary>
/// Loads the plug-in once, as Rhino does: creates NorvoDexPlugin and calls its OnLoad. Test classes
/// marked [Collection("Plugin")] take this in their constructor.
/// </summary>
public sealed class PluginFixture : IDisposable
{
    public PluginFixture()
    {
        Plugin = new NorvoDexPlugin();
        var args = new object?[] { string.Empty };
        var loaded = (LoadReturnCode)Invoke("OnLoad", args)!;
        if (loaded != LoadReturnCode.Success || Plugin.Services == null)
            throw new InvalidOperationException($"NorvoDexPlugin did not load ({loaded}): {args[0]}");
    }

    public NorvoDexPlugin Plugin { get; }

    /// <summary>The plug-in's container (the one ServiceLocator reads).</summary>
    public IServiceProvider Services => Plugin.Services!;

    /// <summary>A fresh stand-in document; it becomes RhinoDoc.ActiveDoc.</summary>
    public RhinoDoc NewDocument() => RhinoDoc.Create(null);

    public void Dispose() => Invoke("OnShutdown", Array.Empty<object?>());

    private object? Invoke(string name, object?[] args) =>
        typeof(PlugIn).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(Plugin, args);
}
