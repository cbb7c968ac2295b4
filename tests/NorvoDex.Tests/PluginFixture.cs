using System.Reflection;
using NorvoDex.Plugin;
using Rhino;
using Rhino.FileIO;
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
    /// <summary>Where SaveAndOpen writes its files; removed when the tests end.</summary>
    private readonly string _files = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norvodex-tests-" + Guid.NewGuid().ToString("N"))).FullName;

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

    /// <summary>As a user does: saves the document as a new .3dm, closes it and opens the file again.</summary>
    public RhinoDoc SaveAndOpen(RhinoDoc doc)
    {
        var path = Path.Combine(_files, Guid.NewGuid().ToString("N") + ".3dm");
        Assert.True(doc.WriteFile(path, new FileWriteOptions()));
        doc.Dispose();
        return RhinoDoc.Open(path, out _)!;
    }

    public void Dispose()
    {
        Invoke("OnShutdown", Array.Empty<object?>());
        Directory.Delete(_files, true);
    }

    private object? Invoke(string name, object?[] args) =>
        typeof(PlugIn).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(Plugin, args);
}
