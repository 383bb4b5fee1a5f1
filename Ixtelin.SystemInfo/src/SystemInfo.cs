/*
 * Captures a snapshot of the machine's general, OS, processor, graphics and memory details as
 * text, stores it per user under the snapshot's system id, and compares a fresh snapshot with a
 * stored one. SystemInfo.Query creates every section and then fills each one from SystemInfoUtil.
 * IsChanged walks the sections in a fixed order and stops at the first difference. Save writes the
 * snapshot as '<SystemId>.xml' through the storage base class, and LoadLocal reads it back. Both
 * go through the same storage specification and extension, so a file written by one is the one the
 * other looks for.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

using Ixtelin.Storage;
using Ixtelin.Emily.Common;

namespace Ixtelin.SystemInfo
{
    /// <summary>
    /// The contract name and the empty namespace fix the stored element names. Renaming a property
    /// or the class therefore does not change how stored snapshots are read, as long as the Name
    /// values stay the same.
    /// </summary>
    [DataContract(Name = "SystemInfo", Namespace = "")]
    public class SystemInfo : IxtelinStorable
    {
        /// <summary>
        /// Both Save and LoadLocal append this extension. If it changes, LoadLocal no longer finds
        /// files written with the old one.
        /// </summary>
        private const string XMLFILEEXT = ".xml";

        /// <summary>
        /// Serves as the stem of the stored file name, so two snapshots with the same id share one
        /// file.
        /// </summary>
        private String systemId;
        private General generalSection;
        private OSInfo oSInfoSection;
        private ProcessorInfo processorInfoSection;
        private GraphicsProcessorInfo graphicsProcessorInfoSection;
        private MemoryInfo memoryInfoSection;

        /// <summary>
        /// Query fills this from SystemInfoUtil.SystemID(). The module loads the stored snapshot by
        /// that same call's result, so a comparison only happens when the two agree.
        /// </summary>
        [DataMember(Name = "SystemId")]
        public String SystemId
        {
            get
            { return systemId; }
            set
            { systemId = value; }
        }

        [DataMember(Name = "General")]
        public General General
        {
            get
            { return generalSection; }
            set
            { generalSection = value; }
        }

        [DataMember(Name = "OSInfo")]
        public OSInfo OSInfo
        {
            get
            { return oSInfoSection; }
            set
            { oSInfoSection = value; }
        }

        [DataMember(Name = "ProcessorInfo")]
        public ProcessorInfo ProcessorInfo
        {
            get
            { return processorInfoSection; }
            set
            { processorInfoSection = value; }
        }

        [DataMember(Name = "GraphicsProcessorInfo")]
        public GraphicsProcessorInfo GraphicsProcessorInfo
        {
            get
            { return graphicsProcessorInfoSection; }
            set
            { graphicsProcessorInfoSection = value; }
        }

        [DataMember(Name = "MemoryInfo")]
        public MemoryInfo MemoryInfo
        {
            get
            { return memoryInfoSection; }
            set
            { memoryInfoSection = value; }
        }

        public SystemInfo()
        { }

        /// <summary>
        /// Creates all five sections before querying any of them, so a snapshot returned here has
        /// no null sections; IsChanged relies on this for its receiver. An exception from any
        /// SystemInfoUtil call propagates, and no snapshot is returned.
        /// </summary>
        public static SystemInfo Query()
        {
            SystemInfo sysInfo = new SystemInfo();

            sysInfo.SystemId = SystemInfoUtil.SystemID();
            sysInfo.General = new General();
            sysInfo.OSInfo = new OSInfo();
            sysInfo.ProcessorInfo = new ProcessorInfo();
            sysInfo.GraphicsProcessorInfo = new GraphicsProcessorInfo();
            sysInfo.MemoryInfo = new MemoryInfo();

            sysInfo.General.Query();
            sysInfo.OSInfo.Query();
            sysInfo.ProcessorInfo.Query();
            sysInfo.GraphicsProcessorInfo.Query();
            sysInfo.MemoryInfo.Query();

            return sysInfo;
        }

        /// <summary>
        /// Checks General, OS, processor, graphics and memory in that order and returns true at the
        /// first difference, without comparing later sections. It returns false only when all five
        /// match.
        /// </summary>
        public bool IsChanged(SystemInfo other)
        {
            // When there is no stored snapshot to compare against, the result counts as changed,
            // so the caller saves.
            if (null == other)
            {
                return true;
            }

            // Each section is compared from this instance, so "this" should be the freshly queried
            // snapshot whose sections are all set, and "other" the stored one. A section that the
            // stored one lacks (an older or partial file) counts as a change.
            if (null == other.General || this.General.IsChanged(other.General))
            {
                return true;
            }
            if (null == other.OSInfo || this.OSInfo.IsChanged(other.OSInfo))
            {
                return true;
            }
            if (null == other.ProcessorInfo || this.ProcessorInfo.IsChanged(other.ProcessorInfo))
            {
                return true;
            }
            if (null == other.GraphicsProcessorInfo || this.GraphicsProcessorInfo.IsChanged(other.GraphicsProcessorInfo))
            {
                return true;
            }
            if (null == other.MemoryInfo || this.MemoryInfo.IsChanged(other.MemoryInfo))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Built anew on each access, so the project is read from the MainStorage singleton at the
        /// moment of each Save or LoadLocal. Both use this one property, which keeps reads and
        /// writes on the same per-user folder settings.
        /// </summary>
        private static StorageSpecification SystemInfoSpec
        {
            get
            {
                StorageSpecification spec = new StorageSpecification();

                spec.UserPreference = Ixtelin.Storage.Storage_UserPreference.PerUser;
                spec.Project = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.MainStorage>.Instance.Project;
                // A relative folder inside the project. The doubled backslash is the C# escape for
                // a single backslash.
                spec.ProjectFolder = "SysDevInfo\\SystemInfo";
                spec.LoadPreference = Ixtelin.Storage.Storage_LoadPreference.LocalOnly;
                spec.SavePreference = Ixtelin.Storage.Storage_SavePreference.LocalOnly;

                return spec;
            }
        }

        /// <summary>
        /// For a SystemId of 'ABC' the file is 'ABC.xml', placed in the folder from SystemInfoSpec.
        /// SystemId should be set first: concatenating a null id gives just '.xml'.
        /// </summary>
        public void Save()
        {
            string fileName = this.SystemId + XMLFILEEXT;
            this.SaveStorage(SystemInfoSpec, fileName);
        }

        /// <summary>
        /// Takes the bare id without an extension and appends '.xml', mirroring Save. The 'as' cast
        /// yields null if the loaded object is not a SystemInfo, and processSystemInfo treats null
        /// as no stored snapshot.
        /// </summary>
        public static SystemInfo LoadLocal(string filename)
        {
            return LoadObject(typeof(SystemInfo), SystemInfoSpec, filename + XMLFILEEXT) as SystemInfo;
        }
        
    }

    /// <summary>
    /// Identity details of the machine, all kept as text. Every field stays null until Query runs.
    /// </summary>
    [DataContract(Name = "General", Namespace = "")]
    public class General
    {
        private String systemName;
        private String systemSerialNumber;
        private String systemManufacturer;
        private String systemModel;
        private String systemType;

        [DataMember(Name = "SystemName")]
        public String SystemName
        {
            get
            { return systemName; }
            set
            { systemName = value; }
        }

        [DataMember(Name = "SystemSerialNumber")]
        public String SystemSerialNumber
        {
            get
            { return systemSerialNumber; }
            set
            { systemSerialNumber = value; }
        }

        [DataMember(Name = "SystemManufacturer")]
        public String SystemManufacturer
        {
            get
            { return systemManufacturer; }
            set
            { systemManufacturer = value; }
        }

        [DataMember(Name = "SystemModel")]
        public String SystemModel
        {
            get
            { return systemModel; }
            set
            { systemModel = value; }
        }

        [DataMember(Name = "SystemType")]
        public String SystemType
        {
            get
            { return systemType; }
            set
            { systemType = value; }
        }

        public void Query()
        {
            SystemName = SystemInfoUtil.GetSystemName();
            SystemSerialNumber = SystemInfoUtil.GetSystemSerialNumber();
            SystemManufacturer = SystemInfoUtil.GetSystemManufacturer();
            SystemModel = SystemInfoUtil.GetSystemModel();
            SystemType = SystemInfoUtil.GetSystemType();
        }

        /// <summary>
        /// Compares all five fields with string.Equals, which is ordinal and case-sensitive, and
        /// stops at the first mismatch; for example, SystemModel 'A1' against 'a1' returns true.
        /// Equals is called on this instance's values, so each of them must be non-null. A null
        /// value on other simply compares as different.
        /// </summary>
        public bool IsChanged(General other)
        {
            bool unchanged = this.SystemName.Equals(other.SystemName) &&
                this.SystemSerialNumber.Equals(other.SystemSerialNumber) &&
                this.SystemManufacturer.Equals(other.SystemManufacturer) &&
                this.SystemModel.Equals(other.SystemModel) &&
                this.SystemType.Equals(other.SystemType);

            return !unchanged;
        }
    }

    /// <summary>
    /// Operating system name, version and manufacturer, kept as text and filled by Query.
    /// </summary>
    [DataContract(Name = "OSInfo", Namespace = "")]
    public class OSInfo
    {
        private String osName;
        private String osVersion;
        private String osManufacturer;

        [DataMember(Name = "OSName")]
        public String OSName
        {
            get
            { return osName; }
            set
            { osName = value; }
        }

        [DataMember(Name = "OSVersion")]
        public String OSVersion
        {
            get
            { return osVersion; }
            set
            { osVersion = value; }
        }

        [DataMember(Name = "OSManufacturer")]
        public String OSManufacturer
        {
            get
            { return osManufacturer; }
            set
            { osManufacturer = value; }
        }

        public void Query()
        {
            OSName = SystemInfoUtil.GetOSName();
            OSVersion = SystemInfoUtil.GetOSVersion();
            OSManufacturer = SystemInfoUtil.GetOSManufacturer();
        }

        /// <summary>
        /// Follows the same rule as General over three fields: a differing OSVersion string alone
        /// makes this return true.
        /// </summary>
        public bool IsChanged(OSInfo other)
        {
            bool unchanged = this.OSName.Equals(other.OSName) &&
                this.OSVersion.Equals(other.OSVersion) &&
                this.OSManufacturer.Equals(other.OSManufacturer);

            return !unchanged;
        }
    }

    /// <summary>
    /// The speed is kept as text, with its unit in a separate field. Because IsChanged compares the
    /// text, '2400' and '2400.0' count as different even though they are the same number.
    /// </summary>
    [DataContract(Name = "ProcessorInfo", Namespace = "")]
    public class ProcessorInfo
    {
        private String processorName;
        private String processorType;
        private String processorSpeed;
        private String processorSpeedUnit;

        [DataMember(Name = "ProcessorName")]
        public String ProcessorName
        {
            get
            { return processorName; }
            set
            { processorName = value; }
        }

        [DataMember(Name = "ProcessorType")]
        public String ProcessorType
        {
            get
            { return processorType; }
            set
            { processorType = value; }
        }

        [DataMember(Name = "ProcessorSpeed")]
        public String ProcessorSpeed
        {
            get
            { return processorSpeed; }
            set
            { processorSpeed = value; }
        }

        [DataMember(Name = "ProcessorSpeedUnit")]
        public String ProcessorSpeedUnit
        {
            get
            { return processorSpeedUnit; }
            set
            { processorSpeedUnit = value; }
        }

        public void Query()
        {
            ProcessorName = SystemInfoUtil.GetProcessorName();
            ProcessorType = SystemInfoUtil.GetProcessorType();
            ProcessorSpeed = SystemInfoUtil.GetProcessorSpeed();
            ProcessorSpeedUnit = SystemInfoUtil.GetProcessorSpeedUnit();
        }

        /// <summary>
        /// All four fields must be non-null on this instance. Any single mismatch, including in the
        /// unit alone, returns true.
        /// </summary>
        public bool IsChanged(ProcessorInfo other)
        {
            bool unchanged = this.ProcessorName.Equals(other.ProcessorName) &&
                this.ProcessorType.Equals(other.ProcessorType) &&
                this.ProcessorSpeed.Equals(other.ProcessorSpeed) &&
                this.ProcessorSpeedUnit.Equals(other.ProcessorSpeedUnit);

            return !unchanged;
        }
    }

    /// <summary>
    /// Refresh rates are kept as text and share one unit field. All seven fields are compared,
    /// including the current refresh rate, so a change in the current display refresh rate alone
    /// marks the snapshot as changed.
    /// </summary>
    [DataContract(Name = "GraphicsProcessorInfo", Namespace = "")]
    public class GraphicsProcessorInfo
    {
        private String graphicsProcessorName;
        private String graphicsProcessorType;
        private String graphicsMaxRefreshRate;
        private String graphicsMinRefreshRate;
        private String graphicsCurrentRefreshRate;
        private String graphicsRefreshRateUnit;
        private String graphicsDriverVersion;

        [DataMember(Name = "GraphicsProcessorName")]
        public String GraphicsProcessorName
        {
            get
            { return graphicsProcessorName; }
            set
            { graphicsProcessorName = value; }
        }

        [DataMember(Name = "GraphicsProcessorType")]
        public String GraphicsProcessorType
        {
            get
            { return graphicsProcessorType; }
            set
            { graphicsProcessorType = value; }
        }

        [DataMember(Name = "GraphicsMaxRefreshRate")]
        public String GraphicsMaxRefreshRate
        {
            get
            { return graphicsMaxRefreshRate; }
            set
            { graphicsMaxRefreshRate = value; }
        }

        [DataMember(Name = "GraphicsMinRefreshRate")]
        public String GraphicsMinRefreshRate
        {
            get
            { return graphicsMinRefreshRate; }
            set
            { graphicsMinRefreshRate = value; }
        }

        [DataMember(Name = "GraphicsCurrentRefreshRate")]
        public String GraphicsCurrentRefreshRate
        {
            get
            { return graphicsCurrentRefreshRate; }
            set
            { graphicsCurrentRefreshRate = value; }
        }

        [DataMember(Name = "GraphicsRefreshRateUnit")]
        public String GraphicsRefreshRateUnit
        {
            get
            { return graphicsRefreshRateUnit; }
            set
            { graphicsRefreshRateUnit = value; }
        }

        [DataMember(Name = "GraphicsDriverVersion")]
        public String GraphicsDriverVersion
        {
            get
            { return graphicsDriverVersion; }
            set
            { graphicsDriverVersion = value; }
        }

        public void Query()
        {
            GraphicsProcessorName = SystemInfoUtil.GetVideoProcessorName();
            GraphicsProcessorType = SystemInfoUtil.GetVideoProcessorType();
            GraphicsMaxRefreshRate = SystemInfoUtil.GetVideoMaxRefreshRate();
            GraphicsMinRefreshRate = SystemInfoUtil.GetVideoMinRefreshRate();
            GraphicsCurrentRefreshRate = SystemInfoUtil.GetVideoCurrentRefreshRate();
            GraphicsRefreshRateUnit = SystemInfoUtil.GetVideoRefreshRateUnit();
            GraphicsDriverVersion = SystemInfoUtil.GetVideoDriverVersion();
        }

        public bool IsChanged(GraphicsProcessorInfo other)
        {
            bool unchanged = this.GraphicsProcessorName.Equals(other.GraphicsProcessorName) &&
                this.GraphicsProcessorType.Equals(other.GraphicsProcessorType) &&
                this.GraphicsMaxRefreshRate.Equals(other.GraphicsMaxRefreshRate) &&
                this.GraphicsMinRefreshRate.Equals(other.GraphicsMinRefreshRate) &&
                this.GraphicsCurrentRefreshRate.Equals(other.GraphicsCurrentRefreshRate) &&
                this.GraphicsRefreshRateUnit.Equals(other.GraphicsRefreshRateUnit) &&
                this.GraphicsDriverVersion.Equals(other.GraphicsDriverVersion);

            return !unchanged;
        }
    }

    /// <summary>
    /// Memory amounts are kept as text, with one shared MemoryUnit that gives all of them their
    /// meaning.
    /// </summary>
    [DataContract(Name = "MemoryInfo", Namespace = "")]
    public class MemoryInfo
    {
        private String physicalMemoryType;
        private String installedPhysicalMemory;
        private String totalPhysicalMemory;
        private String availablePhysicalMemory;
        private String totalVirtualMemory;
        private String availableVirtualMemory;
        private String memoryUnit;

        [DataMember(Name = "PhysicalMemoryType")]
        public String PhysicalMemoryType
        {
            get
            { return physicalMemoryType; }
            set
            { physicalMemoryType = value; }
        }

        [DataMember(Name = "InstalledPhysicalMemory")]
        public String InstalledPhysicalMemory
        {
            get
            { return installedPhysicalMemory; }
            set
            { installedPhysicalMemory = value; }
        }

        [DataMember(Name = "TotalPhysicalMemory")]
        public String TotalPhysicalMemory
        {
            get
            { return totalPhysicalMemory; }
            set
            { totalPhysicalMemory = value; }
        }

        [DataMember(Name = "AvailablePhysicalMemory")]
        public String AvailablePhysicalMemory
        {
            get
            { return availablePhysicalMemory; }
            set
            { availablePhysicalMemory = value; }
        }

        [DataMember(Name = "TotalVirtualMemory")]
        public String TotalVirtualMemory
        {
            get
            { return totalVirtualMemory; }
            set
            { totalVirtualMemory = value; }
        }

        [DataMember(Name = "AvailableVirtualMemory")]
        public String AvailableVirtualMemory
        {
            get
            { return availableVirtualMemory; }
            set
            { availableVirtualMemory = value; }
        }

        [DataMember(Name = "MemoryUnit")]
        public String MemoryUnit
        {
            get
            { return memoryUnit; }
            set
            { memoryUnit = value; }
        }

        public void Query()
        {
            PhysicalMemoryType = SystemInfoUtil.GetPhysicalMemoryType();
            InstalledPhysicalMemory = SystemInfoUtil.GetInstalledPhysicalMemory();
            TotalPhysicalMemory = SystemInfoUtil.GetTotalPhysicalMemory();
            AvailablePhysicalMemory = SystemInfoUtil.GetAvailablePhysicalMemory();
            TotalVirtualMemory = SystemInfoUtil.GetTotalVirtualMemory();
            AvailableVirtualMemory = SystemInfoUtil.GetAvailableVirtualMemory();
            MemoryUnit = SystemInfoUtil.GetMemoryUnit();
        }

        /// <summary>
        /// Compares five of the seven fields and leaves out AvailablePhysicalMemory and
        /// AvailableVirtualMemory. Differences in the available amounts alone therefore return
        /// false. New available values are stored only when another field differs or when no
        /// snapshot existed.
        /// </summary>
        public bool IsChanged(MemoryInfo other)
        {
            bool unchanged = this.PhysicalMemoryType.Equals(other.PhysicalMemoryType) &&
                this.InstalledPhysicalMemory.Equals(other.InstalledPhysicalMemory) &&
                this.TotalPhysicalMemory.Equals(other.TotalPhysicalMemory) &&
                this.TotalVirtualMemory.Equals(other.TotalVirtualMemory) &&
                this.MemoryUnit.Equals(other.MemoryUnit);

            return !unchanged;
        }
    }
}
