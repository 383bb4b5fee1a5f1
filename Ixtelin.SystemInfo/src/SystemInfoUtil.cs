/*
 * Reads hardware and operating-system facts from WMI through System.Management and returns each
 * one as a string. Most getters hand a WMI class and property name to GetMgmtPropertyValue, which
 * returns the first non-null value found among that class's instances, or an empty string on any
 * exception. Numeric processor and memory type codes are cast to private enums and turned into
 * display text by ProcessorTypeStr and MemoryTypeStr. Memory sizes are converted to gigabytes with
 * the POW2 and POW3 divisors. SystemID builds a name-and-serial identifier once and keeps it in a
 * static field.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Management;
using Ixtelin.Emily.Common;

namespace Ixtelin.SystemInfo
{
    class SystemInfoUtil
    {
        /// <summary>
        /// The numbers must equal the raw ProcessorType codes, because GetProcessorType casts the
        /// parsed integer straight to this enum; a code outside 1 to 6 becomes an unnamed value
        /// that ProcessorTypeStr reports as "Unknown".
        /// </summary>
        private enum EnumProcessorType
        {
            Other = 1,
            Unknown = 2,
            Center_Processor = 3,
            Math_Processor = 4,
            DSP_Processor = 5,
            Video_Processor = 6,
        }

        /// <summary>
        /// The numbers must equal the raw MemoryType codes, because GetPhysicalMemoryType casts the
        /// parsed integer directly; any code above 21 falls through MemoryTypeStr to "Unknown".
        /// </summary>
        private enum EnumMemoryType
        {
            Unknown = 0,
            Other = 1,
            DRAM = 2,
            Synchronous_DRAM = 3,
            Cache_DRAM = 4,
            EDO = 5,
            EDRAM = 6,
            VRAM = 7,
            SRAM = 8,
            RAM = 9,
            ROM = 10,
            Flash = 11,
            EEPROM = 12,
            FEPROM = 13,
            EPROM = 14,
            CDRAM = 15,
            DRAM3 = 16,
            SDRAM = 17,
            SGRAM = 18,
            RDRAM = 19,
            DDR = 20,
            DDR2 = 21,
        }

        /// <summary>
        /// The logger is named after the declaring type found by reflection, and only
        /// GetInstalledPhysicalMemory writes to it.
        /// </summary>
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// 1024 squared (1048576) turns kilobyte counts into gigabytes, e.g. 8388608 KB / 1048576 =
        /// 8 GB.
        /// </summary>
        private static double POW2 = Math.Pow(1024d, 2d);
        /// <summary>
        /// 1024 cubed (1073741824) turns byte counts into gigabytes, e.g. 8589934592 bytes /
        /// 1073741824 = 8 GB.
        /// </summary>
        private static double POW3 = Math.Pow(1024d, 3d);
        /// <summary>
        /// Cached result of SystemID; it stays null until SystemID first builds it.
        /// </summary>
        private static string __systemID = null;

        internal static string SystemID()
        {
            // Once built, the ID holds at least the "_" separator, so it is never empty again and
            // the WMI lookups run only on the first call.
            if (string.IsNullOrEmpty(__systemID))
            {
                string name = GetSystemName();
                string serialNumber = GetSystemSerialNumber();
                // Splitting on every invalid file-name character and joining with "_" replaces
                // each such character with an underscore, so the ID can be used in a file name;
                // e.g. "PC/01" becomes "PC_01".
                name = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
                serialNumber = string.Join("_", serialNumber.Split(Path.GetInvalidFileNameChars()));
                // E.g. name "DESKTOP1" and serial "ABC123" give "DESKTOP1_ABC123"; if both lookups
                // fail and return empty strings, the ID is just "_".
                __systemID = string.Format("{0}_{1}", name, serialNumber);
            }
            return __systemID;
        }

        internal static string GetSystemName()
        {
            return GetMgmtPropertyValue("Win32_ComputerSystem", "Name");
        }

        internal static string GetSystemSerialNumber()
        {
            return GetMgmtPropertyValue("Win32_ComputerSystemProduct", "IdentifyingNumber");
        }

        internal static string GetSystemManufacturer()
        {
            return GetMgmtPropertyValue("Win32_ComputerSystem", "Manufacturer");
        }

        internal static string GetSystemModel()
        {
            return GetMgmtPropertyValue("Win32_ComputerSystem", "Model");
        }

        internal static string GetSystemType()
        {
            return GetMgmtPropertyValue("Win32_ComputerSystem", "SystemType");
        }

        internal static string GetOSName()
        {
            string result = GetMgmtPropertyValue("Win32_OperatingSystem", "Name");
            // The WMI Name value can hold several parts separated by '|', and only the text before
            // the first '|' is kept; an empty result has no '|', so it is returned unchanged.
            int index = result.IndexOf("|", 0, StringComparison.InvariantCulture);
            if (index != -1)
            {
                result = result.Substring(0, index);
            }
            return result;
        }

        internal static string GetOSVersion()
        {
            return GetMgmtPropertyValue("Win32_OperatingSystem", "Version");
        }

        internal static string GetOSManufacturer()
        {
            return GetMgmtPropertyValue("Win32_OperatingSystem", "Manufacturer");
        }

        internal static string GetProcessorName()
        {
            return GetMgmtPropertyValue("Win32_Processor", "Name");
        }

        internal static string GetProcessorType()
        {
            // Processor type
            // value:
            // 1 	Other
	        // 2 	Unknown
	        // 3 	Central Processor
	        // 4 	Math Processor
	        // 5 	DSP Processor
	        // 6 	Video Processor
            EnumProcessorType type = EnumProcessorType.Unknown;
            string strType = GetMgmtPropertyValue("Win32_Processor", "ProcessorType");
            // An empty lookup, which is also what a failed one returns, leaves the type at Unknown
            // instead of reaching int.Parse.
            if (!string.IsNullOrEmpty(strType))
                type = (EnumProcessorType)int.Parse(strType);
            return ProcessorTypeStr(type);
        }

        internal static string GetProcessorSpeed()
        {
            // MaxClockSpeed is a number in megahertz, matching the unit that GetProcessorSpeedUnit
            // returns.
            return GetMgmtPropertyValue("Win32_Processor", "MaxClockSpeed");
        }

        internal static string GetProcessorSpeedUnit()
        {
            return "MHz";
        }

        internal static string GetVideoProcessorName()
        {
            // On a machine with several video controllers, this getter and the ones after it
            // report only the first instance that has a non-null value.
            return GetMgmtPropertyValue("Win32_VideoController", "Name");
        }

        internal static string GetVideoProcessorType()
        {
            return GetMgmtPropertyValue("Win32_VideoController", "VideoProcessor");
        }

        internal static string GetVideoMaxRefreshRate()
        {
            return GetMgmtPropertyValue("Win32_VideoController", "MaxRefreshRate");
        }

        internal static string GetVideoMinRefreshRate()
        {
            return GetMgmtPropertyValue("Win32_VideoController", "MinRefreshRate");
        }

        internal static string GetVideoCurrentRefreshRate()
        {
            return GetMgmtPropertyValue("Win32_VideoController", "CurrentRefreshRate");
        }

        internal static string GetVideoRefreshRateUnit()
        {
            return "Hertz";
        }

        internal static string GetVideoDriverVersion()
        {
            return GetMgmtPropertyValue("Win32_VideoController", "DriverVersion");
        }
        
        internal static string GetPhysicalMemoryType()
        {
            // Memory Type
            // value:
            // 0	Unknown
            // 1	Other
            // 2	DRAM
            // 3	Synchronous DRAM
            // 4	Cache DRAM
            // 5	EDO
            // 6	EDRAM
            // 7	VRAM
            // 8	SRAM
            // 9	RAM
            // 10	ROM
            // 11	Flash
            // 12	EEPROM
            // 13	FEPROM
            // 14	EPROM
            // 15	CDRAM
            // 16	3DRAM
            // 17	SDRAM
            // 18	SGRAM
            // 19	RDRAM
            // 20	DDR
            // 21	DDR2
            EnumMemoryType type = EnumMemoryType.Unknown;
            // Only the first memory module with a non-null MemoryType is examined, so mixed
            // modules report a single type.
            string strType = GetMgmtPropertyValue("Win32_PhysicalMemory", "MemoryType");
            if (!string.IsNullOrEmpty(strType))
                type = (EnumMemoryType)int.Parse(strType);
            return MemoryTypeStr(type);
        }

        internal static string GetMemoryUnit()
        {
            return "GB";
        }

        /// <summary>
        /// Unlike GetMgmtPropertyValue, this sums Capacity over every memory module; e.g. two
        /// modules of 8589934592 bytes each give 8 + 8 = 16.
        /// </summary>
        internal static string GetInstalledPhysicalMemory()
        {
            string strCapacity = string.Empty;
            float fInstalledMemory = 0.0f;
            try
            {
                using (ManagementClass _mgmtClass = new ManagementClass("Win32_PhysicalMemory"))
                using (ManagementObjectCollection _mgmtColl = _mgmtClass.GetInstances())
                foreach(ManagementObject obj in _mgmtColl)
                using (obj)
                {
                    // A null Capacity value makes ToString throw, and the catch below then
                    // discards the whole total, not just that module.
                    strCapacity = obj.Properties["Capacity"].Value.ToString();
                    if (!string.IsNullOrEmpty(strCapacity))
                    {
                        fInstalledMemory += (float)(double.Parse(strCapacity) / POW3);
                    }
                }
            }
            catch(Exception ex)
            {
                // The exception is logged at debug level, and the result falls back to 0 so
                // callers still receive a number.
                _logger.Debug(ex.Message, ex);
                fInstalledMemory = 0.0f;
            }
            // float.ToString uses the current culture, so the decimal separator in every memory
            // string here depends on the machine's settings.
            return fInstalledMemory.ToString();
        }

        internal static string GetTotalPhysicalMemory()
        {
            string strVal = GetMgmtPropertyValue("Win32_ComputerSystem", "TotalPhysicalMemory");
            float fTotal = 0.0f;
            if (!string.IsNullOrEmpty(strVal))
            {
                // TotalPhysicalMemory is a byte count, hence the POW3 divisor; e.g. 17179869184 /
                // 1073741824 = 16.
                fTotal = (float)(double.Parse(strVal) / POW3);
            }
            return fTotal.ToString();
        }

        internal static string GetAvailablePhysicalMemory()
        {
            // FreePhysicalMemory is reported in kilobytes, so dividing by POW2 gives gigabytes;
            // e.g. 4194304 KB becomes 4.
            string strVal = GetMgmtPropertyValue("Win32_OperatingSystem", "FreePhysicalMemory");
            float fTotal = 0.0f;
            if (!string.IsNullOrEmpty(strVal))
            {
                // An empty string from a failed lookup skips the parse and returns "0".
                fTotal = (float)(double.Parse(strVal) / POW2);
            }
            return fTotal.ToString();
        }

        internal static string GetTotalVirtualMemory()
        {
            // TotalVirtualMemorySize is also in kilobytes, so the same POW2 conversion applies.
            string strVal = GetMgmtPropertyValue("Win32_OperatingSystem", "TotalVirtualMemorySize");
            float fTotal = 0.0f;            
            if (!string.IsNullOrEmpty(strVal))
            {
                fTotal = (float)(double.Parse(strVal) / POW2);
            }
            return fTotal.ToString();
        }

        internal static string GetAvailableVirtualMemory()
        {
            string strVal = GetMgmtPropertyValue("Win32_OperatingSystem", "FreeVirtualMemory");
            float fTotal = 0.0f;
            if (!string.IsNullOrEmpty(strVal))
            {
                // FreeVirtualMemory is in kilobytes as well, so it is divided by POW2 like the
                // values above.
                fTotal = (float)(double.Parse(strVal) / POW2);
            }
            return fTotal.ToString();
        }

        /// <summary>
        /// Get information of WMI class
        /// </summary>
        /// <param name="strMgmtClass">WMI class name</param>
        /// <param name="strPropertyName">Property name</param>
        /// <returns>Return as string</returns>
        private static string GetMgmtPropertyValue(string strMgmtClass, string strPropertyName)
        {
            // Starting empty means the first instance with a non-null value wins; the remaining
            // instances are still enumerated and disposed but leave info unchanged.
            string info = string.Empty;
            try
            {
                // Any exception, including an unknown class name or property name, is swallowed,
                // so callers cannot tell a failure from a property that is genuinely empty.
                using (ManagementClass _mgmtClass = new ManagementClass(strMgmtClass))
                using (ManagementObjectCollection _mgmtColl = _mgmtClass.GetInstances())
                foreach (ManagementObject obj in _mgmtColl)
                using (obj)
                {
                    // A value whose ToString gives an empty string leaves info empty, so the
                    // search moves on to later instances.
                    if (string.IsNullOrEmpty(info) && obj.Properties[strPropertyName].Value != null)
                    {
                        info = obj.Properties[strPropertyName].Value.ToString();                     
                    }                    
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            return info;
        }       
        
        /// <summary>
        /// The if chain maps each defined processor code to display text, and any other value keeps
        /// the "Unknown" default; code 3 is shown as "Center Processor".
        /// </summary>
        private static string ProcessorTypeStr(EnumProcessorType type)
        {
            string strType = "Unknown";
            if (type == EnumProcessorType.Other)
                strType = "Other";
            else if (type == EnumProcessorType.Unknown)
                strType = "Unknown";
            else if (type == EnumProcessorType.Center_Processor)
                strType = "Center Processor";
            else if (type == EnumProcessorType.Math_Processor)
                strType = "Math Processor";
            else if (type == EnumProcessorType.DSP_Processor)
                strType = "DSP Processor";
            else if (type == EnumProcessorType.Video_Processor)
                strType = "Video Processor";
            return strType;            
        }

        /// <summary>
        /// Each defined memory code maps to its own label, and undefined values keep the "Unknown"
        /// default; code 16 is shown with the enum's own name, "DRAM3".
        /// </summary>
        private static string MemoryTypeStr(EnumMemoryType type)
        {
            string strType = "Unknown";
            if (type == EnumMemoryType.Unknown)
                strType = "Unknown";
            else if (type == EnumMemoryType.Other)
                strType = "Other";
            else if (type == EnumMemoryType.DRAM)
                strType = "DRAM";
            else if (type == EnumMemoryType.Synchronous_DRAM)
                strType = "Synchronous DRAM";
            else if (type == EnumMemoryType.Cache_DRAM)
                strType = "Cache DRAM";
            else if (type == EnumMemoryType.EDO)
                strType = "EDO";
            else if (type == EnumMemoryType.EDRAM)
                strType = "EDRAM";
            else if (type == EnumMemoryType.VRAM)
                strType = "VRAM";
            else if (type == EnumMemoryType.SRAM)
                strType = "SRAM";
            else if (type == EnumMemoryType.RAM)
                strType = "RAM";
            else if (type == EnumMemoryType.ROM)
                strType = "ROM";
            else if (type == EnumMemoryType.Flash)
                strType = "Flash";
            else if (type == EnumMemoryType.EEPROM)
                strType = "EEPROM";
            else if (type == EnumMemoryType.FEPROM)
                strType = "FEPROM";
            else if (type == EnumMemoryType.EPROM)
                strType = "EPROM";
            else if (type == EnumMemoryType.CDRAM)
                strType = "CDRAM";
            else if (type == EnumMemoryType.DRAM3)
                strType = "DRAM3";
            else if (type == EnumMemoryType.SDRAM)
                strType = "SDRAM";
            else if (type == EnumMemoryType.SGRAM)
                strType = "SGRAM";
            else if (type == EnumMemoryType.RDRAM)
                strType = "RDRAM";
            else if (type == EnumMemoryType.DDR)
                strType = "DDR";
            else if (type == EnumMemoryType.DDR2)
                strType = "DDR2";
            return strType;
        }
    }
}
