namespace DeviceInterop
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Linq;
    using Ixtelin.Storage;
    using Ixtelin.Storage.COPProtocol;
    using System.Security.Cryptography.X509Certificates;

    internal sealed partial class NativeMethods
    {
        /// <summary>
        /// The program's own trusted certificates: the .cer files in the Certificates folder
        /// beside this library. None there gives an empty collection.
        /// </summary>
        internal static X509Certificate2Collection GetTrustedCertificates()
        {
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            string folder = Path.Combine(Path.GetDirectoryName(typeof(NativeMethods).Assembly.Location), "Certificates");
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.cer"))
                    certificates.Import(file);
            }
            return certificates;
        }

        /// <summary>
        /// Plug-in and unplug requests for attached devices, laid out as the plug-in list ones.
        /// </summary>
        internal static COPRequest BuildDevicePluginRequest(IEnumerable<RzDevice> deviceList, IxtelinUser user, COPManager manager, COPEndPoint endPoint)
        {
            List<IxtelinPlugin> plugins = new List<IxtelinPlugin>();
            foreach (RzDevice device in deviceList)
                plugins.Add(new IxtelinPlugin { PID = device.PID, VID = device.VID, SerialNumber = device.SerialNumber });
            return endPoint == COPEndPoint.DevicePluginDelete ? manager.GetDeviceUnplugRequest(user, plugins) : manager.GetDevicePluginRequest(user, plugins);
        }
    }
}
