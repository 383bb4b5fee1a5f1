namespace Ixtelin.Emily.Common.Properties
{
    /// <summary>
    /// The library's settings: the registry key under SOFTWARE that holds the interface language.
    /// </summary>
    internal sealed class Settings
    {
        private static readonly Settings defaultInstance = new Settings();

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        public string LocalizerRegistryKey
        {
            get { return "Ixtelin\\Emily"; }
        }
    }
}
