using System;
using NorvoDex.Plugin;
using Microsoft.Extensions.DependencyInjection;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Small compatibility wrapper around the root-owned IServiceProvider.
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// Resolves from the plugin's provider and throws when the type is not registered. The
        /// plugin instance must be loaded first.
        /// </summary>
        public static T Get<T>() where T : notnull => NorvoDexPlugin.Instance.Services.GetRequiredService<T>();

        /// <summary>
        /// Resolution is deferred to the first Value access, so commands can be built before the
        /// provider is ready.
        /// </summary>
        public static Lazy<T> LazyGet<T>() where T : notnull => new Lazy<T>(() => Get<T>());
    }
}
