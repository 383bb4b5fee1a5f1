/*
 * These classes form a data-contract tree for serialized sync state. CloudSyncList holds an
 * account, root folder, extension and a list of CloudSyncItem. Each item pairs a path and filename
 * with a LocalSetting and two ServerSetting records, one for the last synced state and one for the
 * server's state. Each ServerSetting nests a SettingTimestamp. Namespace "" makes the elements
 * serialize without an XML namespace. The classes hold no logic beyond get and set, and nested
 * objects and the list stay null until assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization;

namespace Ixtelin.Storage
{
    [DataContract(Name = "SettingTimestamp", Namespace = "")]
    internal sealed class SettingTimestamp
    {
        /// <summary>
        /// DataContractSerializer does not run constructors or field initializers when it
        /// deserializes, so this field gets its value from the UInt32 default of 0 or from the
        /// stored element.
        /// </summary>
        private UInt32 utcTimestamp = 0;

        /// <summary>
        /// Represents UTC Timestamp in UNIX format
        /// </summary>
        [DataMember(Order = 101)]
        public UInt32 UTCTimestamp
        {
            get { return this.utcTimestamp; }
            set { this.utcTimestamp = value; }
        }

        public SettingTimestamp() {}

        /// <summary>
        /// The constructor goes through the property setter, so construction and deserialization
        /// store the value the same way.
        /// </summary>
        public SettingTimestamp(UInt32 utcTime)
        {
            this.UTCTimestamp = utcTime;
        }
    }

    [DataContract(Name = "ServerSetting", Namespace = "")]
    internal sealed class ServerSetting
    {
        /// <summary>
        /// Original file size
        /// </summary>
        private UInt32 originalSize = 0;

        /// <summary>
        /// Server timestamp (when uploaded)
        /// </summary>
        private SettingTimestamp serverTimestamp;

        /// <summary>
        /// Download url
        /// </summary>
        private String downloadUrl = null;        

        /// <summary>
        /// XML encoding format
        /// </summary>
        private Int16 encoding;

        /// <summary>
        /// Orders 101 to 104 fix the XML element order as OriginalSize, ServerTimestamp,
        /// DownloadURL, Encoding.
        /// </summary>
        [DataMember(Order = 101)]
        public UInt32 OriginalSize
        {
            get { return this.originalSize; }
            set { this.originalSize = value; }
        }

        /// <summary>
        /// This value is null unless a SettingTimestamp is assigned or read back, so readers must
        /// check for null before reading UTCTimestamp.
        /// </summary>
        [DataMember(Order = 102)]
        public SettingTimestamp ServerTimestamp
        {
            get { return this.serverTimestamp; }
            set { this.serverTimestamp = value; }
        }

        [DataMember(Order = 103)]
        public String DownloadURL
        {
            get { return this.downloadUrl; }
            set { this.downloadUrl = value; }
        }

        /// <summary>
        /// The value is stored as a raw Int16, and no mapping to an encoding is made here.
        /// </summary>
        [DataMember(Order = 104)]
        public Int16 Encoding
        {
            get { return this.encoding; }
            set { this.encoding = value; }
        }


        public ServerSetting() { }
    }

    [DataContract(Name = "LocalSetting", Namespace = "")]
    internal sealed class LocalSetting
    {
        /// <summary>
        /// FileInfo
        /// </summary>
        private FileInfo localFileInfo = null;

        /// <summary>
        /// This member stores a System.IO.FileInfo object, not separate path or size fields.
        /// </summary>
        [DataMember(Order = 101)]
        public FileInfo LocalFileInfo
        {
            get { return this.localFileInfo; }
            set { this.localFileInfo = value; }
        }

        public LocalSetting() { }
    }

    /// <summary>
    /// Storage for synchronized item
    /// </summary>
    [DataContract(Name = "CloudSyncItem", Namespace = "")]
    internal sealed class CloudSyncItem
    {
        /// <summary>
        /// Path of the setting
        /// </summary>
        private String settingPath = null;

        /// <summary>
        /// Name of the setting
        /// </summary>
        private String settingFilename = null;


        /// <summary>
        /// Local item info
        /// </summary>
        private LocalSetting localItem;

        /// <summary>
        /// Last synchronized info
        /// </summary>
        private ServerSetting lastSyncItem;

        /// <summary>
        /// Server item info
        /// </summary>
        private ServerSetting serverItem;

        /// <summary>
        /// All five members share Order 101, so ties are broken alphabetically, giving
        /// LastSyncItem, LocalItem, ServerItem, SettingFilename, SettingPath; renaming a property
        /// changes this order.
        /// </summary>
        [DataMember(Order = 101)]
        public String SettingPath
        {
            get { return this.settingPath; }
            set { this.settingPath = value; }
        }

        [DataMember(Order = 101)]
        public String SettingFilename
        {
            get { return this.settingFilename; }
            set { this.settingFilename = value; }
        }

        [DataMember(Order = 101)]
        public LocalSetting LocalItem
        {
            get { return this.localItem; }
            set { this.localItem = value; }
        }

        /// <summary>
        /// LastSyncItem and ServerItem are separate references of the same type; assigning one
        /// object to both makes them share state.
        /// </summary>
        [DataMember(Order = 101)]
        public ServerSetting LastSyncItem
        {
            get { return this.lastSyncItem; }
            set { this.lastSyncItem = value; }
        }

        [DataMember(Order = 101)]
        public ServerSetting ServerItem
        {
            get { return this.serverItem; }
            set { this.serverItem = value; }
        }
    }

    /// <summary>
    /// Stores a list of synchronized items
    /// </summary>
    [DataContract(Name = "CloudSyncList", Namespace = "")]
    internal sealed class CloudSyncList
    {
        private String accountId = null;
        private String rootFolder = null;
        private String fileExtension = null;
        private List<CloudSyncItem> items;

        /// <summary>
        /// With equal orders this list serializes as AccountID, FileExtension, Items, RootFolder.
        /// </summary>
        [DataMember(Order = 101)]
        public String AccountID
        {
            get { return this.accountId; }
            set { this.accountId = value; }
        }

        [DataMember(Order = 101)]
        public String RootFolder
        {
            get { return this.rootFolder; }
            set { this.rootFolder = value; }
        }

        [DataMember(Order = 101)]
        public String FileExtension
        {
            get { return this.fileExtension; }
            set { this.fileExtension = value; }
        }

        /// <summary>
        /// No constructor creates the list, so Items is null until it is assigned or deserialized,
        /// and callers must create it before adding items.
        /// </summary>
        [DataMember(Order = 101)]
        public List<CloudSyncItem> Items
        {
            get { return this.items; }
            set { this.items = value; }
        }
    }
}
