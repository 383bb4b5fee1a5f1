/*
 * Describes one setting for synchronisation by folder, name and timestamp, built from a file on
 * disk, a stored setting, a setting definition or raw values. Each constructor maps its source
 * onto the same fields. Two instances count as equal when folder and name match ignoring case, so
 * settings from different sources can be matched against each other.
 */
namespace Ixtelin.Storage {
    using System;

    
    public class DataSyncSetting {
        
        private string path;
        
        private string name;
        
        private DateTime timeStamp;
        
        private string downloadUrl;
        
        private SettingEncoding encoding;
        
        [NonSerialized]
        internal static SmartAssembly.Delegates.GetString GetStringDelegate;
        
        public string Path {
            get {
                return this.path ;
            }
            set {
                this.path = value ;
            }
        }
        
        public string Name {
            get {
                return this.name ;
            }
            set {
                this.name = value ;
            }
        }
        
        public DateTime TimeStamp {
            get {
                return this.timeStamp ;
            }
            set {
                this.timeStamp = value ;
            }
        }
        
        /// <summary>
        /// Only the SettingDefinition constructor sets this; every other constructor leaves it
        /// null.
        /// </summary>
        public string DownloadUrl {
            get {
                return this.downloadUrl ;
            }
            private set {
                this.downloadUrl = value ;
            }
        }
        
        /// <summary>
        /// The FileInfo constructor never sets this, so it keeps the enum's default value there.
        /// </summary>
        public SettingEncoding Encoding {
            get {
                return this.encoding ;
            }
            private set {
                this.encoding = value ;
            }
        }
        
        /// <summary>
        /// Unlike the other constructors, the directory name is not trimmed of trailing backslashes
        /// here.
        /// </summary>
        public DataSyncSetting(System.IO.FileInfo fi) {
            this.Path = fi.DirectoryName;
            this.Name = fi.Name;
            this.TimeStamp = fi.LastWriteTime;
        }
        
        public DataSyncSetting(StorageSetting setting) {
            // TrimEnd strips every trailing backslash, so "\\srv\share\\" becomes "\\srv\share"
            // and matches the same folder written without one in Equals.
            this.Path = setting.StorageSpec.ServerName.TrimEnd(new char[] {
                        '\\'});
            this.Name = setting.SettingName;
            this.TimeStamp = setting.DateCreated;
            this.Encoding = setting.Encoding;
        }
        
        public DataSyncSetting(SettingDefinition setting) {
            this.Path = setting.Path.TrimEnd(new char[] {
                        '\\'});
            this.Name = setting.Name;
            this.TimeStamp = setting.LocalTime;
            this.DownloadUrl = setting.DownloadURL;
            this.Encoding = ((SettingEncoding)(setting.Encoding));
        }
        
        public DataSyncSetting(string path, string name, DateTime timestamp) {
            this.Path = path.TrimEnd(new char[] {
                        '\\'});
            this.Name = name;
            this.TimeStamp = timestamp;
            // Settings built from raw values are always marked Binary.
            this.Encoding = SettingEncoding.Binary;
        }
        
        public override string ToString() {
            // The format string comes from GetStringDelegate and receives TimeStamp, Path and Name
            // in that order.
            return string.Format(GetStringDelegate(29456), this.TimeStamp, this.Path, this.Name);
        }
        
        /// <summary>
        /// Uses the same case-insensitive rule as Equals(object), but the arguments are not
        /// trimmed, so "C:\x\" does not match a stored "C:\x".
        /// </summary>
        public bool Equals(string path, string name) {
            if ((this.Path.Equals(path, StringComparison.InvariantCultureIgnoreCase) && this.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))) {
                return true;
            }
            return false;
        }
        
        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            DataSyncSetting settings = (obj as DataSyncSetting);
            if (ReferenceEquals(null, settings)) {
                return false;
            }
            // TimeStamp, DownloadUrl and Encoding are ignored, so a newer copy of the same setting
            // still equals the older one.
            if (((this.Path.Equals(settings.Path, StringComparison.InvariantCultureIgnoreCase) && this.Name.Equals(settings.Name, StringComparison.InvariantCultureIgnoreCase)))) {
                return true;
            }
            return false;
        }
        
        public static bool operator ==(DataSyncSetting lhs, DataSyncSetting rhs) {
            // Casting to object compares references without re-entering this operator; two nulls
            // are therefore equal.
            if (((object)(lhs) == (object)(rhs))) {
                return true;
            }
            if (((object)(lhs) == null) || ((object)(rhs) == null)) {
                return false;
            }
            return rhs.Equals(lhs);
        }
        
        public static bool operator !=(DataSyncSetting lhs, DataSyncSetting rhs) {
            return !(lhs == rhs);
        }
        
        /// <summary>
        /// Runs once before the type is first used, so it completes before any ToString call.
        /// </summary>
        static DataSyncSetting() {
            SmartAssembly.HouseOfCards.Strings.CreateGetStringDelegate(typeof(DataSyncSetting));
        }
    }
}
