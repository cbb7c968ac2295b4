/*
 * Hosts the plugin's WPF main view in a Rhino dockable panel. Once, on the first idle, it binds
 * the view to a view model from a new dependency-injection scope and registers that scope for the
 * document.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Plugin.UI.Views;
using NorvoDex.Rhino.Utils;
using Microsoft.Extensions.DependencyInjection;
using Rhino;
using RhinoWindows.Controls;

namespace NorvoDex.Plugin.UI.Pannels
{
    [Guid("B0F0E4B9-8C9A-4D1B-B7B0-6B6B1E9C2E3F")]
    public class DockPanelHost : WpfElementHost
    {
        private MainView _view;

        /// <summary>
        /// Rhino creates the host when the panel is shown; the view's DataContext is set on the
        /// first idle after that, when the active document is known.
        /// </summary>
        public DockPanelHost() : base(CreateView(out var view))
        {
            _view = view;
            RhinoApp.Idle += OnFirstIdle;
        }

        /// <summary>
        /// Base constructor arguments are evaluated before the body runs, so the view is created
        /// here and passed out to be stored in _view.
        /// </summary>
        private static FrameworkElement CreateView(out MainView view)
        {
            view = new MainView();
            return view;
        }

        private void OnFirstIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes this run once. If there is no active document, the view is
            // left without a DataContext and is not retried.
            RhinoApp.Idle -= OnFirstIdle;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var scope = NorvoDexPlugin.Instance.Services.CreateScope();
            // The document is set on the scoped context before the view model is resolved, so
            // services built in this scope see it.
            scope.ServiceProvider.GetRequiredService<DocumentContext>().Doc = doc;
            _view.DataContext = scope.ServiceProvider.GetRequiredService<MainViewModel>();
            DocumentViewModelStore.Register(doc, scope);

            Logger.Debug(
                $"OnFirstIdle — instance #{GetHashCode()}, " +
                $"CREATED scope for doc serial={doc.RuntimeSerialNumber} (\"{doc.Name}\")");
        }
    }
}
