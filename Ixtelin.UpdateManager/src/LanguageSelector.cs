/*
 * Keeps a fixed table of supported UI languages, each pairing a display name with a numeric locale
 * code held as a string. It stores and reads the chosen language under a per-application key in
 * the 32-bit view of HKEY_LOCAL_MACHINE. ReadRegistry resolves the stored code through FindByCode
 * against the lazily built SupportedLanguages list, so only codes in that list give a result.
 * FindDefaultLanguage picks a starting language from the UI culture and Windows locale settings,
 * falling back to the English entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ixtelin.Emily.Common;

namespace Ixtelin.UpdateManager
{
    public class LanguageSelector
    {
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public const string KeyLocalizerName = "Language";
        public const string KeyLocalizerCode = "LanguageKey";
        /// <summary>
        /// Position of the entry in SupportedLanguages, set only by the private constructor; the
        /// table assigns 0 to 8 in order.
        /// </summary>
        public int DataSourceIndex{get; private set;}

        public string LanguageName { get; set; }

        public string LanguageCode { get; set; }

        private static List<LanguageSelector> __supportedLanguages = null;

        public static string RegistryKeyName(string appIdentifier)
        {
            return string.Format(@"SOFTWARE\Ixtelin\{0}", appIdentifier);
        }

        /// <summary>
        /// A LanguageCode that is null or not an integer yields 0, because TryParse sets its out
        /// argument to 0 when it fails.
        /// </summary>
        public int LCID
        {
            get
            {
                int LCID = -1;
                Int32.TryParse(LanguageCode, out LCID);
                return LCID;
            }
        }

        public static LanguageSelector ReadRegistry(string appIdentifier)
        {
            LanguageSelector lang = null;
            string key_name = RegistryKeyName(appIdentifier);

            // Reading and saving both use the Registry32 view, so they reach the same key on
            // 64-bit Windows. OpenSubKey returns null for a missing key, which leaves lang null.
            using (var reg_key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(key_name, false))
            {
                if (reg_key != null)
                {
                    var entries = reg_key.GetValueNames();
                    // Checking the value names first avoids calling ToString on the null that
                    // GetValue returns for a missing value.
                    if (entries.Contains(KeyLocalizerCode))
                    {
                        string value = reg_key.GetValue(KeyLocalizerCode).ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            // A stored code absent from the supported list gives null, the same as
                            // having no stored value.
                            lang = LanguageSelector.FindByCode(value);
                        }
                    }
                }
            }

            return lang;
        }

        /// <summary>
        /// Any failure, such as lacking write rights to HKEY_LOCAL_MACHINE, is logged and
        /// swallowed, so the caller gets no signal.
        /// </summary>
        public void SaveLanguage(string appIdentifier)
        {
            try
            {
                string key_name = RegistryKeyName(appIdentifier);

                using (var reg_local_machine_32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                {
                    var reg_key = reg_local_machine_32.OpenSubKey(key_name, true);
                    if (reg_key == null)
                    {
                        // CreateSubKey also creates missing parent levels of the
                        // SOFTWARE\Ixtelin\<appIdentifier> path.
                        reg_key = reg_local_machine_32.CreateSubKey(key_name);
                    }
                    reg_key.SetValue(LanguageSelector.KeyLocalizerCode, this.LanguageCode);
                    reg_key.SetValue(LanguageSelector.KeyLocalizerName, this.LanguageName);
                    reg_key.Close();
                    reg_local_machine_32.Close();
                    _logger.Debug("{0}::{1} | {2} | {3}", System.Reflection.MethodBase.GetCurrentMethod().Name, appIdentifier, this.LanguageCode, this.LanguageName);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "{0}::failed::{1} ", System.Reflection.MethodBase.GetCurrentMethod().Name, appIdentifier);
            }
        }

        /// <summary>
        /// Private, so instances come only from the SupportedLanguages table.
        /// </summary>
        private LanguageSelector(int index, string name, string code)
        {
            this.DataSourceIndex = index;
            this.LanguageName = name;
            this.LanguageCode = code;
        }

        public static LanguageSelector FindByCode(string languageCode)
        {
            // Exact, case-sensitive string match: "1033" finds the English entry but " 1033" finds
            // nothing and yields null.
            return (from p in SupportedLanguages where p.LanguageCode == languageCode select p).FirstOrDefault();
        }

        public static LanguageSelector FindDefaultLanguage()
        {
            LanguageSelector lang = null;

            // Each locale ID is turned into its decimal string so it compares with the stored
            // codes; for example, a UI culture LCID of 1036 matches the French entry at once.
            int uiLangId = System.Globalization.CultureInfo.CurrentUICulture.LCID;
            lang = FindByCode(uiLangId.ToString());

            if (lang == null)
            {
                int userDefaultLocaleId = Emily.Common.Util.GetUserDefaultLCID();
                lang = FindByCode(userDefaultLocaleId.ToString());

                if (lang == null)
                {
                    int systemDefaultLocaleId = Emily.Common.Util.GetSystemDefaultLCID();
                    lang = FindByCode(systemDefaultLocaleId.ToString());

                    if (lang == null)
                    {
                        lang = FindByCode(Emily.Common.Util.GetSystemDefaultLCID().ToString());
                        if (lang == null)
                        {
                            // The last fallback is the English entry, so the result is non-null as
                            // long as the table keeps that code.
                            lang = FindByCode("1033");
                        }
                    }
                }
            }

            return lang;
        }


        /// <summary>
        /// Built on first access and cached in the static field. Later calls return the same list
        /// instance, so any change a caller makes to it affects every later lookup.
        /// </summary>
        public static List<LanguageSelector> SupportedLanguages
        {
            get
            {
                if (__supportedLanguages == null)
                {
                    __supportedLanguages = new List<LanguageSelector>
                    {
                        new LanguageSelector(0, "English", "1033")
                        ,new LanguageSelector(1, "Chinese Simplified", "2052")
                        ,new LanguageSelector(2, "Chinese Traditional", "1028")

                        ,new LanguageSelector(3, "French", "1036")
                        ,new LanguageSelector(4, "German", "1031")

                        ,new LanguageSelector(5, "Japanese", "1041")
                        ,new LanguageSelector(6, "Korean", "1042")

                        ,new LanguageSelector(7, "Russian", "1049")
                        ,new LanguageSelector(8, "Spanish", "1034")

                    };
                }
                return __supportedLanguages;
            }
        }
    }
}
