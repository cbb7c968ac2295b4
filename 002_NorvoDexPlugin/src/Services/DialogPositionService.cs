using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using NorvoDex.Core.Constants;
using Point = System.Drawing.Point;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Konfiguriert ein WPF-Dialogfenster (vor <see cref="Window.Show"/> / <see cref="Window.ShowDialog"/>),
    /// positioniert es aber erst <b>nach dem Layout-Durchlauf</b> in <see cref="FrameworkElement.Loaded"/>
    /// — sonst liefern <see cref="FrameworkElement.ActualWidth"/>/<see cref="FrameworkElement.Height"/>
    /// noch 0 und der WPF-Autosize greift die manuelle Pixel-Größe nicht korrekt auf.
    /// </summary>
    public static class DialogPositionService
    {
        /// <summary>
        /// Setzt den Startup-Modus auf <see cref="WindowStartupLocation.Manual"/> und platziert das
        /// Fenster (nach dem ersten Layout) im gewünschten Monitor. Bei <c>setRhinoOwner</c> wird Rhinos
        /// Hauptfenster als <c>Owner</c> gesetzt — so sortiert der WPF-Dialog in der Z-Reihenfolge
        /// <i>über</i> dem Rhino-Hauptfenster.
        /// </summary>
        public static void Prepare(
            Window dialog,
            DialogPlacement placement = DialogPlacement.CenterOnMouseScreen,
            Point? screenPoint = null,
            bool clampToWorkingArea = true,
            bool setRhinoOwner = true)
        {
            if (dialog == null) throw new ArgumentNullException(nameof(dialog));

            // The owner is set only when none is already set, so an owner chosen by the caller is
            // kept.
            if (setRhinoOwner)
            {
                var interopHelper = new WindowInteropHelper(dialog);
                if (interopHelper.Owner == IntPtr.Zero)
                    interopHelper.Owner = global::Rhino.RhinoApp.MainWindowHandle();
            }

            // Manual keeps WPF from applying its own placement, which would override the Left and
            // Top set later in Loaded.
            dialog.WindowStartupLocation = WindowStartupLocation.Manual;

            // Erstes Layout abwarten: ActualWidth/ActualHeight sind erst ab Loaded verlässlich.
            RoutedEventHandler loaded = null;
            loaded = (_, __) =>
            {
                // The handler removes itself, so reloading the window does not move it again.
                dialog.Loaded -= loaded;
                var work = GetWorkingArea(placement, screenPoint);
                CenterInWorkingArea(dialog, work, clampToWorkingArea);
            };
            dialog.Loaded += loaded;
        }

        private static Rectangle GetWorkingArea(
            DialogPlacement placement,
            Point? screenPoint)
        {
            Screen screen;
            switch (placement)
            {
                case DialogPlacement.CenterOnScreenOfPoint:
                    // CenterOnScreenOfPoint uses the given screen point when there is one and
                    // otherwise the cursor position. CenterOnMouseScreen always uses the cursor.
                    screen = Screen.FromPoint(screenPoint ?? Cursor.Position);
                    break;
                case DialogPlacement.CenterOnPrimaryScreen:
                    screen = Screen.PrimaryScreen;
                    break;
                case DialogPlacement.CenterOnMouseScreen:
                default:
                    screen = Screen.FromPoint(Cursor.Position);
                    break;
            }
            return screen.WorkingArea;
        }

        /// <summary>
        /// Rechnet den Arbeitsbereich (physischer Raum, Pixel) in WPF-DIPs um und zentriert den Dialog darin;
        /// bei <paramref name="clamp"/> wird der Dialog auf die Größe des Arbeitsbereichs gekürzt.
        /// </summary>
        private static void CenterInWorkingArea(
            Window dialog,
            Rectangle work,
            bool clamp)
        {
            // Forces a layout pass so the sizes read below reflect the current content.
            dialog.UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(dialog);
            // WorkingArea is in physical pixels, while Left, Top, Width and Height are in DIPs.
            // For example, a 3840 px wide area at DpiScaleX 1.5 becomes 2560 DIPs.
            var workDips = new Rect(
                work.Left / dpi.DpiScaleX,
                work.Top / dpi.DpiScaleY,
                work.Width / dpi.DpiScaleX,
                work.Height / dpi.DpiScaleY);

            double workWidthDip = workDips.Width;
            double workHeightDip = workDips.Height;

            double w = dialog.ActualWidth > 1 ? dialog.ActualWidth : dialog.Width;
            double h = dialog.ActualHeight > 1 ? dialog.ActualHeight : dialog.Height;
            // If there is no usable size, 400 by 300 DIPs is used so that centering still gives a
            // sensible position.
            if (double.IsNaN(w) || w <= 1) w = 400;
            if (double.IsNaN(h) || h <= 1) h = 300;

            if (clamp)
            {
                // MinWidth and MinHeight are lowered first, because otherwise they would override
                // the smaller Width or Height set next.
                dialog.MinWidth = Math.Min(dialog.MinWidth, workWidthDip);
                dialog.MinHeight = Math.Min(dialog.MinHeight, workHeightDip);
                if (w > workWidthDip) dialog.Width = w = workWidthDip;
                if (h > workHeightDip) dialog.Height = h = workHeightDip;
            }

            // For example, an area 2560 DIPs wide starting at 0 with an 800 DIP dialog gives Left
            // = (2560 − 800) / 2 = 880.
            double newLeft = workDips.Left + (workDips.Width - w) / 2.0;
            double newTop = workDips.Top + (workDips.Height - h) / 2.0;
            dialog.Left = newLeft;
            dialog.Top = newTop;
        }
    }

}
