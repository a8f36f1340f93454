using System;
using System.Drawing;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Fonts that never fail the window: a family that is not installed falls back to the generic
    /// sans-serif family, and a style the family lacks falls back to regular. The family object is
    /// not disposed here, because the window keeps reading it through Font.FontFamily.
    /// </summary>
    internal static class SafeFont
    {
        internal static Font Named(string family, float size)
        {
            FontFamily named;
            try { named = new FontFamily(family); }
            catch (ArgumentException) { named = FontFamily.GenericSansSerif; }
            return Of(named, size);
        }

        internal static Font Of(FontFamily family, float size)
        {
            return Of(family, size, FontStyle.Regular);
        }

        internal static Font Of(FontFamily family, float size, FontStyle style)
        {
            FontFamily chosen = family ?? FontFamily.GenericSansSerif;
            if (chosen.IsStyleAvailable(style)) return new Font(chosen, size, style);
            if (chosen.IsStyleAvailable(FontStyle.Regular)) return new Font(chosen, size, FontStyle.Regular);
            return new Font(FontFamily.GenericSansSerif, size, FontStyle.Regular);
        }
    }
}
