using System;

namespace Ixtelin.Storage
{
    /// <summary>
    /// A setting as the cloud lists it: where it lives, when it changed, and where to fetch it.
    /// </summary>
    public class SettingDefinition
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public DateTime LocalTime { get; set; }
        public string DownloadURL { get; set; }
        public int Encoding { get; set; }
    }

    /// <summary>
    /// A setting kept in local storage.
    /// </summary>
    public class StorageSetting
    {
        public StorageSpecification StorageSpec { get; set; }
        public string SettingName { get; set; }
        public DateTime DateCreated { get; set; }
        public SettingEncoding Encoding { get; set; }
    }

    /// <summary>
    /// The sync of one setting that a DataSyncConflict handler decides on.
    /// </summary>
    public class DataSyncer
    {
        public DataSyncSetting Local { get; set; }
        public DataSyncSetting Server { get; set; }
    }

    /// <summary>
    /// The storage that MainStorage provides.
    /// </summary>
    public interface IIxtelinStorage
    {
        bool ReadSetting(StorageSpecification spec, string key, out string value);
        bool WriteSetting(StorageSpecification spec, string key, string value);
    }

    public class PIDNotSupportedEventArgs : EventArgs
    {
        public uint PID { get; private set; }

        public PIDNotSupportedEventArgs(uint pid)
        {
            PID = pid;
        }
    }
}
