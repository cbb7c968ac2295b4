/*
 * Locates, names and activates layout pages of a Rhino document, and stores string metadata on
 * each page's main viewport. Lookups go through GetPageViews, which drops null entries.
 * FindFirstLayout then returns the first page that a predicate accepts. The cargo-id lookup reads
 * the same viewport user text that SetUserText writes, so a page can be found by id only after its
 * id string is stored under the "LayoutLashingId" key.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Utils
{
    public static class PageUtils
    {
        public static IEnumerable<RhinoPageView> GetPageViews(RhinoDoc doc)
        {
            var views = doc?.Views.GetPageViews();
            return views?.Where(page => page != null) ?? Array.Empty<RhinoPageView>();
        }

        public static RhinoPageView FindFirstLayoutByCargoId(RhinoDoc doc, Guid cargoId)
        {
            if (doc == null || cargoId == Guid.Empty)
                return null;

            // Guid.ToString gives the hyphenated form, and the comparison ignores case, so stored
            // id text in either letter case matches.
            var idString = cargoId.ToString();
            return FindFirstLayout(doc, page =>
                string.Equals(GetUserText(page, "LayoutLashingId"), idString, StringComparison.OrdinalIgnoreCase));
        }

        public static RhinoPageView FindFirstLayoutByName(RhinoDoc doc, string pageName)
        {
            if (doc == null || string.IsNullOrEmpty(pageName))
                return null;

            return FindFirstLayout(doc, page => page.PageName.Equals(pageName, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetUniquePageName(RhinoDoc doc, string pageName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(pageName))
                return null;

            // The counter always starts at 1 and is always appended, and the bare name is never
            // checked. For "Deck" with layouts "Deck1" and "Deck2" present, the loop stops at 3
            // and returns "Deck3".
            int counter = 1;
            while (FindFirstLayoutByName(doc, pageName + counter) != null)
                counter++;

            return pageName + counter;
        }

        public static bool ActivatePage(RhinoDoc doc, RhinoPageView pageView, bool redraw = true)
        {
            if (doc == null || pageView == null)
                return false;

            pageView.SetPageAsActive();
            doc.Views.ActiveView = pageView;

            if (redraw)
                doc.Views.Redraw();

            return true;
        }

        public static string GetUserText(RhinoPageView pageView, string key)
        {
            var viewport = pageView?.MainViewport;
            if (viewport == null || string.IsNullOrWhiteSpace(key))
                return null;

            return viewport.GetUserString(key);
        }

        public static Result SetUserText(RhinoPageView pageView, string key, string value)
        {
            var viewport = pageView?.MainViewport;
            if (viewport == null)
            {
                Logger.Warn("Cannot store page layout metadata because the layout viewport is not available.");
                return Result.Failure;
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                Logger.Warn("Cannot store page layout metadata because the key is empty.");
                return Result.Failure;
            }

            // A null value is stored as an empty string instead of being passed through.
            viewport.SetUserString(key, value ?? string.Empty);
            return Result.Success;
        }

        private static RhinoPageView FindFirstLayout(RhinoDoc doc, Func<RhinoPageView, bool> predicate)
        {
            if (doc == null || predicate == null)
                return null;

            // Pages are tested in the order GetPageViews yields them, and null is returned when
            // none match.
            return GetPageViews(doc).FirstOrDefault(predicate);
        }
    }
}
