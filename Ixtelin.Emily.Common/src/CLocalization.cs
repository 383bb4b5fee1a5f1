/*
 * Resolves the user interface language once per process from a registry value, maps it to one row
 * of a fixed locale table, and exposes that row's culture, font and registration code. The first
 * getInstance call or Instance access builds the single object, and its constructor calls
 * retrieveRegistry. That call sets the static m_currentLocale and m_Culture, which the getters
 * then read. A missing or unusable registry value falls back to the en-US row, while an exception
 * outside the inner read is only logged and leaves the previous locale and culture in place.
 */
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using Ixtelin.Emily.Common.Properties;

namespace Ixtelin.Emily.Common
{
    public class CLocalization
    {
        /// <summary>
        /// Each row holds the enum id, display name, culture name passed to CultureInfo, font,
        /// Windows LCID and registration code. Lookups match on display name or LCID, and with
        /// duplicates the later row wins.
        /// </summary>
        private static readonly IList<structLocale> LocaleArray =
           new ReadOnlyCollection<structLocale>
            (new[]{
            new structLocale(enumLocale.LOCALE_DEFAULT, "English", "en-US", "Segoe UI", 1033, "10344" ),
            new structLocale(enumLocale.LOCALE_CHINESESIMPLIFIED, "简体中文", "zh-CN", "Microsoft YaHei", 2052, "zh-CN"),
            new structLocale(enumLocale.LOCALE_CHINESETRADITIONAL,  "繁體中文", "zh-HK", "Microsoft YaHei", 1028, "10416"),
            new structLocale(enumLocale.LOCALE_FRENCH,  "Français", "fr", "Segoe UI", 1036, "10345"),
            new structLocale(enumLocale.LOCALE_GERMAN,  "Deutsch", "de", "Segoe UI", 1031, "10346"),
            new structLocale(enumLocale.LOCALE_KOREAN,  "한국어", "ko", "Segoe UI", 1042, "2"),
            new structLocale(enumLocale.LOCALE_JAPANESE, "日本語", "ja", "Segoe UI", 1041, "10347"),
            new structLocale(enumLocale.LOCALE_RUSSIAN,  "Русский", "ru", "Segoe UI", 1049, "10353"),
            new structLocale(enumLocale.LOCALE_SPANISH, "Español", "es", "Segoe UI", 1034, "10351"),
            new structLocale(enumLocale.LOCALE_PORTUGUESE,  "Português", "pt-BR", "Segoe UI", 1046, "pt-BR")});


        /// <summary>
        /// 0x0409 equals 1033, the LCID of the first table row, so this is also the fallback lookup
        /// key.
        /// </summary>
        private static readonly int LANGUAGE_DEFAULT_KEY = 0x0409; //en-US by default
        private readonly string localizerRegistryKey_32;
        private readonly string localizerRegistryKey_64;
        private readonly string localizerRegistryKeyName;
        /// <summary>
        /// Created on the first getInstance call and reused afterwards.
        /// </summary>
        private static CLocalization instance = null;
        [DllImport("kernel32.dll")]
        public static extern short GetSystemDefaultLangID();

        private static CultureInfo m_Culture = null;
        private ResourceManager m_ResourceManager;
        /// <summary>
        /// Starts as a default struct with null strings and zero LcId, so the font and registration
        /// code getters return null if retrieveRegistry never reaches its assignment.
        /// </summary>
        private static structLocale m_currentLocale = new structLocale();
        private static readonly ILogger _logger = new Log4netLogger(typeof(CLocalization));

