/*
 * Static helpers shared across the program: DataContract XML writing and loading, process path and
 * locale lookups, typed reads of appSettings with fallbacks, and Windows Management
 * Instrumentation queries. GetSystemSignature combines three such queries into one XML string
 * holding the computer name, the BIOS serial number and a network adapter's MAC address. Most
 * helpers catch failures and return an empty string, null or the supplied default, logging at
 * debug level where a logger call is present. Callers must therefore treat an empty result as
 * unknown rather than as an error.
 */
using System;
using System.IO;

using System.Diagnostics;

using System.Management;
using System.Reflection;
using System.Xml;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Configuration;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Helper functions
    /// </summary>
    public class Util
    {
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns in XML format the serialized 'dataItem' using a DataContractSerializer
        /// </summary>
        /// <param name="dataItem"></param>
        /// <returns></returns>
        public static string GetDataContractAsXmlString(object dataItem)
        {
            // Any failure, including a null dataItem or a type the serializer cannot handle,
            // yields an empty string.
            string result = string.Empty;

            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    // settings for serializing returns
                    XmlWriterSettings settings = new XmlWriterSettings()
                    {
                        Indent = true,
                        IndentChars = " "
                    };

                    using (XmlWriter xw = XmlWriter.Create(stream, settings))
                    {
                        // The serializer is built for the object's runtime type, so a derived
                        // instance is written with its own contract.
                        DataContractSerializer dcs = new DataContractSerializer(dataItem.GetType());
                        dcs.WriteObject(xw, dataItem);
                        // Flushing pushes the buffered XML into the stream, and rewinding lets the
                        // reader start from its first byte; without either step the result would
                        // be empty or cut short.
                        xw.Flush();
                        stream.Position = 0;
                        StreamReader sr = new StreamReader(stream);
                        result = sr.ReadToEnd();
                    }
                }
            }
            catch
            {
                result = string.Empty;
            }

            return result;
        }


        /// <summary>
        /// Gets the file path of this process
        /// </summary>
        /// <returns></returns>
        public static string GetProcessExeName()
        {
            // Under Mono the process module is the runtime; the program is the entry assembly.
            Assembly entry = Assembly.GetEntryAssembly();
            // When there is no managed entry assembly, the result falls back to the file name of
            // the process's main module.
            return entry != null ? entry.Location : Process.GetCurrentProcess().MainModule.FileName;
        }

        /// <summary>
        /// Reads a DataContract XML file; null when the file is missing or cannot be read.
        /// </summary>
        public static T LoadFromXML<T>(string fileName) where T : class
        {
            try
            {
                if (!File.Exists(fileName))
                    return null;
                using (FileStream stream = File.OpenRead(fileName))
                {
                    // Malformed XML or a root element of another contract type throws, is caught
                    // below, and gives null.
                    return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (Exception e)
            {
                _logger.Debug(@"Util::LoadFromXML {0} {1}", fileName, e.Message);
                return null;
            }
        }

        /// <summary>
        /// The locale of the system and of the user, read through the framework so that they work
        /// under Mono as well as on Windows.
        /// </summary>
        public static int GetSystemDefaultLCID()
        {
            // InstalledUICulture follows the language the operating system was installed with,
            // while CurrentCulture follows the calling thread's culture, so the two can differ.
            return System.Globalization.CultureInfo.InstalledUICulture.LCID;
        }

        public static int GetUserDefaultLCID()
        {
            return System.Globalization.CultureInfo.CurrentCulture.LCID;
        }

        /// <summary>
        /// Both separator characters count, so paths written with either slash split the same way.
        /// </summary>
        static char[] directorySeparators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        public static string LastDirectoryName(string directoryName)
        {
            string result = String.Empty;
            if (!String.IsNullOrEmpty(directoryName))
            {
                // Empty entries are dropped, so a trailing separator is ignored: C:\data\logs\
                // gives logs, and a path ending in a file name gives that file name.
                string[] directoryList = directoryName.Split(directorySeparators, StringSplitOptions.RemoveEmptyEntries);
                if (directoryList.Length > 0) result = directoryList[directoryList.Length - 1]; // last directory name
            }
            return result;
        }


        private static string getParameter(string settingKey, object settingDefault)
        {
            string retVal = settingDefault.ToString();

            string value = System.Configuration.ConfigurationManager.AppSettings[settingKey];

            if (value == null)
            {
                value = @"<none>";
            }
            else
            {
                retVal = value;
            }

            _logger.Debug(@"params {0} {1} {2} {3}", settingKey, settingDefault, value, retVal);

            return retVal;
        }

        public static bool GetAppSetting(string settingKey, bool settingDefault)
        {
            bool retVal = settingDefault;

            string value = getParameter(settingKey, settingDefault);

            // A failed TryParse leaves retVal false, so the default has to be restored. Parsing
            // ignores case, so True and false work, but yes or 1 fall back to the default.
            if (!bool.TryParse(value, out retVal))
            {
                retVal = settingDefault;
            }

            return retVal;
        }

        public static int GetAppSetting(string settingKey, int settingDefault)
        {
            int retVal = settingDefault;

            string value = getParameter(settingKey, settingDefault);

            // The same pattern for integers: 12a or an empty value gives the default, since a
            // failed parse leaves 0.
            if (!int.TryParse(value, out retVal))
            {
                retVal = settingDefault;
            }

            return retVal;
        }

        /// <summary>
        /// Nothing is parsed, so any configured text is returned as it is, including an empty
        /// string.
        /// </summary>
        public static string GetAppSetting(string settingKey, string settingDefault)
        {
            return getParameter(settingKey, settingDefault);
        }


        /// <summary>
        /// The MAC address of an IP-enabled adapter is preferred, and only when none yields one is
        /// any adapter accepted. Any exception, including one thrown during the adapter scan, gives
        /// an empty string.
        /// </summary>
        public static string GetSystemSignature()
        {
            try
            {
                string systemName = GetSystemName();
                string manufSerNum = GetSystemSerialNumber();
                string macAddr = GetMACAddress(true);
                if (string.IsNullOrEmpty(macAddr))
                {
                    macAddr = GetMACAddress(false);
                }

                return new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                     new XElement("system", new XElement("name", systemName), new XElement("serialnumber", manufSerNum), new XElement("macaddress", macAddr))).ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static string GetSystemName()
        {
            return GetMgmtPropertyValue("Win32_ComputerSystem", "Name");
        }

        private static string GetSystemSerialNumber()
        {
            return GetMgmtPropertyValue(@"Win32_BIOS", @"SerialNumber");
        }

        private static string GetPhysicalMediaSerialNumber()
        {
            return GetMgmtPropertyValue(@"Win32_PhysicalMedia", @"SerialNumber");
        }

        /// <summary>
        /// With bIPEnabled false, the IPEnabled flag is still read but no longer excludes any
        /// adapter.
        /// </summary>
        private static string GetMACAddress(bool bIPEnabled)
        {
            using (ManagementClass mcMgmtClass = new ManagementClass(@"Win32_NetworkAdapterConfiguration"))
            using (ManagementObjectCollection moc = mcMgmtClass.GetInstances())
            {
                string strret = string.Empty;
                // Keeps the first adapter that matches and skips descriptions containing "VPN"
                // (case-sensitive), but keeps looping so that every object gets disposed, and the
                // one a failure stops at is disposed too.
                foreach (ManagementObject objmc in moc)
                using (objmc)
                {
                    string sDesc = (string)objmc[@"Description"];
                    if (strret == string.Empty)
                    {
                        bool adapterIPEnabled = (bool)objmc[@"IPEnabled"];
                        object macAddress = objmc[@"MACAddress"];
                        if (!bIPEnabled || adapterIPEnabled)
                        {
                            if (sDesc.IndexOf(@"VPN", 0, StringComparison.InvariantCulture) == -1)
                            {
                                if (macAddress != null)
                                {
                                    strret = macAddress.ToString();
                                }
                            }
                        }
                    }
                }
                return strret;
            }
        }


        /// <summary>
        /// Returns, as text, the property of the first instance whose value is not null. An unknown
        /// class or property throws and is caught, and a class with no such instance also gives an
        /// empty string.
        /// </summary>
        public static string GetMgmtPropertyValue(string strMgmtClass, string strPropertyName)
        {
            string result = string.Empty;

            try
            {
                using (ManagementClass mcMgmtClass = new ManagementClass(strMgmtClass))
                using (ManagementObjectCollection moc = mcMgmtClass.GetInstances())
                foreach (ManagementObject objmc in moc)
                using (objmc)
                {
                    if (objmc.Properties[strPropertyName].Value != null)
                    {
                        result = objmc.Properties[strPropertyName].Value.ToString();
                        // Breaking out of the loop still disposes the current object and the
                        // collection through their using blocks.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug(@"Util::GetMgmtPropertyValue {0} {1} {2}", e.Message, strMgmtClass, strPropertyName);
                result = string.Empty;
            }


            return result;
        }
    }
}
