using System;
using System.Linq;
using System.Globalization;
using System.Management;
using System.Threading;
using Microsoft.Win32;
using System.Xml.Linq;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Singleton class, intended to be created once at process start
    /// Accessed via SystemInfo.Instance and type is SystemInfo 
    /// </summary>
    public class SystemInfo : Emily.Common.Singleton<SystemInfo>
    {
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Convenience class property to retrieve a string nameing the operating system the process is running on
        /// </summary>
        public string OSName{ get; set; }

        /// <summary>
        /// Convenience class property to retrieve the operating system version
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// Convenience class property to retrieve the current locale string
        /// </summary>
        public string Locale { get; set; }

        /// <summary>
        /// Convenience class property to retrieve the current architecture the process is running on 
        /// </summary>
        public string Architecture { get; set; }

        /// <summary>
        /// Convenience class property to retreive the system manufacturer
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// Convenience class property to retreive the system model
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Convenience class property to retreive the systems SKU number
        /// </summary>
        public string SKUNumber { get; set; }

        /// <summary>
        /// Convenience class property to retreive the system serial number
        /// </summary>
        public string SystemSN { get; set; }

        /// <summary>
        /// Registration Telemetry platform element
        /// </summary>
        public XElement PlatForm { get; private set; }

        /// <summary>
        /// Constructor allows only one instance to be constructed
        /// </summary>
        internal SystemInfo()
        {
            
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            this.OSName = @"Microsoft Windows";
            this.OSVersion = getOSVersion();
            this.Locale = culture.Name;
            // This reports the OS bitness, not the bitness of the process, so a 32-bit process on
            // 64-bit Windows still reports x64.
            this.Architecture = Environment.Is64BitOperatingSystem ? @"x64" : @"x86";

            RegistryKey key = null;

            // Exception is thrown if registry is locked down
            try
            {
                // Read-only access. When the open fails or the key is missing, the values stay
                // null and the management queries below fill them in.
                key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS", false);
            }
            catch (Exception e)
            {
                _logger.Debug("SystemInfo: likely access permission issue: {0}", e.Message);
            }

            if (key != null)
            {
                string[] regnames = key.GetValueNames();

                if (regnames.Contains(@"SystemManufacturer"))
                {
                    // Using "as string" gives null for values that are not strings, and that also
                    // sends them on to the management query fallback.
                    Manufacturer = key.GetValue(@"SystemManufacturer") as string;
                }
                if (regnames.Contains(@"SystemProductName"))
                {
                    Model = key.GetValue(@"SystemProductName") as string;
                }
                if (regnames.Contains(@"SystemSKU"))
                {
                    SKUNumber = key.GetValue(@"SystemSKU") as string;
                }
                key.Close();
            }

            if (string.IsNullOrEmpty(Manufacturer))
            {
                Manufacturer = Util.GetMgmtPropertyValue(@"Win32_ComputerSystem", @"Manufacturer");
            }
            if (string.IsNullOrEmpty(Model))
            {
                Model = Util.GetMgmtPropertyValue(@"Win32_ComputerSystem", @"Model");
            }
            if (string.IsNullOrEmpty(SKUNumber))
            {
                SKUNumber = Util.GetMgmtPropertyValue(@"Win32_ComputerSystem", @"SystemSKUNumber");
            }
            // The serial number is never read from the registry, so this query is its only source.
            if (string.IsNullOrEmpty(SystemSN))
            {
                SystemSN = Util.GetMgmtPropertyValue(@"Win32_BIOS", @"SerialNumber");
            }

            // if still empty then set to a placeholder
            Manufacturer    = chkNotEmpty(Manufacturer, @"<unknown>");
            Model           = chkNotEmpty(Model, @"<unknown>");
            SKUNumber       = chkNotEmpty(SKUNumber, @"<unknown>");
            SystemSN        = chkNotEmpty(SystemSN, @"<unknown>");



            PlatForm = new XElement(@"platform",
                        new XElement(@"osname", this.OSName),
                        new XElement(@"osversion", this.OSVersion),
                        new XElement(@"locale", this.Locale),
                        new XElement(@"architecture", maxstr(this.Architecture, 20)),
                        new XElement(@"manufacturer", maxstr(this.Manufacturer, 20)),
                        new XElement(@"model", maxstr(this.Model, 20)),
                        new XElement(@"skunumber", maxstr(this.SKUNumber, 20)),
                        new XElement(@"systemsn", this.SystemSN));

            _logger.Debug(@"SystemInfo::osname       : {0}", this.OSName);
            _logger.Debug(@"SystemInfo::osversion    : {0}", this.OSVersion);
            _logger.Debug(@"SystemInfo::locale       : {0}", this.Locale);
            _logger.Debug(@"SystemInfo::architecture : {0}", this.Architecture);
            _logger.Debug(@"SystemInfo::manufacturer : {0}", this.Manufacturer);
            _logger.Debug(@"SystemInfo::model        : {0}", this.Model);
            _logger.Debug(@"SystemInfo::skunumber    : {0}", this.SKUNumber);
            _logger.Debug(@"SystemInfo::systemsn     : {0}", this.SystemSN);
        }

        internal string chkNotEmpty(string input, string fallback)
        {

            // Treats null, empty and whitespace-only input the same, so "   " becomes the fallback
            // value.
            return (string.IsNullOrEmpty(input)) ? fallback  : (input.Trim().Length == 0 ) ? fallback : input;
        }

        /// <summary>
        /// Return the length of the input string limited to maxout
        /// </summary>
        /// <param name="input">string to be truncated</param>
        /// <param name="maxout">maximum length of returned string</param>
        /// <returns></returns>
        internal string maxstr(string input, int maxout)
        {
            if (!string.IsNullOrEmpty(input))
            {
                // Keeps the first maxout characters. For example,
                // maxstr("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 20) gives "ABCDEFGHIJKLMNOPQRST". Null or
                // empty input gives the empty string.
                return input.Substring(0, Math.Min(maxout, input.Length));
            }

            return string.Empty;
        }
        /// <summary>
        /// Returns the symbolic operating system name, i.e., XP, Vista, 7, 8
        /// </summary>
        /// <returns></returns>
        internal string getOSVersion()
        {
            // Any version outside the listed cases, including major 6 with a minor of 3 or more,
            // gets this default.
            string osVersion = @"Windows 7";
            OperatingSystem os = System.Environment.OSVersion;
            switch (os.Version.Major)
            {
                case 5: osVersion = @"Windows XP"; break;
                case 6:
                    {
                        switch (os.Version.Minor)
                        {
                            case 0: osVersion = @"Windows Vista"; break;
                            case 1: osVersion = @"Windows 7"; break;
                            case 2: osVersion = @"Windows 8"; break;
                        }

                    }
                    break;
            }
            return osVersion;
        }
        /// <summary>
        /// This machine as the Platform that cloud requests carry.
        /// </summary>
        public Platform toPlatform()
        {
            return new Platform(Platforms.Windows, this);
        }

        public Platform __thisMachine
        {
            get { return toPlatform(); }
        }

        /// <summary>
        /// Convert to xml fragment
        /// </summary>
        /// <returns></returns>
        public XDocument ToXML()
        {
           return  new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                      new XElement(@"platform",
                          new XElement("manufacturer", Manufacturer),
                          new XElement("model", Model),
                          new XElement("skunumber", SKUNumber)
                      ));

      
        }
    }
}