        private CLocalization()
        {
            // The {0} placeholder is filled with Settings.Default.LocalizerRegistryKey in
            // retrieveRegistry, and the Wow6432Node form is chosen whenever the operating system
            // is 64-bit.
            localizerRegistryKey_32 = "SOFTWARE\\{0}";
            localizerRegistryKey_64 = "SOFTWARE\\Wow6432Node\\{0}";
            localizerRegistryKeyName = "CurLang";

            //Get the registry
            this.retrieveRegistry();

            this.m_ResourceManager = new ResourceManager("NorraRel.Resource.Lang", Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Because the instance is created only here, the registry read in the constructor runs on
        /// first access only.
        /// </summary>
        public static CLocalization getInstance()
        {
            if (instance == null)
                instance = new CLocalization();

            return instance;
        }

        public static CLocalization Instance
        {
            get { return getInstance(); }
        }

        /// <summary>
        /// The region phrase that registration requests carry: the current language's registration
        /// code.
        /// </summary>
        public String COPRegionPhrase
        {
            get { return getLocaleRegisterCode(); }
        }

        /// <summary>
        /// Reads CurLang under HKLM\SOFTWARE\&lt;product&gt;, keeps 1033 when the key, the value or
        /// the conversion is missing or bad, and stores the chosen row and its culture in the
        /// shared static fields.
        /// </summary>
        public void retrieveRegistry()
        {
            int curLang = LANGUAGE_DEFAULT_KEY;

            try
            {
                string productKey = Settings.Default.LocalizerRegistryKey;

                // Get the localizer reg key
                String localizerRegistryKey = Environment.Is64BitOperatingSystem ? localizerRegistryKey_64 : localizerRegistryKey_32;
                String localizerKey = String.Format(localizerRegistryKey, productKey);
                _logger.Info(String.Format("Localizer reg key is: {0}", localizerKey));
                // Get CurLang from registry
                RegistryKey key = Registry.LocalMachine.OpenSubKey(localizerKey);
                if (key != null)
                {
                    String[] valueNames = key.GetValueNames();
                    // Checking the name first means an absent value leaves curLang at the default
                    // instead of going through GetValue.
                    if (valueNames.Contains(localizerRegistryKeyName))
                    {
                        try
                        {
                            // A value not stored as a string becomes null here, and
                            // Convert.ToInt32 turns null into 0, which matches no row and so ends
                            // in the default below; a non-numeric string throws and is caught.
                            String value = key.GetValue(localizerRegistryKeyName) as String;
                            curLang = Convert.ToInt32(value);
                        }
                        catch (Exception)
                        {
                            curLang = LANGUAGE_DEFAULT_KEY;
                        }
                    }
                    key.Close();
                }

                // For example, CurLang "2052" selects the zh-CN row, while "1" matches nothing and
                // returns a default struct whose Language is null, which triggers the second
                // lookup.
                structLocale localeInfo = this.getLocaleInfo(curLang);
                if (localeInfo.Language == null) // default locale if missing
                    localeInfo = this.getLocaleInfo(LANGUAGE_DEFAULT_KEY);

                m_currentLocale = localeInfo;
                // Resource holds the culture name, such as "pt-BR"; if CultureInfo rejects it, the
                // earlier culture stays.
                this.setCulture(localeInfo.Resource);
                _logger.Info(String.Format("Emily UI Language is: {0}", localeInfo.Language));
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Failed to retrieve Emily UI Language. Error [{0}].", ex.Message));
            }
        }

        /// <summary>
        /// Returns false and leaves m_Culture unchanged when the name is not a valid culture.
        /// </summary>
        private bool setCulture(String userCulture)
        {
            try
            {
                m_Culture = new CultureInfo(userCulture);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null if retrieveRegistry failed before setCulture ran.
        /// </summary>
        public CultureInfo getCulture()
        {
            return m_Culture;
        }

        public String getLocaleFont()
        {
            return m_currentLocale.Font;
        }

        public String getLocaleRegisterCode()
        {
            return m_currentLocale.RegisterCode;
        }

        /// <summary>
        /// Linear scan by display name; the last matching row wins, and no match returns a default
        /// struct whose Language is null.
        /// </summary>
        private structLocale getLocaleInfo(String language)
        {
            structLocale locale = new structLocale();

            int localeCount = LocaleArray.Count();

            for (int i = 0; i < localeCount; i++)
            {
                if (language == LocaleArray[i].Language)
                    locale = LocaleArray[i];
            }
            return locale;
        }

        /// <summary>
        /// Linear scan by LCID with the same rules: the last match wins, and no match gives a
        /// default struct with a null Language, which retrieveRegistry uses as its not-found test.
        /// </summary>
        private structLocale getLocaleInfo(int lcid)
        {
            structLocale locale = new structLocale();

            int localeCount = LocaleArray.Count();

            for (int i = 0; i < localeCount; i++)
            {
                if (lcid == LocaleArray[i].LcId)
                    locale = LocaleArray[i];
            }
            return locale;
        }

        /// <summary>
        /// LOCALE_DEFAULT and LOCALE_ENGLISH share the value 1, so they name the same id.
        /// </summary>
        public enum enumLocale : int
        {
            LOCALE_DEFAULT = 1,
            LOCALE_ENGLISH = 1,
            LOCALE_CHINESESIMPLIFIED = 2,
            LOCALE_CHINESETRADITIONAL = 3,
            LOCALE_FRENCH = 4,
            LOCALE_KOREAN = 5,
            LOCALE_JAPANESE = 6,
            LOCALE_GERMAN = 7,
            LOCALE_RUSSIAN = 8,
            LOCALE_SPANISH = 9,
            LOCALE_PORTUGUESE = 10
        }

        /// <summary>
        /// Immutable row of the locale table; a default instance has null strings and a zero LcId,
        /// which callers treat as not found.
        /// </summary>
        public struct structLocale
        {
            private readonly enumLocale id;
            private readonly string sLanguage;
            private readonly string sResource;
            private readonly string sFont;
            private readonly int lcid;
            private readonly string registerCode;

            public structLocale(enumLocale id, String sLanguage, String sResource, String sFont, int lcid, String registerCode)
            {
                this.id = id;
                this.sLanguage = sLanguage;
                this.sResource = sResource;
                this.sFont = sFont;
                this.lcid = lcid;

                this.registerCode = registerCode;
            }

            public enumLocale Id
            {
                get { return id; }
            }

            public String Language
            {
                get { return sLanguage; }
            }

            public String Resource
            {
                get { return sResource; }
            }

            public String Font
            {
                get { return sFont; }
            }

            public int LcId
            {
                get { return lcid; }
            }

            public String RegisterCode
            {
                get { return registerCode; }
            }
        }
    }
}
