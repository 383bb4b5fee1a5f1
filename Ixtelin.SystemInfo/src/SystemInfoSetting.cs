/*
 * Holds switches for the OS, processor, graphics and memory queries plus a saving interval, all
 * serialized as named data members. Instances are saved and loaded through Ixtelin storage using
 * one shared specification and one fixed file name. Save writes the current instance, and Fetch
 * loads a stored copy and casts it back.
 */
using System.Runtime.Serialization;

using Ixtelin.Storage;

namespace Ixtelin.SystemInfo
{
    public class SystemInfoSetting : IxtelinStorable
    {
        /// <summary>
        /// Stores per user in a virtual store folder, loads the most recent copy and saves only
        /// when forced.
        /// </summary>
        public static StorageSpecification Spec = new StorageSpecification()
        {
            UserPreference = Storage_UserPreference.PerUser,
            Project = Storage_Project.VirtualStoreFolder,
            ProjectFolder = @"SysDevInfo\Setting",
            LoadPreference = Storage_LoadPreference.MostRecent,
            SavePreference = Storage_SavePreference.WhenForced,
        };
        static private string DefaultSettingsFileName = "SystemInfoSettings.xml";

        [DataMember(Name = "TimeIntervalforEverySaving")]
        public float TimeIntervalforEverySaving { get; set; }
        [DataMember(Name = "IsOSQueryEnabled")]
        public bool IsOSQueryEnabled { get; set; }
        [DataMember(Name = "IsProcessorQueryEnabled")]
        public bool IsProcessorQueryEnabled { get; set; }
        [DataMember(Name = "IsGraphicsProcessorQueryEnabled")]
        public bool IsGraphicsProcessorQueryEnabled { get; set; }
        [DataMember(Name = "IsMemoryQueryEnabled")]
        public bool IsMemoryQueryEnabled { get; set; }

        /// <summary>
        /// A new instance has an interval of 24 and every query enabled.
        /// </summary>
        public SystemInfoSetting()
        {
            this.TimeIntervalforEverySaving = 24.0f;
            this.IsOSQueryEnabled = true;
            this.IsProcessorQueryEnabled = true;
            this.IsGraphicsProcessorQueryEnabled = true;
            this.IsMemoryQueryEnabled = true;
        }

        public void Save()
        {
            this.SaveStorage(SystemInfoSetting.Spec, DefaultSettingsFileName);
        }

        public static SystemInfoSetting Fetch()
        {
            // The as cast gives null rather than throwing if the loaded object is not a
            // SystemInfoSetting.
            return IxtelinStorable.LoadObject(typeof(SystemInfoSetting), Spec, DefaultSettingsFileName) as SystemInfoSetting;
        }
    }
}
