using System.Collections.Generic;
using System.Runtime.Serialization;
using Ixtelin.Storage;

namespace Ixtelin.Emily.UISDK
{
    /// <summary>
    /// A device plug-in's description, kept as DeviceInfo.xml in its folder under Devices.
    /// </summary>
    [DataContract(Name = "PluginInfo", Namespace = "")]
    public class PluginInfo : IxtelinStorable
    {
        [DataMember(Order = 1)]
        public string ConfiguratorName { get; set; }
        [DataMember(Order = 2)]
        public string AssemblyName { get; set; }
        [DataMember(Order = 3)]
        public string CultureName { get; set; }
        [DataMember(Order = 4)]
        public string Description { get; set; }
        [DataMember(Order = 5)]
        public string LatestVersion { get; set; }
        [DataMember(Order = 6)]
        public List<PluginDevice> Devices { get; set; }

        /// <summary>
        /// Where the plug-in's DLL is; set by UIConfigStorage.Load, not stored.
        /// </summary>
        public string DLLLoadPath { get; set; }
    }

    [DataContract(Name = "PluginDevice", Namespace = "")]
    public class PluginDevice
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }
        [DataMember(Order = 2)]
        public uint VID { get; set; }
        [DataMember(Order = 3)]
        public uint PID { get; set; }
    }
}
