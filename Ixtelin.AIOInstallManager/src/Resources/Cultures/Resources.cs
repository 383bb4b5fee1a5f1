/*
 * Exposes the windows' localized texts as static properties. Each getter looks up the key of its
 * own name in the embedded Resources table through one shared ResourceManager. Every read resolves
 * the culture anew from the current UI culture, so a culture change shows on the next read without
 * restarting.
 */
using System.Resources;

namespace Ixtelin.AIOInstallManager.Resources.Cultures {
    /// <summary>
    /// The localized texts of the windows (Resources.resx).
    /// </summary>
    internal class Resources {
        /// <summary>
        /// The base name must match the embedded .resources name exactly; if it does not, every
        /// getter throws MissingManifestResourceException on first use.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager("Ixtelin.AIOInstallManager.Resources.Cultures.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// A key missing from the current culture's table falls back to the neutral table; a key
        /// missing everywhere returns null rather than throwing.
        /// </summary>
        internal static string IxtelinInstallManager { get { return resourceManager.GetString("IxtelinInstallManager"); } }
        internal static string FormTitle { get { return resourceManager.GetString("FormTitle"); } }
        internal static string EntryText1 { get { return resourceManager.GetString("EntryText1"); } }
        internal static string EntryText2 { get { return resourceManager.GetString("EntryText2"); } }
        internal static string EntryText3 { get { return resourceManager.GetString("EntryText3"); } }
        internal static string EntryText4 { get { return resourceManager.GetString("EntryText4"); } }
        internal static string EntryText5 { get { return resourceManager.GetString("EntryText5"); } }
        internal static string EntryText6 { get { return resourceManager.GetString("EntryText6"); } }
        internal static string EntryText7 { get { return resourceManager.GetString("EntryText7"); } }
        internal static string ButtonCancel { get { return resourceManager.GetString("ButtonCancel"); } }
        internal static string ButtonInstall { get { return resourceManager.GetString("ButtonInstall"); } }
        internal static string ButtonOK { get { return resourceManager.GetString("ButtonOK"); } }
        internal static string ErrorText1 { get { return resourceManager.GetString("ErrorText1"); } }
        internal static string ErrorText2 { get { return resourceManager.GetString("ErrorText2"); } }
        internal static string ErrorText3 { get { return resourceManager.GetString("ErrorText3"); } }
    }
}
