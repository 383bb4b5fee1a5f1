using System.Drawing;

namespace Ixtelin.AIOInstallManager.Properties {
    /// <summary>
    /// Blank placeholders for the shipped images and icon, which are not in the sources.
    /// </summary>
    internal static class Resources {
        internal static Bitmap minimize_ON { get { return new Bitmap(31, 21); } }
        internal static Bitmap ixtelin_minimize { get { return new Bitmap(31, 21); } }
        internal static Icon IxtelinIcon { get { return Icon.FromHandle(new Bitmap(32, 32).GetHicon()); } }
    }
}
